/*
 * Plain data types describing a rune: its identity, rank and tier, an optional elemental rider,
 * crafting requirements, and a set of additive stat modifiers. Display text is not stored. Name,
 * Title, Flavor and Effect are looked up on every access through Loc, using keys built from Id.
 * RuneModifiers.Accumulate lets a caller sum several modifier sets, each weighted by a scale.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Norns
{
    public struct RuneRider
    {
        public RuneElement Element;
        public RuneRiderScope Scope;
        public float Fraction;

        /// <summary>
        /// A rider counts only when both Element and Scope are set and Fraction exceeds 0.0001, so
        /// a fraction like 0.00005 is treated as no rider.
        /// </summary>
        public bool IsActive => Element != RuneElement.None && Scope != RuneRiderScope.None && Fraction > 0.0001f;
    }

    public struct RuneRequirement
    {
        public string Prefab;
        public int Amount;

        public RuneRequirement(string prefab, int amount)
        {
            Prefab = prefab;
            Amount = amount;
        }
    }

    public struct RuneModifiers
    {
        public float AbilityDamage;
        public float MeleeDamage;
        public float ResourceCost;
        public float Cooldown;
        public float CastTime;
        public float Radius;
        public float IncomingDamage;
        public float Armor;
        public float EitrRegen;
        public float HealthRegen;
        public float StaminaRegen;
        public float FuryGain;
        public float FuryDecay;

        /// <summary>
        /// Adds each of the thirteen fields of other, times scale, into this struct. For example,
        /// Cooldown -0.1 with scale 0.5 adds -0.05. Because this is a struct method, the sums land
        /// only on the variable it is called on, never on a temporary copy.
        /// </summary>
        public void Accumulate(RuneModifiers other, float scale)
        {
            AbilityDamage += other.AbilityDamage * scale;
            MeleeDamage += other.MeleeDamage * scale;
            ResourceCost += other.ResourceCost * scale;
            Cooldown += other.Cooldown * scale;
            CastTime += other.CastTime * scale;
            Radius += other.Radius * scale;
            IncomingDamage += other.IncomingDamage * scale;
            Armor += other.Armor * scale;
            EitrRegen += other.EitrRegen * scale;
            HealthRegen += other.HealthRegen * scale;
            StaminaRegen += other.StaminaRegen * scale;
            FuryGain += other.FuryGain * scale;
            FuryDecay += other.FuryDecay * scale;
        }
    }

    public sealed class RuneDefinition
    {
        public string Id;
        public PlayerClass Class;
        public RuneRank Rank;
        public int Tier;
        public string BossKey;
        /// <summary>
        /// Keys follow "rune_" + Id + a suffix and are resolved on each read, so changing Id or the
        /// active language changes the text at once.
        /// </summary>
        public string Name => Loc.T("rune_" + Id + "_name");
        public string Title => Loc.T("rune_" + Id + "_title");
        public string Flavor => Loc.T("rune_" + Id + "_flavor");
        /// <summary>
        /// EffectArgs fills the placeholders of the effect string. It and Requirements start as
        /// empty arrays rather than null.
        /// </summary>
        public string Effect => Loc.F("rune_" + Id + "_effect", EffectArgs);
        public string BossName => RuneCatalog.BossNameForTier(Tier);
        public object[] EffectArgs = Array.Empty<object>();
        public int Glyph;
        public RuneMajor Major;
        public RuneModifiers Modifiers;
        public RuneCondition Condition;
        public RuneRequirement[] Requirements = Array.Empty<RuneRequirement>();
        public RuneRider Rider;
    }
}
