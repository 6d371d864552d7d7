/*
 * Drives the black hole prefab from elapsed time alone. OnEnable snapshots the authored local
 * transforms of each optional group. Apply then scales and rotates each group relative to its
 * snapshot every frame, and any group left null is skipped. With the defaults, the effect grows in
 * over about 0.5 s and sustains with pulse and tremor. An implosion ramp runs from 4.8 s, scales
 * collapse between 5.55 s and 6 s, the implosion sound plays once at 6 s, the light dims over
 * ResidualDuration, and the object is destroyed at 7.35 s. The accretion rings are turned to face
 * the main camera.
 */
using UnityEngine;

namespace Norns
{
    /// <summary>Animates the authored Norns Black Hole VFX prefab.</summary>
    public sealed class BlackHoleVfxController : MonoBehaviour
    {
        /// <summary>
        /// Default seconds of the main phase, before the implosion sound.
        /// </summary>
        public const float DefaultActiveDuration = 6f;
        /// <summary>
        /// Default fade time after ActiveDuration; Apply also uses this constant to place the start
        /// of the implosion ramp.
        /// </summary>
        public const float DefaultResidualDuration = 1.2f;

        public float ActiveDuration = DefaultActiveDuration;
        public float ResidualDuration = DefaultResidualDuration;
        /// <summary>
        /// Optional authored sub-groups; each one that is null is skipped in Apply.
        /// </summary>
        public Transform GroundFieldGroup;
        public Transform GroundVortexGroup;
        public Transform GroundVortexCounterGroup;
        public Transform SingularityGroup;
        public Transform AccretionGroup;
        public Transform AccretionCounterGroup;
        public Transform GravityFlowGroup;
        public Light EffectLight;

        /// <summary>
        /// Authored values captured on enable, so animation multiplies the originals instead of
        /// compounding frame to frame.
        /// </summary>
        private Vector3 _groundFieldScale;
        private Quaternion _groundVortexRotation;
        private Quaternion _groundVortexCounterRotation;
        private Vector3 _singularityScale;
        private Vector3 _singularityPosition;
        private Vector3 _accretionScale;
        private Vector3 _counterScale;
        private Vector3 _gravityFlowScale;
        private Camera _camera;
        private float _startedAt;
        private bool _implosionPlayed;

        private void OnEnable()
        {
            _groundFieldScale = GroundFieldGroup != null ? GroundFieldGroup.localScale : Vector3.one;
            _groundVortexRotation = GroundVortexGroup != null ? GroundVortexGroup.localRotation : Quaternion.identity;
            _groundVortexCounterRotation = GroundVortexCounterGroup != null ? GroundVortexCounterGroup.localRotation : Quaternion.identity;
            _singularityScale = SingularityGroup != null ? SingularityGroup.localScale : Vector3.one;
            _singularityPosition = SingularityGroup != null ? SingularityGroup.localPosition : Vector3.zero;
            _accretionScale = AccretionGroup != null ? AccretionGroup.localScale : Vector3.one;
            _counterScale = AccretionCounterGroup != null ? AccretionCounterGroup.localScale : Vector3.one;
            _gravityFlowScale = GravityFlowGroup != null ? GravityFlowGroup.localScale : Vector3.one;
            _camera = Camera.main;
            _startedAt = Time.time;
            _implosionPlayed = false;
            // Applying time 0 at once shows the shrunken start state instead of the full-size
            // authored pose for a frame.
            Apply(0f);
        }

        private void Update()
        {
            var elapsed = Time.time - _startedAt;
            Apply(elapsed);
            // The flag makes the implosion sound play exactly once.
            if (!_implosionPlayed && elapsed >= ActiveDuration)
            {
                _implosionPlayed = true;
                SpellAudio.PlayBlackHoleImplosion(transform.position);
            }
            // With the defaults, destruction happens at 6 + 1.2 + 0.15 = 7.35 s.
            if (elapsed >= ActiveDuration + ResidualDuration + 0.15f)
                Destroy(gameObject);
        }

