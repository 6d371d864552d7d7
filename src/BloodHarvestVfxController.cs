/*
 * Plays the blood harvest effect over Lifetime seconds. On enable it caches up to eight enemies
 * within Radius, snaps ground anchors onto the terrain and restarts the particle groups. Each
 * frame a 0.28 s formation fade-in and a final 0.58 s release fade-out combine with a heartbeat
 * every PulseInterval, for PulseCount pulses. The heartbeat drives the pulse scale, the light
 * colour and intensity, and tethers drawn from each target to the caster. After the last pulse the
 * sustain group stops emitting and the residual group starts; the object is destroyed at Lifetime.
 * Targets are fixed at enable and are not refreshed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    /// <summary>Animates the authored three-second blood harvest rite.</summary>
    public sealed class BloodHarvestVfxController : MonoBehaviour
    {
        /// <summary>
        /// Search radius for targets, used only once at enable.
        /// </summary>
        public float Radius = 8f;
        public int PulseCount = 5;
        public float PulseInterval = 0.68f;
        /// <summary>
        /// With the defaults, sustain ends at 4 × 0.68 + 0.18 = 2.9 s, and Lifetime leaves exactly
        /// the 0.58 s release window after it.
        /// </summary>
        public float Lifetime = 3.48f;
        public Transform FormationGroup;
        public Transform GroundRiteGroup;
        public Transform PulseGroup;
        public Transform SustainGroup;
        public Transform ResidualGroup;
        /// <summary>
        /// Repositioned once on enable onto the ground below each anchor's authored position.
        /// </summary>
        public Transform[] GroundAnchors;
        /// <summary>
        /// Tether i is paired with cached target i; tethers beyond the target count stay hidden.
        /// </summary>
        public LineRenderer[] HarvestTethers;
        public Light RitualLight;

        private float _startedAt;
        private bool _residualStarted;
        private readonly List<Character> _targets = new List<Character>();

        private void OnEnable()
        {
            _startedAt = Time.time;
            _residualStarted = false;
            CacheTargets();
            ProjectGroundAnchors();
            // Hides every tether and zeroes its alpha before the first pulse.
            SetTethers(false, 0f);
            // The residual group is cleared so particles left from an earlier run are not visible
            // until sustain ends.
            Play(FormationGroup); Play(GroundRiteGroup); Play(PulseGroup); Play(SustainGroup); StopAndClear(ResidualGroup);
            // Starting at zero lets Update ramp the light up with formation.
            if (RitualLight != null) { RitualLight.enabled = true; RitualLight.intensity = 0f; }
        }

        private void Update()
        {
            var elapsed = Time.time - _startedAt;
            // Time of the last pulse plus 0.18 s; clamped to zero when PulseCount is 0.
            var sustainEnd = Mathf.Max(0f, (PulseCount - 1) * PulseInterval + 0.18f);
            var formation = Smooth01(elapsed / 0.28f);
            // Stays 1 until 0.58 s before Lifetime, then eases down to 0 at Lifetime.
            var release = Smooth01(Mathf.Clamp01((Lifetime - elapsed) / 0.58f));
            var pulseTime = Mathf.Repeat(elapsed, PulseInterval);
            var pulseIndex = Mathf.FloorToInt(elapsed / PulseInterval);
            // A half-sine over the first 0.24 s of each interval, only for the first PulseCount
            // intervals; the 1.45 power sharpens the peak. For example, pulseTime 0.12 gives
            // sin(π/2) = 1.
            var beat = pulseIndex < PulseCount && pulseTime < 0.24f ? Mathf.Sin(Mathf.Clamp01(pulseTime / 0.24f) * Mathf.PI) : 0f;
            beat = Mathf.Pow(Mathf.Max(0f, beat), 1.45f);

            // The rite grows in and fades out with both ramps; its rotation is reset every frame.
            if (GroundRiteGroup != null) { GroundRiteGroup.localScale = Vector3.one * formation * release; GroundRiteGroup.localRotation = Quaternion.identity; }
            // The pulse group breathes between 0.96 and 1.04 scale.
            if (PulseGroup != null) PulseGroup.localScale = Vector3.one * (0.96f + beat * 0.08f);
            UpdateTethers(elapsed, pulseIndex, pulseTime, beat, release);
            if (RitualLight != null)
            {
                RitualLight.color = Color.Lerp(new Color(0.31f, 0.006f, 0.012f), new Color(0.78f, 0.035f, 0.025f), beat);
                RitualLight.intensity = formation * release * (0.08f + beat * 0.48f);
            }
            // The flag makes the hand-off from sustain to residual happen once.
            if (!_residualStarted && elapsed >= sustainEnd) { _residualStarted = true; StopEmitting(SustainGroup); Play(ResidualGroup); }
            if (elapsed >= Lifetime) Destroy(gameObject);
        }

        private void CacheTargets()
        {
            _targets.Clear();
            var enemies = Effects.EnemiesInRange(transform.position, Radius);
            // Keeps at most eight non-null enemies, in the order they are returned.
            for (var index = 0; index < enemies.Count && _targets.Count < 8; index++)
                if (enemies[index] != null) _targets.Add(enemies[index]);
        }

        /// <summary>Flattens authored anchors onto the terrain so they follow steep ground instead of floating.</summary>
        private void ProjectGroundAnchors()
        {
            if (GroundAnchors == null) return;
            for (var index = 0; index < GroundAnchors.Length; index++)
            {
                var anchor = GroundAnchors[index];
                if (anchor == null) continue;
                var offset = anchor.position - transform.position;
                var anchorForward = anchor.forward;
                // The anchor's direction is projected onto the surface plane. If it is parallel to
                // the normal, the root's forward is used instead, and failing that, normal ×
                // right.
                Effects.TrySurfaceFrame(transform.position + offset, out var groundPoint, out var normal);
                var projectedForward = Vector3.ProjectOnPlane(anchorForward, normal);
                if (projectedForward.sqrMagnitude < 0.001f) projectedForward = Vector3.ProjectOnPlane(transform.forward, normal);
                if (projectedForward.sqrMagnitude < 0.001f) projectedForward = Vector3.Cross(normal, Vector3.right);
                // Lifted 0.052 plus a 0 to 0.027 stagger by index % 4 (index 5 gets 0.061), so
                // neighbouring anchors do not share one height.
                anchor.SetPositionAndRotation(groundPoint + normal * (0.052f + index % 4 * 0.009f),
                    Quaternion.LookRotation(projectedForward.normalized, normal));
            }
        }

        private void UpdateTethers(float elapsed, int pulseIndex, float pulseTime, float beat, float fade)
        {
            if (HarvestTethers == null) return;
            // A pull lasts the first 0.26 s of a pulse, and only while the beat is visible.
            var pullActive = pulseIndex < PulseCount && pulseTime < 0.26f && beat > 0.015f;
            var casterPoint = transform.position + Vector3.up * 0.24f;
            for (var index = 0; index < HarvestTethers.Length; index++)
            {
                var tether = HarvestTethers[index];
                var target = index < _targets.Count ? _targets[index] : null;
                // The tether is hidden when there is no pull or when its target is missing or
                // dead.
                if (!pullActive || target == null || target.IsDead()) { if (tether != null) tether.enabled = false; continue; }
                if (tether == null) continue;
                tether.enabled = true;
                var start = target.GetCenterPoint();
                var toCaster = casterPoint - start;
                var lateral = Vector3.Cross(toCaster.normalized, Vector3.up);
                if (lateral.sqrMagnitude < 0.01f) lateral = Vector3.right;
                // The caster-side end slides from the target to the caster over 0.18 s, so the
                // line retracts into the caster.
                var contraction = Smooth01(Mathf.Clamp01(pulseTime / 0.18f));
                var moving = Vector3.Lerp(start, casterPoint, contraction);
                for (var point = 0; point < tether.positionCount; point++)
                {
                    // along runs from 0 to 1 along the line. arch is 0 at both ends, so the
                    // endpoints get no sway or lift and the middle bows most.
                    var along = point / (float)(tether.positionCount - 1); var arch = Mathf.Sin(along * Mathf.PI);
                    var sway = Mathf.Sin(along * 10.4f + elapsed * 9.5f + index * 1.7f) * 0.055f * arch;
                    var position = Vector3.Lerp(start, moving, along) + lateral * sway + Vector3.up * (arch * (0.08f + 0.025f * (index % 3)));
                    tether.SetPosition(point, position);
                }
                // Every third tether is a brighter red. Alpha follows beat × fade, and the end
                // colour keeps 16% of it, so the line thins toward the caster.
                var color = index % 3 == 0 ? new Color(0.66f, 0.035f, 0.028f, 0.34f * beat * fade) : new Color(0.30f, 0.006f, 0.012f, 0.24f * beat * fade);
                tether.startColor = color; color.a *= 0.16f; tether.endColor = color;
            }
        }

        private void SetTethers(bool enabled, float alpha)
        {
            if (HarvestTethers == null) return;
            foreach (var tether in HarvestTethers)
            {
                if (tether == null) continue;
                tether.enabled = enabled;
                // Only the alpha of the start colour is kept, and it is copied to both ends.
                var color = tether.startColor; color.a = alpha; tether.startColor = color; tether.endColor = color;
            }
        }

        private static void Play(Transform group)
        {
            if (group == null) return;
            // Clears each system before playing, so every enable restarts the group from empty.
            foreach (var particles in group.GetComponentsInChildren<ParticleSystem>(true)) { particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); particles.Play(true); }
        }

        private static void StopAndClear(Transform group)
        {
            if (group == null) return;
            foreach (var particles in group.GetComponentsInChildren<ParticleSystem>(true)) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private static void StopEmitting(Transform group)
        {
            if (group == null) return;
            foreach (var particles in group.GetComponentsInChildren<ParticleSystem>(true)) particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>
        /// Same smoothstep used throughout: clamp to 0..1, then 3v² − 2v³.
        /// </summary>
        private static float Smooth01(float value) { value = Mathf.Clamp01(value); return value * value * (3f - 2f * value); }
    }
}
