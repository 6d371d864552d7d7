/*
 * Drives a short-lived wake effect. When enabled it starts the three particle groups, scales the
 * wake and ground groups from Range with 7 m as scale 1, and attaches to the nearest player within
 * 4.5 m. Initialize may follow with the real endpoints and range. For the first 0.3 s LateUpdate
 * pins the object to the player, or to the stored origin, facing the flat heading. After that it
 * stays where it was last placed while the light flashes, and the object destroys itself at 2.3 s.
 */
using System;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Executioner's Wake readability. The disc is an alignment marker,
    /// not a damage flag.
    /// </summary>
    public sealed class ExecutionersWakeVfxController : MonoBehaviour
    {
        public Transform WakeGroup;
        public Transform GroundGroup;
        public Transform ResidualGroup;
        public Light WakeLight;
        public float Range = 7f;

        const float TotalLifetime = 2.3f;

        Vector3 _forward = Vector3.forward;
        Player _player;
        Vector3 _origin;
        float _startedAt;

        public void Initialize(Vector3 from, Vector3 to, float range)
        {
            Range = range;
            _origin = from;
            Vector3 heading = to - from;
            heading.y = 0f;
            // The heading is flattened so the effect stays level. When from and to share a
            // horizontal position, the current facing is kept.
            _forward = heading.sqrMagnitude > 0.0001f ? heading.normalized : transform.forward;
            // OnEnable has already scaled the groups from the range before this call, so the new
            // range is applied here as well.
            float scale = Mathf.Max(0.35f, Range / 7f);
            if (WakeGroup != null) WakeGroup.localScale = Vector3.one * scale;
            if (GroundGroup != null) GroundGroup.localScale = new Vector3(scale, 1f, scale);
        }

        void OnEnable()
        {
            _player = BerserkerVfxSupport.FindNearestPlayer(transform.position, 4.5f);
            _startedAt = Time.time;
            // _forward starts as world forward, so this branch only runs if it has been set to a
            // near-zero vector.
            if (_forward.sqrMagnitude < 0.0001f)
            {
                _forward = transform.forward;
            }

            float scale = Mathf.Max(0.35f, Range / 7f);
            if (WakeGroup != null)
            {
                WakeGroup.localScale = Vector3.one * scale;
            }

            if (GroundGroup != null)
            {
                GroundGroup.localScale = new Vector3(scale, 1f, scale);
            }

            BerserkerVfxSupport.Play(WakeGroup);
            BerserkerVfxSupport.Play(GroundGroup);
            BerserkerVfxSupport.Play(ResidualGroup);

            if (WakeLight != null)
            {
                // The light starts dark, and LateUpdate sets its brightness from age on every
                // frame.
                WakeLight.intensity = 0f;
            }
        }

        void LateUpdate()
        {
            float age = Time.time - _startedAt;
            // After 0.3 s the object is no longer moved, so the effect stays where it was rather
            // than following the player.
            if (age < 0.30f)
            {
                Vector3 anchor = _player != null
                    ? _player.transform.position
                    : _origin;
                Quaternion rotation = Quaternion.LookRotation(_forward, Vector3.up);
                transform.SetPositionAndRotation(anchor, rotation);
                if (GroundGroup != null)
                {
                    // The ground group sits 5 cm above the anchor.
                    GroundGroup.position = anchor + Vector3.up * 0.05f;
                }
            }
            if (WakeLight != null)
            {
                WakeLight.intensity = BerserkerVfxSupport.Flash(age, 0.12f, 0.55f) * 1.25f;
            }

            if (age >= TotalLifetime)
            {
                // The object is destroyed on the first frame at or after TotalLifetime.
                Destroy(gameObject);
            }
        }
    }
}
