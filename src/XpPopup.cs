using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Recent experience gains floating above the ability bar: "+N XP" lines and level-ups,
    /// rising and fading out on unscaled time, so a paused game still clears them.
    /// </summary>
    public static class XpPopup
    {
        private const float Lifetime = 2.6f;
        private const float FadeTime = 0.9f;
        private const float Rise = 28f;
        private const int MaxEntries = 5;

        private struct Entry
        {
            public string Text;
            public bool LevelUp;
            public float Born;
        }

        private static readonly List<Entry> Entries = new List<Entry>();

        internal static void Add(string text, bool levelUp)
        {
            Entries.Add(new Entry { Text = text, LevelUp = levelUp, Born = Time.unscaledTime });
            // The oldest line gives way when gains come faster than they fade.
            if (Entries.Count > MaxEntries)
                Entries.RemoveAt(0);
        }

        public static void Draw()
        {
            if (Entries.Count == 0)
                return;
            float now = Time.unscaledTime;
            Entries.RemoveAll(e => now - e.Born > Lifetime);
            if (Entries.Count == 0)
                return;

            NornsSkin.EnsureBuilt();
            Color previous = GUI.color;
            // The newest line sits lowest; older ones stack above it while they rise.
            float y = Screen.height * 0.64f;
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                Entry entry = Entries[i];
                float age = now - entry.Born;
                float height = entry.LevelUp ? 36f : 24f;
                y -= height;
                GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * Mathf.Clamp01((Lifetime - age) / FadeTime));
                Rect rect = new Rect(Screen.width * 0.5f - 200f, y - Rise * age / Lifetime, 400f, height);
                GUI.Label(rect, entry.Text, entry.LevelUp ? NornsSkin.ClassName : NornsSkin.HudCast);
            }
            GUI.color = previous;
        }

        public static void Shutdown()
        {
            Entries.Clear();
        }
    }
}
