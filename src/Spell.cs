using System;
using UnityEngine;

namespace Norns;

/// <summary>
/// A single castable ability. Each player's bar holds five core slots plus one
/// progression spell from the chosen specialization.
/// </summary>
public class Spell
{
    /// <summary>Number of core ability slots.</summary>
    public const int CoreSlotCount = 5;

    /// <summary>Total length of the player's ability roster.</summary>
    public const int SlotCount = CoreSlotCount + 1;

    public string Id;
    /// <summary>Optional icon stem; when null the spell's <c>Id</c> is used.</summary>
    public string IconStem;
    /// <summary>
    /// Looks up the key "spell_&lt;Id&gt;_name".
    /// </summary>
    public string Name => Loc.T("spell_" + Id + "_name");
    /// <summary>The spell's tooltip flavor line, resolved per language.</summary>
    public string Flavor => Loc.T("spell_" + Id + "_flavor");
    /// <summary>The sprite stem this spell shows: <c>IconStem</c> if set, otherwise <c>Id</c>.</summary>
    public string Icon => IconStem ?? Id;
    public int UnlockLevel;
    public float Cooldown;
    /// <summary>Which resource pool this spell spends.</summary>
    public AbilityResource Resource;
    /// <summary>Resource spent on the baseline cast.</summary>
    public float ResourceCost;
    /// <summary>Baseline cast time.</summary>
    public float CastTime;
    public bool HoldChannelPose;
    public FxKind? ChannelFx;
    public FxKind? ChannelCancelFx;
    public float BaseDamage;
    public string CastTrigger;
    public string CastEmote;
    public string ChannelEmote;
    public Func<Player, string> BlockReason;
    /// <summary>Build the tooltip line.</summary>
    public Func<int, string> Describe;
    /// <summary>Execute the spell.</summary>
    public Action<Player, int> Cast;

    /// <summary>
    /// Any class without a roster gets an empty array.
    /// </summary>
    public static Spell[] RosterFor(PlayerClass cls)
    {
        return cls switch
        {
            PlayerClass.Mage => MageClass.Spells,
            PlayerClass.Berserker => BerserkerClass.Spells,
            _ => Array.Empty<Spell>()
        };
    }

    /// <summary>
    /// The base (pre-specialization) spell a class carries at a core slot, or
    /// null when the index is outside the class roster.
    /// </summary>
    public static Spell Slot(PlayerClass cls, int index)
    {
        var roster = RosterFor(cls);
        // Returns null for negative indices as well as indices past the end.
        return index < 0 || index >= roster.Length ? null : roster[index];
    }

    /// <summary>
    /// The spell occupying a slot for this player: core slots resolve through
    /// the player's specialization's <c>CoreSpellFor</c>, and the last slot is
    /// the specialization's own spell.
    /// </summary>
    public static Spell Slot(Player player, int index)
    {
        if (player == null || index < 0 || index >= SlotCount) return null;
        if (index < CoreSlotCount)
        {
            // This can be null when the class roster is shorter than index, and it is still passed
            // to CoreSpellFor.
            var baseSpell = Slot(ClassSystem.GetClass(player), index);
            return ClassSystem.GetClass(player) switch
            {
                PlayerClass.Mage => MageSpecializations.CoreSpellFor(player, index, baseSpell),
                PlayerClass.Berserker => BerserkerSpecializations.CoreSpellFor(player, index, baseSpell),
                _ => baseSpell
            };
        }
        // Only index CoreSlotCount reaches here. Classes without specializations get null.
        return ClassSystem.GetClass(player) switch
        {
            PlayerClass.Mage => MageSpecializations.SpellFor(ClassSystem.GetMageSpecialization(player)),
            PlayerClass.Berserker => BerserkerSpecializations.SpellFor(ClassSystem.GetBerserkerSpecialization(player)),
            _ => null
        };
    }

    /// <summary>
    /// The player-aware ordered roster: <see cref="Slot(Player,int)"/> for each slot.
    /// </summary>
    public static Spell[] RosterFor(Player player)
    {
        // Always SlotCount long. A null player yields all nulls.
        var roster = new Spell[SlotCount];
        if (player == null) return roster;
        var baseRoster = RosterFor(ClassSystem.GetClass(player));
        // Core slots past the class roster length stay null.
        for (int i = 0; i < baseRoster.Length && i < CoreSlotCount; i++) roster[i] = Slot(player, i);
        roster[CoreSlotCount] = Slot(player, CoreSlotCount);
        return roster;
    }

    /// <summary>
    /// Any resource other than Fury is shown as eitr.
    /// </summary>
    public string ResourceName => Loc.T(Resource == AbilityResource.Fury ? "resource_fury" : "resource_eitr");
    public string ResourceShort => Loc.T(Resource == AbilityResource.Fury ? "resource_fury_short" : "resource_eitr_short");

    /// <summary>
    /// The specialization adjustment is applied first, and the rune adjustment works on its result.
    /// </summary>
    public float ResourceCostFor(Player player) => RuneEffects.ResourceCost(player, MageSpecializationEffects.ResourceCost(player, this));
    public float CastTimeFor(Player player) => RuneEffects.CastTime(player, MageSpecializationEffects.CastTime(player, this));
    public float CooldownFor(Player player) => RuneEffects.Cooldown(player, Cooldown);

    public static Spell UnlockedAt(PlayerClass cls, int level)
    {
        // Searches only the base roster and returns the first spell whose level matches exactly.
        foreach (var spell in RosterFor(cls))
            if (spell.UnlockLevel == level) return spell;
        return null;
    }
}
