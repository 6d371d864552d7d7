/*
 * Records which runes a player has carved and which are set into three sockets. The data is stored
 * as per-class custom strings through ClassSystem, and a revision counter invalidates a small
 * cache of the carved set. Forging checks class, boss unlock and inventory materials before it
 * consumes anything, while socketing moves a rune between slots of matching rank. A ward effect
 * component follows the nearest player, animates a shield surface through a property block and
 * reacts to pulses sent to every enabled instance. A cloned creature serves as a blood familiar:
 * one is spawned or renewed per owner, its owner, damage and expiry live on its networked object,
 * and the damage it reports heals the owner up to a per-second cap.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    // Incastonatura delle rune. Un personaggio possiede 3 slot di incisione:
    //   slot 0 = Maggiore (RuneRank.Major)
    //   slot 1,2 = Minori (RuneRank.Minor)
    // Questo dato è AUTORITATIVO: ogni altro punto del mod deve passare da qui
    // e mai dedurre il ruolo di uno slot dall'indice in modo disperso. Cambiare
    // il rango di uno slot significa cambiare solo IsMajorSlot/RankForSlot.
    public static class RuneSystem
    {
        /// <summary>
        /// Every slot index check uses the range 0 to SocketCount-1, and socket keys are built from
        /// these indices, so changing this value changes which stored keys are read.
        /// </summary>
        public const int SocketCount = 3;
        /// <summary>
        /// IsMajorSlot compares against this value alone, so slots 1 and 2 are Minor.
        /// </summary>
        public const int MajorSlot = 0;

        // Revisione monotona: aumenta ad ogni forgiatura, incastonatura o rimozione.
        public static int Revision { get; private set; } = 1;

        /// <summary>
        /// Cache of the last Known() result, valid only for the same Revision, class and player
        /// reference. Revision starts at 1 and only increases, so -1 never matches and the first
        /// IsKnown call always fills the cache.
        /// </summary>
        private static int _knownRevision = -1;
        private static PlayerClass _knownClass = PlayerClass.None;
        /// <summary>
        /// Used only through Contains in IsKnown and never returned to callers.
        /// </summary>
        private static HashSet<string> _knownCache = null;
        private static Player _knownPlayer = null;

        public static bool IsMajorSlot(int slot)
        {
            return slot == MajorSlot;
        }

        public static RuneRank RankForSlot(int slot)
        {
            return IsMajorSlot(slot) ? RuneRank.Major : RuneRank.Minor;
        }

        // Etichetta leggibile dello slot, per messaggi e UI.
        public static string SlotLabel(int slot)
        {
            return IsMajorSlot(slot) ? Loc.T("rune_slot_major") : Loc.T("rune_slot_minor");
        }

        // Chiavi del set "forgiate" per classe.
        public const string KeyMageKnown = "norns_mage_runes";
        /// <summary>
        /// Known sets and socket keys are kept apart per class, so a player's carvings and sockets
        /// for one class remain stored while another class is active.
        /// </summary>
        public const string KeyBerserkerKnown = "norns_berserker_runes";
        /// <summary>
        /// A prefix plus a slot index forms a socket key; for example, prefix + 2 is the key for
        /// that class's third slot.
        /// </summary>
        public const string KeyMageSocketPrefix = "norns_mage_socket_";
        public const string KeyBerserkerSocketPrefix = "norns_berserker_socket_";

        // Vero se il Boss corrispondente è stato sconfitto (global key del mondo).
        // Le rune di tier superiore non si possono forgiare prima.
        public static bool IsTierUnlocked(RuneDefinition rune)
        {
            // A rune without a BossKey counts as locked, so it can never be forged; the result is
            // also false while ZoneSystem.instance is null.
            if (rune == null || string.IsNullOrEmpty(rune.BossKey)) return false;
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null) return false;
            return zoneSystem.GetGlobalKey(rune.BossKey);
        }

        /// <summary>
        /// Returns whether the rune's Id appears in the carved set for the rune's own class.
        /// </summary>
        public static bool IsKnown(Player player, RuneDefinition rune)
        {
            if (player == null || rune == null) return false;
            int rev = Revision;
            PlayerClass cls = rune.Class;
            // The set is rebuilt only when Revision has changed (after any forge, socket, unsocket
            // or Invalidate) or when a different class or player object is asked about. Available
            // calls this once per rune of the same class, so the stored string is parsed once
            // rather than once per rune.
            if (_knownRevision != rev || _knownClass != cls || !ReferenceEquals(_knownPlayer, player) || _knownCache == null)
            {
                _knownRevision = rev;
                _knownClass = cls;
                _knownPlayer = player;
                _knownCache = Known(player, cls);
            }
            return _knownCache.Contains(rune.Id);
        }

        // Insieme di Id delle rune forgiate da un giocatore, per classe.
        public static HashSet<string> Known(Player player, PlayerClass cls)
        {
            // A fresh set is built on each call; TryForge adds to the set it receives and saves it
            // without touching the cache.
            HashSet<string> set = new HashSet<string>();
            string key = KnownKey(cls);
            if (key == null) return set;
            string raw;
            // A class with no key, a missing value or an empty value all give an empty set rather
            // than a failure.
            if (!ClassSystem.TryGetCustom(player, key, out raw) || string.IsNullOrEmpty(raw)) return set;

            // The stored value is comma-separated Ids. For example, "a,,b" gives {a, b} because
            // empty pieces are skipped, and repeated Ids collapse into one entry.
            string[] parts = raw.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.IsNullOrEmpty(parts[i])) continue;
                set.Add(parts[i]);
            }
            return set;
        }

        // Rune forgiate ma non ancora incastonate in alcuno slot.
        public static List<RuneDefinition> Available(Player player)
        {
            List<RuneDefinition> list = new List<RuneDefinition>();
            if (player == null) return list;
            // Uses the player's current class, so runes carved under another class are never
            // listed.
            PlayerClass cls = ClassSystem.GetClass(player);
            List<RuneDefinition> runes = RuneCatalog.ForClass(cls);
            for (int i = 0; i < runes.Count; i++)
            {
                RuneDefinition r = runes[i];
                if (!IsKnown(player, r)) continue;
                // A rune counts as available when it is carved and SlotOf finds it in no slot;
                // each SlotOf call reads up to three sockets.
                if (SlotOf(player, r) >= 0) continue;
                list.Add(r);
            }
            return list;
        }

        // Runa incastonata in uno slot, oppure null. La runa deve appartenere alla
        // classe corrente e corrispondere al rango dello slot, e risultare ancora
        // forgiata: altrimenti lo slot viene trattato come vuoto.
        public static RuneDefinition Socketed(Player player, int slot)
        {
            if (player == null) return null;
            if (slot < 0 || slot >= SocketCount) return null;
            PlayerClass cls = ClassSystem.GetClass(player);
            string key = SocketKey(cls, slot);
            if (key == null) return null;
            string id;
            if (!ClassSystem.TryGetCustom(player, key, out id)) return null;
            if (string.IsNullOrEmpty(id)) return null;
            // A stored Id that names an unknown rune, a rune of another class, a rune of the wrong
            // rank or a rune no longer carved yields null rather than an error. The slot then
            // reads as empty even though the stored value stays in place.
            RuneDefinition rune = RuneCatalog.ById(id);
            if (rune == null) return null;
            if (rune.Class != cls) return null;
            if (rune.Rank != RankForSlot(slot)) return null;
            if (!IsKnown(player, rune)) return null;
            return rune;
        }

        // Indice dello slot in cui è incastonata la runa, oppure -1.
        public static int SlotOf(Player player, RuneDefinition rune)
        {
            if (player == null || rune == null) return -1;
            for (int slot = 0; slot < SocketCount; slot++)
            {
                // The match is by reference, not by Id, so it only succeeds when the caller's
                // RuneDefinition is the same object that RuneCatalog.ById returns for the stored
                // Id.
                if (ReferenceEquals(Socketed(player, slot), rune)) return slot;
            }
            return -1;
        }

        // Forgia una runa consumando le materie prime dall'inventario.
        public static bool TryForge(Player player, RuneDefinition rune, out string error)
        {
            error = null;
            if (player == null || rune == null)
            {
                error = Loc.T("rune_err_no_selection");
                return false;
            }
            // The order of checks decides which error the player sees. For example, a carved rune
            // of another class reports the class error, not the already-carved error.
            if (rune.Class != ClassSystem.GetClass(player))
            {
                error = Loc.T("rune_err_other_class");
                return false;
            }
            // The boss lock is checked before the carved state, so a locked rune always reports
            // the boss message.
            if (!IsTierUnlocked(rune))
            {
                error = Loc.F("rune_err_boss_locked", rune.BossName);
                return false;
            }
            if (IsKnown(player, rune))
            {
                error = Loc.F("rune_err_already_carved", rune.Name);
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                error = Loc.T("rune_err_no_inventory");
                return false;
            }

            // Verifica prima di rimuovere qualunque cosa: una forgiatura riesce
            // del tutto oppure non consuma nulla.
            int count = rune.Requirements.Length;
            // Every requirement is checked before any removal; the first short material is named
            // in the error.
            for (int i = 0; i < count; i++)
            {
                RuneRequirement req = rune.Requirements[i];
                int have = CountItem(inventory, req.Prefab);
                if (have < req.Amount)
                {
                    error = Loc.F("rune_err_missing_material", RuneCatalog.ItemDisplayName(req.Prefab));
                    return false;
                }
            }

            // This loop runs only after every requirement passed, so items are removed only when
            // all of them are present.
            for (int i = 0; i < count; i++)
            {
                RuneRequirement req = rune.Requirements[i];
                string shared = SharedName(req.Prefab);
                // A prefab with no shared data can only get here if its Amount is 0 or less,
                // because CountItem returns 0 for it and the check above would have failed.
                if (shared == null) continue;
                // Removes by the same shared name that CountItem counted.
                inventory.RemoveItem(shared, req.Amount, -1, false);
            }

            // Rereads the stored set rather than the cache, adds the new Id, and writes it back
            // sorted.
            HashSet<string> set = Known(player, rune.Class);
            set.Add(rune.Id);
            SaveKnown(player, rune.Class, set);
            // Without this bump, IsKnown would keep returning the cached set, and the new rune
            // would not read as carved until something else raised Revision.
            Bump();

            Plugin.Log.LogInfo("Runa forgiata: " + rune.Id + " per " + player.GetPlayerName());
            return true;
        }

        // Incastona una runa già forgiata in uno slot del rango corretto.
        public static bool TrySocket(Player player, RuneDefinition rune, int slot, out string error)
        {
            error = null;
            // Bad input and out-of-range slots share the no-selection message.
            if (player == null || rune == null || slot < 0 || slot >= SocketCount)
            {
                error = Loc.T("rune_err_no_selection");
                return false;
            }
            if (rune.Class != ClassSystem.GetClass(player))
            {
                error = Loc.T("rune_err_other_class");
                return false;
            }
            // A rune's rank must match its slot. For example, a Major rune offered to slot 1 gets
            // the major-slot-only message.
            if (rune.Rank != RankForSlot(slot))
            {
                error = Loc.T(rune.Rank == RuneRank.Major ? "rune_err_major_slot_only" : "rune_err_minor_slot_only");
                return false;
            }
            if (!IsKnown(player, rune))
            {
                error = Loc.F("rune_err_carve_first", rune.Name);
                return false;
            }

            // If the rune already sits in the requested slot, nothing is written and Revision is
            // not bumped, but the call still reports success.
            int previous = SlotOf(player, rune);
            if (previous == slot) return true;

            // The old slot is cleared first so the rune is never stored in two slots. For example,
            // a rune in slot 2 dropped on slot 1 empties slot 2 and writes its Id to slot 1. Any
            // rune already in slot 1 is overwritten and shows up again in Available.
            if (previous >= 0) WriteSocket(player, previous, null);
            WriteSocket(player, slot, rune.Id);
            Bump();
            return true;
        }

        public static bool TryUnsocket(Player player, int slot, out string error)
        {
            error = null;
            // Returns false with a null error for bad input or a slot that already reads as empty,
            // including a slot whose stored Id fails the Socketed checks; such a stored Id is left
            // untouched.
            if (player == null || slot < 0 || slot >= SocketCount) return false;
            if (Socketed(player, slot) == null) return false;
            WriteSocket(player, slot, null);
            Bump();
            return true;
        }

        /// <summary>
        /// Public way to make the next IsKnown reload the stored set after changes made outside
        /// these methods.
        /// </summary>
        public static void Invalidate()
        {
            Bump();
        }

        // Conteggio dello stesso oggetto tramite il suo nome condiviso.
        internal static int CountItem(Inventory inventory, string prefab)
        {
            // Counts by the item's shared m_name, the same name that RemoveItem uses in TryForge;
            // an unknown prefab or a null inventory counts as 0.
            string name = SharedName(prefab);
            if (inventory == null || name == null) return 0;
            return inventory.CountItems(name, -1, false);
        }

        private static string SharedName(string prefab)
        {
            ItemDrop.ItemData.SharedData data = RuneCatalog.SharedDataFor(prefab);
            return data == null ? null : data.m_name;
        }

        private static void Bump()
        {
            Revision++;
        }

        private static void SaveKnown(Player player, PlayerClass cls, HashSet<string> known)
        {
            string key = KnownKey(cls);
            if (key == null) return;
            List<string> ids = new List<string>(known);
            // Ordinal sorting makes the same set always serialise to the same string.
            ids.Sort(StringComparer.Ordinal);
            ClassSystem.SetCustom(player, key, string.Join(",", ids.ToArray()));
        }

        private static void WriteSocket(Player player, int slot, string id)
        {
            // Writes to the slots of the player's current class.
            string key = SocketKey(ClassSystem.GetClass(player), slot);
            if (key == null) return;
            // Null becomes an empty string, which Socketed reads as an empty slot.
            ClassSystem.SetCustom(player, key, id ?? string.Empty);
        }

        /// <summary>
        /// Only Mage and Berserker have keys; for any other class, reads give empty results and
        /// writes are skipped.
        /// </summary>
        private static string KnownKey(PlayerClass cls)
        {
            switch (cls)
            {
                case PlayerClass.Mage: return KeyMageKnown;
                case PlayerClass.Berserker: return KeyBerserkerKnown;
                default: return null;
            }
        }

        private static string SocketKey(PlayerClass cls, int slot)
        {
            switch (cls)
            {
                case PlayerClass.Mage: return KeyMageSocketPrefix + slot;
                case PlayerClass.Berserker: return KeyBerserkerSocketPrefix + slot;
                default: return null;
            }
        }
    }
}

namespace Norns
{
    /// <summary>
    /// Ward effect that binds to the nearest player when enabled, plays activation and sustain
    /// particles, switches to collapse particles near the end, and destroys its object 0.9 s after
    /// Lifetime.
    /// </summary>
    public sealed class RunicWardVfxController : MonoBehaviour
    {
        /// <summary>
        /// Holds enabled instances so that the static NotifyPulse can reach them; entries are added
        /// in OnEnable and removed in OnDisable.
        /// </summary>
        private static readonly List<RunicWardVfxController> Active = new List<RunicWardVfxController>();
        /// <summary>
        /// Shader property ids are looked up once and shared by every instance.
        /// </summary>
        private static readonly int FormationId = Shader.PropertyToID("_Formation");
        private static readonly int HitId = Shader.PropertyToID("_Hit");
        private static readonly int PhaseId = Shader.PropertyToID("_Phase");
        private static readonly int ImpactDirectionId = Shader.PropertyToID("_ImpactDirection");
        private static readonly int ImpactTravelId = Shader.PropertyToID("_ImpactTravel");

        public Transform BarrierGroup;
        public Transform SurfaceGroup;
        public Transform ActivationGroup;
        public Transform SustainGroup;
        public Transform CollapseGroup;
        public Renderer ShieldSurface;
        public ParticleSystem ContactSparks;
        public Light WardLight;
        /// <summary>
        /// Pulse ignores impacts whose centre lies more than Radius + 1.5 from the ward, which is
        /// 5.3 with the default value.
        /// </summary>
        public float Radius = 3.8f;
        /// <summary>
        /// Seconds from enable: collapse starts 0.66 s before this and destruction 0.9 s after it.
        /// </summary>
        public float Lifetime = 20f;

        private ParticleSystem[] _activationParticles;
        private ParticleSystem[] _sustainParticles;
        private ParticleSystem[] _collapseParticles;
        private MaterialPropertyBlock _surfaceProperties;
        private Transform _anchor;
        private float _startedAt;
        /// <summary>
        /// Starting far in the past makes sinceImpact large, so no pulse or travel shows before the
        /// first hit.
        /// </summary>
        private float _lastPulseAt = -10f;
        private Vector3 _impactDirection = Vector3.forward;
        private bool _collapsing;

        private void OnEnable()
        {
            // Includes inactive children; everything is stopped and cleared so a re-enabled object
            // starts without leftover particles, then only activation and sustain play.
            _activationParticles = ParticlesUnder(ActivationGroup);
            _sustainParticles = ParticlesUnder(SustainGroup);
            _collapseParticles = ParticlesUnder(CollapseGroup);
            _surfaceProperties = new MaterialPropertyBlock();
            StopAndClear(_activationParticles);
            StopAndClear(_sustainParticles);
            StopAndClear(_collapseParticles);
            // The anchor is chosen once; if no player is within 4.5 units, the ward stays where it
            // spawned.
            _anchor = FindNearestPlayer(transform.position);
            _startedAt = Time.time;
            _lastPulseAt = -10f;
            _impactDirection = Vector3.forward;
            _collapsing = false;
            Active.Add(this);
            Play(_activationParticles);
            Play(_sustainParticles);
            // The surface starts invisible and the light off; Update raises both as birth grows.
            SetSurface(0f, 0f, 0f, 0f);
            if (WardLight != null) WardLight.intensity = 0f;
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void Update()
        {
            float age = Time.time - _startedAt;
            float remaining = Lifetime - age;
            // The same 0.98 height offset is used in Pulse, so distance and impact direction are
            // measured from the ward's own centre.
            if (_anchor != null) transform.position = _anchor.position + Vector3.up * 0.98f;
            // Birth rises from 0 to 1 over 0.38 s, arrival adds a sine overshoot of up to 4.5%
            // peaking at 0.31 s, departure falls to 0 over the last 0.78 s, and breathing varies
            // the scale by ±0.4%. At age 0.31, birth ≈ 0.911 and arrival = 1.045, so the scale is
            // about 0.95.
            float birth = Smooth01(age / 0.38f);
            float arrival = age < 0.62f ? 1f + Mathf.Sin(Mathf.Clamp01(age / 0.62f) * Mathf.PI) * 0.045f : 1f;
            float departure = Smooth01(Mathf.Clamp01(remaining / 0.78f));
            float breathing = 0.996f + Mathf.Sin(age * 1.15f) * 0.004f;
            if (BarrierGroup != null)
            {
                BarrierGroup.localScale = Vector3.one * (birth * arrival * breathing);
            }

            if (SurfaceGroup != null)
            {
                // Slow yaw of about 1.8 degrees per second plus a small sine sway.
                SurfaceGroup.localRotation = Quaternion.Euler(0f, age * 1.8f + Mathf.Sin(age * 0.32f) * 1.2f, 0f);
            }

            float sinceImpact = Time.time - _lastPulseAt;
            // The pulse rises on a quarter sine over 0.12 s, decays as exp(-8.5 t) and is cut off
            // at 0.34 s; at t = 0.12 it is exp(-1.02) ≈ 0.36.
            float pulse = sinceImpact < 0.34f
                ? Mathf.Exp(-sinceImpact * 8.5f) * Mathf.Sin(Mathf.Clamp01(sinceImpact / 0.12f) * Mathf.PI * 0.5f)
                : 0f;
            // Travel eases from 0 to 1 over 0.4 s after an impact, then returns to 0.
            float travel = sinceImpact < 0.4f ? Smooth01(Mathf.Clamp01(sinceImpact / 0.4f)) : 0f;
            SetSurface(birth * departure, pulse, age, travel);
            if (WardLight != null)
            {
                // Blends blue toward violet with a factor of 0.48 ± 0.18. Intensity is 0.10 at
                // rest and up to 0.52 at a full pulse, scaled by birth and departure.
                WardLight.color = Color.Lerp(new Color(0.24f, 0.58f, 0.86f), new Color(0.53f, 0.32f, 0.88f), 0.48f + Mathf.Sin(age * 0.4f) * 0.18f);
                WardLight.intensity = birth * departure * (0.10f + pulse * 0.42f);
            }

            // The flag makes this run once: sustain stops emitting while its live particles
            // finish, and collapse starts playing.
            if (!_collapsing && remaining <= 0.66f)
            {
                _collapsing = true;
                StopEmitting(_sustainParticles);
                Play(_collapseParticles);
            }

            // The extra 0.9 s lets collapse particles play out after departure has reached 0.
            if (age >= Lifetime + 0.9f) Destroy(gameObject);
        }

        private void SetSurface(float formation, float hit, float phase, float impactTravel)
        {
            if (ShieldSurface == null) return;
            // Reads the current block first so values that others set on the renderer's block are
            // kept.
            ShieldSurface.GetPropertyBlock(_surfaceProperties);
            _surfaceProperties.SetFloat(FormationId, formation);
            _surfaceProperties.SetFloat(HitId, hit);
            _surfaceProperties.SetFloat(PhaseId, phase);
            _surfaceProperties.SetVector(ImpactDirectionId, _impactDirection);
            _surfaceProperties.SetFloat(ImpactTravelId, impactTravel);
            ShieldSurface.SetPropertyBlock(_surfaceProperties);
        }

        public void Pulse(Vector3 center, Vector3 contactPoint)
        {
            if (Vector3.Distance(transform.position, center + Vector3.up * 0.98f) > Radius + 1.5f) return;
            // At most one pulse per 0.55 s per ward; later hits inside that window are dropped.
            if (Time.time - _lastPulseAt < 0.55f) return;
            _lastPulseAt = Time.time;
            Vector3 direction = contactPoint - (center + Vector3.up * 0.98f);
            // A contact point within 0.1 units of the centre keeps the previous impact direction,
            // so normalising a near-zero vector is avoided.
            if (direction.sqrMagnitude > 0.01f) _impactDirection = direction.normalized;
            if (ContactSparks != null) ContactSparks.Emit(16);
        }

        public static void NotifyPulse(Vector3 center, Vector3 contactPoint)
        {
            // Iterates backwards so RemoveAt does not skip the next entry; destroyed Unity objects
            // compare equal to null and are removed here.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                RunicWardVfxController controller = Active[i];
                if (controller == null) { Active.RemoveAt(i); continue; }
                controller.Pulse(center, contactPoint);
            }
        }

        private static Transform FindNearestPlayer(Vector3 position)
        {
            Transform result = null;
            // Starting best at 4.5 makes that distance the search radius; only a strictly closer
            // player replaces the current choice.
            float best = 4.5f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float d = Vector3.Distance(position, player.transform.position);
                if (d >= best) continue;
                best = d;
                result = player.transform;
            }
            return result;
        }

        private static ParticleSystem[] ParticlesUnder(Transform group)
        {
            // Passing true also collects particle systems on inactive children.
            return group == null ? new ParticleSystem[0] : group.GetComponentsInChildren<ParticleSystem>(true);
        }

        private static void Play(ParticleSystem[] systems)
        {
            if (systems == null) return;
            foreach (ParticleSystem system in systems)
            {
                if (system != null) system.Play(true);
            }
        }

        private static void StopAndClear(ParticleSystem[] systems)
        {
            if (systems == null) return;
            foreach (ParticleSystem system in systems)
            {
                // StopEmittingAndClear also removes live particles, unlike StopEmitting below,
                // which lets them finish.
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private static void StopEmitting(ParticleSystem[] systems)
        {
            if (systems == null) return;
            foreach (ParticleSystem system in systems)
            {
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// Smoothstep, 3v² − 2v³, after clamping to 0..1. For example, 0.25 gives 0.15625 and 0.5
        /// gives 0.5.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}

namespace Norns
{
    public static class SanguineFamiliar
    {
        public const string PrefabName = "Norns_SanguineFamiliar";
        public const float Duration = 34f;
        /// <summary>
        /// Heals 22% of reported damage, limited to 7 per one-second window. For example, a
        /// 40-damage drain would heal 8.8 but is capped at 7.
        /// </summary>
        public const float LifeStealFraction = 0.22f;
        public const float HealCapPerSecond = 7f;
        private const float BaseDamage = 18f;
        internal const string OwnerKey = "norns_familiar_owner";
        internal const string DamageKey = "norns_familiar_damage";
        internal const string RenewKey = "norns_familiar_renew";
        internal const string ExpiryKey = "norns_familiar_expiry";
        private static GameObject _prefab;
        private static bool _hooked;
        /// <summary>
        /// Window state is static and applies only to the local player, the only one this code
        /// heals.
        /// </summary>
        private static float _healWindowStarted;
        private static float _healedThisWindow;

        public static void Register()
        {
            // Repeated calls subscribe only once.
            if (_hooked) return;
            _hooked = true;
            Jotunn.Managers.CreatureManager.OnVanillaCreaturesAvailable += Create;
        }

        public static void Shutdown()
        {
            if (_hooked) Jotunn.Managers.CreatureManager.OnVanillaCreaturesAvailable -= Create;
            _hooked = false;
            _prefab = null;
        }

        private static void Create()
        {
            // Unsubscribes before doing any work so the handler runs once, and clears _hooked so
            // Shutdown does not unsubscribe again.
            Jotunn.Managers.CreatureManager.OnVanillaCreaturesAvailable -= Create;
            _hooked = false;
            if (_prefab != null) return;
            try
            {
                _prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Skeleton_Friendly");
                if (_prefab == null)
                {
                    Plugin.Log.LogError("Prefab base Skeleton_Friendly non trovato.");
                    return;
                }
                // All inherited renderers are disabled; the familiar's appearance comes from the
                // effect prefab attached in SanguineFamiliarBehaviour.AttachVisual.
                Renderer[] renderers = _prefab.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = false;
                Character character = _prefab.GetComponent<Character>();
                if (character != null) character.m_name = Loc.Token("creature_sanguine_familiar");
                // Inherited Tameable components are removed and drops cleared before the behaviour
                // is added.
                Tameable[] old = _prefab.GetComponentsInChildren<Tameable>(true);
                for (int i = 0; i < old.Length; i++) UnityEngine.Object.DestroyImmediate(old[i]);
                CharacterDrop drop = _prefab.GetComponent<CharacterDrop>();
                if (drop != null && drop.m_drops != null) drop.m_drops.Clear();
                _prefab.AddComponent<SanguineFamiliarBehaviour>();
                if (!Jotunn.Managers.CreatureManager.Instance.AddCreature(new Jotunn.Entities.CustomCreature(_prefab, true)))
                {
                    Plugin.Log.LogError("Jotunn ha rifiutato il Sanguine Familiar.");
                    return;
                }
                Plugin.Log.LogInfo("Sanguine Familiar registrato.");
            }
            catch (Exception e) { Plugin.Log.LogError("Registrazione Sanguine Familiar fallita: " + e); }
        }

        public static void SummonOrRenew(Player owner, int level)
        {
            // Does nothing unless the owner has the Blood specialization and the prefab exists.
            if (owner == null || _prefab == null || !MageSpecializationEffects.IsSpecialized(owner, MageSpecialization.Blood)) return;
            long ownerId = owner.GetPlayerID();
            // The first familiar whose stored OwnerId matches is renewed instead of a new one
            // being spawned; only that match is renewed.
            SanguineFamiliarBehaviour[] found = UnityEngine.Object.FindObjectsByType<SanguineFamiliarBehaviour>(FindObjectsSortMode.None);
            for (int i = 0; i < found.Length; i++)
            {
                SanguineFamiliarBehaviour existing = found[i];
                if (existing == null || existing.OwnerId != ownerId) continue;
                existing.Renew(owner, FamiliarDamage(owner, level));
                XpSystem.Message(owner, "Sanguine Familiar — bond renewed");
                return;
            }

            // Forward is flattened; if the player faces straight up or down, world forward is used
            // instead.
            Vector3 forward = owner.transform.forward; forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            // The spawn point is 1.8 units ahead and 0.75 to the right, snapped to the surface by
            // Effects.SurfacePoint and lifted by 0.08.
            Vector3 desired = owner.transform.position + forward.normalized * 1.8f + owner.transform.right * 0.75f;
            Vector3 position = Effects.SurfacePoint(desired);
            GameObject go = UnityEngine.Object.Instantiate(_prefab, position + Vector3.up * 0.08f, owner.transform.rotation);
            SanguineFamiliarBehaviour behaviour = go.GetComponent<SanguineFamiliarBehaviour>();
            // Awake has already run during Instantiate, so Renew finds its ZNetView and can write
            // owner, damage and expiry.
            if (behaviour != null) behaviour.Renew(owner, FamiliarDamage(owner, level));
            XpSystem.Message(owner, "Sanguine Familiar — blood given form");
        }

        public static void DismissOwned(Player owner)
        {
            if (owner == null) return;
            long ownerId = owner.GetPlayerID();
            SanguineFamiliarBehaviour[] found = UnityEngine.Object.FindObjectsByType<SanguineFamiliarBehaviour>(FindObjectsSortMode.None);
            for (int i = 0; i < found.Length; i++)
            {
                SanguineFamiliarBehaviour existing = found[i];
                // Every matching familiar is dismissed, not just the first.
                if (existing != null && existing.OwnerId == ownerId) existing.DismissIfOwner();
            }
        }

        internal static void ReportDrain(long ownerId, float effectiveDamage)
        {
            // Drains of 0.01 or less are dropped before any healing or broadcast.
            if (effectiveDamage <= 0.01f) return;
            // Applied locally and also broadcast; ReceiveRemoteDrain heals only on the client
            // whose local player matches ownerId.
            ReceiveRemoteDrain(ownerId, effectiveDamage);
            Network.BroadcastFamiliarDrain(ownerId, effectiveDamage);
        }

        public static void ReceiveRemoteDrain(long ownerId, float effectiveDamage)
        {
            Player owner = Player.m_localPlayer;
            if (owner == null || owner.GetPlayerID() != ownerId || !MageSpecializationEffects.IsSpecialized(owner, MageSpecialization.Blood)) return;
            // The window restarts once a full second has passed since it began, resetting the
            // healed total.
            if (Time.time - _healWindowStarted >= 1f) { _healWindowStarted = Time.time; _healedThisWindow = 0f; }
            // Heal = min(cap left, damage × 0.22). For example, with 5 already healed this window,
            // a 20-damage drain gives min(2, 4.4) = 2.
            float heal = Mathf.Min(Mathf.Max(0f, HealCapPerSecond - _healedThisWindow), effectiveDamage * LifeStealFraction);
            if (heal <= 0f) return;
            _healedThisWindow += heal;
            owner.Heal(heal, true);
        }

        private static float FamiliarDamage(Player owner, int level)
        {
            // Base damage is scaled by level through Progression, then by the owner's
            // specialization modifiers.
            return MageSpecializationEffects.ModifyDamage(owner, Progression.Dmg(BaseDamage, level));
        }
    }
    
    /// <summary>
    /// Runs on each familiar instance: it reads owner and damage from the ZDO, and on the owning
    /// client it follows the owner, dismisses itself on expiry or lost specialization, and targets
    /// blood-marked enemies.
    /// </summary>
    public sealed class SanguineFamiliarBehaviour : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _character;
        private MonsterAI _ai;
        private VisEquipment _visEquipment;
        private int _lastRenewRevision = -1;
        private float _nextTargetScan;
        private float _nextEquipmentSweep;
        private GameObject _visual;
        private Player _followTarget;
        /// <summary>
        /// Returns 0 while the view is invalid or no owner has been stored.
        /// </summary>
        public long OwnerId { get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(SanguineFamiliar.OwnerKey, 0L) : 0L; } }
        public float StoredDamage { get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(SanguineFamiliar.DamageKey, 1f) : 1f; } }
        private void Awake() { _nview = GetComponent<ZNetView>(); _character = GetComponent<Character>(); _ai = GetComponent<MonsterAI>(); _visEquipment = GetComponent<VisEquipment>(); }
        /// <summary>
        /// The visual is attached first so that HideInheritedEquipment can skip renderers under it.
        /// </summary>
        private void Start() { AttachVisual(); HideInheritedEquipment(); RefreshRenewal(); FindOwner(); }

        private void HideInheritedEquipment()
        {
            if (_visEquipment == null) return;
            HideEquipmentInstance(_visEquipment.m_rightItemInstance);
            HideEquipmentInstance(_visEquipment.m_leftItemInstance);
            HideEquipmentInstance(_visEquipment.m_rightBackItemInstance);
            HideEquipmentInstance(_visEquipment.m_leftBackItemInstance);
            HideEquipmentInstance(_visEquipment.m_helmetItemInstance);
        }

        private void HideEquipmentInstance(GameObject instance)
        {
            if (instance == null) return;
            // Skips anything under the familiar's own visual, so hiding the inherited gear never
            // hides it.
            if (_visual != null && instance.transform.IsChildOf(_visual.transform)) return;
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i].enabled) renderers[i].enabled = false;
            }
        }

        public void Renew(Player owner, float damage)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Ownership is claimed so the ZDO can be written; if the claim does not take effect,
            // nothing is written.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            if (!_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            zdo.Set(SanguineFamiliar.OwnerKey, owner.GetPlayerID());
            zdo.Set(SanguineFamiliar.DamageKey, damage);
            zdo.Set(SanguineFamiliar.RenewKey, zdo.GetInt(SanguineFamiliar.RenewKey, 0) + 1);
            // Expiry is network time plus 34 seconds; when ZNet.instance is null, now is 0 and
            // expiry becomes 34.
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            zdo.Set(SanguineFamiliar.ExpiryKey, now + (long)SanguineFamiliar.Duration);
            _followTarget = owner;
            if (_ai != null) _ai.SetFollowTarget(owner.gameObject);
            if (_character != null) _character.SetTamed(true);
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
            RefreshRenewal();
            // Gear is hidden every 0.5 s rather than once, so equipment instances present after
            // Start are also caught.
            if (Time.time >= _nextEquipmentSweep)
            {
                _nextEquipmentSweep = Time.time + 0.5f;
                HideInheritedEquipment();
            }
            // Everything below runs only on the client that owns the ZDO; other clients only hide
            // equipment.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            // The owner is looked up again when none is set or the stored owner Id has changed.
            if (_followTarget == null || _followTarget.GetPlayerID() != OwnerId) FindOwner();
            // An owner not found among players, or one without Blood, dismisses the familiar at
            // once.
            if (_followTarget == null || !MageSpecializationEffects.IsSpecialized(_followTarget, MageSpecialization.Blood)) { DismissIfOwner(); return; }
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            long expiry = _nview.GetZDO().GetLong(SanguineFamiliar.ExpiryKey, 0L);
            // A missing expiry (0) counts as expired.
            if (expiry <= 0L || now >= expiry) { DismissIfOwner(); return; }
            if (Time.time < _nextTargetScan) return;
            // The target scan runs at most every 0.45 s.
            _nextTargetScan = Time.time + 0.45f;
            PrioritizeMarkedPrey();
        }

        private void RefreshRenewal()
        {
            if (_nview == null || !_nview.IsValid()) return;
            int revision = _nview.GetZDO().GetInt(SanguineFamiliar.RenewKey, 0);
            if (revision == _lastRenewRevision) return;
            _lastRenewRevision = revision;
        }

        private void FindOwner()
        {
            long ownerId = OwnerId;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.GetPlayerID() != ownerId) continue;
                _followTarget = p;
                if (_ai != null) _ai.SetFollowTarget(p.gameObject);
                return;
            }
            _followTarget = null;
        }

        private void PrioritizeMarkedPrey()
        {
            if (_ai == null || _character == null) return;
            if (_followTarget == null) return;
            // Compares squared distances against 18² = 324 to avoid a square root; a candidate at
            // exactly 18 units is excluded.
            Character best = null; float bestDistance = 18f * 18f;
            foreach (Character candidate in Effects.EnemiesInRange(transform.position, 18f, _followTarget))
            {
                // Only enemies carrying the status effect whose name hash is checked here qualify.
                // The nearest one overrides the AI target; if none qualifies, the current target
                // is left alone.
                if (candidate == null || candidate.m_seman == null || !candidate.m_seman.HaveStatusEffect("SE_Norns_BloodMark".GetStableHashCode())) continue;
                float d = (candidate.transform.position - transform.position).sqrMagnitude;
                if (d >= bestDistance) continue; best = candidate; bestDistance = d;
            }
            if (best != null) _ai.m_targetCreature = best;
        }

        private void AttachVisual()
        {
            _visual = VfxAssets.InstantiateLocal("assets/mod/vfx/summons/sanguinefamiliar/norns_vfx_sanguinefamiliar.prefab", transform.position, transform.rotation, 0f);
            if (_visual == null) return;
            // Parented without keeping world position, then placed 0.96 units up in local space.
            _visual.transform.SetParent(transform, false);
            _visual.transform.localPosition = new Vector3(0f, 0.96f, 0f);
            _visual.transform.localRotation = Quaternion.identity;
        }

        private void OnDestroy()
        {
            // The visual is destroyed together with the familiar.
            if (_visual != null) Destroy(_visual);
        }
    }
}
