/*
 * Xunit facts that run host script lines through the inherited Run helper and check which font,
 * size, style and overflow each label ends with, along with the log and Harmony's patch state.
 * Most facts load the Japanese font first, build labels by path, then assert through FontOf and
 * Label on the same paths. Several pair a Japanese text with a Latin or full-width one, or one
 * path with a near neighbour, to pin down which labels switch and which keep the default.
 */
using System;
using HarmonyLib;
using TMPro;
using Xunit;

namespace AugaJpnPatch.Tests
{
    public class FontTests : Scene
    {
        /// <summary>
        /// True when Harmony lists at least one owner patching the method. A null patch info makes
        /// the lifted comparison null &gt; 0 false, so an unpatched method reads as false.
        /// </summary>
        private static bool Patched(Type type, string name) =>
            Harmony.GetPatchInfo(AccessTools.Method(type, name))?.Owners.Count > 0;

        [Fact]
        public void LoadingLogsItsStartHooksTheTextEventAndPatchesTheFontMethods()
        {
            Assert.Contains("[Info   :Auga JPN Patch] [AUGA JPN PATCH] Started v0.2.0", Log.ToString());
            // The early-phase tag must not show in a normal load.
            Assert.DoesNotContain("[AUGA JPN EARLY]", Log.ToString());
            Assert.True(Patched(typeof(TextMeshProUGUI), "OnPreRenderCanvas"));
            Assert.True(Patched(typeof(TextMeshProUGUI), "GenerateTextMesh"));
            Assert.True(Patched(typeof(TextMeshPro), "GenerateTextMesh"));
            Assert.True(Patched(typeof(TMP_Text), "set_text"));

            // Only the text-changed event makes a label's settings root known.
            Run("label AugaSettings(Clone)/Title = Settings", "wait 0.1");
            Assert.Contains("Cached settings root", Log.ToString());
        }

        [Fact]
        public void JapaneseTextInAugaScreensTakesTheJapaneseFontAsItIsSet()
        {
            // Only the auga(Clone) item and the crafting station name switch. Latin text,
            // full-width Latin with '！' and Japanese under Hud/Status all stay on the default
            // font.
            Run(
                LoadJapaneseFont,
                "label auga(Clone)/Item = 鉄の剣",
                "label Auga/Count = Iron x3",
                "label Auga/Wide = ＡＢＣ！",
                "label Hud/Status = 休息中",
                "label InventoryGui/root/Crafting/WorkbenchName = 作業台"
            );
            Assert.Equal(Japanese, FontOf("auga(Clone)/Item"));
            Assert.Equal(Default, FontOf("Auga/Count"));
            Assert.Equal(Default, FontOf("Auga/Wide"));
            Assert.Equal(Default, FontOf("Hud/Status"));
            Assert.Equal(Japanese, FontOf("InventoryGui/root/Crafting/WorkbenchName"));
        }

        [Fact]
        public void LabelSetWhileHiddenIsSwitchedOnceItShows()
        {
            // The tooltip is hidden before its text turns Japanese, and Frame.Run skips rebuilding
            // inactive labels, so the switch waits for the first frame after show.
            Run(LoadJapaneseFont, "label Auga/Tooltip/Text = Tooltip", "hide Auga/Tooltip",
                "label Auga/Tooltip/Text = 説明", "wait 0.1");
            Assert.Equal(Default, FontOf("Auga/Tooltip/Text"));

            Run("show Auga/Tooltip", "wait 0.1");
            Assert.Equal(Japanese, FontOf("Auga/Tooltip/Text"));
        }

        [Fact]
        public void PlayerNameKeepsItsOwnFontAndGetsItBack()
        {
            Run(LoadJapaneseFont, "label Auga/Character/Name = ヴァイキング");
            Assert.Equal(Japanese, FontOf("Auga/Character/Name"));

            // Once a local player with that name exists, labels showing exactly the name are on
            // the default font: the one switched earlier and a new one alike.
            Run("player ヴァイキング", "label Auga/Character/Name = ヴァイキング",
                "label Auga/Party/Name = ヴァイキング");
            Assert.Equal(Default, FontOf("Auga/Character/Name"));
            Assert.Equal(Default, FontOf("Auga/Party/Name"));
        }

