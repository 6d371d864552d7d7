// Replacement for the Jotunn modding library: the managers that put custom content into the game's databases.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>
        /// A plain static field where Jotunn declares a static event, so assigning a handler with =
        /// silently drops earlier ones instead of failing to compile, and the same holds for
        /// OnVanillaCreaturesAvailable and OnPiecesRegistered.
        /// </summary>
        public static Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _created = new Dictionary<string, GameObject>();
        private readonly List<CustomPrefab> _prefabs = new List<CustomPrefab>();
        private GameObject _holder;

        // Clones live under an inactive holder, so they stay templates: no Awake runs on them.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Main.Log.LogWarning($"Failed to clone {name}: base prefab {baseName} not found");
                return null;
            }
            if (_holder == null)
            {
                _holder = new GameObject("JotunnPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, _holder.transform);
            clone.name = name;
            _created[name] = clone;
            return clone;
        }

        // Custom clones first, then the game's ZNetScene and ObjectDB.
        public GameObject GetPrefab(string name)
        {
            if (_created.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        public bool AddPrefab(CustomPrefab prefab)
        {
            if (prefab.Prefab == null || _prefabs.Any(p => p.Prefab.name == prefab.Prefab.name)) return false;
            _prefabs.Add(prefab);
            if (Main.IsLive) Main.AddToScene(prefab.Prefab);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomPrefab prefab in _prefabs) Main.AddToScene(prefab.Prefab);
        }
    }

    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();

        public static Action OnVanillaCreaturesAvailable;

        private readonly List<CustomCreature> _creatures = new List<CustomCreature>();

        public bool AddCreature(CustomCreature creature)
        {
            if (creature.Prefab == null || _creatures.Any(c => c.Prefab.name == creature.Prefab.name)) return false;
            _creatures.Add(creature);
            if (Main.IsLive) Main.AddToScene(creature.Prefab);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomCreature creature in _creatures) Main.AddToScene(creature.Prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem item)
        {
            if (item.ItemPrefab == null || item.ItemDrop == null || _items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            _items.Add(item);
            if (Main.IsLive) Register(item);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            if (effect.StatusEffect == null || _effects.Any(e => e.StatusEffect.name == effect.StatusEffect.name)) return false;
            _effects.Add(effect);
            if (Main.IsLive) Register(effect);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomStatusEffect effect in _effects) Register(effect);
            foreach (CustomItem item in _items) Register(item);
        }

        private static void Register(CustomStatusEffect effect)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }

        // The item prefab goes into ObjectDB and ZNetScene; its recipe, rebuilt against the live
        // database, replaces any earlier one of the same name.
        private static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            db.UpdateRegisters();
            Main.AddToScene(item.ItemPrefab);
            if (item.ItemConfig.Requirements == null) return;
            Recipe recipe = item.ItemConfig.BuildRecipe(item.ItemDrop);
            db.m_recipes.RemoveAll(r => r != null && r.name == recipe.name);
            db.m_recipes.Add(recipe);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public static Action OnPiecesRegistered;

        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece piece)
        {
            if (piece.PiecePrefab == null || piece.Piece == null || _pieces.Any(p => p.PiecePrefab.name == piece.PiecePrefab.name)) return false;
            _pieces.Add(piece);
            if (Main.IsLive) Register(piece);
            return true;
        }

        // A piece table by its own name or by the name of the tool that carries it ("Hammer").
        public PieceTable GetPieceTable(string name)
        {
            if (ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name)) return table;
            }
            return null;
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece piece in _pieces) Register(piece);
        }

        private void Register(CustomPiece piece)
        {
            PieceTable table = GetPieceTable(piece.PieceConfig.PieceTable);
            if (table == null)
            {
                Main.Log.LogWarning($"Piece table {piece.PieceConfig.PieceTable} not found for {piece.PiecePrefab.name}");
                return;
            }
            piece.PieceConfig.ApplyRequirements(piece.Piece);
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            Main.AddToScene(piece.PiecePrefab);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;

        // Hands the words of the game's selected language (English where it has none) to Localization.
        public void Apply()
        {
            Localization loc = Localization.instance;
            if (loc == null) return;
            foreach (var word in _localization.Words(loc.GetSelectedLanguage())) loc.AddWord(word.Key, word.Value);
            loc.m_cache.EvictAll();
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        private static int _blockCount;

        // The game's own fonts; the stand-in engine has none, so the callers fall back to theirs.
        public Font Norse, NorseBold, AveriaSerif, AveriaSerifBold;

        public static bool IsInputBlocked => _blockCount > 0;

        // Every BlockInput(true) needs its BlockInput(false) before the game takes input again.
        public static void BlockInput(bool block) => _blockCount = Math.Max(0, _blockCount + (block ? 1 : -1));
    }
}
