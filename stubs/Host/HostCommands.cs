// Stand-in for the player at the game: the console commands of DESIGN.md "The host".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Norns.Host
{
    public sealed partial class HostGame
    {
        /// <summary>The id of the other peer whose routed RPCs `peer` delivers.</summary>
        public const long OtherPeerId = 7777777;
        private const float NearbyRange = 40f;

        private static readonly Dictionary<string, Action<HostGame, string[]>> Commands =
            new Dictionary<string, Action<HostGame, string[]>>(StringComparer.OrdinalIgnoreCase)
            {
                ["wait"] = (g, a) => g.Frames(Mathf.Max(1, Mathf.RoundToInt(Num(a, 1, "S") / Dt))),
                ["key"] = (g, a) => g.Key(a),
                ["screen"] = (g, a) => g.Screen(),
                ["click"] = (g, a) => g.Click(a),
                ["drag"] = (g, a) => g.Drag(a),
                ["scroll"] = (g, a) => g.Scroll(a),
                ["give"] = (g, a) => g.Give(a),
                ["equip"] = (g, a) => g.Equip(a),
                ["build"] = (g, a) => g.Build(a),
                ["craft"] = (g, a) => g.Craft(a),
                ["use"] = (g, a) => g.Use(a),
                ["spawn"] = (g, a) => g.Spawn(a),
                ["look"] = (g, a) => g.Look(a),
                ["move"] = (g, a) => g.Move(a),
                ["attack"] = (g, a) => g.Attack(),
                ["hit"] = (g, a) => g.Hit(a),
                ["hurt"] = (g, a) => g.Hurt(a),
                ["globalkey"] = (g, a) => g.GlobalKey(a),
                ["biome"] = (g, a) => g.Biome(a),
                ["bed"] = (g, a) => g.Bed(),
                ["lang"] = (g, a) => g.Lang(a),
                ["pause"] = (g, a) => g.Pause(true),
                ["unpause"] = (g, a) => g.Pause(false),
                ["peer"] = (g, a) => g.Peer(a),
                ["config"] = (g, a) => g.Config(a),
                ["status"] = (g, a) => g.Status(),
                ["quit"] = (g, a) => g.Quit(),
            };

        // ---------- Argument helpers ----------

        private static string Arg(string[] a, int i, string usage)
        {
            if (i >= a.Length)
                throw new HostError($"usage: {a[0]} {usage}");
            return a[i];
        }

        private static string Rest(string[] a, int from, string usage)
        {
            Arg(a, from, usage);
            return string.Join(" ", a, from, a.Length - from);
        }

        private static bool IsNum(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

        private static float Num(string[] a, int i, string usage = "N")
        {
            string s = Arg(a, i, usage);
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                throw new HostError($"'{s}' is not a number");
            return v;
        }

        private static string Fmt(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        private static string Fmt(Vector3 v) => $"({Fmt(v.x)}, {Fmt(v.y)}, {Fmt(v.z)})";
        private static string Fmt(Rect r) => $"({Fmt(r.x)}, {Fmt(r.y)}, {Fmt(r.width)}, {Fmt(r.height)})";

        private static string PrefabName(GameObject go) => go.name.Replace("(Clone)", "").Trim();

        private Vector3 Ahead(float dist)
        {
            Vector3 fwd = Player.transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude < 1e-6f ? Vector3.forward : fwd.normalized;
            Vector3 p = Player.transform.position + fwd * dist;
            p.y = 0f;
            return p;
        }

        private float Dist(Vector3 p) => Vector3.Distance(Player.transform.position, p);

        // ---------- Input: keys, GUI ----------

        private void Key(string[] a)
        {
            string[] names = Arg(a, 1, "K[+K...]").Split('+', StringSplitOptions.RemoveEmptyEntries);
            var keys = new KeyCode[names.Length];
            for (int i = 0; i < names.Length; i++)
                if (!Enum.TryParse(names[i], true, out keys[i]) || int.TryParse(names[i], out _))
                    throw new HostError($"unknown key '{names[i]}'");
            Input.PressForFrame(keys);
            Event.Enqueue(new Event { type = EventType.KeyDown, keyCode = keys[keys.Length - 1] });
            Frame();
            Print($"pressed {string.Join("+", keys)}");
        }

        private void Screen()
        {
            List<GUIRecorder.Control> pass = GUIRecorder.LastPass;
            if (pass.Count == 0)
            {
                Print("(nothing drawn)");
                return;
            }
            foreach (GUIRecorder.Control c in pass)
                Print($"  {c.Kind,-8} \"{Oneline(c.Text)}\" {Fmt(c.ScreenRect)}{(c.Enabled ? "" : " (disabled)")}");
        }

        private static string Oneline(string s) => (s ?? "").Replace("\r", "").Replace("\n", " | ");

        /// <summary>
        /// The control a caption names: an exact caption before a partial one, a button before a label,
        /// then the last drawn.
        /// </summary>
        private static GUIRecorder.Control FindControl(string text)
        {
            GUIRecorder.Control best = null;
            int bestRank = -1;
            foreach (GUIRecorder.Control c in GUIRecorder.LastPass)
            {
                string caption = Oneline(c.Text).Trim();
                if (caption.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                int rank = (string.Equals(caption, text, StringComparison.OrdinalIgnoreCase) ? 2 : 0)
                           + (c.Kind == "Label" || c.Kind == "Box" ? 0 : 1);
                if (rank >= bestRank)
                {
                    best = c;
                    bestRank = rank;
                }
            }
            return best ?? throw new HostError($"no control on screen says '{text}'");
        }

        /// <summary>A point in GUI coordinates (y from the top) from `X Y` or a caption at a[i..].</summary>
        private static Vector2 Target(string[] a, ref int i, bool last, out string what)
        {
            if (i + 1 < a.Length && IsNum(a[i]) && IsNum(a[i + 1]))
            {
                var p = new Vector2(Num(a, i), Num(a, i + 1));
                i += 2;
                what = $"({Fmt(p.x)}, {Fmt(p.y)})";
                return p;
            }
            string text = last ? string.Join(" ", a, i, a.Length - i) : a[i];
            i = last ? a.Length : i + 1;
            GUIRecorder.Control c = FindControl(text);
            what = $"{c.Kind} \"{Oneline(c.Text)}\"";
            return c.ScreenRect.center;
        }

        private static void Mouse(EventType type, Vector2 gui, Vector2 delta = default)
        {
            Input.SetMousePosition(new Vector3(gui.x, UnityEngine.Screen.height - gui.y, 0f));
            Event.Enqueue(new Event { type = type, mousePosition = gui, delta = delta, button = 0 });
        }

        private void Click(string[] a)
        {
            Arg(a, 1, "TEXT | X Y");
            int i = 1;
            Vector2 p = Target(a, ref i, true, out string what);
            Mouse(EventType.MouseDown, p);
            Mouse(EventType.MouseUp, p);
            Frame();
            Print($"clicked {what} at ({Fmt(p.x)}, {Fmt(p.y)})");
        }

        private void Drag(string[] a)
        {
            Arg(a, 2, "A B   (each a caption or X Y)");
            int i = 1;
            Vector2 from = Target(a, ref i, false, out string fromWhat);
            if (i >= a.Length)
                throw new HostError("usage: drag A B");
            Vector2 to = Target(a, ref i, true, out string toWhat);
            Mouse(EventType.MouseDown, from);
            Frame();
            const int steps = 5;
            Vector2 at = from;
            for (int s = 1; s <= steps; s++)
            {
                Vector2 next = Vector2.Lerp(from, to, s / (float)steps);
                Mouse(EventType.MouseDrag, next, next - at);
                at = next;
                Frame();
            }
            Mouse(EventType.MouseUp, to);
            Frame();
            Print($"dragged {fromWhat} to {toWhat}");
        }

        /// <summary>`scroll D [TEXT]`: D is the GUI wheel delta (positive scrolls down).</summary>
        private void Scroll(string[] a)
        {
            float d = Num(a, 1, "D [TEXT]");
            Vector2 p;
            string what;
            if (a.Length > 2)
            {
                int i = 2;
                p = Target(a, ref i, true, out what);
            }
            else
            {
                Vector3 m = Input.mousePosition;
                p = new Vector2(m.x, UnityEngine.Screen.height - m.y);
                what = "the pointer";
            }
            Input.SetMousePosition(new Vector3(p.x, UnityEngine.Screen.height - p.y, 0f));
            Input.ScrollForFrame(-d);
            Event.Enqueue(new Event { type = EventType.ScrollWheel, mousePosition = p, delta = new Vector2(0f, d) });
            Frame();
            Print($"scrolled {Fmt(d)} over {what}");
        }

        // ---------- Inventory, building, crafting ----------

        private static ItemDrop ItemPrefab(string name)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop ?? throw new HostError($"unknown item '{name}'");
        }

        private static string ItemName(ItemDrop.ItemData item) =>
            item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

        private void Give(string[] a)
        {
            ItemDrop drop = ItemPrefab(Arg(a, 1, "ITEM [N]"));
            int n = a.Length > 2 ? Mathf.RoundToInt(Num(a, 2)) : 1;
            Inventory inv = Player.GetInventory();
            if (inv.AddItem(drop.name, n) == null)
                throw new HostError("the inventory is full");
            Frame();
            Print($"gave {n} {drop.name} (have {inv.CountItems(drop.name)})");
        }

        private void Equip(string[] a)
        {
            ItemDrop drop = ItemPrefab(Arg(a, 1, "ITEM"));
            ItemDrop.ItemData item = Player.GetInventory().GetItem(drop.name)
                                     ?? throw new HostError($"no {drop.name} in the inventory");
            if (!Player.EquipItem(item, true))
                throw new HostError($"{drop.name} cannot be equipped");
            Frame();
            Print($"equipped {drop.name}");
        }

        private void Build(string[] a)
        {
            string name = Arg(a, 1, "PIECE [LEVEL]");
            int level = a.Length > 2 ? Mathf.RoundToInt(Num(a, 2)) : 1;
            Vector3 pos = Ahead(2f);
            GameObject go = WorldActions.Build(Player.GetInventory(), name, pos, Quaternion.LookRotation(Player.transform.position - pos), level, out string error)
                            ?? throw new HostError(error);
            CraftingStation station = go.GetComponent<CraftingStation>();
            Frame();
            Print($"built {PrefabName(go)}{(station != null ? $" (level {station.GetLevel()})" : "")} at {Fmt(pos)}");
        }

        private void Craft(string[] a)
        {
            string name = Arg(a, 1, "ITEM");
            ItemDrop.ItemData item = WorldActions.Craft(Player.GetInventory(), name, Player.transform.position, out string error);
            if (error != null)
                throw new HostError(error);
            Frame();
            Print($"crafted {ItemName(item)} (have {Player.GetInventory().CountItems(item.m_shared.m_name)})");
        }

        private void Use(string[] a)
        {
            string name = Arg(a, 1, "PIECE");
            Piece piece = Piece.s_allPieces.Where(p => string.Equals(PrefabName(p.gameObject), name, StringComparison.OrdinalIgnoreCase))
                              .OrderBy(p => Dist(p.transform.position)).FirstOrDefault()
                          ?? throw new HostError($"no {name} has been built");
            Interactable target = piece.GetComponentInChildren<Interactable>()
                                  ?? throw new HostError($"{name} cannot be used");
            bool done = target.Interact(Player, false, false);
            Frame();
            Print($"used {name} ({Fmt(Dist(piece.transform.position))} m away): {(done ? "done" : "nothing happened")}");
        }

        // ---------- Creatures and combat ----------

        private IEnumerable<Character> Creatures() =>
            Character.GetAllCharacters().Where(c => c != Player && !c.IsPlayer()).OrderBy(c => Dist(c.transform.position));

        private Character Creature(string name) =>
            Creatures().FirstOrDefault(c => string.Equals(PrefabName(c.gameObject), name, StringComparison.OrdinalIgnoreCase))
            ?? throw new HostError($"no {name} nearby");

        private static string Describe(Character c) =>
            $"{PrefabName(c.gameObject)}{(c.GetLevel() > 1 ? $" {c.GetLevel() - 1}*" : "")} health {Fmt(c.GetHealth())}/{Fmt(c.GetMaxHealth())}";

        private void Spawn(string[] a)
        {
            string name = Arg(a, 1, "CREATURE DIST [STARS]");
            float dist = Num(a, 2, "CREATURE DIST [STARS]");
            int stars = a.Length > 3 ? Mathf.RoundToInt(Num(a, 3)) : 0;
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null || prefab.GetComponent<Character>() == null)
                throw new HostError($"unknown creature '{name}'");
            Vector3 pos = Ahead(dist);
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(Player.transform.position - pos));
            Character c = go.GetComponent<Character>();
            if (stars > 0)
                c.SetLevel(stars + 1);
            Frame();
            Print($"spawned {Describe(c)} at {Fmt(pos)}");
        }

        private void Look(string[] a)
        {
            Vector3 target;
            string what;
            if (a.Length >= 4 && IsNum(a[1]))
            {
                target = new Vector3(Num(a, 1), Num(a, 2), Num(a, 3));
                what = Fmt(target);
            }
            else
            {
                Character c = Creature(Arg(a, 1, "CREATURE | X Y Z"));
                target = c.GetCenterPoint();
                what = $"{PrefabName(c.gameObject)} at {Fmt(c.transform.position)}";
            }
            Vector3 dir = target - Norns.Effects.EyePosition(Player);
            if (dir.sqrMagnitude < 1e-6f)
                throw new HostError("that is where the player stands");
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude > 1e-6f)
                Player.transform.rotation = Quaternion.LookRotation(flat);
            _look = Quaternion.LookRotation(dir);
            SyncCamera();
            Frame();
            Print($"looking at {what}");
        }

        private void Move(string[] a)
        {
            var pos = new Vector3(Num(a, 1, "X Z"), 0f, Num(a, 2, "X Z"));
            // The player is placed at once at height 0, with none of the travel, ground finding or
            // collision that moving in the game involves.
            Player.transform.position = pos;
            SyncCamera();
            Frame();
            Print($"moved to {Fmt(pos)}");
        }

        private void Attack()
        {
            ItemDrop.ItemData weapon = Player.GetCurrentWeapon();
            var before = Creatures().Where(c => Dist(c.transform.position) <= 10f)
                .Select(c => (c, name: PrefabName(c.gameObject), hp: c.GetHealth())).ToList();
            if (!Player.StartAttack(null, false))
                throw new HostError("the attack did not start (no weapon, busy or out of stamina)");
            Frame();
            for (int i = 0; i < 150 && Player.InAttack(); i++)
                Frame();
            Print($"attacked with {(weapon != null ? ItemName(weapon) : "bare hands")}");
            foreach (var (c, name, hp) in before)
            {
                if (c == null || c.IsDead())
                    Print($"  killed {name}");
                else if (c.GetHealth() < hp)
                    Print($"  hit {name}: health {Fmt(hp)} -> {Fmt(c.GetHealth())}");
            }
        }

        private void Hit(string[] a)
        {
            Character c = Creature(Arg(a, 1, "CREATURE N"));
            float n = Num(a, 2, "CREATURE N");
            float before = c.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_damage = n;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = (c.transform.position - Player.transform.position).normalized;
            hit.SetAttacker(Player);
            hit.m_skill = Player.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.Unarmed;
            string name = PrefabName(c.gameObject);
            // A swing in the game goes through an attack, stamina and the weapon's damage; this
            // hit carries the flat amount N as plain damage, credited to the player, with no
            // attack made.
            c.Damage(hit);
            Frame();
            Print(c == null || c.IsDead()
                ? $"hit {name} for {Fmt(n)}: it died"
                : $"hit {name} for {Fmt(n)}: health {Fmt(before)} -> {Fmt(c.GetHealth())}");
        }

        private void Hurt(string[] a)
        {
            float n = Num(a, 1, "N");
            Character from = Creatures().FirstOrDefault() ?? throw new HostError("no creature nearby to deal the damage");
            float before = Player.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_damage = n;
            hit.m_point = Player.GetCenterPoint();
            hit.m_dir = (Player.transform.position - from.transform.position).normalized;
            hit.SetAttacker(from);
            // The nearest creature is only named as the attacker: it makes no attack of its own,
            // and the damage is put on the player directly rather than arriving through a
            // creature's attack as in the game.
            Player.Damage(hit);
            Frame();
            Print($"{PrefabName(from.gameObject)} hurt the player for {Fmt(n)}: health {Fmt(before)} -> {Fmt(Player.GetHealth())}");
        }

        // ---------- World ----------

        private void GlobalKey(string[] a)
        {
            string key = Arg(a, 1, "KEY");
            ZoneSystem.instance.SetGlobalKey(key);
            Frame();
            Print($"global key {key} set");
        }

        private void Biome(string[] a)
        {
            string name = Arg(a, 1, "NAME");
            if (!Enum.TryParse(name, true, out Heightmap.Biome biome) || int.TryParse(name, out _))
                throw new HostError($"unknown biome '{name}' ({string.Join(", ", Enum.GetNames(typeof(Heightmap.Biome)))})");
            // In the game, a position's biome comes from the world's generation and has no setter;
            // here the biome at the player's position is simply overwritten, so the milestone and
            // native-biome code can be driven on demand.
            Heightmap.SetBiome(Player.transform.position, biome);
            Frame();
            Print($"biome here is {biome}");
        }

        private void Bed()
        {
            // The game only sets a spawn point when the player uses a bed, which also has its own
            // conditions; this command sets it straight at the player's position, with no bed
            // built or used.
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(Player.transform.position);
            Frame();
            Print($"bed spawn point set at {Fmt(Player.transform.position)}");
        }

        private void Lang(string[] a)
        {
            string name = Arg(a, 1, "NAME");
            Localization.instance.SetLanguage(name);
            Frame();
            Print($"language is {Localization.instance.GetSelectedLanguage()}");
        }

        private void Pause(bool pause)
        {
            if (pause)
                Game.Pause();
            else
                Game.Unpause();
            Frame();
            Print(pause ? "paused" : "unpaused");
        }

        private void Peer(string[] a)
        {
            string method = Arg(a, 1, "RPC ARGS...");
            object[] args = a.Skip(2).ToArray<object>();
            bool delivered;
            try
            {
                // The RPC layer converts each text to the type its handler registered with.
                delivered = ZRoutedRpc.instance.HandleRoutedRPC(OtherPeerId, method, args);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
                throw new HostError($"{method}: {e.Message}");
            }
            if (!delivered)
                throw new HostError($"no routed RPC '{method}' is registered");
            Frame();
            Print($"peer {OtherPeerId} called {method}");
        }

        private void Config(string[] a)
        {
            const string usage = "SECTION KEY VALUE";
            string section = Arg(a, 1, usage), key = Arg(a, 2, usage), value = Rest(a, 3, usage);
            ConfigEntryBase entry;
            try
            {
                entry = Norns.Plugin.Instance.Config[section, key];
            }
            catch (KeyNotFoundException)
            {
                throw new HostError($"no setting [{section}] {key}");
            }
            // As the configuration manager does: the text goes through the setting's own converter.
            entry.SetSerializedValue(value);
            Frame();
            Print($"[{section}] {key} = {entry.GetSerializedValue()}");
        }

        // ---------- Status ----------

        private void Status()
        {
            Player p = Player;
            PlayerClass cls = ClassSystem.GetClass(p);
            ClassSystem.GetLevelProgress(p, out int into, out int needed);
            var sb = new StringBuilder();
            string shown = ClassSystem.NameOf(cls);
            sb.AppendLine($"player {p.GetPlayerName()}, id {p.GetPlayerID()}, object {p.GetZDOID()}");
            sb.AppendLine($"class {cls}{(shown != cls.ToString() ? $" ({shown})" : "")}, level {ClassSystem.GetLevel(p)}, XP {ClassSystem.GetXp(p)}"
                          + (needed > 0 ? $" ({into}/{needed} to next level)" : " (max level)"));
            foreach (PlayerClass other in new[] { PlayerClass.Mage, PlayerClass.Berserker })
                if (other != cls && cls != PlayerClass.None)
                    sb.AppendLine($"other class {other}: level {ClassSystem.GetLevelForClass(p, other)}, XP {ClassSystem.GetXpForClass(p, other)}");
            if (cls == PlayerClass.Mage && ClassSystem.GetMageSpecialization(p) != MageSpecialization.None)
                sb.AppendLine($"specialization {ClassSystem.GetMageSpecialization(p)}");
            if (cls == PlayerClass.Berserker && ClassSystem.GetBerserkerSpecialization(p) != BerserkerSpecialization.None)
                sb.AppendLine($"specialization {ClassSystem.GetBerserkerSpecialization(p)}");
            sb.AppendLine((p.IsDead() ? "dead, " : "") + $"health {Fmt(p.GetHealth())}/{Fmt(p.GetMaxHealth())}, eitr {Fmt(p.GetEitr())}/{Fmt(p.GetMaxEitr())}, "
                          + $"stamina {Fmt(p.GetStamina())}/{Fmt(p.GetMaxStamina())}, fury {Fmt(BerserkerFury.Value)}/{Fmt(BerserkerFury.Maximum)}");
            sb.AppendLine($"speed {Fmt(p.GetRunSpeed())}");
            List<StatusEffect> effects = p.m_seman.GetStatusEffects();
            sb.AppendLine("effects: " + (effects.Count == 0 ? "none"
                : string.Join(", ", effects.Select(se => se.m_ttl > 0f ? $"{se.name} {Fmt(se.GetRemaningTime())}s" : se.name))));
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            sb.AppendLine("weapon: " + (weapon != null ? ItemName(weapon) : "none"));
            List<ItemDrop.ItemData> items = p.GetInventory().GetAllItems();
            sb.AppendLine("inventory: " + (items.Count == 0 ? "empty"
                : string.Join(", ", items.Select(it => $"{ItemName(it)} x{it.m_stack}{(it.m_equipped ? " (equipped)" : "")}"))));
            sb.AppendLine("creatures nearby:");
            foreach (Character c in Creatures().Where(c => Dist(c.transform.position) <= NearbyRange))
                sb.AppendLine($"  {Describe(c)} at {Fmt(c.transform.position)}, {Fmt(Dist(c.transform.position))} m"
                              + string.Concat(c.m_seman.GetStatusEffects().Select(se => ", " + se.name)));
            sb.AppendLine("pieces nearby:");
            foreach (Piece piece in Piece.s_allPieces.Where(x => Dist(x.transform.position) <= NearbyRange).OrderBy(x => Dist(x.transform.position)))
                sb.AppendLine($"  {PrefabName(piece.gameObject)} at {Fmt(piece.transform.position)}, {Fmt(Dist(piece.transform.position))} m");
            _out.Write(sb.ToString());
            Frame();
        }
    }
}
