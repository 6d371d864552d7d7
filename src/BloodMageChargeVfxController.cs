/*
 * A charge effect that adds itself to a shared static list when enabled, and picks the right-hand
 * bone of the closest player within 3.5 units. Each frame it eases toward a point just ahead of
 * that hand, and it destroys its own GameObject after Lifetime seconds. CancelNearest searches the
 * same list to destroy the closest instance within 3 units of a position. It depends on OnEnable
 * and OnDisable keeping that list in step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Charge FX for the Blood Mage channel. It follows the right hand of the nearest player
    /// and destroys itself once its lifetime has passed.
    /// </summary>
    public sealed class BloodMageChargeVfxController : MonoBehaviour
    {
        /// <summary>
        /// Registry read by CancelNearest. OnEnable adds entries and OnDisable removes them, so an
        /// instance leaves the list when Unity disables it during destruction.
        /// </summary>
        private static readonly List<BloodMageChargeVfxController> Active = new List<BloodMageChargeVfxController>();

        public float Lifetime = 2.00f;
        private Transform _handAnchor;
        private float _startedAt;

        private void OnEnable()
        {
            Active.Add(this);
            _startedAt = Time.time;
            _handAnchor = FindNearestRightHand(transform.position);
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void Update()
        {
            if (_handAnchor != null)
            {
                // Aim point is 0.14 units along the hand's forward axis, so the effect sits just
                // in front of the palm.
                Vector3 target = _handAnchor.position + _handAnchor.forward * 0.14f;
                // Frame-rate independent easing. At 60 fps the step is 1 - e^(-22/60) ≈ 0.31, so
                // about 31% of the remaining gap closes each frame.
                transform.position = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-Time.deltaTime * 22f));
            }
            if (Time.time - _startedAt >= Lifetime) Destroy(gameObject);
        }

        private static Transform FindNearestRightHand(Vector3 position)
        {
            Player nearest = null;
            // The starting best distance is also the search radius. Players at 3.5 units or
            // farther are never chosen, and with none closer the method returns null, leaving the
            // effect where it spawned.
            float nearestDistance = 3.5f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float distance = Vector3.Distance(position, player.transform.position);
                if (distance >= nearestDistance) continue;
                nearestDistance = distance;
                nearest = player;
            }
            if (nearest == null) return null;
            Animator animator = nearest.GetComponentInChildren<Animator>();
            // A bone lookup happens only for humanoid rigs. Any other case returns null, and
            // Update then skips following.
            return animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
        }

        public static void CancelNearest(Vector3 position)
        {
            BloodMageChargeVfxController nearest = null;
            float nearestDistance = 3f;
            // Scans backward and skips null entries. The strict comparison keeps the first match
            // found on a tie, which is the later-registered instance.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                BloodMageChargeVfxController instance = Active[i];
                if (instance == null) continue;
                float distance = Vector3.Distance(instance.transform.position, position);
                if (distance >= nearestDistance) continue;
                nearestDistance = distance;
                nearest = instance;
            }
            // At most one instance is destroyed per call.
            if (nearest != null) Destroy(nearest.gameObject);
        }
    }
}
