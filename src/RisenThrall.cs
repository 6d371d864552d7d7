/*
 * Builds a summoned skeleton creature once vanilla creatures exist, spawns it for a player, and
 * despawns it later. Create clones Skeleton_Friendly, clears its drops and Tameable parts, adds
 * RisenThrallBehaviour and registers it. Raise spawns a copy and Bind writes owner, damage and
 * expiry into its ZDO, so every client reads the same values. The ZDO owner follows the player and
 * despawns the thrall at expiry. A Harmony prefix gives a thrall's hits the stored damage.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace Norns
{
    public static class RisenThrall
    {
        public const string PrefabName = "Norns_RisenThrall";

        /// <summary>
        /// ZDO keys for the owner's player id, the damage per hit, and the despawn time in whole
        /// network seconds.
        /// </summary>
        internal const string OwnerKey = "norns_thrall_owner";
        internal const string DamageKey = "norns_thrall_damage";
        internal const string ExpiryKey = "norns_thrall_expiry";

        private static GameObject _prefab;
        private static bool _hooked;

        /// <summary>
        /// _hooked keeps repeated calls from subscribing Create twice.
        /// </summary>
        public static void Register()
        {
            if (_hooked)
            {
                return;
            }

            _hooked = true;
            CreatureManager.OnVanillaCreaturesAvailable += Create;
        }

        public static void Shutdown()
        {
            if (_hooked)
            {
                CreatureManager.OnVanillaCreaturesAvailable -= Create;
            }

            _hooked = false;
            _prefab = null;
        }

        private static void Create()
        {
            // The handler unsubscribes on first run, and the _prefab check stops a second clone.
            CreatureManager.OnVanillaCreaturesAvailable -= Create;
            _hooked = false;

            if (_prefab != null)
            {
                return;
            }

            try
            {
                _prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName,
                    "Skeleton_Friendly");
                if (_prefab == null)
                {
                    Plugin.Log.LogError("Prefab base Skeleton_Friendly non trovato.");
                    return;
                }

                var character = _prefab.GetComponent<Character>();
                if (character != null)
                {
                    character.m_name = Loc.Token("creature_risen_thrall");
                }

                var drop = _prefab.GetComponent<CharacterDrop>();
                if (drop != null && drop.m_drops != null)
                {
                    drop.m_drops.Clear();
                }

                // Includes inactive children. DestroyImmediate removes them before the prefab is
                // handed to CreatureManager below.
                foreach (var tameable in _prefab.GetComponentsInChildren<Tameable>(true))
                {
                    UnityEngine.Object.DestroyImmediate(tameable);
                }

                _prefab.AddComponent<RisenThrallBehaviour>();

                if (!CreatureManager.Instance.AddCreature(new CustomCreature(_prefab, true)))
                {
                    Plugin.Log.LogError("Jotunn ha rifiutato il Risen Thrall.");
                }
                else
                {
                    Plugin.Log.LogInfo("Risen Thrall registrato.");
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Registrazione Risen Thrall fallita: " + exception);
            }
        }

        public static bool Ready => _prefab != null;

        public static void Raise(Player owner, Vector3 position, float damage,
            float duration)
        {
            if (owner == null || _prefab == null)
            {
                return;
            }

            GameObject instance = UnityEngine.Object.Instantiate(_prefab,
                position + Vector3.up * 0.1f, owner.transform.rotation);
            var behaviour = instance.GetComponent<RisenThrallBehaviour>();
            behaviour?.Bind(owner, damage, duration);
        }

        /// <summary>
        /// Counts loaded thralls whose stored owner id matches. A thrall with an invalid view
        /// reports id 0.
        /// </summary>
        public static int CountOwned(Player owner)
        {
            if (owner == null)
            {
                return 0;
            }

            long ownerId = owner.GetPlayerID();
            int count = 0;
            var thralls = UnityEngine.Object.FindObjectsByType<RisenThrallBehaviour>(
                FindObjectsSortMode.None);
            foreach (RisenThrallBehaviour thrall in thralls)
            {
                if (thrall != null && thrall.OwnerId == ownerId)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Each matching thrall is destroyed only if this client gets its network ownership.
        /// </summary>
        public static void DismissOwned(Player owner)
        {
            if (owner == null)
            {
                return;
            }

            long ownerId = owner.GetPlayerID();
            var thralls = UnityEngine.Object.FindObjectsByType<RisenThrallBehaviour>(
                FindObjectsSortMode.None);
            foreach (RisenThrallBehaviour thrall in thralls)
            {
                if (thrall != null && thrall.OwnerId == ownerId)
                {
                    thrall.DismissIfOwner();
                }
            }
        }
    }

    public sealed class RisenThrallBehaviour : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _character;
        private MonsterAI _ai;
        private GameObject _visual;
        private Player _followTarget;

        /// <summary>
        /// Defaults are 0 and 1 when the view is missing or invalid, or the key was never set.
        /// </summary>
        public long OwnerId => _nview != null && _nview.IsValid()
            ? _nview.GetZDO().GetLong(RisenThrall.OwnerKey, 0)
            : 0;

        public float StoredDamage => _nview != null && _nview.IsValid()
            ? _nview.GetZDO().GetFloat(RisenThrall.DamageKey, 1f)
            : 1f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
        }

        /// <summary>
        /// Runs on every client that loads the thrall. Each client attaches its own local visual
        /// and resolves the owner from the ZDO.
        /// </summary>
        private void Start()
        {
            AttachVisual();
            FindOwner();
        }

        /// <summary>
        /// Writes nothing unless this client holds ZDO ownership after claiming it. Expiry is
        /// truncated to whole seconds: at time 1000.7 with duration 30.9 it stores 1000 + 30 =
        /// 1030. Without ZNet.instance, now is 0 and expiry equals the duration.
        /// </summary>
        public void Bind(Player owner, float damage, float duration)
        {
            if (_nview == null || !_nview.IsValid() || owner == null)
            {
                return;
            }

            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            if (!_nview.IsOwner())
            {
                return;
            }

            ZDO zdo = _nview.GetZDO();
            zdo.Set(RisenThrall.OwnerKey, owner.GetPlayerID());
            zdo.Set(RisenThrall.DamageKey, damage);
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            zdo.Set(RisenThrall.ExpiryKey, now + (long)duration);
            _followTarget = owner;

            if (_ai != null)
            {
                _ai.SetFollowTarget(owner.gameObject);
            }

            if (_character != null)
            {
                _character.SetTamed(true);
            }
        }

        /// <summary>
        /// ZNetScene.Destroy removes the networked object itself. If ownership can't be obtained or
        /// ZNetScene is absent, nothing happens.
        /// </summary>
        public void DismissIfOwner()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }

            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }

            if (_nview.IsOwner() && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Only the ZDO owner checks expiry. An expiry of 0, as on a thrall never bound, despawns
        /// it at once.
        /// </summary>
        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            if (_followTarget == null || _followTarget.GetPlayerID() != OwnerId)
            {
                FindOwner();
            }

            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            long expiry = _nview.GetZDO().GetLong(RisenThrall.ExpiryKey, 0);
            if (expiry <= 0 || now >= expiry)
            {
                DismissIfOwner();
            }
        }
        /// <summary>
        /// Follows the first loaded player with the stored id. If none matches, _followTarget is
        /// cleared but the AI keeps its last follow target.
        /// </summary>
        private void FindOwner()
        {
            long ownerId = OwnerId;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == ownerId)
                {
                    _followTarget = player;
                    if (_ai != null)
                    {
                        _ai.SetFollowTarget(player.gameObject);
                    }
                    return;
                }
            }

            _followTarget = null;
        }

        /// <summary>
        /// Local-only effect parented 0.9 units above the root; OnDestroy removes it along with the
        /// thrall.
        /// </summary>
        private void AttachVisual()
        {
            _visual = VfxAssets.InstantiateLocal("assets/mod/vfx/summons/risenthrall/norns_vfx_risenthrall.prefab",
                transform.position, transform.rotation, 0f);
            if (_visual == null)
            {
                return;
            }

            _visual.transform.SetParent(transform, false);
            _visual.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            _visual.transform.localRotation = Quaternion.identity;
        }

        private void OnDestroy()
        {
            if (_visual != null)
            {
                UnityEngine.Object.Destroy(_visual);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class RisenThrallOutgoingDamagePatch
    {
        /// <summary>
        /// Runs before Character.Damage. For a thrall attacker, the whole damage set is replaced by
        /// one holding only the stored value in m_damage, so every other type becomes 0. The hit is
        /// also credited to ElementalMagic.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            if (hit == null)
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            var thrall = attacker != null
                ? attacker.GetComponent<RisenThrallBehaviour>()
                : null;
            if (thrall == null)
            {
                return;
            }

            hit.m_damage = new HitData.DamageTypes { m_damage = thrall.StoredDamage };
            hit.m_skill = Skills.SkillType.ElementalMagic;
        }
    }
}
