/*
 * Animates a projectile from a start point to a target over a set duration, then switches into an
 * impact phase. OnEnable collects and clears the travel, impact and residual particles and darkens
 * the light. Initialize aims the object, sizes the surface particle lifetime to the flight and
 * starts the travel particles. During flight Update moves the object linearly and keeps the
 * surface group oriented. At progress 1, Impact stops travel emission, starts the impact and
 * residual particles and can add the game's fire explosion and sound. After that, Update only
 * decays the light until ImpactLifetime ends. An instance that is never initialized destroys
 * itself after 0.25 seconds.
 */
using UnityEngine;

namespace Norns
{
    public sealed class FireballVfxController : MonoBehaviour
    {
        public Transform TravelGroup;
        public Transform SurfaceFacingGroup;
        public Transform ImpactGroup;
        public Transform ResidualGroup;
        public ParticleSystem FireballSurface;
        public Light EffectLight;
        /// <summary>
        /// Seconds after impact before the object is destroyed; the light curve is mostly spent by
        /// 0.58 s.
        /// </summary>
        public float ImpactLifetime = 0.82f;
        /// <summary>
        /// When true, Impact also spawns the stock fireball explosion effect at the target and
        /// plays the impact sound.
        /// </summary>
        public bool UseVanillaFireImpact = true;
        /// <summary>
        /// Chooses a small flutter around the flight axis instead of the camera-facing spin.
        /// </summary>
        public bool OrientAsDart;

        private ParticleSystem[] _travelParticles;
        private ParticleSystem[] _impactParticles;
        private ParticleSystem[] _residualParticles;
        private Vector3 _from;
        private Vector3 _to;
        private Vector3 _direction;
        private Camera _camera;
        private float _duration;
        private float _startedAt;
        private float _impactAt;
        private bool _initialized;
        private bool _impacted;

        private void OnEnable()
        {
            _travelParticles = ParticlesUnder(TravelGroup);
            _impactParticles = ParticlesUnder(ImpactGroup);
            _residualParticles = ParticlesUnder(ResidualGroup);
            StopAndClear(_travelParticles);
            StopAndClear(_impactParticles);
            StopAndClear(_residualParticles);
            _camera = Camera.main;
            _startedAt = Time.time;
            _initialized = false;
            _impacted = false;
            if (EffectLight != null) EffectLight.intensity = 0f;
        }

        public void Initialize(Vector3 from, Vector3 to, float duration)
        {
            _from = from;
            _to = to;
            _direction = to - from;
            // If the two points are less than 0.01 apart (squared 0.0001), world forward is used
            // so the rotation and facing still have a direction.
            if (_direction.sqrMagnitude < 0.0001f) _direction = Vector3.forward;
            _direction.Normalize();
            // The 0.01 second floor keeps Update from dividing by zero.
            _duration = Mathf.Max(0.01f, duration);

            if (FireballSurface != null)
            {
                ParticleSystem.MainModule fireballMain = FireballSurface.main;
                // The lifetime covers the whole flight plus 0.08 s, so surface particles emitted
                // at launch survive until Impact clears them.
                fireballMain.startLifetime = _duration + 0.08f;
            }

            _startedAt = Time.time;
            _initialized = true;
            _impacted = false;
            transform.position = from;
            transform.rotation = Quaternion.LookRotation(_direction, Vector3.up);
            Play(_travelParticles);
            // Orienting here means the surface group already faces correctly before the first
            // Update.
            UpdateSurfaceFacing();
        }

