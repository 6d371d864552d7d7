/*
 * Lifetime manager for gravity-tube charge effects. Each instance destroys itself after Lifetime,
 * or 0.24 s after Cancel. A static registry of enabled instances lets CancelNearest find the one
 * closest to a point. Cancelling cuts emission so existing particles fade out before the object is
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    /// <summary>Tracks authored gravity-tube lifetimes so the weapon attack can collapse the ray immediately.</summary>
    public sealed class BlackHoleChargeVfxController : MonoBehaviour
    {
        public float Lifetime = 1.65f;

        /// <summary>
        /// Shared by all instances. OnEnable adds to it and OnDisable removes from it; destroyed
        /// entries left in it are pruned by CancelNearest.
        /// </summary>
        private static readonly List<BlackHoleChargeVfxController> Active = new List<BlackHoleChargeVfxController>();
        private ParticleSystem[] _particles;
        private float _startedAt;
        private float _cancelAt = -1f;

        private void OnEnable()
        {
            // Cached once on enable, including systems on inactive children, so Cancel can reach
            // all of them.
            _particles = GetComponentsInChildren<ParticleSystem>(true);
            _startedAt = Time.time;
            Active.Add(this);
        }

        private void OnDisable() { Active.Remove(this); }

        private void Update()
        {
            // Once cancelled, the normal Lifetime check is ignored and only the 0.24 s grace
            // period counts.
            if (_cancelAt >= 0f)
            {
                if (Time.time - _cancelAt >= 0.24f) Destroy(gameObject);
                return;
            }
            if (Time.time - _startedAt >= Lifetime) Destroy(gameObject);
        }

        public void Cancel()
        {
            // Repeated calls do nothing, so a second Cancel cannot push back the grace period.
            if (_cancelAt >= 0f) return;
            _cancelAt = Time.time;
            if (_particles == null) return;
            for (var i = 0; i < _particles.Length; i++)
            {
                var particles = _particles[i];
                if (particles == null) continue;
                var emission = particles.emission;
                emission.enabled = false;
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        public static void CancelNearest(Vector3 position, float maximumDistance = 3f)
        {
            BlackHoleChargeVfxController nearest = null;
            var nearestDistance = maximumDistance;
            // Walks backwards so RemoveAt on destroyed entries does not skip the next element.
            // Only an instance strictly inside maximumDistance is cancelled, and at most one per
            // call.
            for (var i = Active.Count - 1; i >= 0; i--)
            {
                var controller = Active[i];
                if (controller == null) { Active.RemoveAt(i); continue; }
                var distance = Vector3.Distance(controller.transform.position, position);
                if (distance >= nearestDistance) continue;
                nearestDistance = distance;
                nearest = controller;
            }
            nearest?.Cancel();
        }
    }
}
