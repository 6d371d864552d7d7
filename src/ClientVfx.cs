/*
 * Drives three self-destroying Unity visual effects: a lightning bolt between two points, a charge
 * glow that follows a nearby player's right hand, and an aura that tracks a player's body. The
 * bolt controller needs Initialize called within 0.25 s of being enabled. It then regenerates a
 * jagged path on a fixed interval, grows its line renderers toward the target, fires impact
 * effects once, fades and destroys itself. All charge controllers share one static list of live
 * instances, so CancelNearest can find and fade the closest one. The aura re-anchors to its player
 * every LateUpdate, emits heartbeat bursts, and switches to a dissipation phase once its lifetime
 * passes.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Timeline in local time, measured after the delay: reveal from 0 to 0.065 s, hold until 0.21
    /// s, fade until 0.37 s, and self-destroy at 0.71 s so residual particles can play out.
    /// </summary>
    public sealed class ArcLightningVfxController : MonoBehaviour
    {
        /// <summary>
        /// 19 points give 18 segments. RebuildPath pins the first and last points exactly to the
        /// endpoints.
        /// </summary>
        private const int PointCount = 19;
        private const float RevealDuration = 0.065f;
        private const float HoldDuration = 0.145f;
        private const float FadeDuration = 0.160f;
        /// <summary>
        /// The path is regenerated about every 32 ms only while local time is at most fadeStart.
        /// During the fade the last shape stays frozen.
        /// </summary>
        private const float RepathInterval = 0.032f;
        /// <summary>
        /// Impact lands slightly before the reveal ends. At 0.0533 s reveal is Smooth01(0.82) ≈
        /// 0.914, so 18 of the 19 points are already drawn.
        /// </summary>
        private const float ImpactAt = 0.0533f;

        public LineRenderer OuterGlow;
        public LineRenderer MainChannel;
        public LineRenderer WhiteCore;
        public LineRenderer[] Branches;
        public Transform SourceGroup;
        public Transform TargetGroup;
        public Transform ResidualGroup;
        public Light ImpactLight;

        /// <summary>
        /// Shared buffer written by RebuildPath. DrawLine reads only its first `visible` entries.
        /// </summary>
        private readonly Vector3[] _points = new Vector3[PointCount];
        /// <summary>
        /// Allocated in Initialize with four points per branch. Update never reads it before
        /// Initialize has run.
        /// </summary>
        private Vector3[][] _branchPoints;
        private ParticleSystem[] _sourceParticles;
        private ParticleSystem[] _targetParticles;
        private ParticleSystem[] _residualParticles;
        private Vector3 _from;
        private Vector3 _to;
        private Vector3 _direction;
        private Vector3 _side;
        private Vector3 _up;
        private float _length;
        private float _delay;
        private float _startedAt;
        private float _nextRepathAt;
        private int _seed;
        private int _repath;
        private bool _initialized;
        private bool _sourcePlayed;
        private bool _impactPlayed;

        /// <summary>
        /// Gathers particle systems, including inactive children, then stops and clears them, hides
        /// every line, and zeroes the light. It also starts the 0.25 s window in which Initialize
        /// must be called.
        /// </summary>
        private void OnEnable()
        {
            _sourceParticles = ParticlesUnder(SourceGroup);
            _targetParticles = ParticlesUnder(TargetGroup);
            _residualParticles = ParticlesUnder(ResidualGroup);
            StopAndClear(_sourceParticles);
            StopAndClear(_targetParticles);
            StopAndClear(_residualParticles);
            SetLineVisible(OuterGlow, false);
            SetLineVisible(MainChannel, false);
            SetLineVisible(WhiteCore, false);
            if (Branches != null)
            {
                foreach (LineRenderer branch in Branches) SetLineVisible(branch, false);
            }
            if (ImpactLight != null) ImpactLight.intensity = 0f;
            _startedAt = Time.time;
            _initialized = false;
            _sourcePlayed = false;
            _impactPlayed = false;
        }

        /// <summary>
        /// Builds an orthonormal frame (_direction, _side, _up) that RebuildPath uses to displace
        /// points. The timer restarts here, so the delay counts from this call, not from OnEnable.
        /// </summary>
        public void Initialize(Vector3 from, Vector3 to, float delay, int chainIndex)
        {
            _from = from;
            _to = to;
            Vector3 delta = to - from;
            _length = delta.magnitude;
            // Near-coincident endpoints would give a zero direction. Only delta is replaced;
            // _length keeps the tiny real distance.
            if (_length < 0.05f) delta = Vector3.forward * 0.05f;
            _direction = delta.normalized;
            _side = Vector3.Cross(_direction, Vector3.up).normalized;
            // For a nearly vertical bolt, crossing with up gives almost zero, so world right is
            // used to build the side axis instead.
            if (_side.sqrMagnitude < 0.01f) _side = Vector3.Cross(_direction, Vector3.right).normalized;
            _up = Vector3.Cross(_side, _direction).normalized;
            _delay = Mathf.Max(0f, delay);
            // Mixes both endpoints with the chain index so consecutive hops get different jitter
            // phases.
            _seed = from.GetHashCode() ^ (to.GetHashCode() * 397) ^ (chainIndex * 7919);
            _repath = 0;
            _nextRepathAt = 0f;
            _startedAt = Time.time;
            _initialized = true;
            _sourcePlayed = false;
            _impactPlayed = false;
            if (SourceGroup != null) SourceGroup.position = from;
            if (TargetGroup != null) TargetGroup.position = to;
            if (ResidualGroup != null) ResidualGroup.position = to;
            if (ImpactLight != null) ImpactLight.transform.position = to;
            int branchCount = Branches == null ? 0 : Branches.Length;
            _branchPoints = new Vector3[branchCount][];
            for (int branch = 0; branch < branchCount; branch++)
            {
                _branchPoints[branch] = new Vector3[4];
            }
        }

        /// <summary>
        /// Before Initialize the object only waits. If Initialize is not called within 0.25 s, the
        /// object destroys itself.
        /// </summary>
        private void Update()
        {
            if (!_initialized)
            {
                if (Time.time - _startedAt > 0.25f) Destroy(gameObject);
                return;
            }

            float local = Time.time - _startedAt - _delay;
            if (local < 0f) return;
            float fadeStart = RevealDuration + HoldDuration;
            float end = fadeStart + FadeDuration;
            // Source particles start once, on the first frame after the delay has elapsed.
            if (!_sourcePlayed)
            {
                _sourcePlayed = true;
                Play(_sourceParticles);
            }

            if (local <= fadeStart && local >= _nextRepathAt)
            {
                RebuildPath(local);
                _nextRepathAt = local + RepathInterval;
            }

            float reveal = Smooth01(local / RevealDuration);
            // Example: at local 0.29 the fade progress is (0.29 − 0.21)/0.16 = 0.5, and Smooth01
            // gives 0.5, so fade is 0.5.
            float fade = local <= fadeStart ? 1f : 1f - Smooth01((local - fadeStart) / FadeDuration);
            // Stays roughly within 0.76 to 1.00. DrawMainLines applies it to the glow and main
            // channel but not to the white core.
            float strobe = 0.88f + Mathf.Sin(local * 91f + _seed * 0.001f) * 0.08f + Mathf.Sin(local * 143f + 1.7f) * 0.04f;
            DrawMainLines(reveal, fade, strobe);
            DrawBranches(reveal, fade);

            // The _impactPlayed flag guarantees a single impact even though every later frame also
            // passes the time check.
            if (!_impactPlayed && local >= ImpactAt) PlayImpact();
            if (ImpactLight != null)
            {
                float impactAge = Mathf.Max(0f, local - ImpactAt);
                // Light before impact is zero. Right at impact it is 4.6 + 0.65 = 5.25, scaled by
                // fade. The flash decays exponentially, and the hold term falls linearly to zero
                // over 0.24 s.
                float flash = Mathf.Exp(-impactAge * 18f) * 4.6f;
                float hold = Mathf.Clamp01(1f - impactAge / 0.24f) * 0.65f;
                ImpactLight.intensity = (_impactPlayed ? flash + hold : 0f) * fade;
            }
            if (local >= end + 0.34f) Destroy(gameObject);
        }

        /// <summary>
        /// Each call bumps _repath, which shifts the phase of the three sine waves so the bolt
        /// visibly flickers into a new shape.
        /// </summary>
        private void RebuildPath(float localTime)
        {
            _repath++;
            // Example: a 4 m bolt gives 0.3, a 20 m bolt clamps to 0.86, and a very short one
            // clamps to 0.18.
            float amplitude = Mathf.Clamp(_length * 0.075f, 0.18f, 0.86f);
            for (int i = 0; i < PointCount; i++)
            {
                float t = i / (PointCount - 1f);
                // The sin(πt) envelope is zero at both ends and largest mid-bolt, so displacement
                // never pulls the endpoints away.
                float envelope = Mathf.Sin(t * Mathf.PI);
                float n1 = Mathf.Sin(t * 16.2f + _seed * 0.00031f + _repath * 1.73f);
                float n2 = Mathf.Sin(t * 39.7f - _seed * 0.00019f - _repath * 2.31f);
                float n3 = Mathf.Sin(t * 27.1f + _seed * 0.00047f + _repath * 1.19f);
                // The weights sum to 1, so the sideways offset never exceeds amplitude. The
                // vertical offset is capped at 0.58 × amplitude.
                float lateral = n1 * 0.68f + n2 * 0.32f;
                _points[i] = Vector3.Lerp(_from, _to, t)
                    + _side * (lateral * amplitude * envelope)
                    + _up * (n3 * amplitude * 0.58f * envelope);
            }
            // Reassigned exactly because the float sin(π) is not exactly zero.
            _points[0] = _from;
            _points[PointCount - 1] = _to;

            if (Branches == null) return;
            for (int branch = 0; branch < Branches.Length; branch++)
            {
                // Branch 0 starts at point 3, branch 1 at point 5, and so on. Branch 7 and above
                // all clamp to point 16, two before the target.
                int source = Mathf.Clamp(3 + branch * 2, 2, PointCount - 3);
                Vector3 start = _points[source];
                // Even-numbered branches go to one side and odd-numbered ones to the other.
                float sign = (branch & 1) == 0 ? 1f : -1f;
                float phase = _seed * 0.00023f + branch * 1.91f + _repath * 0.74f;
                Vector3 branchDirection = (_side * sign * (0.72f + Mathf.Abs(Mathf.Sin(phase)) * 0.34f)
                    + _up * (Mathf.Sin(phase * 1.37f) * 0.54f)
                    + _direction * (0.12f + branch * 0.025f)).normalized;
                // Example: for a 12 m bolt, branch 0 is 1.2 m long. For a 4 m bolt it would be 0.4
                // m, which clamps up to 0.62 m.
                float branchLength = Mathf.Clamp(_length * (0.10f + branch * 0.008f), 0.62f, 1.65f);
                Vector3[] p = _branchPoints[branch];
                p[0] = start;
                // The two middle points add small kinks so a branch is not a straight segment.
                p[1] = start + branchDirection * (branchLength * 0.34f) + _up * (Mathf.Sin(phase + 0.8f) * 0.13f);
                p[2] = start + branchDirection * (branchLength * 0.69f) - _side * (sign * 0.12f);
                p[3] = start + branchDirection * branchLength;
            }
        }

        private void DrawMainLines(float reveal, float fade, float strobe)
        {
            // Example: reveal 0 gives 1, clamped to 2. Reveal 0.5 gives 10. Reveal 1 gives all 19
            // points, so the bolt grows out from the source.
            int visible = Mathf.Clamp(Mathf.CeilToInt(reveal * (PointCount - 1)) + 1, 2, PointCount);
            DrawLine(OuterGlow, visible, new Color(0.16f, 0.42f, 1.00f, 0.24f * fade * strobe));
            DrawLine(MainChannel, visible, new Color(0.28f, 0.76f, 1.00f, 0.82f * fade * strobe));
            DrawLine(WhiteCore, visible, new Color(0.93f, 0.99f, 1.00f, 1.00f * fade));
        }

        private void DrawLine(LineRenderer line, int visible, Color color)
        {
            if (line == null) return;
            line.enabled = true;
            // positionCount must be set before SetPosition, or indices past the old count are
            // rejected.
            line.positionCount = visible;
            line.startColor = color;
            line.endColor = color;
            for (int i = 0; i < visible; i++) line.SetPosition(i, _points[i]);
        }

        private void DrawBranches(float reveal, float fade)
        {
            if (Branches == null) return;
            // Branches start appearing when reveal passes 0.26 and reach full strength at 0.68.
            float branchVisibility = fade * Smooth01((reveal - 0.26f) / 0.42f);
            for (int i = 0; i < Branches.Length; i++)
            {
                LineRenderer branch = Branches[i];
                if (branch == null) continue;
                // Uses time since _startedAt, which includes the delay, unlike the main strobe.
                // The value ranges from 0.38 to 0.86.
                float branchStrobe = 0.62f + Mathf.Sin((Time.time - _startedAt) * 107f + i * 2.1f) * 0.24f;
                // Each later branch is 5.5% dimmer than the one before it.
                Color color = new Color(0.38f, 0.79f, 1f, Mathf.Clamp01(branchVisibility * branchStrobe * (1f - i * 0.055f)));
                // Nearly invisible branches are disabled, which skips their position update.
                branch.enabled = color.a > 0.015f;
                if (!branch.enabled) continue;
                branch.positionCount = 4;
                branch.startColor = color;
                // The end alpha of zero makes each branch taper out toward its tip.
                branch.endColor = new Color(color.r, color.g, color.b, 0f);
                branch.SetPositions(_branchPoints[i]);
            }
        }

        private void PlayImpact()
        {
            // The flag is set first, so this body runs only once per bolt.
            _impactPlayed = true;
            Play(_targetParticles);
            Play(_residualParticles);
            Effects.InstantiateLocal("fx_chainlightning_hit", _to, Quaternion.identity, 4f);
            SpellAudio.PlayArcLightningHop(_to);
        }

        private static ParticleSystem[] ParticlesUnder(Transform root)
        {
            // An empty array makes Play and StopAndClear no-ops for groups that are not assigned.
            return root == null ? new ParticleSystem[0] : root.GetComponentsInChildren<ParticleSystem>(true);
        }

        private static void Play(ParticleSystem[] systems)
        {
            foreach (ParticleSystem system in systems)
            {
                if (system != null) system.Play(true);
            }
        }

        private static void StopAndClear(ParticleSystem[] systems)
        {
            foreach (ParticleSystem system in systems)
            {
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private static void SetLineVisible(LineRenderer line, bool visible)
        {
            if (line != null) line.enabled = visible;
        }

        /// <summary>
        /// Smoothstep: the input is clamped to [0, 1], then 3x² − 2x³ is returned. For example, 0.5
        /// maps to 0.5.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }

    public sealed class ArcLightningChargeVfxController : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled charges, shared by every instance. OnEnable adds to it and OnDisable
        /// removes from it. CancelNearest also prunes destroyed entries.
        /// </summary>
        private static readonly List<ArcLightningChargeVfxController> Active = new List<ArcLightningChargeVfxController>();

        public Light EffectLight;
        public float Lifetime = 0.88f;

        private ParticleSystem[] _particles;
        private Transform _handAnchor;
        private float _startedAt;
        /// <summary>
        /// A negative value means the charge has not been cancelled.
        /// </summary>
        private float _cancelAt = -1f;

        private void OnEnable()
        {
            _particles = GetComponentsInChildren<ParticleSystem>(true);
            _startedAt = Time.time;
            _cancelAt = -1f;
            // The hand is looked up only once. If none is found, the effect stays where it
            // spawned.
            _handAnchor = FindNearestRightHand(transform.position);
            Active.Add(this);
            foreach (ParticleSystem system in _particles)
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.Play(true);
            }
            if (EffectLight != null) EffectLight.intensity = 0f;
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void Update()
        {
            float age = Time.time - _startedAt;
            if (_handAnchor != null)
            {
                // The target point sits 0.14 m along the hand bone's forward axis.
                Vector3 handPosition = _handAnchor.position + _handAnchor.forward * 0.14f;
                // Short, critically stable lag removes hand jitter without lagging the visible spell.
                transform.position = Vector3.Lerp(transform.position, handPosition, 1f - Mathf.Exp(-Time.deltaTime * 28f));
            }

            // After Cancel, the light fades to zero over 0.12 s, and the object is destroyed at
            // 0.14 s.
            float cancelFade = _cancelAt < 0f ? 1f : Mathf.Clamp01(1f - (Time.time - _cancelAt) / 0.12f);
            if (EffectLight != null)
            {
                // The light ramps up over 0.55 s, strobes between 0.76 and 1.0, and peaks at 1.25.
                float intensity = Smooth01(age / 0.55f);
                float strobe = 0.88f + Mathf.Sin(age * 49f) * 0.12f;
                EffectLight.intensity = intensity * strobe * 1.25f * cancelFade;
            }
            // Once cancelled, the normal lifetime check is skipped.
            if (_cancelAt >= 0f)
            {
                if (Time.time - _cancelAt >= 0.14f) Destroy(gameObject);
                return;
            }
            if (age >= Lifetime) Destroy(gameObject);
        }

        /// <summary>
        /// Repeated calls do nothing. StopEmitting halts new particles but leaves existing ones.
        /// </summary>
        public void Cancel()
        {
            if (_cancelAt >= 0f) return;
            _cancelAt = Time.time;
            foreach (ParticleSystem system in _particles)
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// Only charges strictly closer than maximumDistance qualify. The loop walks backwards so
        /// RemoveAt does not skip entries. The null check uses Unity's destroyed-object equality.
        /// On equal distances, the first one found, which has the highest index, is kept.
        /// </summary>
        public static void CancelNearest(Vector3 position, float maximumDistance = 3.5f)
        {
            ArcLightningChargeVfxController closest = null;
            float closestDistance = maximumDistance;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                ArcLightningChargeVfxController charge = Active[i];
                if (charge == null) { Active.RemoveAt(i); continue; }
                float distance = Vector3.Distance(charge.transform.position, position);
                if (distance >= closestDistance) continue;
                closestDistance = distance;
                closest = charge;
            }
            closest?.Cancel();
        }

        /// <summary>
        /// Picks the closest player within 3.5 m. It returns null if there is no such player or the
        /// player's animator is not humanoid, since GetBoneTransform needs a human rig.
        /// </summary>
        private static Transform FindNearestRightHand(Vector3 position)
        {
            Player owner = null;
            float closestDistance = 3.5f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float distance = Vector3.Distance(position, player.transform.position);
                if (distance >= closestDistance) continue;
                closestDistance = distance;
                owner = player;
            }
            if (owner == null) return null;
            Animator animator = owner.GetComponentInChildren<Animator>();
            if (animator == null || !animator.isHuman) return null;
            return animator.GetBoneTransform(HumanBodyBones.RightHand);
        }

        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }

    public sealed class BerserkerAuraVfxController : MonoBehaviour
    {
        public Transform FormationGroup;
        public Transform BodyGroup;
        public Transform GroundGroup;
        public Transform DissipationGroup;
        public ParticleSystem HeartbeatPulse;
        public Light AuraLight;
        public float Lifetime = 12f;
        /// <summary>
        /// Zero by default. Heartbeats and the beat-shaped light are used only when the value
        /// exceeds 0.05.
        /// </summary>
        public float HeartbeatInterval;
        public float BaseIntensity = 0.55f;

        private Player _player;
        private Transform _chest;
        private float _startedAt;
        private int _heartbeats;
        private bool _ending;
        private float _endStartedAt;

        private void OnEnable()
        {
            // The nearest player within 4.5 m becomes the anchor. BodyGroup and the other groups
            // then follow that player's chest.
            _player = BerserkerVfxSupport.FindNearestPlayer(transform.position, 4.5f);
            _chest = BerserkerVfxSupport.ChestAnchor(_player);
            _startedAt = Time.time;
            _heartbeats = 0;
            _ending = false;
            BerserkerVfxSupport.Play(FormationGroup);
            BerserkerVfxSupport.Play(BodyGroup);
            BerserkerVfxSupport.Play(GroundGroup);
            BerserkerVfxSupport.StopAndClear(DissipationGroup);
            if (AuraLight != null) AuraLight.intensity = 0f;
        }

        /// <summary>
        /// Runs after animation has updated, so the chest bone position read here matches the
        /// current frame's pose.
        /// </summary>
        private void LateUpdate()
        {
            // Unity's null check is also true for a destroyed player, so the anchor is looked up
            // again. Without a player, positions fall back to this object's own transform.
            if (_player == null)
            {
                _player = BerserkerVfxSupport.FindNearestPlayer(transform.position, 4.5f);
                _chest = BerserkerVfxSupport.ChestAnchor(_player);
            }

            float age = Time.time - _startedAt;
            Vector3 playerPosition = _player != null ? _player.transform.position : transform.position;
            Quaternion playerRotation = _player != null ? _player.transform.rotation : transform.rotation;
            // When no chest bone is available, a point 1.32 m above the feet stands in.
            Vector3 chestPosition = _chest != null ? _chest.position : playerPosition + Vector3.up * 1.32f;
            transform.position = playerPosition;

            if (FormationGroup != null)
            {
                FormationGroup.position = chestPosition;
                FormationGroup.rotation = playerRotation;
            }
            if (BodyGroup != null)
            {
                BodyGroup.position = chestPosition;
                BodyGroup.rotation = playerRotation;
            }
            if (GroundGroup != null)
            {
                GroundGroup.position = playerPosition + Vector3.up * 0.05f;
                GroundGroup.rotation = playerRotation;
            }
            if (DissipationGroup != null)
            {
                DissipationGroup.position = chestPosition;
                DissipationGroup.rotation = playerRotation;
            }

            if (HeartbeatInterval > 0.05f && !_ending)
            {
                // A catch-up loop. Example: with a 0.8 s interval and an age of 2.5 s, three
                // pulses are due, so after a frame hitch several 18-particle bursts can fire in
                // the same frame.
                int expectedPulses = Mathf.FloorToInt(age / HeartbeatInterval);
                while (_heartbeats < expectedPulses)
                {
                    _heartbeats++;
                    if (HeartbeatPulse != null) HeartbeatPulse.Emit(18);
                }
            }

            if (AuraLight != null)
            {
                AuraLight.transform.position = chestPosition;
                float attack = BerserkerVfxSupport.Smooth01(age / 0.32f);
                // Release starts at Lifetime and reaches zero 0.55 s later, well before the object
                // is destroyed.
                float release = 1f - BerserkerVfxSupport.Smooth01((age - Lifetime) / 0.55f);
                // The light spikes to 1.55× on each beat and falls off with a fourth power.
                // Halfway through an interval it is about 1.034×. Without a heartbeat, a slow ±10%
                // sine is used instead.
                float beat = HeartbeatInterval > 0.05f
                    ? 1f + Mathf.Pow(1f - Mathf.Repeat(age / HeartbeatInterval, 1f), 4f) * 0.55f
                    : 1f + Mathf.Sin(age * 1.9f) * 0.10f;
                AuraLight.intensity = attack * release * BaseIntensity * beat;
            }

            // This switch runs once. It stops emission in three groups, starts the dissipation
            // particles, and the object is destroyed 1.45 s later.
            if (!_ending && age >= Lifetime)
            {
                _ending = true;
                _endStartedAt = Time.time;
                BerserkerVfxSupport.StopEmitting(FormationGroup);
                BerserkerVfxSupport.StopEmitting(BodyGroup);
                BerserkerVfxSupport.StopEmitting(GroundGroup);
                BerserkerVfxSupport.Play(DissipationGroup);
            }
            if (_ending && Time.time - _endStartedAt >= 1.45f) Destroy(gameObject);
        }
    }
}