        private void Update()
        {
            if (!_initialized)
            {
                if (Time.time - _startedAt > 0.25f)
                    Destroy(gameObject);
                return;
            }

            if (!_impacted)
            {
                float elapsed = Time.time - _startedAt;
                float progress = Mathf.Clamp01(elapsed / _duration);
                // The movement is linear, unlike an eased path; progress is clamped, so the object
                // stops exactly at the target.
                transform.position = Vector3.LerpUnclamped(_from, _to, progress);
                UpdateSurfaceFacing();

                if (EffectLight != null)
                {
                    float fadeIn = Smooth01(progress / 0.14f);
                    // Fade-in completes at 14% of the flight, and the flare ramps from 82% to 100%
                    // of it. Two sines at different rates give about ±0.155 of flicker, so the
                    // light sits near 1.36 mid-flight and near 1.70 on arrival.
                    float endingFlare = Smooth01((progress - 0.82f) / 0.18f);
                    float flicker = Mathf.Sin(elapsed * 39f) * 0.1f + Mathf.Sin(elapsed * 67f + 0.8f) * 0.055f;
                    EffectLight.intensity = Mathf.Max(0f, fadeIn * (1.36f + flicker + endingFlare * 0.34f));
                }

                if (progress >= 1f)
                    Impact();
                // The impact-phase code first runs on the next frame, measured from the _impactAt
                // that Impact just set.
                return;
            }

            float impactElapsed = Time.time - _impactAt;
            if (EffectLight != null)
            {
                // At impact the light is 3.1 + 0.38 = 3.48. By 0.58 s the ember is gone and the
                // flash is about 0.003.
                float flash = Mathf.Exp(-impactElapsed * 12f) * 3.1f;
                float ember = Mathf.Clamp01(1f - impactElapsed / 0.58f) * 0.38f;
                EffectLight.intensity = flash + ember;
            }

            if (impactElapsed >= ImpactLifetime)
                Destroy(gameObject);
        }

        private void Impact()
        {
            _impacted = true;
            _impactAt = Time.time;
            // The position snaps to the exact target even if the last frame stopped short of it.
            transform.position = _to;

            StopEmitting(_travelParticles);
            if (FireballSurface != null)
                FireballSurface.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Play(_impactParticles);
            Play(_residualParticles);

            if (UseVanillaFireImpact)
            {
                Effects.InstantiateLocal(
                    "fx_fireball_staff_explosion",
                    _to,
                    Quaternion.LookRotation(_direction, Vector3.up),
                    5f);
                SpellAudio.PlayFireballImpact(_to);
            }
        }

        private void UpdateSurfaceFacing()
        {
            if (SurfaceFacingGroup == null)
                return;

            if (OrientAsDart)
            {
                // Age since Initialize drives a ±7 degree roll wobble about the flight axis.
                float t = Mathf.Max(0f, Time.time - _startedAt);
                // The dart flies nose-first; its surface tongues trail backwards, so
                // no camera-facing roll is applied — just a small natural flutter.
                SurfaceFacingGroup.rotation = transform.rotation
                    * Quaternion.AngleAxis(Mathf.Sin(t * 24f) * 7f, Vector3.forward);
                return;
            }

            if (_camera == null)
                _camera = Camera.main;
            if (_camera == null)
                return;

            Vector3 toCamera = _camera.transform.position - transform.position;
            // When the camera sits on the projectile, the offset is too short to normalize, so the
            // reversed camera forward is used instead.
            if (toCamera.sqrMagnitude < 0.001f)
                toCamera = -_camera.transform.forward;

            Quaternion facing = Quaternion.LookRotation(toCamera.normalized, _camera.transform.up);
            float age = Mathf.Max(0f, Time.time - _startedAt);
            // A steady roll of 76 degrees per second plus a ±7 degree wobble: at an age of 1 s
            // this is about 76 - 0.58 = 75.4 degrees.
            float spin = age * 76f + Mathf.Sin(age * 6.2f) * 7f;
            SurfaceFacingGroup.rotation = facing * Quaternion.AngleAxis(spin, Vector3.forward);
        }

        private static ParticleSystem[] ParticlesUnder(Transform root)
        {
            // A missing group yields an empty array, so the loops in the helpers do nothing.
            return root == null ? new ParticleSystem[0]
                : root.GetComponentsInChildren<ParticleSystem>(true);
        }

        private static void Play(ParticleSystem[] systems)
        {
            foreach (ParticleSystem system in systems)
                if (system != null) system.Play(true);
        }

        private static void StopAndClear(ParticleSystem[] systems)
        {
            foreach (ParticleSystem system in systems)
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private static void StopEmitting(ParticleSystem[] systems)
        {
            foreach (ParticleSystem system in systems)
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}
