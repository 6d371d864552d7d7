/*
 * Pushes enemies out of a ward around a player in timed pulses. Update throttles to one pulse per
 * 0.28 seconds, applies it locally and broadcasts the center. ApplyOwned then moves only the
 * enemies whose network view this client owns, and reports the pulse to the ward effect.
 */
using UnityEngine;

namespace Norns
{
    public static class WardRepulsion
    {
        private const float PulseInterval = 0.28f;
        private const float PushForceAtEdge = 28f;
        private const float PushForceAtCenter = 46f;
        private const float Radius = 3.8f;
        /// <summary>
        /// Static, so a single timer throttles every call regardless of which player is passed.
        /// </summary>
        private static float _nextPulse;

        public static void Update(Player player)
        {
            if (player == null || !PassiveEffects.HasWard(player)) return;
            if (Time.time < _nextPulse) return;
            _nextPulse = Time.time + PulseInterval;

            Vector3 center = player.transform.position;
            ApplyOwned(center);
            Network.BroadcastWardPulse(center);
        }

        /// <summary>Pushes the enemies this client owns away from the center. Called on the
        /// casting client and, via the ward pulse broadcast, on every client.</summary>
        public static void ApplyOwned(Vector3 center)
        {
            bool repelled = false;
            Vector3 effectPoint = center + Vector3.forward * Radius;
            float closestDistance = float.MaxValue;

            foreach (Character enemy in Effects.EnemiesInRange(center, Radius, null))
            {
                if (enemy == null || enemy.m_body == null || enemy.m_nview == null) continue;
                // Set before the ownership check, so the effect is notified for any enemy in
                // range. If none is owned, effectPoint keeps its default a radius ahead of the
                // center.
                repelled = true;
                if (!enemy.m_nview.IsOwner()) continue;

                Vector3 away = enemy.transform.position - center;
                away.y = 0f;
                float distance = away.magnitude;
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    effectPoint = enemy.transform.position + Vector3.up * 0.9f;
                }

                // An enemy almost exactly on the center has no usable direction, so it is pushed
                // along its own facing.
                if (distance < 0.05f) away = enemy.transform.forward;
                else away /= distance;

                // Force grows toward the center. At distance 1.9, proximity is 0.5 and the force
                // is 37. At the edge the force is 28, and at the center it is 46.
                float proximity = 1f - Mathf.Clamp01(distance / Radius);
                Effects.PushOwned(enemy, away, Mathf.Lerp(PushForceAtEdge, PushForceAtCenter, proximity));
            }

            if (repelled) RunicWardVfxController.NotifyPulse(center, effectPoint);
        }
    }
}
