/*
 * Runs a Blood Storm effect centred on the nearest player within 4.5 units. Each LateUpdate
 * re-centres the root and three groups on that player, sets the sweep height from the right hand,
 * emits burst pulses on a fixed schedule and animates a light. Once age reaches Lifetime, the
 * three groups stop emitting and the dissipation group plays. 1.35 seconds later the object
 * destroys itself. OnEnable resets the pulse count and the ending flag, so a re-enabled object
 * starts the sequence over.
 */
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Continuous source-owned groups for Blood Storm: the sweep at hand height, the body group
    /// and the ground group. Pulses are emitted at fixed intervals, and the groups dissipate
    /// once the lifetime has passed.
    /// </summary>
    public sealed class BloodstormVfxController : MonoBehaviour
    {
        public float Lifetime = 2.55f;
        public Transform SweepGroup;
        public Transform BodyGroup;
        public Transform GroundGroup;
        public ParticleSystem PulseSpatter;
        public ParticleSystem PulseArc;
        public Transform DissipationGroup;
        public Light StormLight;

        private Player _player;
        private Transform _rightHand;
        private float _startedAt;
        private int _pulsesEmitted;
        private bool _ending;
        private float _endStartedAt;

        private void OnEnable()
        {
            // The search may find no player. LateUpdate retries in that case.
            _player = BerserkerVfxSupport.FindNearestPlayer(transform.position, 4.5f);
            BindHand();
            _startedAt = Time.time;
            _pulsesEmitted = 0;
            _ending = false;
            BerserkerVfxSupport.Play(SweepGroup);
            BerserkerVfxSupport.Play(BodyGroup);
            BerserkerVfxSupport.Play(GroundGroup);
            // Dissipation particles are cleared at start so remnants of an earlier run do not show
            // during the storm.
            BerserkerVfxSupport.StopAndClear(DissipationGroup);
            if (StormLight != null) StormLight.intensity = 0f;
        }

        private void BindHand()
        {
            Animator animator = _player != null ? _player.GetComponentInChildren<Animator>() : null;
            _rightHand = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
        }

        private void LateUpdate()
        {
            // With no player bound, the search and hand binding repeat every frame. Until one is
            // found, everything is placed around the effect's own transform.
            if (_player == null) { _player = BerserkerVfxSupport.FindNearestPlayer(transform.position, 4.5f); BindHand(); }
            float age = Time.time - _startedAt;
            Vector3 center = _player != null ? _player.transform.position : transform.position;
            Quaternion rotation = _player != null ? _player.transform.rotation : transform.rotation;
            transform.position = center;
            if (BodyGroup != null) { BodyGroup.position = center + Vector3.up * 0.95f; BodyGroup.rotation = rotation; }
            if (GroundGroup != null) GroundGroup.position = center + Vector3.up * 0.06f;
            if (SweepGroup != null)
            {
                // Hand height above the player's feet is clamped to 0.75–1.45, for example a hand
                // 1.9 above the feet gives 1.45. Without a hand bone the sweep sits at a fixed
                // 1.05.
                float height = _rightHand != null ? Mathf.Clamp(_rightHand.position.y - center.y, 0.75f, 1.45f) : 1.05f;
                SweepGroup.position = center + Vector3.up * height;
                SweepGroup.rotation = rotation;
            }

            // Pulse n (counting from 1) is due once age + 0.408 ≥ 0.85·n, which gives ages 0.442,
            // 1.292, 2.142 and so on. The count is capped at BerserkerClass.BloodstormPulses.
            int expectedPulses = Mathf.Clamp(Mathf.FloorToInt((age + 0.408f) / 0.85f), 0, BerserkerClass.BloodstormPulses);
            // Catch-up loop: if one frame passes several due times, every missed pulse is emitted
            // in that frame, so the total never falls short.
            while (_pulsesEmitted < expectedPulses)
            {
                _pulsesEmitted++;
                PulseArc?.Emit(14);
                PulseSpatter?.Emit(20);
            }
            if (StormLight != null)
            {
                StormLight.transform.position = center + Vector3.up * 1.0f;
                float attack = BerserkerVfxSupport.Smooth01(age / 0.16f);
                // Attack rises over the first 0.16 s. The release factor starts falling once age
                // passes Lifetime and spans 0.34 s. Flicker then scales the light by 0.85 ± 0.18.
                float release = 1f - BerserkerVfxSupport.Smooth01((age - Lifetime) / 0.34f);
                StormLight.intensity = attack * release * (0.85f + Mathf.Sin(age * 16.4f) * 0.18f);
            }

            // The _ending flag makes the stop-and-dissipate step run once. Later frames only wait
            // for the destroy delay.
            if (!_ending && age >= Lifetime)
            {
                _ending = true; _endStartedAt = Time.time;
                BerserkerVfxSupport.StopEmitting(SweepGroup);
                BerserkerVfxSupport.StopEmitting(BodyGroup);
                BerserkerVfxSupport.StopEmitting(GroundGroup);
                BerserkerVfxSupport.Play(DissipationGroup);
            }
            if (_ending && Time.time - _endStartedAt >= 1.35f) Destroy(gameObject);
        }
    }
}
