/*
 * Builds a summonable spirit creature from a clone of the friendly skeleton once vanilla creatures
 * are available. The clone is renamed, its drops are cleared, its Tameable components are removed
 * and WarbandSpiritBehaviour is added. Register hooks Create once, and Create unhooks itself
 * before building. Unlike the portal, Shutdown keeps _prefab, so a later Create returns at once.
 * Summon places count spirits in a fan in front of the caster and binds each to the caster with
 * damage and duration. DismissOwned and CountOwnedNear scan every active WarbandSpiritBehaviour
 * and match by OwnerId.
 */
using System;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Norns
{
    public static class WarbandSpirit
    {
        public const string PrefabName = "Norns_WarbandSpirit";
        internal const string OwnerKey = "norns_warband_owner";
        internal const string DamageKey = "norns_warband_damage";
        internal const string ExpiryKey = "norns_warband_expiry";
        public const float TauntRadius = 14f;
        private const float TauntInterval = 1.2f;
        private static GameObject _prefab;
        private static bool _hooked;

        public static void Register()
        {
            if (_hooked) return;
            _hooked = true;
            CreatureManager.OnVanillaCreaturesAvailable += Create;
        }

        public static void Shutdown()
        {
            if (_hooked) CreatureManager.OnVanillaCreaturesAvailable -= Create;
            _hooked = false;
        }

        private static void Create()
        {
            // Unhooking first keeps later raises of the event from calling Create again.
            CreatureManager.OnVanillaCreaturesAvailable -= Create;
            _hooked = false;
            // An existing prefab is reused and nothing is rebuilt.
            if (_prefab != null) return;
            try
            {
                _prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Skeleton_Friendly");
                if (_prefab == null) { Plugin.Log.LogError("Prefab base Skeleton_Friendly non trovato."); return; }
                Character character = _prefab.GetComponent<Character>();
                if (character != null) character.m_name = Loc.Token("creature_warband_spirit");
                CharacterDrop drop = _prefab.GetComponent<CharacterDrop>();
                if (drop != null && drop.m_drops != null) drop.m_drops.Clear();
                foreach (Tameable tameable in _prefab.GetComponentsInChildren<Tameable>(true))
                    UnityEngine.Object.DestroyImmediate(tameable);
                _prefab.AddComponent<WarbandSpiritBehaviour>();
                // _prefab is already set at this point, so Ready reports true even when
                // AddCreature returns false.
                if (!CreatureManager.Instance.AddCreature(new CustomCreature(_prefab, true)))
                    Plugin.Log.LogError("Jotunn ha rifiutato il Warband Spirit.");
                else
                    Plugin.Log.LogInfo("Warband Spirit registrato.");
            }
            catch (Exception e) { Plugin.Log.LogError($"Registrazione Warband Spirit fallita: {e}"); }
        }

        public static bool Ready => _prefab != null;

        /// <summary>
        /// Exposes the 1.2 s taunt interval read-only.
        /// </summary>
        internal static float Interval => TauntInterval;

        public static void Summon(Player owner, int count, float damage, float duration)
        {
            if (owner == null || _prefab == null) return;
            Vector3 forward = owner.transform.forward;
            for (int i = 0; i < count; i++)
            {
                // Angles are centred on the caster's facing and 42 degrees apart: 3 spirits get
                // -42, 0 and 42, 2 get -21 and 21, and 1 gets 0. A count of 0 or less spawns
                // nothing.
                float angle = (i - (count - 1) * 0.5f) * 42f;
                // Each spot is 2.1 units out along the rotated facing, passed through
                // Effects.SurfacePoint and raised 0.1. Every spirit faces the caster's forward.
                Vector3 offset = Quaternion.Euler(0, angle, 0) * forward * 2.1f, pos = Effects.SurfacePoint(owner.transform.position + offset) + Vector3.up * 0.1f;
                GameObject spirit = UnityEngine.Object.Instantiate(_prefab, pos, Quaternion.LookRotation(forward, Vector3.up));
                spirit.GetComponent<WarbandSpiritBehaviour>()?.Bind(owner, damage, duration);
            }
        }

        public static void DismissOwned(Player owner)
        {
            if (owner == null) return;
            long id = owner.GetPlayerID();
            // FindObjectsByType skips inactive objects by default, so only active spirits are
            // dismissed.
            foreach (WarbandSpiritBehaviour spirit in UnityEngine.Object.FindObjectsByType<WarbandSpiritBehaviour>(FindObjectsSortMode.None))
                if (spirit != null && spirit.OwnerId == id) spirit.DismissIfOwner();
        }

        public static int CountOwnedNear(Player owner, Vector3 center, float radius)
        {
            if (owner == null) return 0;
            long id = owner.GetPlayerID();
            // Comparing squared distances avoids a square root. Spirits exactly on the radius are
            // counted.
            float squared = radius * radius;
            int count = 0;
            foreach (WarbandSpiritBehaviour spirit in UnityEngine.Object.FindObjectsByType<WarbandSpiritBehaviour>(FindObjectsSortMode.None))
                if (spirit != null && spirit.OwnerId == id
                    && (spirit.transform.position - center).sqrMagnitude <= squared) count++;
            return count;
        }
    }
}
