/*
 * Static helpers shared by the Berserker effects. They find the closest player to a point and
 * locate a chest bone on a humanoid rig. They also start or stop every particle system under a
 * group transform, and provide smoothstep easing, including an attack/decay flash envelope. None
 * of the methods keep state, so they can be called in any order.
 */
using UnityEngine;

namespace Norns
{
    /// <summary>Small presentation helpers shared by the Berserker class VFX.</summary>
    internal static class BerserkerVfxSupport
    {
        /// <summary>
        /// Keeps the closest player strictly inside maximumDistance. The search starts at the
        /// limit, and a distance equal to the current best is skipped, so a player at exactly 4.5
        /// is not returned. Returns null when no player qualifies. For example, with players at 3
        /// and 5 and the default limit, the one at 3 wins.
        /// </summary>
        public static Player FindNearestPlayer(Vector3 position, float maximumDistance = 4.5f)
        {
            Player nearest = null;
            var nearestDistance = maximumDistance;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                var distance = Vector3.Distance(position, player.transform.position);
                if (distance >= nearestDistance) continue;
                nearestDistance = distance;
                nearest = player;
            }
            return nearest;
        }

        /// <summary>
        /// Returns null for a null player, a missing Animator, or a non-humanoid rig, since
        /// humanoid bone lookup needs a humanoid avatar. Otherwise it tries UpperChest, then Chest,
        /// then Spine, taking the first lookup that is not null.
        /// </summary>
        public static Transform ChestAnchor(Player player)
        {
            if (player == null) return null;
            var animator = player.GetComponentInChildren<Animator>();
            if (animator == null || !animator.isHuman) return null;
            return animator.GetBoneTransform(HumanBodyBones.UpperChest)
                ?? animator.GetBoneTransform(HumanBodyBones.Chest)
                ?? animator.GetBoneTransform(HumanBodyBones.Spine);
        }

        public static void Play(Transform group)
        {
            if (group == null) return;
            // Passing true includes inactive children, so systems under disabled objects are
            // collected too.
            var systems = group.GetComponentsInChildren<ParticleSystem>(true);
            for (var index = 0; index < systems.Length; index++)
            {
                var system = systems[index];
                if (system != null) system.Play(true);
            }
        }

        public static void StopEmitting(Transform group)
        {
            if (group == null) return;
            var systems = group.GetComponentsInChildren<ParticleSystem>(true);
            for (var index = 0; index < systems.Length; index++)
            {
                var system = systems[index];
                // StopEmitting only halts new emission, so particles already alive finish their
                // lifetime.
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        public static void StopAndClear(Transform group)
        {
            if (group == null) return;
            var systems = group.GetComponentsInChildren<ParticleSystem>(true);
            for (var index = 0; index < systems.Length; index++)
            {
                var system = systems[index];
                // Unlike StopEmitting, this also removes live particles at once.
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Smoothstep: clamps to 0..1, then returns 3v² − 2v³. For example, 0.25 gives 0.0625 × 2.5
        /// = 0.15625, and 0.5 gives 0.5.
        /// </summary>
        public static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// Envelope that is 0 before start, eases from 0 to 1 over attack, then eases from 1 to 0
        /// over decay and stays 0. The 0.0001 floor avoids division by zero. For example, with
        /// attack 0.1, decay 0.4 and elapsed 0.3, the decay input is 0.2 / 0.4 = 0.5, giving 1 −
        /// 0.5 = 0.5.
        /// </summary>
        public static float Flash(float elapsed, float attack, float decay)
        {
            if (elapsed < 0f) return 0f;
            if (elapsed < attack) return Smooth01(elapsed / Mathf.Max(0.0001f, attack));
            return 1f - Smooth01((elapsed - attack) / Mathf.Max(0.0001f, decay));
        }
    }
}
