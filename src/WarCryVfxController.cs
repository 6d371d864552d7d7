/*
 * Plays a one-shot war cry effect from the moment it is enabled until it destroys its own object
 * 2.35 seconds later. OnEnable finds a nearby player and chest anchor, scales the ground groups to
 * Radius and starts the particle groups. LateUpdate then pins the body group to the caster for the
 * first 0.26 seconds, drives the light from elapsed time and ends the effect. Both methods measure
 * time from the start stamp that OnEnable sets.
 */
using UnityEngine;

namespace Norns
{
    public sealed class WarCryVfxController : MonoBehaviour
    {
        public Transform BodyOriginGroup;
        public Transform ShockfrontGroup;
        public Transform ResidualGroup;
        public Light CryLight;
        public float Radius = 8f;
        public bool AnchorToCaster = true;
        public float LightScale = 1f;

        private const float BodyFollowDuration = 0.26f;
        private const float TotalLifetime = 2.35f;

        private Player _player;
        private Transform _chest;
        private float _startedAt;

        private void OnEnable()
        {
            _player = BerserkerVfxSupport.FindNearestPlayer(transform.position, 4.5f);
            _chest = BerserkerVfxSupport.ChestAnchor(_player);
            _startedAt = Time.time;

            // The groups are sized for a radius of 8, so Radius 8 gives scale 1 and Radius 12
            // gives 1.5. Radius 2 would give 0.25 and is raised to 0.35. Y stays at 1, so only the
            // ground footprint widens.
            float scale = Mathf.Max(0.35f, Radius / 8f);
            if (ShockfrontGroup != null) ShockfrontGroup.localScale = new Vector3(scale, 1f, scale);
            if (ResidualGroup != null) ResidualGroup.localScale = new Vector3(scale, 1f, scale);

            if (AnchorToCaster) BerserkerVfxSupport.Play(BodyOriginGroup);
            else if (BodyOriginGroup != null) BodyOriginGroup.gameObject.SetActive(false);
            BerserkerVfxSupport.Play(ShockfrontGroup);
            BerserkerVfxSupport.Play(ResidualGroup);
            if (CryLight != null) CryLight.intensity = 0f;
        }

        private void LateUpdate()
        {
            float elapsed = Time.time - _startedAt;
            if (AnchorToCaster && elapsed < BodyFollowDuration && BodyOriginGroup != null)
            {
                // Falls back from the chest to 1.35 above the player, then to 1.35 above this
                // object when no player was found.
                Vector3 anchor = _chest != null
                    ? _chest.position
                    : _player != null ? _player.transform.position + Vector3.up * 1.35f : transform.position + Vector3.up * 1.35f;
                BodyOriginGroup.position = anchor;
                if (_player != null) BodyOriginGroup.rotation = _player.transform.rotation;
            }

            if (CryLight != null)
            {
                float intensity = BerserkerVfxSupport.Flash(elapsed - 0.02f, 0.03f, 0.32f) * 3.4f * LightScale;
                CryLight.intensity = intensity;
                // Once the flash has died out after 0.6 seconds, the light is switched off instead
                // of being left at zero intensity.
                if (intensity <= 0.001f && elapsed > 0.6f && CryLight.enabled) CryLight.enabled = false;
            }

            if (elapsed >= TotalLifetime) Destroy(gameObject);
        }
    }
}
