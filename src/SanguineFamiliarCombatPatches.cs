/*
 * Two Harmony patches on Character damage handling turn a familiar's hits into its stored damage
 * and report how much health those hits remove. Before Damage runs, a hit whose attacker carries
 * SanguineFamiliarBehaviour gets its damage replaced. Around RPC_Damage, the prefix records the
 * target's health and the familiar's OwnerId, and the postfix sends the measured loss to
 * SanguineFamiliar.ReportDrain.
 */
using HarmonyLib;
using UnityEngine;

namespace Norns;

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class SanguineFamiliarOutgoingDamagePatch
{
    private static void Prefix(HitData hit)
    {
        if (hit == null)
            return;

        Character attacker = hit.GetAttacker();
        SanguineFamiliarBehaviour familiar = attacker != null
            ? attacker.GetComponent<SanguineFamiliarBehaviour>()
            : null;
        if (familiar == null)
            return;

        // Replacing the whole struct zeroes every other damage type, so the hit deals only
        // StoredDamage, as pierce.
        hit.m_damage = new HitData.DamageTypes
        {
            m_pierce = familiar.StoredDamage
        };
        hit.m_skill = Skills.SkillType.BloodMagic;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class SanguineFamiliarDrainWitnessPatch
{
    private struct DrainState
    {
        public Character Target;
        public float HealthBefore;
        public long OwnerId;
    }

    private static void Prefix(Character __instance, HitData hit, out DrainState __state)
    {
        __state = default;
        // Only the instance that owns the character's network view measures health, so a drain is
        // reported once rather than per peer; a default state makes the postfix do nothing.
        if (__instance == null || hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner())
            return;

        Character attacker = hit.GetAttacker();
        SanguineFamiliarBehaviour familiar = attacker != null
            ? attacker.GetComponent<SanguineFamiliarBehaviour>()
            : null;
        if (familiar == null || familiar.OwnerId == 0L)
            return;

        __state.Target = __instance;
        __state.HealthBefore = __instance.GetHealth();
        __state.OwnerId = familiar.OwnerId;
    }

    private static void Postfix(DrainState __state)
    {
        if (__state.Target == null || __state.OwnerId == 0L)
            return;

        // The clamp keeps the report between zero and the prior health: 40 before and 55 after,
        // from healing, reports 0.
        float damageRecorded = Mathf.Clamp(
            __state.HealthBefore - __state.Target.GetHealth(),
            0f,
            __state.HealthBefore
        );
        SanguineFamiliar.ReportDrain(__state.OwnerId, damageRecorded);
    }
}
