/*
 * Plays a short procedural pose that lifts both arms on the player nearest a world point. It does
 * this by adding bone rotations after animation has run each frame. PlayNearest picks a player
 * within 4.5 units and attaches or reuses this component. Restart resets the clock and binds the
 * humanoid bones. The component removes itself after 1.22 s, or when the player is gone or dead.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace Norns
{
    public sealed class RendingBlowGestureController : MonoBehaviour
    {
        /// <summary>
        /// Weight already reaches zero at 1.18 s, so the last frames before self-removal change
        /// nothing.
        /// </summary>
        private const float GestureDuration = 1.22f;

        private Player _player;
        private Animator _animator;
        private Transform _spine;
        private Transform _leftUpperArm;
        private Transform _leftLowerArm;
        private Transform _leftHand;
        private Transform _rightUpperArm;
        private Transform _rightLowerArm;
        private Transform _rightHand;
        private float _startedAt;

        /// <summary>
        /// If no player is within 4.5 units, nothing happens. An attached controller is reused, so
        /// a second call restarts the gesture instead of stacking another.
        /// </summary>
        public static void PlayNearest(Vector3 position)
        {
            Player player = FindNearestPlayer(position);
            if (player == null)
            {
                return;
            }

            RendingBlowGestureController controller = player.GetComponent<RendingBlowGestureController>();
            if (controller == null)
            {
                controller = player.gameObject.AddComponent<RendingBlowGestureController>();
            }

            controller.Restart(player);
        }

        /// <summary>
        /// Resetting _startedAt restarts the weight curve from zero.
        /// </summary>
        private void Restart(Player player)
        {
            _player = player;
            _startedAt = Time.time;
            BindRig();
            enabled = true;
        }

        private void BindRig()
        {
            _animator = _player != null ? _player.GetComponentInChildren<Animator>() : null;
            if (_animator == null || !_animator.isHuman)
            {
                return;
            }

            // UpperChest is an optional humanoid bone, so Chest is used when it isn't mapped.
            _spine = _animator.GetBoneTransform(HumanBodyBones.UpperChest)
                ?? _animator.GetBoneTransform(HumanBodyBones.Chest);
            _leftUpperArm = _animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            _leftLowerArm = _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            _leftHand = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _rightUpperArm = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            _rightLowerArm = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            _rightHand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
        }

        /// <summary>
        /// LateUpdate runs after the Animator has posed the rig, so these rotations sit on top of
        /// this frame's animation and are not overwritten by it.
        /// </summary>
        private void LateUpdate()
        {
            if (_player == null || _player.IsDead())
            {
                Destroy(this);
                return;
            }

            float elapsed = Time.time - _startedAt;
            if (elapsed >= GestureDuration)
            {
                Destroy(this);
                return;
            }

            if (_animator == null || !_animator.isHuman)
            {
                BindRig();
            }

            if (_rightUpperArm == null || _rightHand == null)
            {
                return;
            }

            // Weight rises over the first 0.24 s and falls between 0.82 s and 1.18 s. At 0.12 s,
            // attack is Smooth01(0.5) = 0.5 and settle is 1, giving 0.5. At 1.0 s, attack is 1 and
            // settle is 1 - Smooth01(0.5) = 0.5.
            float attack = Smooth01(elapsed / 0.24f);
            float settle = 1f - Smooth01((elapsed - 0.82f) / 0.36f);
            float weight = attack * settle;
            if (weight <= 0.001f)
            {
                return;
            }

            Vector3 worldUp = _player.transform.up;
            Vector3 forward = Vector3.ProjectOnPlane(_player.transform.forward, worldUp).normalized;
            // Falls back to world forward when the player's forward is parallel to its up axis and
            // the projection collapses.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            // Cross(up, forward) is the player's right, so + side shifts a target right and - side
            // shifts it left.
            Vector3 side = Vector3.Cross(worldUp, forward).normalized;

            if (_spine != null)
            {
                _spine.rotation = Quaternion.AngleAxis(-7f * weight, side) * _spine.rotation;
            }

            Vector3 rightHandTarget = _rightUpperArm.position
                + worldUp * 0.92f
                + forward * 0.22f
                + side * 0.1f;
            AimLimb(_rightUpperArm, _rightHand, rightHandTarget, weight);
            // The lower arm is aimed after the upper arm has moved, with less weight, so the elbow
            // finishes the reach.
            AimLimb(_rightLowerArm, _rightHand, rightHandTarget, weight * 0.72f);

            if (_leftUpperArm != null && _leftHand != null)
            {
                Vector3 leftHandTarget = _leftUpperArm.position
                    + worldUp * 0.84f
                    + forward * 0.24f
                    - side * 0.13f;
                AimLimb(_leftUpperArm, _leftHand, leftHandTarget, weight * 0.94f);
                AimLimb(_leftLowerArm, _leftHand, leftHandTarget, weight * 0.68f);
            }
        }

        /// <summary>
        /// Turns joint so its direction to hand swings toward target, blended from no change at
        /// weight 0 to a full swing at 1. Vectors shorter than 0.01 units have no usable direction
        /// and are skipped.
        /// </summary>
        private static void AimLimb(Transform joint, Transform hand, Vector3 target, float weight)
        {
            if (joint == null || hand == null)
            {
                return;
            }

            Vector3 currentDirection = hand.position - joint.position;
            Vector3 targetDirection = target - joint.position;
            if (currentDirection.sqrMagnitude < 0.0001f || targetDirection.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Quaternion delta = Quaternion.FromToRotation(currentDirection, targetDirection);
            joint.rotation = Quaternion.Slerp(joint.rotation, delta * joint.rotation, Mathf.Clamp01(weight));
        }

        private static Player FindNearestPlayer(Vector3 position)
        {
            Player nearest = null;
            float nearestDistance = 4.5f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null)
                {
                    continue;
                }

                float distance = Vector3.Distance(position, player.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = player;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Smoothstep 3v² - 2v³ on the clamped input, e.g. 0.25 gives 0.15625.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}
