/*
 * Builds a networked portal prefab from a clone of the game's wooden portal. The clone's renderers
 * are disabled and its teleport, build-piece and wear components are removed. Each vanilla
 * teleport trigger is replaced with VoidPortalTrigger, and VoidPortalBehaviour is added to the
 * root. Place spawns one portal per caster in front of them and stores the owner, name, bed spawn
 * point and expiry in the portal's ZDO. VoidPortalBehaviour reads those fields to teleport the
 * local player, show hover text and remove the portal after it expires. Both placing and using a
 * portal check the world's portal-blocking global keys through GlobalBlockReason.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    public static class VoidPortal
    {
        public const string PrefabName = "Norns_VoidPortal";
        public const float Duration = 60f;
        public const float Cooldown = 180f;
        /// <summary>
        /// Configure writes all four ZDO fields and VoidPortalBehaviour reads them back, so both
        /// sides depend on these exact names.
        /// </summary>
        internal const string OwnerKey = "norns_void_portal_owner";
        internal const string OwnerNameKey = "norns_void_portal_owner_name";
        internal const string DestinationKey = "norns_void_portal_destination";
        internal const string ExpiryKey = "norns_void_portal_expiry";
        private static GameObject _prefab;
        private static bool _hooked;
        /// <summary>
        /// The _hooked flag keeps Create from being subscribed twice.
        /// </summary>
        public static void Register() { if (_hooked) return; _hooked = true; PrefabManager.OnVanillaPrefabsAvailable += Create; }
        public static void Shutdown()
        {
            // Clearing _prefab here lets a later Register and Create cycle build the prefab again.
            if (_hooked) PrefabManager.OnVanillaPrefabsAvailable -= Create;
            _hooked = false;
            _prefab = null;
        }

        private static void Create()
        {
            // Create unsubscribes itself before any work, so later raises of the event do not run
            // it. Resetting _hooked allows Register to subscribe again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            _hooked = false;
            if (_prefab != null) return;
            try
            {
                _prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "portal_wood");
                if (_prefab == null) { Plugin.Log.LogError("Prefab base portal_wood non trovato per Void Portal."); return; }

                // Renderers are only disabled, not removed. The visible effect comes from
                // AttachVisual when each portal starts.
                foreach (Renderer renderer in _prefab.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = false;
                }
                // The replacement trigger goes on the same object as the vanilla trigger, so that
                // object's collider stays and entries reach VoidPortalTrigger. DestroyImmediate
                // removes components at once rather than at frame end, so the prefab is already
                // stripped when AddPrefab registers it.
                foreach (TeleportWorldTrigger trigger in _prefab.GetComponentsInChildren<TeleportWorldTrigger>(true))
                {
                    if (trigger.gameObject.GetComponent<VoidPortalTrigger>() == null)
                    {
                        trigger.gameObject.AddComponent<VoidPortalTrigger>();
                    }
                    UnityEngine.Object.DestroyImmediate(trigger);
                }
                foreach (TeleportWorld teleport in _prefab.GetComponentsInChildren<TeleportWorld>(true))
                {
                    UnityEngine.Object.DestroyImmediate(teleport);
                }
                foreach (Piece piece in _prefab.GetComponentsInChildren<Piece>(true))
                {
                    UnityEngine.Object.DestroyImmediate(piece);
                }
                foreach (WearNTear wear in _prefab.GetComponentsInChildren<WearNTear>(true))
                {
                    UnityEngine.Object.DestroyImmediate(wear);
                }
                var nview = _prefab.GetComponent<ZNetView>();
                if (nview != null) nview.m_persistent = false;
                _prefab.AddComponent<VoidPortalBehaviour>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(_prefab, true));
                Plugin.Log.LogInfo("Void Portal di rete registrato.");
            }
            catch (Exception e) { Plugin.Log.LogError($"Registrazione Void Portal fallita: {e}"); _prefab = null; }
        }

        /// <summary>
        /// Returns null when placement is allowed, otherwise a message. The checks run in order:
        /// prefab ready, then player and profile with a custom spawn point, then the global world
        /// blocks.
        /// </summary>
        public static string BlockReason(Player player)
        {
            if (_prefab == null) return "Void Portal is not ready in this world";
            if (player == null || Game.instance == null || Game.instance.GetPlayerProfile() == null
                || !Game.instance.GetPlayerProfile().HaveCustomSpawnPoint())
                return "Void Portal requires an active bed spawn point";
            return GlobalBlockReason();
        }

        public static void Place(Player owner)
        {
            if (owner == null || _prefab == null) return;
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            // Place repeats the spawn-point check and returns silently, since it needs the point
            // itself for Configure.
            if (profile == null || !profile.HaveCustomSpawnPoint()) return;
            long id = owner.GetPlayerID();

            // One caster owns one portal. Remove the previous one before
            // creating its replacement to avoid orphaned teleport points.
            foreach (VoidPortalBehaviour old in UnityEngine.Object.FindObjectsByType<VoidPortalBehaviour>(
                FindObjectsSortMode.None))
            {
                // This runs before the new portal is spawned. DismissIfOwner destroys an old
                // portal only if this client holds or gains its ownership.
                if (old != null && old.OwnerId == id) old.DismissIfOwner();
            }

            // The aim is flattened to the horizontal. Aiming straight up or down leaves a
            // near-zero vector (squared length below 0.001), so the caster's forward is used
            // instead.
            Vector3 direction = Effects.AimDirection(owner);
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) direction = owner.transform.forward;
            direction.Normalize();
            Vector3 position = Effects.SafeMovementSurface(
                owner.transform.position, direction, 2.8f) + Vector3.up * 0.05f;
            // The portal is turned to face back toward the caster.
            Quaternion rotation = Quaternion.LookRotation(-direction, Vector3.up);
            GameObject portal = UnityEngine.Object.Instantiate(_prefab, position, rotation);
            var behaviour = portal.GetComponent<VoidPortalBehaviour>();
            // The bed point is copied at placement, so a later change of spawn point does not move
            // this portal's destination.
            behaviour?.Configure(owner, profile.GetCustomSpawnPoint());
            SpellFx.PlayShared(FxKind.VoidPortal, position, position);
        }

        /// <summary>
        /// Returns null when portals are allowed. The NoPortals key always blocks. NoBossPortals
        /// blocks only while a boss event runs or the activeBosses key has a positive timer.
        /// </summary>
        internal static string GlobalBlockReason()
        {
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals)) return "$msg_blocked";

            bool hasBossEvent = RandEventSystem.instance != null
                && !string.IsNullOrEmpty(RandEventSystem.instance.GetBossEvent());
            bool bossAlive;
            float bossTimer;
            // Thanks to short-circuiting, bossTimer is compared only when the key is present.
            bossAlive = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out bossTimer)
                && bossTimer > 0f;
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals) && (hasBossEvent || bossAlive))
                return "$msg_blockedbyboss";
            return null;
        }
    }

    /// <summary>
    /// Owner, name, destination and expiry live in the ZDO, so every client sees the same values.
    /// Only the use cooldown and the attached visual are local.
    /// </summary>
    public sealed class VoidPortalBehaviour : MonoBehaviour, Hoverable
    {
        private ZNetView _nview;
        private GameObject _visual;
        private float _nextUse;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            AttachVisual();
        }

        /// <summary>
        /// An invalid view yields 0, which never matches a real caster id in Place.
        /// </summary>
        public long OwnerId => (_nview != null && _nview.IsValid())
            ? _nview.GetZDO().GetLong(VoidPortal.OwnerKey, 0L) : 0L;

        public void Configure(Player owner, Vector3 destination)
        {
            if (_nview == null || !_nview.IsValid() || owner == null) return;
            // Ownership must be held before writing. If the claim does not take, nothing is
            // stored: the destination reads as lost and the expiry stays 0, which Update treats as
            // no expiry.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            if (!_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            zdo.Set(VoidPortal.OwnerKey, owner.GetPlayerID());
            zdo.Set(VoidPortal.OwnerNameKey, owner.GetPlayerName());
            zdo.Set(VoidPortal.DestinationKey, destination);
            // Expiry is in whole network seconds; for example, a time of 1000.7 truncates to 1000,
            // giving an expiry of 1060. Without ZNet it becomes 60.
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            zdo.Set(VoidPortal.ExpiryKey, now + (long)VoidPortal.Duration);
        }

        public void TryTeleport(Player player)
        {
            // Only the local player can teleport here. The 1.25 s cooldown is set before the block
            // checks, so refused attempts and repeated trigger entries within that window are
            // ignored.
            if (player == null || player != Player.m_localPlayer
                || Time.time < _nextUse || _nview == null || !_nview.IsValid()) return;
            _nextUse = Time.time + 1.25f;
            string blocked = VoidPortal.GlobalBlockReason();
            if (!string.IsNullOrEmpty(blocked))
            {
                player.Message(MessageHud.MessageType.Center, blocked);
                return;
            }
            if (!player.IsTeleportable())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }
            Vector3 destination = _nview.GetZDO().GetVec3(VoidPortal.DestinationKey, Vector3.zero);
            // Vector3.zero serves as the unset marker, so a spawn point exactly at the origin also
            // reads as lost.
            if (destination == Vector3.zero)
            {
                player.Message(MessageHud.MessageType.Center, "The Void Portal has lost its destination");
                return;
            }
            // The arrival point is raised 0.15, and the portal statistic counts only when
            // TeleportTo reports success.
            if (player.TeleportTo(destination + Vector3.up * 0.15f, player.transform.rotation, true))
            {
                if (Game.instance != null)
                    Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
            }
        }

        public void DismissIfOwner()
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            if (_nview.IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
        }

        private void Update()
        {
            // Only the owning client checks expiry, so one client removes the portal. An expiry of
            // 0 means none was set.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            long expiry = _nview.GetZDO().GetLong(VoidPortal.ExpiryKey, 0L);
            if (expiry > 0 && now >= expiry) DismissIfOwner();
        }

        private void AttachVisual()
        {
            // The local visual is parented without keeping its world pose and reset to the
            // portal's origin, so it follows the portal.
            _visual = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/voidmage/norns_vfx_voidportal.prefab",
                transform.position, transform.rotation, 0f);
            if (_visual == null) return;
            _visual.transform.SetParent(transform, false);
            _visual.transform.localPosition = Vector3.zero;
            _visual.transform.localRotation = Quaternion.identity;
        }

        public string GetHoverName() => "Void Portal";

        public string GetHoverText()
        {
            string owner = _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetString(VoidPortal.OwnerNameKey, string.Empty) : string.Empty;
            // Without a stored owner name the hover text falls back to the bare portal name.
            return string.IsNullOrEmpty(owner) ? "Void Portal" : "Void Portal\nTo " + owner + "'s bed";
        }

        private void OnDestroy()
        {
            if (_visual != null) Destroy(_visual);
        }
    }

    /// <summary>
    /// VoidPortalTrigger finds a Player on the collider or its parents. Only the local player is
    /// forwarded, so each client teleports only itself. It does nothing if no VoidPortalBehaviour
    /// sits in its parents.
    /// </summary>
    public sealed class VoidPortalTrigger : MonoBehaviour
    {
        private VoidPortalBehaviour _portal;
        private void Awake()
        {
            _portal = GetComponentInParent<VoidPortalBehaviour>();
        }

        private void OnTriggerEnter(Collider collider)
        {
            Player player = collider.GetComponent<Player>();
            if (player == null) player = collider.GetComponentInParent<Player>();
            if (player == Player.m_localPlayer) _portal?.TryTeleport(player);
        }
    }
}
