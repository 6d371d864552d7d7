using System;
using UnityEngine;

namespace Norns
{
    // Single source of truth for "content tier": how dangerous the world is right
    // now. Derived from boss-defeat global keys.
    public static class Progression
    {
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking",
            "defeated_queen",
            "defeated_fader"
        };

        /// <summary>
        /// Indexed by tier 0–7. There are seven boss keys, so the clamp below never cuts a real
        /// count.
        /// </summary>
        private static readonly float[] TierMultiplier = { 1f, 1.5f, 2.2f, 3.2f, 4.5f, 6f, 7.5f, 9f };

        private static int _cachedTier = -1;
        private static float _cacheTime = -999f;

        public static int WorldTier()
        {
            // The tier is recounted at most once a second. The -1 starting value forces a count on
            // the first call.
            if (Time.time - _cacheTime < 1f && _cachedTier >= 0)
            {
                return _cachedTier;
            }

            // Bosses are counted in any order, so tier 3 means any three keys, not the first
            // three. Without a ZoneSystem the tier is 0.
            int kills = 0;
            if (ZoneSystem.instance != null)
            {
                foreach (string key in BossKeys)
                {
                    if (ZoneSystem.instance.GetGlobalKey(key))
                    {
                        kills++;
                    }
                }
            }

            _cachedTier = Mathf.Clamp(kills, 0, TierMultiplier.Length - 1);
            _cacheTime = Time.time;
            return _cachedTier;
        }

        // Level 1 hits at 55% of base, level 50 at 100%.
        public static float LevelRamp(int level)
        {
            // The level is clamped: level 25 gives 0.775, level 50 and above give 1.0, and level 0
            // or below gives 0.55.
            float t = Mathf.Clamp01(level / 50f);
            return 0.55f + 0.45f * t;
        }

        // Centralized outgoing ability damage: base × world tier × level ramp ×
        // rune ability multiplier × configured damage multiplier.
        public static float Dmg(float baseDamage, int level)
        {
            // For example, base 10 at tier 2 and level 25 gives 10 × 2.2 × 0.775 = 17.05, before
            // the rune and config multipliers.
            return baseDamage * TierMultiplier[WorldTier()] * LevelRamp(level)
                * RuneEffects.AbilityDamageMultiplier(Player.m_localPlayer)
                * NornsConfig.DamageMultiplier.Value;
        }
    }
}
