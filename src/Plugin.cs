/*
 * Swaps TextMeshPro labels to a cached Japanese font asset and tidies layout in the Auga settings
 * screen and world menu. A label is changed when it sits under one of the Auga UI roots (or is one
 * of a few named labels) and its text holds Japanese characters. Labels reach ProcessText from
 * three places: Harmony prefixes on mesh generation, a postfix on the text setter, and
 * TextMeshPro's text-changed event. The shared _isApplying flag stops these paths from re-entering
 * while a label is being edited. Every replaced font is recorded in _changed so OnDestroy can put
 * it back. Separately, the settings root is cached from the CreateWidget postfix or from any
 * changed text under it, and Update every half second and LateUpdate on tab switches re-run the
 * keyboard, graphics and backup-warning fixes against it.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace AugaJpnPatch
{
    [BepInPlugin("Weltenor.augajpnpatch", "Auga JPN Patch", "0.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Pairs a label with the font it had before its first swap, so OnDestroy can restore it
        /// and CleanupDestroyedObjects can tell when the label is gone.
        /// </summary>
        private sealed class OriginalFont
        {
            public TMP_Text Text;
            public TMP_FontAsset Font;
        }

        /// <summary>
        /// Name prefixes that IsAugaUiText checks, case-insensitively, against a label and each of
        /// its ancestors; a prefix match is enough, so "InventoryGui(Clone)" or
        /// "AugaSettings(Clone)" also count.
        /// </summary>
        private static readonly string[] AugaUiRoots =
        {
            "Auga",
            "EnchantingUI",
            "InventoryGui",
            "StoreGui",
            "Compendium",
            "Crafting",
            "Settings",
            "Inventory_screen"
        };

        private const string TargetFontName = "NotoSansJP-Regular SDF";
        /// <summary>
        /// Seconds of unscaled time between periodic passes in Update, so the passes still run
        /// while the game is paused with timeScale at zero.
        /// </summary>
        private const float ScanInterval = 0.5f;
        /// <summary>
        /// Path, relative to the settings root, to the list whose child rows each hold a "TMP
        /// Label" child handled by FixKeyboardSettings.
        /// </summary>
        private const string KeyboardPath =
            "panel/Tabs/KeyboardMouse/AugaContent/ItemListBkg/Mask/ItemList/KeyBindings";

        /// <summary>
        /// Found once by FindJapaneseFont and then kept; while it is null no label is changed.
        /// </summary>
        private TMP_FontAsset _japaneseFont;
        private float _nextScan;
        private Harmony _harmony;
        /// <summary>
        /// Static handle that lets the static Harmony patch methods reach the live plugin; it is
        /// cleared in OnDestroy so the patches stop forwarding.
        /// </summary>
        private static Plugin _instance;
        /// <summary>
        /// Re-entry guard that stays set for the span of ProcessText. Font or size changes made
        /// there can fire the text-changed event or the patched methods again, and this flag makes
        /// those nested calls return at once instead of recursing.
        /// </summary>
        private bool _isApplying;

        /// <summary>
        /// Instance IDs of upgrade titles that already have auto-sizing, so the size range is set
        /// only once per object.
        /// </summary>
        private readonly HashSet<int> _upgradeTitleAdjusted = new HashSet<int>();
        /// <summary>
        /// Keyed by text instance ID; only the first font seen is stored, so repeated swaps never
        /// overwrite the font the label started with.
        /// </summary>
        private readonly Dictionary<int, OriginalFont> _changed =
            new Dictionary<int, OriginalFont>();

        /// <summary>
        /// Instance ID of the warning last handled by FixBackupWarning; zero means none, and a
        /// different ID forces the warning to be placed again.
        /// </summary>
        private int _backupWarningId;
        private bool _backupPositioned;
        /// <summary>
        /// The cached AugaSettings clone found by RememberSettingsRoot; Update and LateUpdate reach
        /// the settings screen only through this reference.
        /// </summary>
        private Transform _settingsRoot;
        /// <summary>
        /// Settings tab seen active on the last LateUpdate, kept so the fixes run only when the
        /// visible tab changes.
        /// </summary>
        private Transform _lastActiveSettingsPage;

        /// <summary>
        /// _harmony is created in InstallEarlyFontPatches and reused by InstallSettingsPatches, so
        /// these two calls must stay in this order.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            Logger.LogInfo("[AUGA JPN PATCH] Started v0.2.0");
            TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
            InstallEarlyFontPatches();
            InstallSettingsPatches();
        }

        /// <summary>
        /// Picks the active tab in the order keyboard, graphics, gameplay; for example, if the
        /// keyboard tab is hidden and graphics is showing, page is the graphics tab. The fixes run
        /// once per change of that page, covering the gap before Update's next half-second pass.
        /// </summary>
        private void LateUpdate()
        {
            var root = _settingsRoot;
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                _lastActiveSettingsPage = null;
                return;
            }

            try
            {
                var page = root.Find("panel/Tabs/KeyboardMouse");
                if (page == null || !page.gameObject.activeInHierarchy)
                {
                    var otherPage = root.Find("panel/Tabs/Graphics");
                    if (otherPage == null || !otherPage.gameObject.activeInHierarchy)
                        otherPage = root.Find("panel/Tabs/Gameplay");
                    page = otherPage;
                }
                // Gameplay may be found but hidden; this folds every case where no tab is visible
                // into null.
                if (page == null || !page.gameObject.activeInHierarchy)
                    page = null;

                // Null also equals null here, so when no known tab is visible the method returns
                // at once after the first frame.
                if (page == _lastActiveSettingsPage)
                    return;
                _lastActiveSettingsPage = page;
                if (page == null)
                    return;

                FixKeyboardSettings(root);
                FixGraphicsSettings(root);
                FixBackupWarning(root);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[AUGA JPN SETTINGS] Tab change error: " + ex);
            }
        }

        /// <summary>
        /// Runs at most once per ScanInterval: with unscaledTime at 10.2 the next pass is at 10.7.
        /// The settings fixes run even without the font. Cleanup needs the font, since nothing is
        /// recorded in _changed before the font exists.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _nextScan)
                return;

            _nextScan = Time.unscaledTime + ScanInterval;

            try
            {
                UpdateSettings();

                FindJapaneseFont();

                if (_japaneseFont == null)
                    return;

                CleanupDestroyedObjects();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[AUGA JPN PATCH] Error: " + ex);
            }
        }

        /// <summary>
        /// Handler for TextMeshPro's global text-changed event; besides swapping fonts, it lets any
        /// changed label under the settings screen cache the settings root.
        /// </summary>
        private void OnTextChanged(UnityEngine.Object obj)
        {
            TMP_Text text = obj as TMP_Text;

            if (text == null || _isApplying)
                return;

            try
            {
                RememberSettingsRoot(text.transform);
                FindJapaneseFont();

                if (_japaneseFont != null)
                    ProcessText(text);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[AUGA JPN PATCH] Text change error: " + ex);
            }
        }

        /// <summary>
        /// Prefixes on mesh generation catch labels just before they are drawn, and the postfix on
        /// the text setter catches them right after new text is assigned; all four patches share
        /// TryProcessEarly.
        /// </summary>
        private void InstallEarlyFontPatches()
        {
            _harmony = new Harmony("Weltenor.augajpnpatch.earlyfont");
            var prefix = typeof(Plugin).GetMethod(
                "BeforeTextMesh",
                BindingFlags.Static | BindingFlags.NonPublic
            );
            var postfix = typeof(Plugin).GetMethod(
                "AfterTextAssigned",
                BindingFlags.Static | BindingFlags.NonPublic
            );
            // Each target is patched on its own, so a missing method only logs a warning and
            // leaves the other patches in place.
            TryPatch(typeof(TextMeshProUGUI), "OnPreRenderCanvas", prefix, null);
            TryPatch(typeof(TextMeshProUGUI), "GenerateTextMesh", prefix, null);
            TryPatch(typeof(TextMeshPro), "GenerateTextMesh", prefix, null);
            TryPatch(typeof(TMP_Text), "set_text", null, postfix);
        }

        /// <summary>
        /// Looks the method up by name with AccessTools, which also finds non-public members, and
        /// patches it with whichever of prefix and postfix is non-null. Failures are logged, never
        /// thrown, so plugin start-up continues.
        /// </summary>
        private void TryPatch(
            Type type,
            string name,
            MethodInfo prefix,
            MethodInfo postfix
        )
        {
            try
            {
                var method = AccessTools.Method(type, name);
                if (method == null)
                {
                    Logger.LogWarning(
                        "[AUGA JPN EARLY] Not found: "
                        + type.Name
                        + "."
                        + name
                    );
                    return;
                }
                _harmony.Patch(
                    method,
                    prefix: prefix == null ? null : new HarmonyMethod(prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(postfix)
                );
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "[AUGA JPN EARLY] Patch failed: "
                    + type.Name
                    + "."
                    + name
                    + " | "
                    + ex
                );
            }
        }

        /// <summary>
        /// Harmony passes the patched object as __instance; because patch methods are static, this
        /// forwards to the live plugin through _instance.
        /// </summary>
        private static void BeforeTextMesh(TMP_Text __instance)
        {
            if (_instance != null)
                _instance.TryProcessEarly(__instance);
        }

        /// <summary>
        /// Runs after TMP_Text.set_text, so the label already holds its new string when it is
        /// checked.
        /// </summary>
        private static void AfterTextAssigned(TMP_Text __instance)
        {
            if (_instance != null)
                _instance.TryProcessEarly(__instance);
        }

        /// <summary>
        /// Shared entry point for every Harmony patch; it keeps trying to find the font on each
        /// call until the font is loaded, then processes the text.
        /// </summary>
        private void TryProcessEarly(TMP_Text text)
        {
            if (_isApplying || text == null)
                return;
            try
            {
                FindJapaneseFont();
                if (_japaneseFont != null)
                    ProcessText(text);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("[AUGA JPN EARLY] Apply error: " + ex);
            }
        }

        /// <summary>
        /// Runs ProcessText over every loaded TMP_Text, including inactive objects and assets,
        /// though ProcessText itself skips any label not active in the hierarchy.
        /// </summary>
        private void ScanTexts()
        {
            TMP_Text[] texts = Resources.FindObjectsOfTypeAll<TMP_Text>();

            foreach (TMP_Text text in texts)
            {
                ProcessText(text);
            }
        }

        /// <summary>
        /// Decides per label, in this order. World tab labels get the saves-label font and nothing
        /// else, and difficulty rows are resized. The local player's name in Auga UI goes back to
        /// its original font. Dungeon titles and minimap biome labels always get the Japanese font,
        /// and other Auga UI or workbench labels get it only when their text has Japanese
        /// characters.
        /// </summary>
        private void ProcessText(TMP_Text text)
        {
            if (text == null || !text.gameObject.activeInHierarchy || _japaneseFont == null)
                return;
            if (_isApplying)
                return;
            _isApplying = true;

            try
            {
                // Returning here skips every later check, so a world tab label never receives the
                // Japanese font.
                if (FixWorldSelectionTab(text))
                    return;

                FixWorldDifficulty(text);

                // Do not treat the player name as Japanese text.
                if (IsAugaUiText(text) && IsCurrentPlayerName(text))
                {
                    // Reverts a label that got the Japanese font earlier, for example when the
                    // same object showed Japanese text before it showed the name.
                    int id = text.GetInstanceID();
                    if (_changed.TryGetValue(id, out var restore))
                    {
                        if (restore.Font != null)
                            text.font = restore.Font;
                        _changed.Remove(id);
                    }
                    return;
                }

                // These labels are outside AugaUI, but they still use Japanese text.
                if (IsDungeonTitle(text) || IsMiniMapBiome(text))
                {
                    // These labels get the font whether or not their text has Japanese characters;
                    // if the next check also matches, ApplyJapaneseFont returns early.
                    ApplyJapaneseFont(text);
                }

                if (
                    ContainsJapanese(text.text ?? "")
                    && (IsAugaUiText(text) || IsCraftWorkbenchName(text))
                )
                {
                    ApplyJapaneseFont(text);
                    // Called only after the swap, so the upgrade title is adjusted with the
                    // Japanese font in place.
                    AdjustUpgradeTitleOnce(text);
                }
            }
            finally
            {
                _isApplying = false;
            }
        }

        /// <summary>
        /// Compares the trimmed text to the trimmed local player name with an exact, case-sensitive
        /// match; with no local player or an empty name, no label counts as a player name.
        /// </summary>
        private static bool IsCurrentPlayerName(TMP_Text text)
        {
            var player = Player.m_localPlayer;
            if (player == null || text == null)
                return false;
            string name = player.GetPlayerName();
            return !string.IsNullOrEmpty(name)
                && string.Equals((text.text ?? "").Trim(), name.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Matches only objects named "Title" whose trimmed text equals one of the two listed
        /// strings.
        /// </summary>
        private static bool IsDungeonTitle(TMP_Text text)
        {
            if (text.gameObject.name != "Title")
                return false;
            string value = (text.text ?? "").Trim();
            return value == "吠える洞くつ" || value == "埋葬室";
        }

        /// <summary>
        /// Requires the exact chain Content, then parent biome, then small, then MiniMap; any other
        /// name along the way fails the check.
        /// </summary>
        private static bool IsMiniMapBiome(TMP_Text text)
        {
            if (text.gameObject.name != "Content")
                return false;
            Transform current = text.transform;
            if (current.parent == null || current.parent.name != "biome")
                return false;
            current = current.parent;
            if (current.parent == null || current.parent.name != "small")
                return false;
            current = current.parent;
            return current.parent != null && current.parent.name == "MiniMap";
        }

        /// <summary>
        /// Walks from the label itself up to the scene root, so a label at any depth inside a
        /// listed root counts.
        /// </summary>
        private static bool IsAugaUiText(TMP_Text text)
        {
            Transform current = text.transform;

            while (current != null)
            {
                string name = current.name;
                for (int i = 0; i < AugaUiRoots.Length; i++)
                {
                    if (name.StartsWith(
                        AugaUiRoots[i],
                        StringComparison.OrdinalIgnoreCase
                    ))
                        return true;
                }
                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Starts the walk from the parent, so only an ancestor, not the label itself, has to start
        /// with InventoryGui.
        /// </summary>
        private static bool IsCraftWorkbenchName(TMP_Text text)
        {
            if (text.gameObject.name != "WorkbenchName")
                return false;

            for (
                Transform current = text.transform.parent;
                current != null;
                current = current.parent
            )
            {
                if (current.name.StartsWith(
                    "InventoryGui",
                    StringComparison.OrdinalIgnoreCase
                ))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Example: a title at size 24 gets auto-sizing between 14 and 24 and ellipsis on overflow,
        /// so a long title shrinks before it is cut off. The ID set keeps later passes from
        /// applying this again.
        /// </summary>
        private void AdjustUpgradeTitleOnce(TMP_Text text)
        {
            if (
                text.gameObject.name != "Title"
                || text.transform.parent == null
                || text.transform.parent.name != "UpgradeContent"
                || text.text != "付呪机のアップグレード"
            )
                return;

            int id = text.GetInstanceID();
            if (!_upgradeTitleAdjusted.Add(id))
                return;

            float oldSize = text.fontSize;
            text.enableAutoSizing = true;
            text.fontSizeMin = 14f;
            text.fontSizeMax = oldSize;
            text.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Does nothing when the label already uses the font; otherwise it records the current font
        /// the first time only, then swaps.
        /// </summary>
        private void ApplyJapaneseFont(TMP_Text text)
        {
            if (text.font == _japaneseFont)
                return;
            int id = text.GetInstanceID();
            if (!_changed.ContainsKey(id))
            {
                _changed[id] = new OriginalFont
                {
                    Text = text,
                    Font = text.font
                };
            }
            text.font = _japaneseFont;
        }

        /// <summary>
        /// Returns true when any char falls in the Hiragana and Katakana blocks, the span from CJK
        /// Extension A through the CJK Unified Ideographs, or the CJK Compatibility Ideographs; an
        /// empty string returns false.
        /// </summary>
        private static bool ContainsJapanese(string value)
        {
            foreach (char c in value)
            {
                if (
                    (c >= '\u3040' && c <= '\u30FF')
                    || (c >= '\u3400' && c <= '\u9FFF')
                    || (c >= '\uF900' && c <= '\uFAFF')
                )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Once cached, this returns at once; until then every call searches all loaded font assets
        /// and takes the first whose name matches exactly.
        /// </summary>
        private void FindJapaneseFont()
        {
            if (_japaneseFont != null)
                return;
            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();

            foreach (TMP_FontAsset font in fonts)
            {
                if (font == null || font.name != TargetFontName)
                    continue;

                _japaneseFont = font;

                Logger.LogInfo(
                    "[AUGA JPN PATCH] Found vanilla font: "
                    + font.name
                );
                break;
            }
        }

        /// <summary>
        /// Unity's overloaded == reports destroyed labels as null. IDs are collected first because
        /// a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private void CleanupDestroyedObjects()
        {
            List<int> removeIds = new List<int>();

            foreach (KeyValuePair<int, OriginalFont> pair in _changed)
            {
                if (pair.Value.Text == null)
                    removeIds.Add(pair.Key);
            }

            foreach (int id in removeIds)
            {
                _changed.Remove(id);
                // Same instance ID key, so the upgrade-title record is removed along with the font
                // record.
                _upgradeTitleAdjusted.Remove(id);
            }
        }

        /// <summary>
        /// Finds an ancestor named StartGame or JoinGame whose parent is Tabs under Panel, then
        /// copies the font of Panel's WorldPanel/ManageSaves/Label onto the label at a fixed size
        /// of 24 without auto-sizing. Returns true only when the font was applied, which tells
        /// ProcessText to stop.
        /// </summary>
        private static bool FixWorldSelectionTab(TMP_Text text)
        {
            if (text == null)
                return false;

            Transform current = text.transform;
            Transform worldBox = null;
            // Stops before the root, since a match needs a parent.
            while (current != null && current.parent != null)
            {
                bool isTab =
                    current.name == "StartGame" || current.name == "JoinGame";

                if (
                    isTab
                    && current.parent.name == "Tabs"
                    && current.parent.parent != null
                    && current.parent.parent.name == "Panel"
                )
                {
                    worldBox = current.parent;
                    break;
                }

                current = current.parent;
            }

            if (worldBox == null)
                return false;

            // worldBox is the Tabs object, so its parent is the Panel checked in the loop.
            Transform source = worldBox.parent.Find(
                "WorldPanel/ManageSaves/Label"
            );
            if (source == null)
                return false;
            TMP_Text sourceText = source.GetComponent<TMP_Text>();
            if (sourceText == null || sourceText.font == null)
                return false;

            text.font = sourceText.font;
            text.fontSize = 24f;
            text.enableAutoSizing = false;
            text.overflowMode = TextOverflowModes.Overflow;
            // Regenerates the mesh at once rather than waiting for the next rebuild, so the new
            // font and size show immediately.
            text.ForceMeshUpdate();
            return true;
        }

        /// <summary>
        /// Applies only to a "modifiers" label whose direct parent name starts with
        /// WorldListElement, making it bold at a fixed size of 18.
        /// </summary>
        private static void FixWorldDifficulty(TMP_Text text)
        {
            if (text == null)
                return;
            if (text.gameObject.name != "modifiers")
                return;

            Transform row = text.transform.parent;
            if (
                row == null
                || !row.name.StartsWith(
                    "WorldListElement",
                    StringComparison.Ordinal
                )
            )
                return;

            text.fontSize = 18f;
            text.fontStyle = FontStyles.Bold;
            text.enableAutoSizing = false;
        }

        /// <summary>
        /// This patch is optional: if the Auga type or its CreateWidget method cannot be found by
        /// name, only a warning is logged and the font patches keep working.
        /// </summary>
        private void InstallSettingsPatches()
        {
            Type builder = AccessTools.TypeByName("Auga.AugaSettingsBuilder");
            MethodInfo target = builder != null
                ? AccessTools.Method(builder, "CreateWidget")
                : null;
            MethodInfo post = AccessTools.Method(
                typeof(Plugin),
                nameof(CreateWidgetPostfix)
            );

            if (target == null || post == null)
            {
                Logger.LogWarning(
                    "[AUGA JPN SETTINGS] CreateWidget not found"
                );
                return;
            }

            try
            {
                _harmony.Patch(target, postfix: new HarmonyMethod(post));
                Logger.LogInfo(
                    "[AUGA JPN SETTINGS] CreateWidget patched"
                );
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "[AUGA JPN SETTINGS] Patch failed: " + ex
                );
            }
        }

        /// <summary>
        /// Reads the widget's Label field or, failing that, the first TMP_Text under its Root
        /// field, including inactive children. That label loses ellipsis truncation, and both the
        /// label and Root are used to find and cache the settings root.
        /// </summary>
        private static void CreateWidgetPostfix(object __result)
        {
            if (__result == null)
                return;

            try
            {
                Type type = __result.GetType();
                FieldInfo labelField = AccessTools.Field(type, "Label");
                TMP_Text label = labelField != null
                    ? labelField.GetValue(__result) as TMP_Text
                    : null;

                if (label == null)
                {
                    FieldInfo rootField = AccessTools.Field(type, "Root");
                    Transform rootTransform = rootField != null
                        ? rootField.GetValue(__result) as Transform
                        : null;
                    if (rootTransform != null)
                    {
                        label = rootTransform.GetComponentInChildren<TMP_Text>(true);
                    }
                }

                if (label != null)
                {
                    SetSettingsOverflow(label);
                    if (_instance != null)
                        _instance.RememberSettingsRoot(label.transform);
                }

                // Root is read again even when Label was found, so it can still supply the
                // settings root when the label's ancestors did not.
                FieldInfo root = AccessTools.Field(type, "Root");
                if (root != null && _instance != null)
                {
                    Transform rootTransform = root.GetValue(__result) as Transform;
                    if (rootTransform != null)
                        _instance.RememberSettingsRoot(rootTransform);
                }
            }
            catch (Exception ex)
            {
                if (_instance != null)
                    _instance.Logger.LogWarning(
                        "[AUGA JPN SETTINGS] Widget error: " + ex
                    );
            }
        }

        /// <summary>
        /// Only labels currently set to Ellipsis are changed; the three dirty calls make
        /// TextMeshPro rebuild geometry, layout and material for the new mode.
        /// </summary>
        private static void SetSettingsOverflow(TMP_Text label)
        {
            if (
                label == null
                || label.overflowMode != TextOverflowModes.Ellipsis
            )
                return;
            label.overflowMode = TextOverflowModes.Overflow;
            label.SetVerticesDirty();
            label.SetLayoutDirty();
            label.SetMaterialDirty();
        }

        /// <summary>
        /// Caches the nearest ancestor whose name starts with AugaSettings(Clone) and which belongs
        /// to a valid scene. A new root clears the remembered tab and the backup-warning state, so
        /// both are redone on it.
        /// </summary>
        private void RememberSettingsRoot(Transform source)
        {
            for (Transform current = source; current != null; current = current.parent)
            {
                if (
                    current.name.StartsWith(
                        "AugaSettings(Clone)",
                        StringComparison.Ordinal
                    )
                    && current.gameObject.scene.IsValid()
                )
                {
                    if (_settingsRoot != current)
                    {
                        _settingsRoot = current;
                        _lastActiveSettingsPage = null;
                        ResetBackupState();
                        Logger.LogInfo(
                            "[AUGA JPN SETTINGS] Cached settings root"
                        );
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Periodic pass from Update. With no root, or with a root whose scene is invalid or which
        /// is inactive, it only clears the backup state, so the warning is placed again when
        /// settings reopen.
        /// </summary>
        private void UpdateSettings()
        {
            var root = _settingsRoot;
            if (root == null)
            {
                ResetBackupState();
                return;
            }

            if (!root.gameObject.scene.IsValid() || !root.gameObject.activeInHierarchy)
            {
                ResetBackupState();
                return;
            }

            FixKeyboardSettings(root);
            FixGraphicsSettings(root);
            FixBackupWarning(root);
        }

        /// <summary>
        /// Runs only while the keyboard tab is visible; rows without a "TMP Label" child are
        /// skipped.
        /// </summary>
        private void FixKeyboardSettings(Transform root)
        {
            Transform keyboardPage = root.Find("panel/Tabs/KeyboardMouse");
            if (keyboardPage == null || !keyboardPage.gameObject.activeInHierarchy)
                return;

            Transform list = root.Find(KeyboardPath);
            if (list == null)
                return;

            foreach (Transform row in list)
            {
                Transform label = row.Find("TMP Label");
                if (label == null)
                    continue;
                TMP_Text tmp = label.GetComponent<TMP_Text>();
                SetSettingsOverflow(tmp);
            }
        }

        /// <summary>
        /// Collects inactive children too, then skips any that are inactive, disabled or empty, so
        /// only visible labels change.
        /// </summary>
        private void FixGraphicsSettings(Transform root)
        {
            Transform graphics = root.Find("panel/Tabs/Graphics");
            if (graphics == null || !graphics.gameObject.activeInHierarchy)
                return;

            TMP_Text[] labels = graphics.GetComponentsInChildren<TMP_Text>(true);
            foreach (TMP_Text label in labels)
            {
                if (
                    label == null
                    || !label.gameObject.activeInHierarchy
                    || !label.enabled
                    || string.IsNullOrEmpty(label.text)
                ) continue;
                SetSettingsOverflow(label);
            }
        }

        /// <summary>
        /// Moves the cloud-storage warning under the AutoBackups widget in the first column so that
        /// its top-left sits at the second column's left edge and at the auto-backup widget's top.
        /// It takes the column's width and a height of 70 units. This runs once per warning
        /// instance, and the state resets whenever the gameplay tab is hidden.
        /// </summary>
        private void FixBackupWarning(Transform root)
        {
            Transform gameplay = root.Find("panel/Tabs/Gameplay");
            if (gameplay == null || !gameplay.gameObject.activeInHierarchy)
            {
                ResetBackupState();
                return;
            }

            Transform content = gameplay.Find("AugaContent");
            if (content == null)
                return;

            Transform left = content.Find("FirstColumnWidgets");
            Transform right = content.Find("SecondColumnWidgets");
            if (left == null || right == null)
                return;

            RectTransform autoBackup = left.Find("AutoBackups") as RectTransform;
            if (autoBackup == null)
                return;

            RectTransform warning =
                autoBackup.Find("CloudStorageWarning") as RectTransform;
            RectTransform targetRect = right as RectTransform;
            if (warning == null || targetRect == null)
                return;

            // A different instance ID means a new warning object, so the earlier placement no
            // longer applies.
            int warningId = warning.GetInstanceID();
            if (_backupWarningId != warningId)
            {
                _backupWarningId = warningId;
                _backupPositioned = false;
            }
            if (_backupPositioned)
                return;

            RectTransform parent =
                warning.parent as RectTransform;
            if (parent == null)
                return;

            // Ignore transient layout values captured while a background tab is
            // being prepared. Applying that reading freezes a bogus position.
            if (
                targetRect.rect.width < 100f
                || targetRect.rect.width > 600f
            )
                return;

            // GetWorldCorners orders corners bottom-left, top-left, top-right, bottom-right, so
            // index 1 is the top-left of each rect.
            var autoCorners = new Vector3[4];
            var targetCorners = new Vector3[4];
            autoBackup.GetWorldCorners(autoCorners);
            targetRect.GetWorldCorners(targetCorners);

            var worldAnchor = new Vector3(
                targetCorners[1].x,
                autoCorners[1].y,
                autoCorners[1].z
            );
            Vector3 localAnchor = parent.InverseTransformPoint(worldAnchor);

            // With anchors and pivot at the parent's top-left, anchoredPosition is the offset from
            // that corner.
            warning.anchorMin = new Vector2(0f, 1f);
            warning.anchorMax = new Vector2(0f, 1f);
            warning.pivot = new Vector2(0f, 1f);
            warning.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal,
                targetRect.rect.width
            );
            warning.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                70f
            );
            // Example: a localAnchor of (150, 40) in a parent whose rect has xMin -200 and yMax
            // 100 gives an anchoredPosition of (350, -60).
            warning.anchoredPosition = new Vector2(
                localAnchor.x - parent.rect.xMin,
                localAnchor.y - parent.rect.yMax
            );

            TMP_Text warningText = warning.GetComponent<TMP_Text>();
            if (warningText != null)
            {
                warningText.alignment = TextAlignmentOptions.TopLeft;
                warningText.enableWordWrapping = true;
                warningText.overflowMode = TextOverflowModes.Overflow;
                warningText.SetVerticesDirty();
                warningText.SetLayoutDirty();
                warningText.SetMaterialDirty();
            }

            // Set only after a full placement, so any early return above leaves the warning to be
            // tried again on the next pass.
            _backupPositioned = true;
        }

        private void ResetBackupState()
        {
            _backupWarningId = 0;
            _backupPositioned = false;
        }

        /// <summary>
        /// Unhooks the event and every patch under this Harmony ID, then restores each recorded
        /// font on labels that still exist.
        /// </summary>
        private void OnDestroy()
        {
            TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);

            if (_harmony != null)
                _harmony.UnpatchSelf();
            if (_instance == this)
                _instance = null;

            foreach (OriginalFont restore in _changed.Values)
            {
                if (restore.Text != null && restore.Font != null)
                {
                    restore.Text.font = restore.Font;
                }
            }
            _settingsRoot = null;
            _changed.Clear();
            _upgradeTitleAdjusted.Clear();
        }
    }
}
