using HarmonyLib;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Kill experience. The client that owns a creature writes the ids of the players who hit it,
    /// themselves or through their summons, comma-joined on the creature's ZDO, so the list follows
    /// the creature if ownership moves. On death the owner prices the kill once and shares it.
    /// </summary>
    public static class XpPatches
    {
        private const string ContributorsKey = "norns_xp_contributors";

        /// <summary>
        /// The sender credits itself here with remote false; every other client gets the same call
        /// from the Norns_Kill RPC, which drops the sender's own copy, so each kill counts once.
        /// </summary>
        public static void AwardLocal(Vector3 pos, int xp, string contributors, string enemyDescriptor, int nativeBiome, bool remote)
        {
            Player player = Player.m_localPlayer;
            if (player == null || xp <= 0 || !IsContributor(contributors, player.GetPlayerID()) || !ClassSystem.HasClass(player))
                return;

            // Full XP up to the native biome's full-XP level, then linearly down to nothing
            // FadeLevels later: with FadeLevels 5, a Meadows kill pays 60% at level 12 and 0 at 15.
            int over = ClassSystem.GetLevel(player) - EnemyXpCatalog.FullXpLevel((Heightmap.Biome)nativeBiome);
            float fade = Mathf.Clamp01(1f - (float)over / EnemyXpCatalog.FadeLevels);
            int gain = Mathf.RoundToInt(xp * fade * NornsConfig.KillXpMultiplier.Value);
            if (gain <= 0)
                return;
            Plugin.Log.LogInfo($"Uccisione {enemyDescriptor} ({(remote ? "remota" : "locale")}): {xp} XP -> {gain} XP");
            XpSystem.Gain(player, gain);
        }

        private static bool IsContributor(string contributors, long playerId)
        {
            if (string.IsNullOrEmpty(contributors))
                return false;
            foreach (string id in contributors.Split(','))
            {
                if (long.TryParse(id, out long parsed) && parsed == playerId)
                    return true;
            }
            return false;
        }

        /// <summary>The player credited for a hit: the attacker itself, or the owner of a Norns summon.</summary>
        private static long ContributorId(Character attacker)
        {
            if (attacker == null)
                return 0L;
            if (attacker is Player player)
                return player.GetPlayerID();
            SanguineFamiliarBehaviour familiar = attacker.GetComponent<SanguineFamiliarBehaviour>();
            if (familiar != null)
                return familiar.OwnerId;
            RisenThrallBehaviour thrall = attacker.GetComponent<RisenThrallBehaviour>();
            if (thrall != null)
                return thrall.OwnerId;
            WarbandSpiritBehaviour spirit = attacker.GetComponent<WarbandSpiritBehaviour>();
            return spirit != null ? spirit.OwnerId : 0L;
        }

        internal static void RememberHit(Character target, HitData hit)
        {
            if (hit == null || !EnemyXpCatalog.IsEligible(target) || !IsOwned(target))
                return;
            long id = ContributorId(hit.GetAttacker());
            if (id == 0L)
                return;
            ZDO zdo = target.m_nview.GetZDO();
            string list = zdo.GetString(ContributorsKey, string.Empty);
            if (IsContributor(list, id))
                return;
            zdo.Set(ContributorsKey, list.Length == 0 ? id.ToString() : list + "," + id);
        }

        internal static void OnKilled(Character character)
        {
            if (character == null || !IsOwned(character))
                return;
            ZDO zdo = character.m_nview.GetZDO();
            string contributors = zdo.GetString(ContributorsKey, string.Empty);
            if (contributors.Length == 0)
                return;
            // Cleared first, so a second death call on the same creature pays nothing.
            zdo.Set(ContributorsKey, string.Empty);

            Vector3 pos = character.transform.position;
            string prefab = character.m_nview.GetPrefabName();
            // Creatures outside the catalogue's table belong to the biome they die in.
            Heightmap.Biome nativeBiome = EnemyXpCatalog.NativeBiome(prefab, Heightmap.FindBiome(pos));
            int xp = EnemyXpCatalog.Reward(character, nativeBiome);
            if (xp <= 0)
                return;

            Network.BroadcastKill(pos, xp, contributors, prefab, (int)nativeBiome);
            AwardLocal(pos, xp, contributors, prefab, (int)nativeBiome, false);
        }

        private static bool IsOwned(Character character)
        {
            return character.m_nview != null && character.m_nview.IsValid() && character.m_nview.IsOwner();
        }
    }

    /// <summary>
    /// Runs before the damage is applied, so the killing blow is recorded before OnDeath fires
    /// inside the same call.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class XpDamageWitnessPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            XpPatches.RememberHit(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class XpDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            XpPatches.OnKilled(__instance);
        }
    }
}
