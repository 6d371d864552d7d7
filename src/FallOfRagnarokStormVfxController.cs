/*
 * Plays a storm effect: it restarts three particle groups on enable and yaws the sky group slowly.
 * The light ramps up over 0.42 s and fades over the last 0.72 s before Lifetime. The object is
 * destroyed 1.35 s after the light reaches zero.
 */
using UnityEngine;

namespace Norns
{
    public sealed class FallOfRagnarokStormVfxController : MonoBehaviour
    {
        public Transform SkyOmenGroup;
        public Transform GroundReadabilityGroup;
        public Transform AtmosphereGroup;
        public Light StormLight;
        public float Lifetime = 5.23f;
        private float _startedAt;

        private void OnEnable()
        {
            _startedAt = Time.time;
            Play(SkyOmenGroup);
            Play(GroundReadabilityGroup);
            Play(AtmosphereGroup);
            if (StormLight != null) StormLight.intensity = 0f;
        }

        private void Update()
        {
            float age = Time.time - _startedAt;
            float remaining = Lifetime - age;
            float build = Smooth01(age / 0.42f);
            // After Lifetime the remaining time is negative, so the fade and the light stay at 0.
            float fade = Smooth01(Mathf.Clamp01(remaining / 0.72f));
            if (SkyOmenGroup != null)
            {
                // About 3.2° per second of yaw plus a sine wobble of ±1.8°.
                SkyOmenGroup.localRotation = Quaternion.Euler(0f, age * 3.2f + Mathf.Sin(age * 0.72f) * 1.8f, 0f);
            }
            if (StormLight != null)
            {
                float flicker = 0.88f + Mathf.Sin(age * 3.4f) * 0.12f;
                StormLight.intensity = build * fade * 0.42f * flicker;
            }
            if (age >= Lifetime + 1.35f) Destroy(gameObject);
        }

        private static void Play(Transform group)
        {
            if (group == null) return;
            // The true argument includes inactive children, so every particle system in the group
            // is reset and started.
            foreach (ParticleSystem particle in group.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.Play(true);
            }
        }

        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}