        private void Apply(float elapsed)
        {
            // Eases from 0 to 1 over the first 0.46 s.
            var attack = Smooth01(elapsed / 0.46f);
            // With the defaults, this ramps from 0 to 1 between 4.8 s and 5.55 s.
            var implode = Smooth01((elapsed - (ActiveDuration - DefaultResidualDuration)) / 0.75f);
            // Ramps from 0 to 1 over the last 0.45 s before ActiveDuration (5.55 s to 6 s by
            // default). Every scale below is multiplied by 1 − releaseStart, so the groups shrink
            // to the 0.001 floor.
            var releaseStart = Smooth01((elapsed - (ActiveDuration - 0.45f)) / 0.45f);
            // Linear 0 to 1 over ResidualDuration after ActiveDuration; it only dims the light.
            var release = Mathf.Clamp01((elapsed - ActiveDuration) / Mathf.Max(0.01f, ResidualDuration));
            var corePulse = Mathf.Sin(elapsed * 2.35f) * 0.012f
                + Mathf.Sin(elapsed * 4.77f + 0.8f) * 0.007f;
            // A spike every 0.5 s that decays as (1 − phase)^5. It is at most 1.4%, grows in with
            // attack and disappears as implode completes.
            var tremorPhase = Mathf.Repeat(elapsed, 0.5f) / 0.5f;
            var tremor = Mathf.Pow(1f - tremorPhase, 5f) * attack * (1f - implode) * 0.014f;
            var groundAttack = Smooth01(elapsed / 0.42f);
            // The 0.001 floor keeps every scale above zero, so no transform is ever scaled to
            // exactly zero.
            var groundScale = Mathf.Max(0.001f, Mathf.Lerp(0.1f, 1f, groundAttack) * (1f - releaseStart));
            // The core grows from 0.05 to about 1, adds a small pulse, swells by 3.5% during
            // implode, and is pinched by the tremor.
            var core = Mathf.Max(0.001f, Mathf.Lerp(0.05f, 1f + corePulse + implode * 0.035f, attack) * (1f - tremor) * (1f - releaseStart));
            // The rings start growing 0.08 s later than the core, and the tremor enlarges them
            // while it shrinks the core.
            var rings = Mathf.Max(0.001f, Mathf.Lerp(0.04f, 1f, Smooth01((elapsed - 0.08f) / 0.42f)) * (1f + tremor * 1.8f) * (1f - releaseStart));
            var gravity = Mathf.Max(0.001f, Mathf.Lerp(0.18f, 1f, Smooth01((elapsed - 0.12f) / 0.48f)) * (1f - releaseStart));

            if (GroundFieldGroup != null) GroundFieldGroup.localScale = _groundFieldScale * groundScale;
            if (GroundVortexGroup != null)
            {
                var transportOrbit = Mathf.Sin(elapsed * 1.28f) * 3.8f
                    + Mathf.Sin(elapsed * 2.73f + 0.6f) * 1.6f;
                // Spins at 10.5°/s plus a wobble. The implode² term adds up to 34° more, so the
                // spin speeds up into the collapse.
                var clockwise = elapsed * 10.5f + transportOrbit + implode * implode * 34f;
                GroundVortexGroup.localRotation = _groundVortexRotation * Quaternion.Euler(0f, clockwise, 0f);
            }
            if (GroundVortexCounterGroup != null)
            {
                var transportOrbit = Mathf.Sin(elapsed * 1.91f + 1.4f) * 2.2f;
                // Turns the opposite way at 16.5°/s, and the implode term adds up to 50° more in
                // that direction.
                var counter = -elapsed * 16.5f + transportOrbit - implode * implode * 50f;
                GroundVortexCounterGroup.localRotation = _groundVortexCounterRotation * Quaternion.Euler(0f, counter, 0f);
            }
            if (SingularityGroup != null)
            {
                // The singularity rises from 1.72 units below its authored position as attack
                // completes, bobs by up to 0.025, and sinks 0.18 during release.
                var hover = Mathf.Lerp(-1.72f, 0f, attack);
                var levitation = Mathf.Sin(elapsed * 1.83f) * 0.025f * attack * (1f - implode);
                SingularityGroup.localPosition = _singularityPosition + Vector3.up * (hover + levitation - releaseStart * 0.18f);
                SingularityGroup.localScale = _singularityScale * core;
            }
            if (GravityFlowGroup != null) GravityFlowGroup.localScale = _gravityFlowScale * gravity;
            if (AccretionGroup != null)
            {
                AccretionGroup.localScale = _accretionScale * rings;
                var roll = elapsed * 18f + Mathf.Sin(elapsed * 1.71f) * 4.2f + implode * implode * 42f;
                // A world rotation is set, not a local one, so the ring faces the camera whatever
                // the parent's orientation.
                AccretionGroup.rotation = FacingRotation(roll);
            }
            if (AccretionCounterGroup != null)
            {
                AccretionCounterGroup.localScale = _counterScale * rings;
                var roll = -elapsed * 7.5f + Mathf.Sin(elapsed * 2.29f + 1.1f) * 2.6f - implode * implode * 18f;
                AccretionCounterGroup.rotation = FacingRotation(roll);
            }
            if (EffectLight != null)
            {
                // The light combines a half-sine flash over the first 0.2 s, a baseline shake
                // before ActiveDuration, a flicker during implode, and a 0.72 half-sine burst in
                // the 0.1 s after ActiveDuration. The whole sum fades by 1 − release.
                var castPulse = Mathf.Sin(Mathf.Clamp01(elapsed / 0.2f) * Mathf.PI);
                var glow = implode * (0.1f + Mathf.Abs(Mathf.Sin(elapsed * 7.1f)) * 0.08f);
                var collapse = Mathf.Sin(Mathf.Clamp01((elapsed - ActiveDuration) / 0.1f) * Mathf.PI) * 0.72f;
                var shake = elapsed < ActiveDuration ? 0.1f + corePulse * 2f + tremor * 1.4f : 0f;
                EffectLight.intensity = Mathf.Max(0f,
                    (castPulse * 0.42f + shake + glow + collapse) * (1f - release));
            }
        }

        /// <summary>Keeps flat rotor meshes face-on while still preserving their spin and pulse.</summary>
        private Quaternion FacingRotation(float roll)
        {
            // Camera.main is queried again if it was missing at enable. Without any camera the
            // ring just spins about world forward.
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return Quaternion.AngleAxis(roll, Vector3.forward);
            var toCamera = _camera.transform.position - transform.position;
            // Avoids a near-zero look direction when the camera sits on the effect's origin.
            if (toCamera.sqrMagnitude < 0.001f) toCamera = Vector3.forward;
            return Quaternion.LookRotation(toCamera.normalized, Vector3.up) * Quaternion.AngleAxis(roll, Vector3.forward);
        }

        /// <summary>
        /// Same smoothstep as BerserkerVfxSupport.Smooth01: clamp, then 3v² − 2v³.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}
