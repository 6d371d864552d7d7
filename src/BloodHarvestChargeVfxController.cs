/*
 * Drives a short charge effect. On enable it attaches to the right hand of the nearest player
 * within 4 m and plays its particles. Each frame it grows, spins, breathes and then collapses the
 * charge group and light, and destroys itself after Lifetime. Every enabled instance sits in a
 * shared static list, so CancelNearest can find the closest one and switch it to a fast fade.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns;

public sealed class BloodHarvestChargeVfxController : MonoBehaviour
{
    public Transform ChargeGroup;
    public Light ChargeLight;
    public float Lifetime = 1.28f;

    private Transform _hand;
    private float _startedAt;
    private bool _cancelled;
    /// <summary>
    /// Shared by all instances. OnEnable adds an entry and OnDisable removes it, and CancelNearest
    /// also prunes entries whose objects have been destroyed.
    /// </summary>
    private static readonly List<BloodHarvestChargeVfxController> Active = new();

    private void OnEnable()
    {
        // The hand is looked up only once, here. If no humanoid player stands within 4 m, it stays
        // null and the effect remains where it spawned.
        _hand = FindNearestRightHand(transform.position);
        _startedAt = Time.time;
        _cancelled = false;
        Active.Add(this);
        if (ChargeLight != null) ChargeLight.intensity = 0f;
        if (ChargeGroup != null)
            foreach (var particle in ChargeGroup.GetComponentsInChildren<ParticleSystem>(true)) particle.Play(true);
    }

    private void OnDisable()
    {
        Active.Remove(this);
    }

    private void Update()
    {
        var elapsed = Time.time - _startedAt;
        if (_hand != null) transform.position = _hand.position;
        // Grow eases from 0 to 1 over the first 0.22 s. Collapse eases from 0 to 1 between 0.92 s
        // and 1.20 s, so opacity reaches zero before the 1.28 s Lifetime ends.
        var grow = Smooth01(elapsed / 0.22f);
        var collapse = Smooth01((elapsed - 0.92f) / 0.28f);
        // Cancel resets _startedAt to 0, so elapsed becomes the full game clock. Once that clock
        // passes 0.25 s, 1 - elapsed*4 clamps to 0 and the group and light vanish on the next
        // frame.
        var opacity = _cancelled ? Mathf.Clamp01(1f - elapsed * 4f) : 1f - collapse;
        if (ChargeGroup != null)
        {
            var breathe = 0.94f + Mathf.Sin(elapsed * 8.4f) * 0.06f;
            ChargeGroup.localScale = Vector3.one * Mathf.Max(0.001f, grow * opacity * breathe);
            ChargeGroup.localRotation = Quaternion.Euler(0f, elapsed * 31f, 0f);
        }
        // The light multiplies grow and opacity by a term that rises from 0.12 to 0.46 as collapse
        // advances. For example, at collapse 0.5 it gives 0.5 * 0.29 = 0.145.
        if (ChargeLight != null) ChargeLight.intensity = grow * opacity * (0.12f + collapse * 0.34f);
        if (_cancelled || elapsed >= Lifetime) Destroy(gameObject, _cancelled ? 0.12f : 0.32f);
    }

    public void Cancel()
    {
        _cancelled = true;
        _startedAt = 0f;
        if (ChargeGroup != null)
            foreach (var particle in ChargeGroup.GetComponentsInChildren<ParticleSystem>(true)) particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    public static void CancelNearest(Vector3 position)
    {
        BloodHarvestChargeVfxController nearest = null;
        var distance = 4f;
        // The loop walks backwards so that RemoveAt on destroyed entries does not skip items.
        // Starting distance at 4 m means nothing farther away is ever cancelled.
        for (var i = Active.Count - 1; i >= 0; i--)
        {
            var item = Active[i];
            if (item == null) { Active.RemoveAt(i); continue; }
            var itemDistance = Vector3.Distance(item.transform.position, position);
            if (itemDistance >= distance) continue;
            distance = itemDistance;
            nearest = item;
        }
        nearest?.Cancel();
    }

    private static Transform FindNearestRightHand(Vector3 position)
    {
        Player nearest = null;
        var distance = 4f;
        foreach (var candidate in Player.GetAllPlayers())
        {
            if (candidate == null) continue;
            var candidateDistance = Vector3.Distance(position, candidate.transform.position);
            if (candidateDistance >= distance) continue;
            distance = candidateDistance;
            nearest = candidate;
        }
        if (nearest == null) return null;
        var animator = nearest.GetComponentInChildren<Animator>();
        return animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
    }

    /// <summary>
    /// Smoothstep computes 3v² − 2v³ on the clamped input. For example, 0.25 gives 0.15625 and 0.5
    /// gives 0.5.
    /// </summary>
    private static float Smooth01(float value)
    {
        value = Mathf.Clamp01(value);
        return value * value * (3f - 2f * value);
    }
}
