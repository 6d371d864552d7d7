/*
 * Runs a charge-up effect that follows the nearest player's right hand and can be cut short. Each
 * enabled instance registers in a shared static list and leaves it on disable, so CancelNearest
 * can find the instance closest to a point and cancel it. Cancel stops particle emission and
 * records the time; Update then fades the light over 0.14 s and destroys the object 0.16 s after
 * the cancel. Without a cancel, the object is destroyed when Lifetime elapses. The hand is looked
 * up once on enable, and without one the effect stays where it spawned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    public sealed class FireballChargeVfxController : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances; entries that Unity has destroyed compare equal to null and are
        /// pruned by CancelNearest.
        /// </summary>
        private static readonly List<FireballChargeVfxController> Active = new List<FireballChargeVfxController>();

        public Light EffectLight;
        public float Lifetime = 1.25f;

        private ParticleSystem[] _particles;
        private Transform _handAnchor;
        private float _startedAt;
        /// <summary>
        /// A negative value means not cancelled; any value of 0 or more is the time Cancel ran.
        /// </summary>
        private float _cancelAt = -1f;

        private void OnEnable()
        {
            _particles = GetComponentsInChildren<ParticleSystem>(true);
            _startedAt = Time.time;
            _cancelAt = -1f;
            _handAnchor = FindNearestRightHand(transform.position);
            Active.Add(this);

            foreach (ParticleSystem particle in _particles)
            {
                if (particle == null)
                    continue;
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.Play(true);
            }
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void Update()
        {
            float elapsed = Time.time - _startedAt;
            if (_handAnchor != null)
            {
                // The target is 0.16 ahead of the hand along its forward axis. The factor 1 -
                // e^(-24·dt) makes the follow roughly frame-rate independent: at 60 fps it is
                // about 0.33, so each frame closes about a third of the gap.
                Vector3 handPosition = _handAnchor.position + _handAnchor.forward * 0.16f;
                transform.position = Vector3.Lerp(transform.position, handPosition,
                    1f - Mathf.Exp(-Time.deltaTime * 24f));
            }

            if (EffectLight != null)
            {
                float swell = Smooth01(elapsed / 0.38f);
                // Swell rises over the first 0.38 s toward 0.56, and apex adds up to 0.72 between
                // 0.72 s and 1.08 s, for a peak of 1.28. After a cancel, release scales all of
                // this down to 0 over 0.14 s.
                float apex = Smooth01((elapsed - 0.72f) / 0.36f);
                float release = _cancelAt < 0f ? 1f
                    : Mathf.Clamp01(1f - (Time.time - _cancelAt) / 0.14f);
                EffectLight.intensity = (swell * 0.56f + apex * 0.72f) * release;
            }

            if (_cancelAt >= 0f)
            {
                // The early return skips the Lifetime check, so a cancelled effect always ends on
                // the 0.16 s timer.
                if (Time.time - _cancelAt >= 0.16f)
                    Destroy(gameObject);
                return;
            }

            if (elapsed >= Lifetime)
                Destroy(gameObject);
        }

        private static Transform FindNearestRightHand(Vector3 position)
        {
            Player nearest = null;
            // Only players strictly closer than 3.5 units qualify, and the closest wins. Null is
            // returned when none qualify or when the model has no humanoid Animator.
            float distance = 3.5f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null)
                    continue;
                float candidate = Vector3.Distance(position, player.transform.position);
                if (candidate < distance)
                {
                    distance = candidate;
                    nearest = player;
                }
            }

            if (nearest == null)
                return null;

            Animator animator = nearest.GetComponentInChildren<Animator>();
            if (animator == null || !animator.isHuman)
                return null;
            return animator.GetBoneTransform(HumanBodyBones.RightHand);
        }

        public void Cancel()
        {
            // Repeated calls are ignored so the cancel time, and with it the fade and destroy
            // timers, is not pushed back.
            if (_cancelAt >= 0f)
                return;
            _cancelAt = Time.time;

            // Halt generation first. The brief fade is only the light's release.
            foreach (ParticleSystem particle in _particles)
            {
                if (particle == null)
                    continue;
                // Emission is disabled as well as stopped, so nothing new is generated even if a
                // system is played again.
                ParticleSystem.EmissionModule emission = particle.emission;
                emission.enabled = false;
                particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        public static void CancelNearest(Vector3 position, float maximumDistance = 3f)
        {
            FireballChargeVfxController nearest = null;
            float distance = maximumDistance;

            // Walking backwards lets RemoveAt drop destroyed entries without skipping the next
            // one.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                FireballChargeVfxController controller = Active[i];
                if (controller == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }

                float candidate = Vector3.Distance(controller.transform.position, position);
                // The comparison is strict, so an effect exactly at maximumDistance is not chosen;
                // if nothing is closer, no instance is cancelled.
                if (candidate < distance)
                {
                    distance = candidate;
                    nearest = controller;
                }
            }

            nearest?.Cancel();
        }

        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}
