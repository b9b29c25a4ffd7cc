// Stand-in for Auga, the UI mod: its settings builder's CreateWidget, which makes a settings widget
// under a parent: a root object with a "TMP Label" label showing the given text.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Auga
{
    public static class AugaSettingsBuilder
    {
        public class Widget
        {
            public TMP_Text Label;
            public Transform Root;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Widget CreateWidget(Transform parent, string text)
        {
            Transform root = new GameObject("Widget").transform;
            root.parent = parent;
            var label = new GameObject("TMP Label").AddComponent<TextMeshProUGUI>();
            label.transform.parent = root;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.text = text;
            return new Widget { Label = label, Root = root };
        }
    }
}
