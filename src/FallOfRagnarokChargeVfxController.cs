/*
 * Keeps a charge effect at the nearest player's right hand while it builds. OnEnable registers the
 * instance in a static Active list, restarts every child particle system, records the start time
 * and finds the hand bone. Update eases toward a point just in front of the hand, drives the light
 * from two smoothstep ramps with a flicker, and destroys the object at Lifetime. Cancel, usually
 * reached through CancelNearest, stops emission, fades the light over 0.18 s and destroys the
 * object 0.2 s after cancelling. OnDisable takes the instance out of the list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    public sealed class FallOfRagnarokChargeVfxController : MonoBehaviour
    {
        /// <summary>
        /// Holds every enabled instance so CancelNearest can find one by position. Entries leave
        /// the list in OnDisable or when found destroyed.
        /// </summary>
        private static readonly List<FallOfRagnarokChargeVfxController> Active =
            new List<FallOfRagnarokChargeVfxController>();

        public Light EffectLight;
        public float Lifetime = 2.62f;
        private ParticleSystem[] _particles;
        /// <summary>
        /// Null when no humanoid player was within 4 m at enable time. The effect then stays where
        /// it spawned.
        /// </summary>
        private Transform _handAnchor;
        private float _startedAt;
        private float _cancelAt = -1f;

        private void OnEnable()
        {
            _particles = GetComponentsInChildren<ParticleSystem>(true);
            _handAnchor = FindNearestRightHand(transform.position);
            _startedAt = Time.time;
            _cancelAt = -1f;
            Active.Add(this);
            foreach (ParticleSystem particle in _particles)
            {
                // Stop with clear, then Play, so a reused object starts with no leftover
                // particles.
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.Play(true);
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
                Vector3 target = _handAnchor.position + _handAnchor.forward * 0.2f
                    + Vector3.up * 0.03f;
                // Frame-rate independent easing. At 60 fps the factor is 1 − e^(−0.367) ≈ 0.31, so
                // about 31% of the gap closes each frame.
                transform.position = Vector3.Lerp(
                    transform.position,
                    target,
                    1f - Mathf.Exp(-Time.deltaTime * 22f));
            }
            // 1 until Cancel is called, then falls linearly to 0 over 0.18 s.
            float cancelFade = _cancelAt < 0f
                ? 1f
                : Mathf.Clamp01(1f - (Time.time - _cancelAt) / 0.18f);
            if (EffectLight != null)
            {
                // build reaches 1 by 0.55 s and hold rises from 1.55 s to 2.33 s, so intensity
                // goes from 0.42 to 1.30. The flicker scales this by 0.84 to 1.00.
                float build = Smooth01(age / 0.55f);
                float hold = Smooth01((age - 1.55f) / 0.78f);
                float flicker = 0.92f + Mathf.Sin(age * 9.4f) * 0.08f;
                EffectLight.intensity = (build * 0.42f + hold * 0.88f) * flicker * cancelFade;
            }
            if (_cancelAt >= 0f)
            {
                // A cancelled effect ignores Lifetime and is destroyed 0.2 s after Cancel.
                if (Time.time - _cancelAt >= 0.20f) Destroy(gameObject);
                return;
            }
            if (age >= Lifetime) Destroy(gameObject);
        }

        public void Cancel()
        {
            // Repeated calls do nothing, so the fade start time does not move.
            if (_cancelAt >= 0f) return;
            _cancelAt = Time.time;
            // StopEmitting lets particles already alive finish until the object is destroyed.
            foreach (ParticleSystem particle in _particles)
                particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>
        /// Cancels at most one effect: the active one closest to position and strictly nearer than
        /// maximumDistance.
        /// </summary>
        public static void CancelNearest(Vector3 position, float maximumDistance = 3.5f)
        {
            FallOfRagnarokChargeVfxController nearest = null;
            float bestDistance = maximumDistance;
            // The loop runs backward so RemoveAt does not skip entries. Unity's null test also
            // catches destroyed instances.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                FallOfRagnarokChargeVfxController candidate = Active[i];
                if (candidate == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }
                float distance = Vector3.Distance(candidate.transform.position, position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                nearest = candidate;
            }
            nearest?.Cancel();
        }

        private static Transform FindNearestRightHand(Vector3 position)
        {
            Player nearest = null;
            // Only players strictly within 4 m count.
            float bestDistance = 4f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float distance = Vector3.Distance(position, player.transform.position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                nearest = player;
            }
            if (nearest == null) return null;
            Animator animator = nearest.GetComponentInChildren<Animator>();
            // GetBoneTransform needs a humanoid animator, so other rigs yield no anchor.
            if (animator == null || !animator.isHuman) return null;
            return animator.GetBoneTransform(HumanBodyBones.RightHand);
        }

        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            // Smoothstep on the clamped value: 0.25 gives 0.15625 and 0.5 gives 0.5.
            return value * value * (3f - 2f * value);
        }
    }
}
