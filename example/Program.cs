// The host's part: loads the plug-in as BepInEx's loader does, builds the UI out of the stand-ins
// from a scene script, runs frames and prints the labels. One command a line; '#' starts a comment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Auga;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AugaJpnPatch.Example
{
    /// <summary>
    /// Runs a scene script against the plug-in. One Plugin instance lives between Load and Unload,
    /// and every command edits the object tree that Print and the plug-in both read.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Set by Load and handed to Object.Destroy by Unload; Run never touches it.
        /// </summary>
        private Plugin _plugin;

        public Host()
        {
            // Set before the plug-in loads, so the default font asset is in place before any label
            // is made or any plug-in code runs.
            TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF" };
        }

        public static void Main(string[] args)
        {
            // Interpolated floats in Print follow the current culture, so the invariant culture
            // keeps their decimal point the same on every machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var host = new Host();
            host.Load();
            // args[0] is the script path. Commands run in order after Load and before Unload, and
            // the final Print shows the labels as the unloaded plug-in left them.
            foreach (string line in File.ReadAllLines(args[0]))
                host.Run(line);
            host.Unload();
            Print();
        }

        /// <summary>The loader puts each plug-in as a component on its manager object.</summary>
        public void Load() => _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        public void Unload() => Object.Destroy(_plugin);

        public void Run(string line)
        {
            // Everything from the first '#' on is dropped, so label text can't hold a '#'.
            // Example: 'label Auga/Item = 鉄の剣' gives words[0] 'label', rest 'Auga/Item = 鉄の剣' and
            // assignment ['Auga/Item', '鉄の剣'].
            line = line.Split('#')[0].Trim();
            if (line.Length == 0)
                return;
            string[] words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            // Only label and widget read assignment. Without ' = ' it has one element, and those
            // commands throw on assignment[1].
            string[] assignment = rest.Split(" = ", 2);
            switch (words[0])
            {
                case "font":
                    // A name with spaces is quoted: font "NotoSansJP-Regular SDF" PATH
                    string[] parts = rest.StartsWith('"') ? rest[1..].Split('"', 2) : rest.Split(' ', 2);
                    // With no path after the name, the asset is only created and goes onto no
                    // label.
                    var font = new TMP_FontAsset { name = parts[0] };
                    if (parts.Length > 1 && parts[1].Trim().Length > 0)
                        Find(parts[1].Trim()).GetComponent<TMP_Text>().font = font;
                    break;
                case "label":
                    // Missing objects along the path are made, so one label command can build a
                    // whole branch.
                    Transform target = Walk(assignment[0], true);
                    TMP_Text label = target.GetComponent<TMP_Text>();
                    // Only a newly added label gets size 20 and Ellipsis; a label already there
                    // keeps its settings, including any the plug-in changed.
                    if (label == null)
                    {
                        label = target.gameObject.AddComponent<TextMeshProUGUI>();
                        label.fontSize = 20f;
                        label.overflowMode = TextOverflowModes.Ellipsis;
                    }
                    // The text goes through the TMP_Text.text setter, which FontTests checks the
                    // plug-in patches.
                    label.text = assignment[1];
                    break;
                case "widget":
                    // The parent is made if missing and handed to the builder with the text after
                    // ' = '.
                    AugaSettingsBuilder.CreateWidget(Walk(assignment[0], true), assignment[1]);
                    break;
                case "rect":
                    // The last four fields are x, y, width and height, and the rest is rejoined
                    // with spaces, so paths such as 'Widget/TMP Label' survive. Example: 'rect A/B
                    // C -250 0 400 600' gives path 'A/B C', position (-250, 0) and size 400 by
                    // 600.
                    string[] fields = rest.Split(' ');
                    float[] n = fields[^4..].Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
                    var rect = (RectTransform)Walk(string.Join(' ', fields[..^4]), true);
                    // Sets localPosition, not anchoredPosition, and leaves anchors and pivot as
                    // they are.
                    rect.localPosition = new Vector3(n[0], n[1], 0f);
                    rect.sizeDelta = new Vector2(n[2], n[3]);
                    break;
                case "show":
                case "hide":
                    // Find throws for a missing path rather than making one.
                    Find(rest).gameObject.SetActive(words[0] == "show");
                    break;
                case "destroy":
                    Object.Destroy(Find(rest).gameObject);
                    break;
                case "player":
                    // The whole rest, spaces included, goes to the Player constructor.
                    Player.m_localPlayer = new Player(rest);
                    break;
                case "wait":
                    // Runs 0.1-second frames until the target time, and the 0.001 slack stops
                    // float rounding from adding a frame. Example: from 0, 'wait 0.2' runs frames
                    // to 0.1 and 0.2 and then stops even if the sum is a hair under 0.2; 'wait
                    // 0.15' also runs two frames, and zero or less runs none.
                    float end = Time.unscaledTime + float.Parse(rest, CultureInfo.InvariantCulture);
                    while (Time.unscaledTime < end - 0.001f)
                        Frame.Run(0.1f);
                    break;
                case "print":
                    Print();
                    break;
                default:
                    // An unknown word stops the script, with the cleaned line in the message.
                    throw new FormatException("Unknown command: " + line);
            }
        }

        /// <summary>
        /// Walks the same way without making anything, and throws where Walk would give null.
        /// </summary>
        public static Transform Find(string path) =>
            Walk(path, false) ?? throw new ArgumentException("Nothing at " + path);

        /// <summary>The first part of the path names a root object; missing parts are made on request.</summary>
        private static Transform Walk(string path, bool make)
        {
            // current stays null until the first part has matched, which is how the first part is
            // looked up among roots instead of children.
            Transform current = null;
            foreach (string part in path.Split('/'))
            {
                // Among roots with the same name, the first one created wins; later parts match
                // one direct child at a time.
                Transform next = current == null
                    ? Roots().FirstOrDefault(root => root.name == part)
                    : current.Find(part);
                if (next == null && make)
                {
                    // A made object hangs under current; for the first part current is null, so it
                    // becomes a new root.
                    next = new GameObject(part).transform;
                    next.parent = current;
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Only live objects are searched, so destroyed objects never appear.
        /// </summary>
        private static IEnumerable<Transform> Roots() =>
            Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.parent == null);

        /// <summary>One line a live label, in hierarchy order.</summary>
        public static void Print()
        {
            Console.WriteLine("--");
            // Labels under inactive objects are listed too, with ' hidden' at the end of their
            // line.
            foreach (Transform root in Roots())
            {
                foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>(true))
                {
                    string path = label.name;
                    for (Transform t = label.transform.parent; t != null; t = t.parent)
                        path = t.name + "/" + path;
                    // at= is anchoredPosition, so a position set by a rect command does not show
                    // there, while box= does show its size.
                    var rect = (RectTransform)label.transform;
                    Console.WriteLine(
                        $"{path} \"{label.text}\" font={(label.font == null ? "none" : label.font.name)}"
                        + $" size={label.fontSize} {label.fontStyle}"
                        + (label.enableAutoSizing ? $" auto={label.fontSizeMin}-{label.fontSizeMax}" : "")
                        + $" {label.overflowMode} {label.alignment} wrap={label.enableWordWrapping}"
                        + $" at=({rect.anchoredPosition.x}, {rect.anchoredPosition.y})"
                        + $" box=({rect.sizeDelta.x}, {rect.sizeDelta.y})"
                        + (label.gameObject.activeInHierarchy ? "" : " hidden"));
                }
            }
        }
    }
}