        [Fact]
        public void DungeonTitlesAndMinimapBiomeTakeTheJapaneseFontOutsideAuga()
        {
            // Hud/Title and the minimap biome switch, the biome even with Latin text; Japanese
            // under Hud/Quest/Title does not.
            Run(LoadJapaneseFont, "label Hud/Title = 埋葬室", "label MiniMap/small/biome/Content = Meadows",
                "label Hud/Quest/Title = 洞窟");
            Assert.Equal(Japanese, FontOf("Hud/Title"));
            Assert.Equal(Japanese, FontOf("MiniMap/small/biome/Content"));
            Assert.Equal(Default, FontOf("Hud/Quest/Title"));
        }

        [Fact]
        public void UpgradeTitleAutoSizesOnce()
        {
            Run(LoadJapaneseFont, "label EnchantingUI/UpgradeContent/Title = 付呪机のアップグレード");
            TMP_Text title = Label("EnchantingUI/UpgradeContent/Title");
            Assert.True(title.enableAutoSizing);
            Assert.Equal((14f, 20f), (title.fontSizeMin, title.fontSizeMax));
            Assert.Equal(TextOverflowModes.Ellipsis, title.overflowMode);

            // A hand-set size of 30 lies above the 20 maximum; the fact checks that the maximum is
            // still 20 after the same text is set again.
            title.fontSize = 30f;
            Run("label EnchantingUI/UpgradeContent/Title = 付呪机のアップグレード");
            Assert.Equal(20f, title.fontSizeMax);
        }

        [Fact]
        public void WorldTabsTakeTheManageSavesFont()
        {
            // The manage-saves label gets the Norse asset through the host's font command before
            // the tab text is set. The tab then carries that font, size 24 and Overflow.
            Run(LoadJapaneseFont, "label Panel/WorldPanel/ManageSaves/Label = Manage saves",
                "font Norse Panel/WorldPanel/ManageSaves/Label", "label Panel/Tabs/JoinGame/Name/Text = サーバー");
            TMP_Text tab = Label("Panel/Tabs/JoinGame/Name/Text");
            Assert.Equal("Norse", tab.font.name);
            Assert.Equal(24f, tab.fontSize);
            Assert.Equal(TextOverflowModes.Overflow, tab.overflowMode);
        }

        [Fact]
        public void WorldDifficultyIsBold18OnlyDirectlyUnderTheRow()
        {
            // Same text at two depths: only the modifiers directly under the row becomes 18 bold,
            // and the nested one keeps the 20 the host gives new labels.
            Run(LoadJapaneseFont, "label Panel/Worlds/WorldListElement(Clone)/modifiers = 普通",
                "label Panel/Worlds/WorldListElement(Clone)/Box/modifiers = 普通");
            TMP_Text difficulty = Label("Panel/Worlds/WorldListElement(Clone)/modifiers");
            Assert.Equal((18f, FontStyles.Bold), (difficulty.fontSize, difficulty.fontStyle));
            Assert.Equal(20f, Label("Panel/Worlds/WorldListElement(Clone)/Box/modifiers").fontSize);
        }

        [Fact]
        public void UnloadingRestoresLiveLabelsAndRemovesItsHooks()
        {
            Run(LoadJapaneseFont, "label Auga/Kept = 鉄", "label Auga/Gone = 石");
            TMP_Text gone = Label("Auga/Gone");
            // Destroyed before Unload, so it is no longer live when fonts are restored and keeps
            // the Japanese font's name.
            Run("destroy Auga/Gone");
            Host.Unload();
            Assert.Equal(Default, FontOf("Auga/Kept"));
            Assert.Equal(Japanese, gone.font.name);

            // After Unload, new Japanese text and a frame leave the label on the default font, and
            // set_text is no longer patched.
            Run("label Auga/Kept = 鉄の剣", "wait 0.1");
            Assert.Equal(Default, FontOf("Auga/Kept"));
            Assert.False(Patched(typeof(TMP_Text), "set_text"));
        }
    }
}
