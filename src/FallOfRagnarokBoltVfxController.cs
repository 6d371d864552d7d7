/*
 * Drives a one-shot bolt that flies from a start point to a target while a warning marker sits on
 * the ground at the target. OnEnable collects the particle systems under both groups, clears them
 * and darkens the light. Initialize then places and aims both groups and starts their particles.
 * Update moves the travel group along an eased path and flickers the light; when progress reaches
 * 1 it stops emission, darkens the light and schedules destruction. If Initialize is not called
 * within 0.25 seconds of enabling, the object destroys itself.
 */
using UnityEngine;

namespace Norns
{
    public sealed class FallOfRagnarokBoltVfxController : MonoBehaviour
    {
        public Transform TravelGroup;
        public Transform GroundWarningGroup;
        public Light BoltLight;

        private ParticleSystem[] _travelParticles;
        private ParticleSystem[] _warningParticles;
        private Vector3 _from;
        private Vector3 _to;
        private float _duration;
        private float _startedAt;
        private bool _initialized;

        private void OnEnable()
        {
            _travelParticles = ParticlesUnder(TravelGroup);
            _warningParticles = ParticlesUnder(GroundWarningGroup);
            StopAndClear(_travelParticles);
            StopAndClear(_warningParticles);
            _startedAt = Time.time;
            _initialized = false;

            if (BoltLight != null) BoltLight.intensity = 0f;
        }

        public void Initialize(Vector3 from, Vector3 to, float duration)
        {
            _from = from;
            _to = to;
            // The 0.05 second floor keeps the division in Update from using zero or a negative
            // duration, so progress always climbs to 1.
            _duration = Mathf.Max(0.05f, duration);
            _startedAt = Time.time;
            _initialized = true;

            Vector3 direction = (_to - _from).normalized;
            TravelGroup.position = _from;
            TravelGroup.rotation = Quaternion.LookRotation(direction, Vector3.up);
            // The marker is lifted 0.07 above the target, and the 90 degree pitch turns the
            // group's forward axis straight down so it lies flat on the ground.
            GroundWarningGroup.position = _to + Vector3.up * 0.07f;
            GroundWarningGroup.rotation = Quaternion.Euler(90f, 0f, 0f);

            Play(_travelParticles);
            Play(_warningParticles);
        }

        private void Update()
        {
            if (!_initialized)
            {
                // An instance that was enabled but never given a path removes itself after a
                // quarter second instead of lingering.
                if (Time.time - _startedAt > 0.25f)
                    Destroy(gameObject);
                return;
            }

            float elapsed = Time.time - _startedAt;
            float progress = Mathf.Clamp01(elapsed / _duration);
            // Smoothstep easing starts and ends slowly: progress 0.25 gives 0.15625, 0.5 gives
            // 0.5, and 1 gives 1.
            float eased = progress * progress * (3f - 2f * progress);

            // The path ends 0.12 above the target, just over the warning marker at 0.07.
            TravelGroup.position = Vector3.LerpUnclamped(_from, _to + Vector3.up * 0.12f, eased);

            if (BoltLight != null)
            {
                // The light reaches full strength after 12% of the flight; the sine flicker of
                // ±0.13 keeps it between 1.12 and 1.38 after that.
                float fadeIn = Smooth01(progress / 0.12f);
                float flicker = Mathf.Sin(elapsed * 51f) * 0.13f;
                BoltLight.intensity = fadeIn * Mathf.Max(0f, 1.25f + flicker);
            }

            if (progress >= 1f)
            {
                foreach (ParticleSystem particle in _travelParticles)
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                foreach (ParticleSystem particle in _warningParticles)
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (BoltLight != null) BoltLight.intensity = 0f;
                // StopEmitting lets live particles finish during the 0.72 second delay, and
                // disabling the component stops Update, so this block runs only once.
                Destroy(gameObject, 0.72f);
                enabled = false;
            }
        }

        private static ParticleSystem[] ParticlesUnder(Transform group)
        {
            return group == null ? new ParticleSystem[0]
                : group.GetComponentsInChildren<ParticleSystem>(true);
        }

        private static void Play(ParticleSystem[] systems)
        {
            foreach (ParticleSystem system in systems) system.Play(true);
        }

        private static void StopAndClear(ParticleSystem[] systems)
        {
            foreach (ParticleSystem system in systems)
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}
