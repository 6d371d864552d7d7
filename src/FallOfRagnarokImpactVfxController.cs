/*
 * Plays a self-timed impact burst: on enable it restarts every child particle system and turns the
 * light on at zero, then Update shapes the light as a fast exponential flash plus a linear glow
 * over the first 0.62 seconds and destroys the object once Lifetime has passed.
 */
using UnityEngine;

namespace Norns
{
    public sealed class FallOfRagnarokImpactVfxController : MonoBehaviour
    {
        public Light ImpactLight;
        public float Lifetime = 2.35f;

        private float _startedAt;

        private void OnEnable()
        {
            _startedAt = Time.time;
            foreach (ParticleSystem particle in GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.Play(true);
            }
            if (ImpactLight != null)
            {
                ImpactLight.enabled = true;
                ImpactLight.intensity = 0f;
            }
        }

        private void Update()
        {
            float elapsed = Time.time - _startedAt;
            if (ImpactLight != null)
            {
                if (elapsed < 0.62f)
                {
                    // At 0 s the light is 3.4 + 0.28 = 3.68; at 0.3 s the flash is about 0.069 and
                    // the glow about 0.145, giving roughly 0.21.
                    float flash = Mathf.Exp(-elapsed * 13f) * 3.4f;
                    float trailingGlow = Mathf.Clamp01(1f - elapsed / 0.62f) * 0.28f;
                    ImpactLight.intensity = flash + trailingGlow;
                }
                else
                {
                    ImpactLight.intensity = 0f;
                    // Past 0.62 s the light is switched off as well as zeroed, and it stays off
                    // for the rest of Lifetime.
                    ImpactLight.enabled = false;
                }
            }
            if (elapsed >= Lifetime) Destroy(gameObject);
        }
    }
}
