// Stand-in for TextMeshPro (TMPro): only the members that the plug-in and the example host call.
// A label keeps its settings; its mesh is "built" from its text, and a build raises
// TEXT_CHANGED_EVENT when the text changed since the last one. The members that the plug-in
// patches by name are never inlined, so they stay patchable.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis }

    public enum FontStyles { Normal, Bold }

    public enum TextAlignmentOptions { TopLeft }

    public class TMP_FontAsset : Object
    {
    }

    public static class TMP_Settings
    {
        /// <summary>The font asset that a new label starts on.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class FastAction<A>
    {
        private readonly List<Action<A>> _delegates = new List<Action<A>>();

        public void Add(Action<A> rhs) => _delegates.Add(rhs);

        public void Remove(Action<A> rhs) => _delegates.Remove(rhs);

        internal void Call(A a)
        {
            foreach (Action<A> action in _delegates.ToArray())
                action(a);
        }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<Object> TEXT_CHANGED_EVENT = new FastAction<Object>();
    }

    public class TMP_Text : MonoBehaviour
    {
        private string _text;
        private string _builtText;

        public TMP_FontAsset font = TMP_Settings.defaultFontAsset;
        public float fontSize = 36f;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public TextOverflowModes overflowMode;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;

        public string text
        {
            get => _text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _text = value;
        }

        internal bool NeedsRebuild => _text != _builtText;

        // Nothing is rendered here, so there are no vertices, layout or material to refresh.
        public void SetVerticesDirty() { }

        public void SetLayoutDirty() { }

        public void SetMaterialDirty() { }

        public void ForceMeshUpdate() => GenerateTextMesh();

        protected virtual void GenerateTextMesh()
        {
            if (!NeedsRebuild)
                return;
            _builtText = _text;
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnPreRenderCanvas() => GenerateTextMesh();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void GenerateTextMesh() => base.GenerateTextMesh();
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void GenerateTextMesh() => base.GenerateTextMesh();
    }
}
