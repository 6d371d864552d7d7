/*
 * Keeps a networked summoned spirit alive for a set time and makes it taunt nearby enemies. Its
 * owner, damage and expiry are stored on the shared ZDO, so every client reads the same values.
 * Bind writes those keys after taking ownership. Update runs its work only on the owning client:
 * it dismisses the spirit once expiry passes and otherwise taunts on a fixed interval. Two Harmony
 * prefixes on Character.Damage make the spirit's hits deal its stored damage and let it take none.
 */
using HarmonyLib;
using UnityEngine;

namespace Norns
{
    public sealed class WarbandSpiritBehaviour : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _character;
        private MonsterAI _ai;
        private GameObject _visual;
        private float _nextTaunt;

        /// <summary>
        /// Reads 0 when the view is missing or invalid, or when the key was never written.
        /// </summary>
        public long OwnerId => _nview != null && _nview.IsValid()
            ? _nview.GetZDO().GetLong("norns_warband_owner", 0L)
            : 0L;

        /// <summary>
        /// Defaults to 1, not 0, so an unbound spirit still hits for a single point.
        /// </summary>
        public float StoredDamage => _nview != null && _nview.IsValid()
            ? _nview.GetZDO().GetFloat("norns_warband_damage", 1f)
            : 1f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
        }

        private void Start()
        {
            AttachVisual();
        }

        public void Bind(Player owner, float damage, float duration)
        {
            // Writing needs ZDO ownership. If claiming it does not succeed, nothing is written.
            if (_nview == null || !_nview.IsValid() || owner == null) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            if (!_nview.IsOwner()) return;

            ZDO zdo = _nview.GetZDO();
            zdo.Set("norns_warband_owner", owner.GetPlayerID());
            zdo.Set("norns_warband_damage", damage);
            // Expiry is stored in whole seconds of network time: duration 12.7 at time 1000.4
            // stores 1012. With no ZNet instance the clock reads 0, and expiry equals the
            // truncated duration.
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            zdo.Set("norns_warband_expiry", now + (long)duration);

            if (_character != null) _character.SetTamed(true);
            // Clears any follow target after taming.
            if (_ai != null) _ai.SetFollowTarget(null);
        }

        public void DismissIfOwner()
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            if (!_nview.IsOwner()) return;
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            long expires = _nview.GetZDO().GetLong("norns_warband_expiry", 0L);
            // A spirit that was never bound has expiry 0 and is dismissed on its owner's first
            // Update.
            if (expires <= 0L || now >= expires) { DismissIfOwner(); return; }

            // _nextTaunt starts at 0, so the first taunt fires at once.
            if (Time.time < _nextTaunt) return;
            _nextTaunt = Time.time + WarbandSpirit.Interval;
            Vector3 pos = transform.position;
            ZDOID taunterZ = _character != null ? _character.GetZDOID() : ZDOID.None;
            if (taunterZ.IsNone()) return;
            // Taunts the enemies this client owns directly, then broadcasts the same taunt
            // position, radius and taunter id.
            Effects.TauntOwned(pos, WarbandSpirit.TauntRadius, taunterZ);
            Network.BroadcastTaunt(pos, WarbandSpirit.TauntRadius, taunterZ);
        }

        private void AttachVisual()
        {
            _visual = SpellFx.AttachWarbandSpiritAura(transform);
        }

        private void OnDestroy()
        {
            if (_visual != null) Destroy(_visual);
        }
    }

    // All damage dealt by a spirit is replaced by its stored damage.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class WarbandSpiritOutgoingDamagePatch
    {
        private static void Prefix(HitData hit)
        {
            if (hit == null) return;
            Character attacker = hit.GetAttacker();
            var spirit = attacker != null ? attacker.GetComponent<WarbandSpiritBehaviour>() : null;
            if (spirit == null) return;

            // Builds a fresh DamageTypes, so only the generic m_damage field is set and every
            // typed amount the attack carried is dropped. The skill is switched to ElementalMagic
            // as well.
            hit.m_damage = new HitData.DamageTypes { m_damage = spirit.StoredDamage };
            hit.m_skill = Skills.SkillType.ElementalMagic;
        }
    }

    // Spirits take no damage.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class WarbandSpiritIncomingDamagePatch
    {
        private static bool Prefix(Character __instance)
        {
            // A Harmony prefix that returns false skips the original Damage. Any character
            // carrying the spirit component therefore ignores the hit, while every other character
            // proceeds normally.
            return __instance == null || __instance.GetComponent<WarbandSpiritBehaviour>() == null;
        }
    }
}
