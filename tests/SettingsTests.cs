/*
 * Xunit facts for the settings window. Host script lines build labels, widgets and column rects
 * under the AugaSettings(Clone) tree, run frames, then check overflow, alignment, wrapping and
 * position. Most fixes show only after a second 0.1-second frame, and later ones come on a
 * half-second cycle or each time a page shows, so the waits in each fact are part of what it
 * checks.
 */
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

namespace AugaJpnPatch.Tests
{
    public class SettingsTests : Scene
    {
        private const string Tabs = "AugaSettings(Clone)/panel/Tabs/";
        private const string KeyBindings = Tabs + "KeyboardMouse/AugaContent/ItemListBkg/Mask/ItemList/KeyBindings/";
        private const string Columns = Tabs + "Gameplay/AugaContent/";
        /// <summary>
        /// The warning starts under the first column of the Gameplay page.
        /// </summary>
        private const string Warning = Columns + "FirstColumnWidgets/AutoBackups/CloudStorageWarning";

        [Fact]
        public void WidgetLabelsOverflowAndTheirWindowIsRememberedOnce()
        {
            // Two widgets on the same page, one Japanese and one Latin; the settings root must be
            // logged only once, and the label the builder made must overflow.
            Run("widget " + Tabs + "Gameplay/AugaContent = 言語", "widget " + Tabs + "Gameplay/AugaContent = Language");
            Assert.Contains("[AUGA JPN SETTINGS] CreateWidget patched", Log.ToString());
            Assert.Equal(TextOverflowModes.Overflow, Label(Tabs + "Gameplay/AugaContent/Widget/TMP Label").overflowMode);
            Assert.Single(Regex.Matches(Log.ToString(), "Cached settings root"));
        }

        [Fact]
        public void KeyBindingLabelsOverflowWhenTheKeyboardPageShows()
        {
            // The Jump label starts as Ellipsis from the host. It is unchanged after one frame and
            // overflows after a second, while the Key label beside it keeps Ellipsis.
            Run("label " + KeyBindings + "Jump/TMP Label = ジャンプ", "label " + KeyBindings + "Jump/Key = Space",
                "wait 0.1");
            Assert.Equal(TextOverflowModes.Ellipsis, Label(KeyBindings + "Jump/TMP Label").overflowMode);

            Run("wait 0.1");
            Assert.Equal(TextOverflowModes.Overflow, Label(KeyBindings + "Jump/TMP Label").overflowMode);
            Assert.Equal(TextOverflowModes.Ellipsis, Label(KeyBindings + "Jump/Key").overflowMode);
        }

        [Fact]
        public void GraphicsLabelsOverflowOnlyWhenActiveEnabledAndNotEmpty()
        {
            Run("label " + Tabs + "Graphics/Vsync = 垂直同期", "label " + Tabs + "Graphics/Fog = 霧",
                "label " + Tabs + "Graphics/Advanced/Shadows = 影", "wait 0.1");
            // Fog is disabled and Advanced hidden after the first frame, before the fix lands, so
            // only Vsync changes.
            Label(Tabs + "Graphics/Fog").enabled = false;
            Run("hide " + Tabs + "Graphics/Advanced", "wait 0.1");

            Assert.Equal(TextOverflowModes.Overflow, Label(Tabs + "Graphics/Vsync").overflowMode);
            Assert.Equal(TextOverflowModes.Ellipsis, Label(Tabs + "Graphics/Fog").overflowMode);
            Assert.Equal(TextOverflowModes.Ellipsis, Label(Tabs + "Graphics/Advanced/Shadows").overflowMode);
        }

        [Fact]
        public void BackupWarningMovesToTheSecondColumnOnceEachTimeThePageShows()
        {
            // Columns sit at x -250 and 250, each 400 by 600; the expected x of 500 equals the
            // distance between them.
            Run("rect " + Columns + "FirstColumnWidgets -250 0 400 600",
                "rect " + Columns + "SecondColumnWidgets 250 0 400 600",
                "rect " + Columns + "FirstColumnWidgets/AutoBackups 0 -100 400 80",
                "label " + Warning + " = クラウドではバックアップされません", "wait 0.2");
            TMP_Text warning = Label(Warning);
            var rect = (RectTransform)warning.transform;
            Assert.Equal((500f, 0f), (rect.anchoredPosition.x, rect.anchoredPosition.y));
            Assert.Equal((400f, 70f), (rect.sizeDelta.x, rect.sizeDelta.y));
            Assert.Equal((TextAlignmentOptions.TopLeft, true, TextOverflowModes.Overflow),
                (warning.alignment, warning.enableWordWrapping, warning.overflowMode));

            // Put back by hand, the warning stays there for another 0.6 s while the page stays
            // shown. Hiding and showing the page moves it again.
            rect.anchoredPosition = new Vector2(0f, 0f);
            Run("wait 0.6");
            Assert.Equal(0f, rect.anchoredPosition.x);

            Run("hide " + Tabs + "Gameplay", "wait 0.6", "show " + Tabs + "Gameplay", "wait 0.1");
            Assert.Equal(500f, rect.anchoredPosition.x);

            rect.anchoredPosition = new Vector2(0f, 0f);
            // With the second column only 90 wide, showing the page again leaves the warning where
            // it was put.
            Run("rect " + Columns + "SecondColumnWidgets 250 0 90 600",
                "hide " + Tabs + "Gameplay", "wait 0.6", "show " + Tabs + "Gameplay", "wait 0.6");
            Assert.Equal(0f, rect.anchoredPosition.x);
        }

        [Fact]
        public void ShownSettingsAreFixedAgainEveryHalfSecond()
        {
            // Crouch appears 0.2 s after Jump and is still Ellipsis one frame later; the next pass
            // within 0.5 s makes it overflow.
            Run("label " + KeyBindings + "Jump/TMP Label = ジャンプ", "wait 0.2",
                "label " + KeyBindings + "Crouch/TMP Label = しゃがむ", "wait 0.1");
            Assert.Equal(TextOverflowModes.Ellipsis, Label(KeyBindings + "Crouch/TMP Label").overflowMode);

            Run("wait 0.5");
            Assert.Equal(TextOverflowModes.Overflow, Label(KeyBindings + "Crouch/TMP Label").overflowMode);
        }
    }
}
