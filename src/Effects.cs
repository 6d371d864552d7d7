/*
 * Spawns effect prefabs as local, non-networked copies and provides the aiming, ground-snapping,
 * targeting and damage helpers that abilities share. InstantiateLocal looks a prefab up in
 * ZNetScene, copies it while ZNetView initialization is switched off, and schedules its
 * destruction. Aim helpers start from the player's eye and the camera's forward vector. AimEnemy
 * combines a raycast with EnemiesInRange to pick a target. Surface helpers snap points to the
 * ground below them and stop movement short of obstacles. TauntOwned and PushOwned act on
 * creatures, and DealDamage builds one HitData, picks a status effect, applies class and rune
 * multipliers, then reports the damage back to RuneEffects. The three layer masks are computed on
 * first use and cached in static fields.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Norns
{
    // World-space Valheim prefabs created per client without a managed ZDO.
    // Instantiate is guarded so ownership and network initialization stay
    // untouched. Co-op readability comes from server damage and enemy state,
    // not from synchronized VFX.
    public static class Effects
    {
        /// <summary>
        /// Names already reported as missing; HashSet.Add returns true only the first time, so each
        /// missing prefab is logged once for the lifetime of this static set.
        /// </summary>
        static readonly HashSet<string> MissingPrefabs = new HashSet<string>();

        /// <summary>
        /// Reference mass for PushOwned: a body of this mass gets factor 1, and it also stands in
        /// when the target has no rigidbody.
        /// </summary>
        const float HeavyPushMass = 60f;

        /// <summary>
        /// -1 means the mask has not been built yet; each getter below fills its field on first
        /// read.
        /// </summary>
        static int _characterMask = -1;
        static int _aimMask = -1;
        static int _surfaceMask = -1;

        public static GameObject InstantiateLocal(string prefabName, Vector3 position, Quaternion rotation, float lifetime = 5f)
        {
            // Null means nothing was spawned, both when no name is given and when ZNetScene does
            // not exist yet; callers must check for it.
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null) return null;
            GameObject original = ZNetScene.instance.GetPrefab(prefabName);
            if (original == null)
            {
                if (MissingPrefabs.Add(prefabName)) Plugin.Log.LogWarning("Prefab locale non trovato: " + prefabName);
                return null;
            }

            // The old flag value is saved and restored in finally, so it comes back even if
            // Instantiate or SetActive throws.
            bool previous = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                GameObject instance = Object.Instantiate(original, position, rotation);
                instance.name = "norns_local_" + prefabName;
                // SetActive runs inside the try, so Awake and OnEnable on a prefab that is stored
                // inactive also see the disabled-init flag.
                instance.SetActive(true);
                // A lifetime of zero or less leaves the object alive, and the caller must destroy
                // it.
                if (lifetime > 0f) Object.Destroy(instance, lifetime);
                return instance;
            }
            finally
            {
                ZNetView.m_forceDisableInit = previous;
            }
        }

        static int CharacterMask
        {
            get
            {
                if (_characterMask < 0) _characterMask = LayerMask.GetMask(
                    "character",
                    "character_net",
                    "character_ghost",
                    "character_noenv");
                return _characterMask;
            }
        }

        static int AimMask
        {
            get
            {
                // Includes terrain, pieces and the two main character layers, so aim rays stop at
                // the first wall, ground or creature.
                if (_aimMask < 0) _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net");
                return _aimMask;
            }
        }

        static int SurfaceMask
        {
            get
            {
                // Leaves out every character layer, so ground snapping and movement checks pass
                // through creatures.
                if (_surfaceMask < 0) _surfaceMask = LayerMask.GetMask(
                    "Default",
                    "static_solid",
                    "Default_small",
                    "piece",
                    "terrain");
                return _surfaceMask;
            }
        }

        public static Vector3 AimDirection(Player player)
        {
            // The camera's forward vector includes pitch, so aiming can point up or down. Without
            // a camera the player's facing is used, and without a player world forward.
            if (GameCamera.instance != null) return GameCamera.instance.transform.forward;
            return player != null ? player.transform.forward : Vector3.forward;
        }

        public static Vector3 EyePosition(Player player)
        {
            if (player == null) return Vector3.zero;
            // With no eye transform the eye is taken as 1.6 m above the player's root.
            return player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f;
        }
        public static Vector3 CastOrigin(Player player)
        {
            if (player == null) return Vector3.zero;
            Vector3 forward = AimDirection(player);
            // Example: forward (0,0,1) gives right (1,0,0). If forward points straight up or down
            // the cross product is zero, normalized stays zero, and the side offset disappears.
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            // The cast origin sits 0.55 m ahead of the eye, 0.32 m to the right and 0.28 m below
            // it.
            return EyePosition(player) + forward * 0.55f + right * 0.32f - Vector3.up * 0.28f;
        }
        public static Vector3 AimPoint(Player player, float maxDistance)
        {
            Vector3 origin = EyePosition(player);
            Vector3 direction = AimDirection(player);
            // The result is the first hit on AimMask, or the point maxDistance along the aim ray
            // when nothing is hit.
            if (Physics.Raycast(origin, direction, out RaycastHit hit, maxDistance, AimMask))
                return hit.point;

            return origin + direction * maxDistance;
        }
        /// <summary>
        /// Target selection runs in three stages: the character the aim ray hits directly, then the
        /// enemy nearest the ray's impact point, then the enemy nearest the eye inside a cylinder
        /// of radius tolerance around the ray.
        /// </summary>
        public static Character AimEnemy(Player player, float maxDistance, float tolerance)
        {
            Vector3 origin = EyePosition(player);
            Vector3 direction = AimDirection(player);
            if (Physics.Raycast(origin, direction, out RaycastHit rayHit, maxDistance, AimMask))
            {
                Character rayTarget = rayHit.collider != null ? rayHit.collider.GetComponentInParent<Character>() : null;
                // A direct hit is accepted only if the character is alive, is not a player, is not
                // tamed and BaseAI.IsEnemy is true for it. The later stages apply only the filters
                // in EnemiesInRange.
                if (rayTarget != null && !rayTarget.IsDead() && !rayTarget.IsPlayer() && !rayTarget.IsTamed() && BaseAI.IsEnemy(rayTarget, player))
                    return rayTarget;

                Character nearestAtPoint = null;
                float nearestPointDistance = float.MaxValue;
                // Covers rays that hit the ground or a wall just beside an enemy: the enemy whose
                // center is closest to the impact point, within tolerance, is chosen.
                foreach (Character candidate in EnemiesInRange(rayHit.point, tolerance, player))
                {
                    float pointDistance = Vector3.Distance(candidate.GetCenterPoint(), rayHit.point);
                    if (pointDistance >= nearestPointDistance) continue;
                    nearestAtPoint = candidate;
                    nearestPointDistance = pointDistance;
                }
                if (nearestAtPoint != null) return nearestAtPoint;
            }

            Character best = null;
            float bestAlong = float.MaxValue;
            // This stage also runs when the ray hit something with no enemy near it. The sphere is
            // centered halfway along the ray with radius 0.55 × maxDistance, so it covers the
            // whole segment. Example: for 20 m the center is 10 m out with radius 11 m.
            foreach (Character target in EnemiesInRange(origin + direction * (maxDistance * 0.5f), maxDistance * 0.55f, player))
            {
                Vector3 toTarget = target.GetCenterPoint() - origin;
                // along is the target's distance along the aim ray, and the vector left after
                // removing that component is its distance from the ray. The candidate with the
                // smallest along inside the cylinder wins.
                float along = Vector3.Dot(toTarget, direction);
                if (along < 0f || along > maxDistance) continue;
                if ((toTarget - direction * along).magnitude > tolerance) continue;
                if (along >= bestAlong) continue;
                best = target;
                bestAlong = along;
            }

            return best;
        }

        public static Vector3 SurfacePoint(Vector3 point)
        {
            return TrySurfaceFrame(point, out Vector3 surface, out _) ? surface : point;
        }

        public static bool TrySurfaceFrame(Vector3 point, out Vector3 surface, out Vector3 normal)
        {
            // The ray starts 18 m above the point and travels 40 m, so it finds surfaces from 18 m
            // above to 22 m below the point. Triggers are ignored.
            if (Physics.Raycast(
                    point + Vector3.up * 18f,
                    Vector3.down,
                    out RaycastHit hit,
                    40f,
                    SurfaceMask,
                    QueryTriggerInteraction.Ignore))
            {
                surface = hit.point;
                // Near-zero normals are replaced by up, so callers always get a usable unit
                // normal.
                normal = hit.normal.sqrMagnitude > 0.001f
                    ? hit.normal.normalized
                    : Vector3.up;
                return true;
            }
            surface = point;
            normal = Vector3.up;
            return false;
        }
        public static Vector3 SafeMovementSurface(Vector3 start, Vector3 direction, float distance)
        {
            // Only horizontal movement counts. A direction with no horizontal part just snaps the
            // start point to the ground.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) return SurfacePoint(start);
            direction.Normalize();
            float travel = Mathf.Max(0f, distance);
            if (Physics.SphereCast(
                    start + Vector3.up * 0.6f,
                    0.35f,
                    direction,
                    out RaycastHit blocker,
                    travel,
                    SurfaceMask,
                    QueryTriggerInteraction.Ignore))
            {
                // The sphere stops 0.5 m short of the blocker. Example: distance 8 with a blocker
                // at 3 gives travel 2.5, and a blocker at 0.3 gives 0.
                travel = Mathf.Max(0f, blocker.distance - 0.5f);
            }
            return SurfacePoint(start + direction * travel);
        }

        /// <summary>
        /// Returns a new list on every call, empty when nothing qualifies. A character with several
        /// colliders appears only once because unique.Add fails on its later colliders.
        /// </summary>
        public static List<Character> EnemiesInRange(Vector3 center, float radius, Character exclude = null)
        {
            List<Character> targets = new List<Character>();
            HashSet<Character> unique = new HashSet<Character>();
            Collider[] hits = Physics.OverlapSphere(center, radius, CharacterMask);
            foreach (Collider collider in hits)
            {
                Character character = collider.GetComponentInParent<Character>();
                if (character == null || !unique.Add(character) || character == exclude || character.IsDead() || character.IsPlayer() || character.IsTamed()) continue;
                targets.Add(character);
            }
            return targets;
        }

        public static void TauntOwned(Vector3 center, float radius, ZDOID tauntedBy)
        {
            // The taunter is resolved from its ZDOID. If that object is not loaded on this client
            // nothing happens.
            if (ZNetScene.instance == null || tauntedBy.IsNone()) return;
            GameObject playerObject = ZNetScene.instance.FindInstance(tauntedBy);
            Character taunter = playerObject != null ? playerObject.GetComponent<Character>() : null;
            if (taunter == null) return;
            foreach (Character character in EnemiesInRange(center, radius))
            {
                // Only creatures whose ZNetView this client owns are changed. Creatures owned by
                // another peer are skipped.
                if (character == null || character.m_nview == null || !character.m_nview.IsOwner()) continue;
                MonsterAI ai = character.GetComponent<MonsterAI>();
                if (ai == null) continue;
                ai.m_targetCreature = taunter;
                ai.SetAlerted(true);
            }
        }

        public static void PushOwned(Character target, Vector3 direction, float force)
        {
            // A force of zero or less, or a direction with no horizontal part, makes no push.
            if (target == null || force <= 0f) return;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) return;
            // Scale up for heavy bodies (trolls, bosses); light bodies keep the base force:
            // factor = mass / 60, clamped to [1, 4].
            float massFactor = Mathf.Clamp((target.m_body != null ? target.m_body.mass : HeavyPushMass) / HeavyPushMass, 1f, 4f);
            // Worked numbers: mass 180 gives factor 3, mass 30 is clamped up to 1, mass 300 is
            // clamped down to 4.
            target.ApplyPushback(direction.normalized, force * massFactor);
        }

        public static void DealDamage(Player caster, Character target, HitData.DamageTypes damage, string statusEffect = null, float pushForce = 0f, float staggerMultiplier = 1f, float statusSkillLevel = 0f)
        {
            if (caster == null || target == null || target.IsDead()) return;
            HitData hit = new HitData
            {
                m_damage = damage,
                m_point = target.GetCenterPoint(),
                m_dir = (target.transform.position - caster.transform.position).normalized,
                m_ranged = true,
                m_pushForce = pushForce,
                m_staggerMultiplier = staggerMultiplier,
                m_skill = Skills.SkillType.ElementalMagic,
                m_skillLevel = statusSkillLevel,
                m_attacker = caster.GetZDOID()
            };
            // Status effect precedence: an explicit argument first, then the Void specialization
            // slow, then RuneEffects.AbilityStatusEffect. An empty result sends no status.
            if (string.IsNullOrEmpty(statusEffect) && MageSpecializationEffects.IsSpecialized(caster, MageSpecialization.Void))
                statusEffect = "SE_Norns_VoidSlow";
            if (string.IsNullOrEmpty(statusEffect)) statusEffect = RuneEffects.AbilityStatusEffect(caster);
            if (!string.IsNullOrEmpty(statusEffect)) hit.m_statusEffectHash = StringExtensionMethods.GetStableHashCode(statusEffect);
            // The multipliers are applied one after another, so they compound. Curse
            // amplification, rend and command scale every damage type in turn before rune riders
            // change the values by ref.
            hit.m_damage.Modify(NecromancerClass.AmplifyForCurse(caster, target, 1f));
            hit.m_damage.Modify(BerserkerSpecializationEffects.RendMultiplier(caster, target));
            hit.m_damage.Modify(BerserkerSpecializationEffects.CommandMultiplier(caster));
            RuneEffects.ApplyAbilityRiders(caster, ref hit.m_damage);
            target.Damage(hit);
            // OnAbilityDamage receives the damage values held in hit after target.Damage has
            // returned.
            RuneEffects.OnAbilityDamage(caster, target, hit.m_damage);
        }
    }
}
