/*
 * Plays a burst centred on the nearest player's chest. On enable it finds an anchor bone, places
 * the body-origin group there and restarts the particles of all three groups. Without an anchor,
 * the group sits 1.05 units up in local space. Update keeps the body origin tracking the anchor
 * for BodyFollowDuration, drives a three-stage light curve and destroys the object when Lifetime
 * elapses.
 */
using UnityEngine;

namespace Norns
{
    public sealed class FrostNovaVfxController : MonoBehaviour
    {
        public Transform BodyOriginGroup;
        public Transform ShockfrontGroup;
        public Transform ResidualGroup;
        public Light EffectLight;
        public float Lifetime = 2.45f;
        public float BodyFollowDuration = 0.22f;

        private Transform _bodyAnchor;
        /// <summary>
        /// Reset on enable and summed from deltaTime, so the timings below follow scaled frame
        /// time.
        /// </summary>
        private float _elapsed;

        private void OnEnable()
        {
            _elapsed = 0f;
            _bodyAnchor = FindNearestBodyAnchor(transform.position);
            PositionBodyOrigin();

            if (EffectLight != null) EffectLight.intensity = 0f;
            PlayGroup(BodyOriginGroup);
            PlayGroup(ShockfrontGroup);
            PlayGroup(ResidualGroup);
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            // After the follow window the group stays where it last was, even if the player keeps
            // moving.
            if (_elapsed <= BodyFollowDuration)
                PositionBodyOrigin();

            if (EffectLight != null)
            {
                float intensity;
                // The light ramps from 0 to 6.2 in 45 ms, falls linearly to 1.45 by 0.18 s and
                // then to 0 by 0.80 s. For example, at 0.1 s it is 6.2 - 4.75 × 0.407 ≈ 4.27.
                if (_elapsed < 0.045f)
                    intensity = Mathf.SmoothStep(0f, 6.2f, _elapsed / 0.045f);
                else if (_elapsed < 0.18f)
                    intensity = Mathf.Lerp(6.2f, 1.45f, (_elapsed - 0.045f) / 0.135f);
                else
                    intensity = Mathf.Lerp(1.45f, 0f, Mathf.Clamp01((_elapsed - 0.18f) / 0.62f));
                EffectLight.intensity = intensity;
            }

            if (_elapsed >= Lifetime)
                Destroy(gameObject);
        }

        private void PositionBodyOrigin()
        {
            if (BodyOriginGroup == null)
                return;

            if (_bodyAnchor != null)
            {
                BodyOriginGroup.position = _bodyAnchor.position;
                // World identity rotation keeps the burst upright instead of inheriting the bone's
                // tilt.
                BodyOriginGroup.rotation = Quaternion.identity;
                return;
            }

            // Fallback offset relative to this object when no chest bone was found.
            BodyOriginGroup.localPosition = Vector3.up * 1.05f;
            BodyOriginGroup.localRotation = Quaternion.identity;
        }

        private static Transform FindNearestBodyAnchor(Vector3 position)
        {
            Player nearest = null;
            // Players strictly within 3.25 units qualify. UpperChest and Chest are optional
            // humanoid bones, so the lookup falls back down to Spine and returns null if even that
            // is unmapped.
            float distance = 3.25f;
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
            Transform chest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
            if (chest == null)
                chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            if (chest == null)
                chest = animator.GetBoneTransform(HumanBodyBones.Spine);
            return chest;
        }

        private static void PlayGroup(Transform group)
        {
            if (group == null)
                return;
            foreach (ParticleSystem particle in group.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Clearing before playing restarts any leftover particles from a previous enable.
                particle.Clear(true);
                particle.Play(true);
            }
        }
    }
}
