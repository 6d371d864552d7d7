/*
 * Lets other code cancel the charge effect nearest to a point. Each instance registers itself in a
 * shared static list on enable and unregisters on disable. It also schedules its own destruction
 * after Lifetime seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    public sealed class VoidMageChargeVfxController : MonoBehaviour
    {
        public float Lifetime = 2.5f;
        /// <summary>
        /// This list is shared by every instance. Destroying an enabled object runs OnDisable,
        /// which removes its entry.
        /// </summary>
        private static readonly List<VoidMageChargeVfxController> Active
            = new List<VoidMageChargeVfxController>();

        private void OnEnable()
        {
            Active.Add(this);
            Destroy(gameObject, Lifetime);
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        public static void CancelNearest(Vector3 position)
        {
            VoidMageChargeVfxController nearest = null;
            // Starting the best distance at 3 means only effects strictly closer than 3 units can
            // be cancelled. With no such effect, nothing happens. Null checks skip destroyed
            // entries.
            float nearestDistance = 3f;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                VoidMageChargeVfxController candidate = Active[i];
                if (candidate == null) continue;
                float distance = Vector3.Distance(candidate.transform.position, position);
                if (distance >= nearestDistance) continue;
                nearestDistance = distance;
                nearest = candidate;
            }
            if (nearest != null) Destroy(nearest.gameObject);
        }
    }
}
