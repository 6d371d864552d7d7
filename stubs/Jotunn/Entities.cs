// Replacement for the Jotunn modding library: the custom items, pieces, creatures, prefabs, status effects and texts.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            ItemConfig = itemConfig;
            if (ItemDrop != null) itemConfig.Apply(ItemDrop);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
    }

    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            PieceConfig = pieceConfig;
            if (Piece != null) pieceConfig.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }

    public class CustomCreature
    {
        /// <summary>
        /// fixReference is ignored here, as in CustomPrefab and CustomStatusEffect; in Jotunn it
        /// makes the prefab's mock references get resolved to the game's real assets when it is
        /// registered.
        /// </summary>
        public CustomCreature(GameObject creaturePrefab, bool fixReference) { Prefab = creaturePrefab; }
        public GameObject Prefab { get; }
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
        public StatusEffect StatusEffect { get; }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (!_languages.TryGetValue(language, out Dictionary<string, string> words))
                _languages[language] = words = new Dictionary<string, string>();
            foreach (var word in translations) words[word.Key] = word.Value;
            LocalizationManager.Instance.Apply();
        }

        // The English words overlaid with those of the language.
        internal IEnumerable<KeyValuePair<string, string>> Words(string language)
        {
            var result = new Dictionary<string, string>();
            foreach (string name in new[] { "English", language })
                if (name != null && _languages.TryGetValue(name, out Dictionary<string, string> words))
                    foreach (var word in words) result[word.Key] = word.Value;
            return result;
        }
    }
}
