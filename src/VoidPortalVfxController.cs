/*
 * Starts all six portal particle systems when enabled. Each frame it flickers the portal light and
 * turns the two rim systems toward the camera around the vertical axis. Camera.main is cached on
 * enable and fetched again in FaceRim while the cache is null.
 */
using UnityEngine;

namespace Norns
{
    public sealed class VoidPortalVfxController : MonoBehaviour
    {
        public ParticleSystem AbyssBody, OuterVortex, CounterVortex,
            RimShards, RimWisps, InwardAsh;
        public Light PortalLight;
        private float _startedAt;
        private Camera _camera;

        private void OnEnable()
        {
            _startedAt = Time.time;
            _camera = Camera.main;
            AbyssBody?.Play(true);
            OuterVortex?.Play(true);
            CounterVortex?.Play(true);
            RimShards?.Play(true);
            RimWisps?.Play(true);
            InwardAsh?.Play(true);
        }

        private void Update()
        {
            float age = Time.time - _startedAt;
            // The two sine terms keep the intensity between 0.8 and 1.4, with periods of about
            // 1.70 s and 0.78 s.
            if (PortalLight != null)
                PortalLight.intensity = 1.1f
                    + Mathf.Sin(age * 3.7f) * 0.22f
                    + Mathf.Sin(age * 8.1f) * 0.08f;
            FaceRim();
        }

        private void FaceRim()
        {
            if (RimShards == null && RimWisps == null) return;
            if (_camera == null)
            {
                _camera = Camera.main;
                if (_camera == null) return;
            }
            Vector3 direction = _camera.transform.position - transform.position;
            // Zeroing y limits the turn to the vertical axis. When the camera sits almost exactly
            // above the portal, the flat vector is near zero and the rims keep their last
            // rotation.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) return;
            Quaternion rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // These set world rotation, overriding any rotation inherited from the parent.
            if (RimShards != null) RimShards.transform.rotation = rotation;
            if (RimWisps != null) RimWisps.transform.rotation = rotation;
        }
    }
}
