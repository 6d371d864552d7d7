/*
 * Places a burst effect at the impact center, starts its particles and animates a light. The light
 * adds a fast flash to a slower linear shockwave.
 */
using UnityEngine;

namespace Norns;

/// <summary>Non-looping blood burst VFX controller.</summary>
public sealed class RuptureVfxController : MonoBehaviour
{
    public Light BurstLight;

    private float _startedAt;

    public void Initialize(Vector3 center)
    {
        transform.position = center;
        _startedAt = Time.time;
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true)) particle.Play(true);
    }

    private void Update()
    {
        if (BurstLight == null) return;
        var age = Time.time - _startedAt;
        // At age 0 this gives 3.2 + 0.45 = 3.65. The flash is nearly gone by 0.5 s, and the
        // shockwave term reaches 0 at 1.1 s.
        var intensity = Mathf.Exp(-age * 9f) * 3.2f;
        var shockwave = Mathf.Clamp01(1f - age / 1.1f) * 0.45f;
        BurstLight.intensity = intensity + shockwave;
    }
}
