// Stand-in for the game itself (Valheim's start-up): loads the plug-ins, builds the world, spawns the
// local player, paces the frames and runs the console commands of DESIGN.md "The host".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Norns.Host
{
    public sealed partial class HostGame
    {
        public const float Dt = 0.02f;
        public const string ProfileFile = "player.json";

        private static HostGame _shared;

        public bool HasQuit { get; private set; }
        public Player Player => Player.m_localPlayer;

        private readonly Recorder _out;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _nextFrameAt;
        private Quaternion _look = Quaternion.identity;

        private HostGame(TextWriter output)
        {
            _out = new Recorder(output);
        }

        /// <summary>
        /// Starts the game, once per process (static singletons): plug-ins, world, local player; a later
        /// call returns the same game. Everything the game and the plug-in print goes to <paramref name="output"/>.
        /// </summary>
        public static HostGame Start(TextWriter output)
        {
            if (_shared != null)
                return _shared;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            _shared = new HostGame(output);
            Console.SetOut(_shared._out);
            _shared.Boot();
            return _shared;
        }

        private void Boot()
        {
            // As in the game: the plug-ins load at start-up, before any world exists.
            Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(Norns.Plugin).Assembly);
            Frame();

            // The world: network, zones, the object database and the prefab scene (whose Awake
            // raises Jotunn's events, so the plug-in registers its items and pieces), the game and its UI.
            var net = new GameObject("_NetScene");
            net.AddComponent<ZNet>();
            new ZRoutedRpc(false);
            net.AddComponent<ZoneSystem>();
            net.AddComponent<ObjectDB>();
            net.AddComponent<ZNetScene>();
            new GameObject("_GameMain").AddComponent<Game>();
            var ui = new GameObject("_GameUI");
            ui.AddComponent<Hud>();
            ui.AddComponent<MessageHud>();
            ui.AddComponent<Chat>();
            var cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();
            Frame();

            SpawnPlayer(LoadProfile());
            Frame();
            Print($"[host] world ready, {Player.GetPlayerName()} spawned at {Fmt(Player.transform.position)}");
        }

        // ---------- Frames ----------

        /// <summary>Runs one engine frame, keeping the wall-clock pace of 50 frames a second.</summary>
        public void Frame()
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (_nextFrameAt < now)
                _nextFrameAt = now;
            else if (_nextFrameAt > now)
                Thread.Sleep(TimeSpan.FromSeconds(_nextFrameAt - now));
            _nextFrameAt += Dt;
            EngineLoop.Step(Dt);
            SyncCamera();
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
                Frame();
        }

        // ---------- Commands ----------

        /// <summary>Runs one command line and returns what was printed while it ran.</summary>
        public string Run(string line, bool echo = false)
        {
            _out.Clear();
            string text = line;
            int hash = text.IndexOf('#');
            if (hash >= 0)
                text = text.Substring(0, hash);
            string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0)
            {
                if (echo)
                    Print("> " + text.Trim());
                try
                {
                    if (HasQuit)
                        throw new HostError("the game has quit");
                    if (!Commands.TryGetValue(words[0], out Action<HostGame, string[]> command))
                        throw new HostError($"unknown command '{words[0]}'");
                    command(this, words);
                }
                catch (HostError e)
                {
                    Print("error: " + e.Message);
                }
                catch (Exception e)
                {
                    Print("error: " + e);
                }
            }
            return _out.Text;
        }

        /// <summary>Runs the lines in order and returns everything they printed.</summary>
        public string Execute(IEnumerable<string> lines)
        {
            var sb = new StringBuilder();
            foreach (string line in lines)
                sb.Append(Run(line));
            return sb.ToString();
        }

        internal void Print(string line) => _out.WriteLine(line);

        // ---------- Player and profile ----------

        private void SpawnPlayer(Dictionary<string, string> customData)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Player");
            GameObject go = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
            Player player = go.GetComponent<Player>();
            Player.m_localPlayer = player;
            var pkg = new ZPackage();
            pkg.Write(customData.Count);
            foreach (KeyValuePair<string, string> kv in customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.SetPos(0);
            player.Load(pkg);
            player.OnSpawned(false);
            _look = player.transform.rotation;
            SyncCamera();
        }

        /// <summary>
        /// For tests, a fresh start in the same game: creatures, placed pieces and the player go, world
        /// keys are cleared, the profile (bed point, stats) is new, the game runs unpaused, and a new local player spawns
        /// from <paramref name="customData"/> (an empty profile when null).
        /// </summary>
        public void Reset(Dictionary<string, string> customData = null)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
                ZNetScene.instance.Destroy(c.gameObject);
            foreach (Piece piece in Piece.s_allPieces.ToArray())
                ZNetScene.instance.Destroy(piece.gameObject);
            ZoneSystem.instance.m_globalKeysValues.Clear();
            Game.instance.m_playerProfile = new PlayerProfile();
            Game.Unpause();
            Frame();
            Frame(); // a frame without a local player, as between two characters
            SpawnPlayer(customData ?? new Dictionary<string, string>());
            Frame();
        }

        private static Dictionary<string, string> LoadProfile()
        {
            if (!File.Exists(ProfileFile))
                return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ProfileFile))
                   ?? new Dictionary<string, string>();
        }

        private void SaveProfile()
        {
            var pkg = new ZPackage();
            Player.Save(pkg);
            pkg.SetPos(0);
            int count = pkg.ReadInt();
            var data = new SortedDictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
                data[pkg.ReadString()] = pkg.ReadString();
            File.WriteAllText(ProfileFile, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            Print($"[host] profile saved to {ProfileFile} ({data.Count} keys)");
        }

        private void Quit()
        {
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
                Object.Destroy(plugin.Instance.gameObject);
            Frame();
            if (Player != null)
                SaveProfile();
            HasQuit = true;
            Print("[host] quit");
        }

        // ---------- Camera ----------

        /// <summary>The game camera sits at the player's eyes and looks where the player last looked.</summary>
        private void SyncCamera()
        {
            if (GameCamera.instance == null || Player == null)
                return;
            Transform cam = GameCamera.instance.transform;
            cam.position = Norns.Effects.EyePosition(Player);
            cam.rotation = _look;
        }

        private sealed class HostError : Exception
        {
            public HostError(string message) : base(message) { }
        }

        /// <summary>Forwards to the real output and keeps the current command's text so Run can return it.</summary>
        private sealed class Recorder : TextWriter
        {
            private readonly TextWriter _inner;
            private readonly StringBuilder _all = new StringBuilder();

            public Recorder(TextWriter inner) => _inner = inner;
            public override Encoding Encoding => _inner.Encoding;
            public string Text { get { lock (_all) return _all.ToString(); } }
            public void Clear() { lock (_all) _all.Clear(); }

            public override void Write(char value)
            {
                lock (_all) _all.Append(value);
                _inner.Write(value);
            }

            public override void Write(string value)
            {
                lock (_all) _all.Append(value);
                _inner.Write(value);
            }

            public override void Flush() => _inner.Flush();
        }
    }
}
