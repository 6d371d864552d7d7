/*
 * Plays an oath effect at the cast spot, plus a personal guard effect for the local player when in
 * range. OnEnable takes the nearest player within 4.5 units as the caster, scales the front group
 * to Radius and decides whether the local player is guarded. LateUpdate keeps the groups on their
 * players, drives the light flash and stops the front and oath emission at 2.6 s. It then starts
 * the ending at Lifetime for a guarded player or at 2.6 s otherwise, and destroys the object 1.5 s
 * after the ending starts.
 */
using UnityEngine;

namespace Norns
{
    public sealed class WarbandsOathVfxController : MonoBehaviour
    {
        public Transform OathGroup, FrontGroup, PersonalGuardGroup,
            DissipationGroup;
        public Light OathLight;
        public float Radius = 15f;
        public float Lifetime = 12f;
        private Player _caster, _guarded;
        private Transform _guardedChest;
        private float _startedAt;
        private bool _ending;
        private float _endStartedAt;
        private const float FrontLifetime = 2.6f;

        private void OnEnable()
        {
            _caster = BerserkerVfxSupport.FindNearestPlayer(transform.position, 4.5f);
            _startedAt = Time.time;
            _ending = false;
            // The default Radius of 15 gives scale 1. A Radius of 3 would give 0.2, which is
            // floored to 0.35. Only x and z are scaled.
            float radiusScale = Mathf.Max(0.35f, Radius / 15f);
            if (FrontGroup != null)
                FrontGroup.localScale = new Vector3(radiusScale, 1f, radiusScale);
            BerserkerVfxSupport.Play(OathGroup);
            BerserkerVfxSupport.Play(FrontGroup);
            BerserkerVfxSupport.StopAndClear(DissipationGroup);

            // Only the local recipient can verify whether it is in range.
            Player localPlayer = Player.m_localPlayer;
            // Range is measured on the horizontal plane only. A missing or dead local player is
            // never guarded.
            Vector3 offset = localPlayer != null
                ? localPlayer.transform.position - transform.position : Vector3.positiveInfinity;
            offset.y = 0f;
            bool localInRange = localPlayer != null && !localPlayer.IsDead()
                && offset.magnitude <= Radius;
            _guarded = localInRange ? localPlayer : null;
            _guardedChest = BerserkerVfxSupport.ChestAnchor(_guarded);
            if (_guarded != null) BerserkerVfxSupport.Play(PersonalGuardGroup);
            else BerserkerVfxSupport.StopAndClear(PersonalGuardGroup);

            if (OathLight != null) OathLight.intensity = 0f;
        }

        private void LateUpdate()
        {
            float age = Time.time - _startedAt;
            // The oath group follows the caster only for the first 0.85 s and then stays where it
            // is.
            if (OathGroup != null && _caster != null && age < 0.85f)
                OathGroup.position = _caster.transform.position + Vector3.up * 1.15f;
            if (_guarded != null && PersonalGuardGroup != null)
            {
                // Without a chest anchor the guard effect sits 1.32 above the player's feet.
                Vector3 position = _guardedChest != null
                    ? _guardedChest.position
                    : _guarded.transform.position + Vector3.up * 1.32f;
                PersonalGuardGroup.position = position;
                PersonalGuardGroup.rotation = _guarded.transform.rotation;
            }
            if (OathLight != null)
                OathLight.intensity = BerserkerVfxSupport.Flash(age,
                    0.16f, 0.75f)
                    * 1.3f;
            if (age >= FrontLifetime)
            {
                BerserkerVfxSupport.StopEmitting(FrontGroup);
                BerserkerVfxSupport.StopEmitting(OathGroup);
            }
            // A guarded client starts the ending at 12 s by default and is destroyed at 13.5 s. An
            // unguarded one starts it at 2.6 s and is destroyed at 4.1 s. The _ending flag makes
            // this block run once.
            float currentLifetime = _guarded != null ? Lifetime : FrontLifetime;
            if (!_ending && age >= currentLifetime)
            {
                _ending = true;
                _endStartedAt = Time.time;
                BerserkerVfxSupport.StopEmitting(PersonalGuardGroup);
                if (_guarded != null) BerserkerVfxSupport.Play(DissipationGroup);
            }
            if (_ending)
            {
                // Dissipation plays and follows only on a guarded client, 1.2 above the player's
                // feet.
                if (DissipationGroup != null && _guarded != null)
                    DissipationGroup.position = _guarded.transform.position + Vector3.up * 1.2f;
                if (Time.time - _endStartedAt >= 1.5f)
                    Destroy(gameObject);
            }
        }
    }
}
