// Stand-in for BepInEx's KeyboardShortcut: a main key plus modifier keys, read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift
        };

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Modifiers keep their given order here, so Equals tells two orders of the same keys
            // apart; BepInEx sorts them by key code.
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        // True on the frame the main key goes down while exactly the listed modifiers are held.
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode key in Modifiers)
                if (!Input.GetKey(key)) return false;
            foreach (KeyCode key in ModifierKeys)
                if (key != MainKey && !Modifiers.Contains(key) && Input.GetKey(key)) return false;
            return true;
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        // Reads the "Alpha1 + LeftAlt" form; text that is not a key combination gives Empty.
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                // Bad text gives Empty silently here; BepInEx also logs an error.
                return Empty;
            }
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(MainKey, Modifiers.Count());
    }
}
