using System;
using System.IO;
using AugaJpnPatch.Example;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The patches and the text event are global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AugaJpnPatch.Tests
{
    /// <summary>
    /// Each test loads the plug-in as the example host does, runs scene script lines through it,
    /// and at its end destroys the plug-in and every object it made.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        protected const string LoadJapaneseFont = "font \"NotoSansJP-Regular SDF\"";
        protected const string Japanese = "NotoSansJP-Regular SDF";
        protected const string Default = "LiberationSans SDF";

        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly Host Host = new Host();

        protected Scene()
        {
            Console.SetOut(Log);
            Host.Load();
        }

        protected void Run(params string[] lines)
        {
            foreach (string line in lines)
                Host.Run(line);
        }

        protected static TMP_Text Label(string path) => Host.Find(path).GetComponent<TMP_Text>();

        protected static string FontOf(string path) => Label(path).font.name;

        public void Dispose()
        {
            Host.Unload();
            foreach (Object obj in Resources.FindObjectsOfTypeAll<Object>())
                Object.Destroy(obj);
            Player.m_localPlayer = null;
            Console.SetOut(_console);
        }
    }
}
