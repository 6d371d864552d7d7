/*
 * Synthesizes and plays short 3D spell sounds. Each FxKind gets a mono clip generated from seeded
 * noise and gliding sine tones. The clip is built on first use, cached, and played from a
 * temporary hidden GameObject whose AudioSource is added and configured through reflection. Play
 * may first spawn a game prefab as a vanilla layer; when one spawns, the synthetic layer is turned
 * down to sit beneath it. The black hole implosion and the arc lightning hop have their own
 * builders and cached fields. When the audio types can't be resolved by name, the methods return
 * without playing anything synthetic.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Norns;

/// <summary>
/// All state is static and lasts for the whole session. Every method creates GameObjects or
/// components, which Unity allows only on the main thread.
/// </summary>
public static class SpellAudio
{
    /// <summary>
    /// Used both as the synthesis step, where each sample advances phase by frequency divided by
    /// this value, and as the frequency handed to AudioClip.Create. If the two differed, every clip
    /// would play at the wrong pitch and length.
    /// </summary>
    private const int SampleRate = 44100;
    /// <summary>
    /// Built clips keyed by kind. A failed build stores null, and the next Play of that kind tries
    /// to build again because the lookup treats a null entry as missing.
    /// </summary>
    private static readonly Dictionary<FxKind, ClipData> Clips = new();
    /// <summary>
    /// Time.unscaledTime of the last Play per kind. It is written for every kind that gets past the
    /// cancel check, but only the ChainLightning throttle reads it.
    /// </summary>
    private static readonly Dictionary<FxKind, float> LastPlayed = new();
    /// <summary>
    /// Built lazily by PlayBlackHoleImplosion and kept outside the Clips dictionary.
    /// </summary>
    private static ClipData _blackHoleImplosion;
    /// <summary>
    /// Built lazily by PlayArcLightningHop, in the same way as the implosion clip.
    /// </summary>
    private static ClipData _arcLightningHop;

    /// <summary>
    /// Pairs the clip, typed as UnityEngine.Object because AudioClip is only reached by reflection,
    /// with its length in seconds. The length sets when the temporary GameObject is destroyed.
    /// </summary>
    private sealed class ClipData
    {
        /// <summary>
        /// Compared with null through Unity's overloaded operator, so a clip Unity has destroyed
        /// also counts as missing and is rebuilt.
        /// </summary>
        public UnityEngine.Object Clip;
        public float Duration;
    }

    /// <summary>
    /// Plays one spell sound: an optional vanilla prefab layer, then the cached synthetic clip at
    /// position a, or at b for ChainLightning. Any exception is caught and logged as a warning, so
    /// a sound failure never propagates into the spell code that called it.
    /// </summary>
    public static void Play(FxKind kind, Vector3 a, Vector3 b)
    {
        try
        {
            // Every charge-cancel kind returns before touching LastPlayed, the vanilla layer or
            // the clip cache, so cancelling a charge makes no sound.
            if (kind == FxKind.BlackHoleChargeCancel || kind == FxKind.FireballChargeCancel ||
                kind == FxKind.VoidBoltChargeCancel || kind == FxKind.BloodBoltChargeCancel ||
                kind == FxKind.ArcLightningChargeCancel || kind == FxKind.FireRainChargeCancel ||
                kind == FxKind.BloodHarvestChargeCancel || kind == FxKind.VoidRiftChargeCancel ||
                kind == FxKind.TimeDilationChargeCancel || kind == FxKind.VoidPortalChargeCancel ||
                kind == FxKind.SanguineChainsChargeCancel || kind == FxKind.RuptureChargeCancel ||
                kind == FxKind.HemorrhageChargeCancel || kind == FxKind.CrimsonBulwarkChargeCancel ||
                kind == FxKind.WitherBoltChargeCancel || kind == FxKind.RaiseDeadChargeCancel ||
                kind == FxKind.CorpseBloomChargeCancel || kind == FxKind.GraveChillChargeCancel ||
                kind == FxKind.DeathSentenceChargeCancel || kind == FxKind.ArmyOfTheDeadChargeCancel)
            {
                return;
            }
            // Only ChainLightning is throttled. With a last play at 10.0 s, a call at 10.3 s
            // returns silently and one at 10.6 s plays. Unscaled time keeps the half-second window
            // fixed when the game's time scale changes.
            if (kind == FxKind.ChainLightning && LastPlayed.TryGetValue(kind, out var last) && Time.unscaledTime - last < .5f) return;
            LastPlayed[kind] = Time.unscaledTime;
            // Falls back to 0.75 when the config entry hasn't been bound.
            float volume = NornsConfig.SpellVolume != null ? NornsConfig.SpellVolume.Value : .75f;
            // Runs before the clip lookup, so the prefab layer still plays even when the synthetic
            // clip can't be built. Its result only decides how loud the synthetic layer is.
            bool hasVanillaLayer = PlayVanillaLayer(kind, a, b, volume);

            // Builds on a cache miss, on a cached null, or on a clip Unity has destroyed, and
            // stores the result even when it is null.
            if (!Clips.TryGetValue(kind, out var clip) || clip == null || clip.Clip == null)
            {
                clip = Build(kind);
                Clips[kind] = clip;
            }
            if (clip == null || clip.Clip == null) return;
            // ChainLightning is placed at b; every other kind is placed at a.
            Vector3 position = kind == FxKind.ChainLightning ? b : a;
            // Hidden and not saved with scenes, so these short-lived objects never show in the
            // hierarchy or persist.
            var go = new GameObject("norns_spell_audio") { hideFlags = HideFlags.HideAndDontSave };
            go.transform.position = position;
            // AudioSource is resolved by its assembly-qualified name. If the audio module isn't
            // loaded the lookup returns null, and the empty GameObject is destroyed at once.
            Type sourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            if (sourceType == null) { UnityEngine.Object.Destroy(go); return; }
            Component source = go.AddComponent(sourceType);
            Set(source, "clip", clip.Clip);
            // Fire rain bolts and impacts fire many times per cast, so they get extra reduction on
            // top of the layer factor.
            float layerAmount = kind == FxKind.FireRainBolt ? .42f : kind == FxKind.FireRainImpact ? .58f : 1f;
            // Example: volume 0.75 for a FireRainBolt that has its vanilla layer gives 0.75 × 0.28
            // × 0.42 ≈ 0.088. A kind with no vanilla layer gets 0.75 × 0.75 × 1 ≈ 0.56.
            Set(source, "volume", volume * (hasVanillaLayer ? .28f : .75f) * layerAmount);
            // Fully 3D, so distance from the listener drives loudness.
            Set(source, "spatialBlend", 1f);
            Set(source, "minDistance", 2.5f);
            // Impacts carry farther than the other kinds.
            Set(source, "maxDistance", kind == FxKind.FireRainImpact ? 38f : 28f);
            // Doppler is off, so a moving listener doesn't bend the pitch.
            Set(source, "dopplerLevel", 0f);
            // The property and enum are also reached by reflection. Linear rolloff fades the sound
            // to silence between minDistance and maxDistance.
            var rolloff = sourceType.GetProperty("rolloffMode");
            if (rolloff != null) rolloff.SetValue(source, Enum.Parse(rolloff.PropertyType, "Linear"), null);
            // Uses the parameterless Play overload; if it can't be found, nothing plays and the
            // object is still destroyed on schedule.
            sourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(source, null);
            // The 0.15 s margin past the clip length keeps the source alive until playback ends.
            UnityEngine.Object.Destroy(go, clip.Duration + .15f);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Suono {kind} fallito: {ex.Message}");
        }
    }

    /// <summary>
    /// Fireball impacts use only the game's explosion prefab, with no synthetic layer, no throttle
    /// and no try/catch. The bool from SpawnVanilla is ignored.
    /// </summary>
    public static void PlayFireballImpact(Vector3 position)
    {
        float volume = NornsConfig.SpellVolume != null ? NornsConfig.SpellVolume.Value : .75f;
        SpawnVanilla("sfx_imp_fireball_explode", position, volume, 4f);
    }

    /// <summary>
    /// Plays the dedicated implosion clip at full spell volume times 0.72. It skips the vanilla
    /// layer and the throttle, and its only shared state is the cached field.
    /// </summary>
    public static void PlayBlackHoleImplosion(Vector3 position)
    {
        try
        {
            // Built on first use, or rebuilt after Unity has destroyed the clip.
            if (_blackHoleImplosion == null || _blackHoleImplosion.Clip == null)
                _blackHoleImplosion = BuildBlackHoleImplosion();
            var clip = _blackHoleImplosion;
            if (clip == null || clip.Clip == null) return;
            float volume = NornsConfig.SpellVolume != null ? NornsConfig.SpellVolume.Value : .75f;
            var go = new GameObject("norns_black_hole_implosion_audio") { hideFlags = HideFlags.HideAndDontSave };
            go.transform.position = position;
            Type sourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            if (sourceType == null) { UnityEngine.Object.Destroy(go); return; }
            Component source = go.AddComponent(sourceType);
            Set(source, "clip", clip.Clip);
            Set(source, "volume", volume * .72f);
            Set(source, "spatialBlend", 1f);
            // A larger minDistance and maxDistance than Play uses, so the implosion stays audible
            // farther out.
            Set(source, "minDistance", 3f);
            Set(source, "maxDistance", 34f);
            Set(source, "dopplerLevel", 0f);
            var rolloff = sourceType.GetProperty("rolloffMode");
            if (rolloff != null) rolloff.SetValue(source, Enum.Parse(rolloff.PropertyType, "Linear"), null);
            sourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(source, null);
            // Same teardown pattern as Play: destroy once the clip length plus a small margin has
            // passed.
            UnityEngine.Object.Destroy(go, clip.Duration + .15f);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Implosione sonora Black Hole fallita: " + ex.Message); }
    }

    /// <summary>
    /// Plays the short crack for each arc lightning hop. It is quieter (0.34) and shorter-ranged
    /// (22 m) than Play's sounds, since hops can come several per cast.
    /// </summary>
    public static void PlayArcLightningHop(Vector3 position)
    {
        try
        {
            // Built once and reused, and rebuilt only if the clip has been destroyed.
            if (_arcLightningHop == null || _arcLightningHop.Clip == null)
                _arcLightningHop = BuildArcLightningHop();
            var clip = _arcLightningHop;
            if (clip == null || clip.Clip == null) return;
            float volume = NornsConfig.SpellVolume != null ? NornsConfig.SpellVolume.Value : .75f;
            var go = new GameObject("norns_arc_lightning_hop_audio") { hideFlags = HideFlags.HideAndDontSave };
            go.transform.position = position;
            Type sourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
            if (sourceType == null) { UnityEngine.Object.Destroy(go); return; }
            Component source = go.AddComponent(sourceType);
            Set(source, "clip", clip.Clip);
            Set(source, "volume", volume * .34f);
            Set(source, "spatialBlend", 1f);
            Set(source, "minDistance", 2f);
            Set(source, "maxDistance", 22f);
            Set(source, "dopplerLevel", 0f);
            var rolloff = sourceType.GetProperty("rolloffMode");
            if (rolloff != null) rolloff.SetValue(source, Enum.Parse(rolloff.PropertyType, "Linear"), null);
            sourceType.GetMethod("Play", Type.EmptyTypes)?.Invoke(source, null);
            // The margin is 0.12 s here, against 0.15 s elsewhere; the clip itself lasts 0.14 s.
            UnityEngine.Object.Destroy(go, clip.Duration + .12f);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Crack Arc Lightning fallito: " + ex.Message); }
    }

    /// <summary>
    /// Picks a game prefab, its position and its volume scale per kind. It returns true only when a
    /// prefab was spawned, and Play uses that to turn its synthetic layer down.
    /// </summary>
    private static bool PlayVanillaLayer(FxKind kind, Vector3 a, Vector3 b, float volume)
    {
        switch (kind)
        {
            case FxKind.Fireball:
                return SpawnVanilla("sfx_firestaff_launch", a, volume, 3f);
            case FxKind.VoidBolt:
                return SpawnVanilla("sfx_OpenPortal", a, volume * .38f, 2f);
            case FxKind.VoidBlink:
                return SpawnVanilla("sfx_OpenPortal", a, volume * .34f, 1.4f);
            case FxKind.BloodBolt:
                return SpawnVanilla("sfx_leech_attack_hit", a, volume * .45f, 2f);
            case FxKind.FrostNova:
                return SpawnVanilla("sfx_dverger_ice_aoe_start", a, volume, 4f);
            case FxKind.ChainLightning:
                return SpawnVanilla("sfx_staff_lightning_fire", a, volume, 3f);
            // The charge sound is placed at b, not a, and kept very quiet.
            case FxKind.ArcLightningCharge:
                return SpawnVanilla("sfx_staff_lightning_fire", b, volume * .28f, 2f);
            case FxKind.RunicWard:
                return SpawnVanilla("sfx_shieldgenerator_startup", a, volume * .82f, 5f);
            case FxKind.FireRainStart:
                // The prefab lifetime is one second longer than the synthetic FireRainStart clip.
                return SpawnVanilla("sfx_fader_spawn_meteor_ambience", a, volume * .62f, 6.13f);
            case FxKind.FireRainBolt:
                // Placed at b, as ChainLightning's synthetic clip is in Play.
                return SpawnVanilla("sfx_fader_spawn_meteor_arrival", b, volume * .28f, 2f);
            case FxKind.FireRainImpact:
                return SpawnVanilla("sfx_imp_fireball_explode", a, volume * .48f, 3f);
            case FxKind.BlackHole:
                return SpawnVanilla("sfx_OpenPortal", a, volume * .72f, 7f);
            case FxKind.BloodHarvest:
                return SpawnVanilla("sfx_leech_attack_hit", a, volume * .72f, 4f);
            case FxKind.Hemorrhage:
                return SpawnVanilla("sfx_leech_attack_hit", a, volume * .58f, 2f);
            case FxKind.SanguineChains:
                return SpawnVanilla("sfx_leech_attack_hit", a, volume * .4f, 3f);
            case FxKind.Rupture:
                return SpawnVanilla("sfx_leech_attack_hit", a, volume * .85f, 3f);
            case FxKind.Eviscerate:
                return SpawnVanilla("sfx_leech_attack_hit", b, volume * .42f, 2f);
            case FxKind.Maim:
                return SpawnVanilla("sfx_leech_attack_hit", b, volume * .52f, 2f);
            case FxKind.SlaughterSpread:
                return SpawnVanilla("sfx_leech_attack_hit", a, volume * .6f, 2f);
            case FxKind.Tremor:
                return SpawnVanilla("fx_goblinking_meteor_hit", a, volume * .34f, 2f);
            case FxKind.SeismicSlam:
                return SpawnVanilla("fx_goblinking_meteor_hit", b, volume * .42f, 2f);
            // RaiseDead and ArmyOfTheDead share one prefab and one volume.
            case FxKind.RaiseDead:
            case FxKind.ArmyOfTheDead:
                return SpawnVanilla("sfx_skull_summon_skeleton", a, volume * .8f, 3f);
            case FxKind.RisenBurst:
                return SpawnVanilla("sfx_skull_summon_skeleton", a, volume * .35f, 2f);
            // Kinds without a prefab get false, so Play uses the louder 0.75 synthetic factor.
            default:
                return false;
        }
    }

    /// <summary>
    /// Spawns a prefab through Effects.InstantiateLocal and multiplies the volume of each
    /// AudioSource under it by the given factor. It returns false only when no effect was spawned.
    /// </summary>
    private static bool SpawnVanilla(string prefabName, Vector3 position, float volume, float lifetime)
    {
        GameObject effect = Effects.InstantiateLocal(prefabName, position, Quaternion.identity, lifetime);
        // Nothing spawned, so the caller treats this as having no vanilla layer.
        if (effect == null) return false;
        Type sourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
        // The effect exists but its volume can't be scaled. It still counts as a layer and plays
        // at the prefab's own volume.
        if (sourceType == null) return true;
        // The true argument includes inactive children, so sources that are switched on later are
        // also scaled.
        UnityEngine.Object[] components = effect.GetComponentsInChildren(sourceType, true);
        foreach (UnityEngine.Object component in components)
        {
            PropertyInfo volumeProperty = component.GetType().GetProperty("volume");
            if (volumeProperty == null) continue;
            // Scales the prefab's own volume rather than replacing it. For example, a base of 0.8
            // with factor 0.5 becomes 0.4.
            float baseVolume = (float)volumeProperty.GetValue(component, null);
            volumeProperty.SetValue(component, baseVolume * volume, null);
        }
        return true;
    }

    /// <summary>
    /// Renders one kind's clip sample by sample. t runs from 0 up to just under 1 across the clip.
    /// Per-kind formulas mix gliding sines, filtered noise and envelopes. The result is normalized
    /// to a fixed peak and wrapped by CreateClip.
    /// </summary>
    private static ClipData Build(FxKind kind)
    {
        float duration = Duration(kind);
        // Example: 0.48 s at 44100 Hz is about 21,168 samples. Rounding up keeps the last partial
        // sample, and because of it t stays below 1.
        int count = Mathf.CeilToInt(duration * SampleRate);
        float[] samples = new float[count];
        // The seed depends on the kind, so each kind gets its own fixed noise sequence and sounds
        // the same every time it is rebuilt.
        var random = new System.Random(8803 + (int)kind * 7919);
        // Phases are counted in cycles and summed per sample, so a pitch can glide smoothly
        // without clicks. Double precision keeps long clips in tune.
        double phase = 0, phase2 = 0;
        // One-pole low-passed noise, shared across all samples of the clip.
        float noise = 0;
        // Decaying burst level used only by the bolt kinds.
        float breath = 0;
        for (int i = 0; i < count; i++)
        {
            // Normalized position in the clip, so every formula's breakpoints, such as .34 or .91,
            // are fractions of the duration rather than seconds.
            float t = i / (float)SampleRate / duration;
            float raw = (float)random.NextDouble() * 2f - 1f;
            // Each sample moves 3.5 % of the way toward the new random value, which gives a dull
            // rumble.
            noise += (raw - noise) * .035f;
            // The raw value minus its low-passed part: the bright, hissy remainder.
            float grit = raw - noise;
            float y;
            // Case sections without braces share one scope across the whole switch, so names
            // declared there (enterCast, frostGate and the like) must stay unique. Sections in
            // braces may reuse names such as charge, gate or tail.
            switch (kind)
            {
                case FxKind.VoidBolt:
                {
                    // Example: at t = .17, Clamp01(.5) raised to .55 ≈ .68. Squared that is ≈ .47,
                    // so phase glides to about 58 + 582 × .47 ≈ 330 Hz.
                    float charge = Mathf.Pow(Mathf.Clamp01(t / .34f), .55f);
                    // Ramps 0 to 1 from t = .30 to .50. It crossfades the rising tone out and the
                    // falling pair in.
                    float impact = Mathf.Clamp01((t - .30f) / .20f);
                    // Addensamento: ampio pi√π profondo, poi scoppio piccolo e acuto.
                    phase += Mathf.Lerp(58f, 640f, charge * charge) / SampleRate;
                    phase2 += Mathf.Lerp(196f, 27f, Mathf.Pow(impact, .72f)) / SampleRate;
                    // Ratio 1.0136 against phase2 makes the two impact tones beat. At 196 Hz the
                    // beat is about 2.7 Hz.
                    double phase3 = phase2 * 1.0136;
                    // A sharp spike at t = .31 that drops to about .1 by t = .34, adding a noise
                    // crack at the moment of impact.
                    float snap = Mathf.Exp(-Mathf.Abs(t - .31f) * 78f);
                    float tail = (1f - Mathf.SmoothStep(.30f, .86f, t)) * (.22f + charge * .42f);
                    // Silences everything over the last 38 % of the clip.
                    float gate = 1f - Mathf.SmoothStep(.62f, 1f, t);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * (.20f * (1f - impact)) +
                         (float)Math.Sin(phase2 * Math.PI * 2.0) * (.46f * impact) +
                         (float)Math.Sin(phase3 * Math.PI * 2.0) * (.20f * impact) +
                         noise * tail +
                         grit * snap * .55f) * gate;
                    break;
                }
                case FxKind.Fireball:
                case FxKind.BloodBolt:
                case FxKind.WitherBolt:
                {
                    // Start and end pitches per kind: Fireball 720 to 105 Hz, BloodBolt 390 to 72
                    // Hz, WitherBolt 296 to 58 Hz.
                    float start = kind == FxKind.WitherBolt ? 296f : kind == FxKind.BloodBolt ? 390f : 720f;
                    float end = kind == FxKind.WitherBolt ? 58f : kind == FxKind.BloodBolt ? 72f : 105f;
                    // The .62 exponent front-loads the drop. At t = .5 the mix is about .65, so a
                    // Fireball is already near 320 Hz.
                    float glide = Mathf.Lerp(start, end, Mathf.Pow(t, .62f));
                    phase += glide / SampleRate;
                    // This draws an extra random number only for these kinds. Each sample has a
                    // .25 % chance (about 110 per second) to restart a grit burst that halves in
                    // roughly 46 samples.
                    if (random.NextDouble() < .0025) breath = .8f;
                    breath *= .985f;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .42f + grit * .20f + breath * grit) * Envelope(t, .025f, 1.7f);
                    break;
                }
                case FxKind.VoidBoltCharge:
                {
                    // Two oscillators follow the same 74 to 214 Hz curve. The second is 0.94 %
                    // sharper, which gives a slow beating shimmer.
                    phase += Mathf.Lerp(74f, 214f, Mathf.Pow(t, 1.6f)) / SampleRate;
                    phase2 += Mathf.Lerp(74f, 214f, Mathf.Pow(t, 1.6f)) * 1.0094f / SampleRate;
                    // Fades in over the first 18 %.
                    float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .18f));
                    float power = .34f + Mathf.Pow(t, 1.4f) * .66f;
                    // Closes over the last 7 % so the loop end doesn't click.
                    float gate = 1f - Mathf.SmoothStep(.93f, 1f, t);
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .30f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .26f + noise * (.20f - t * .12f)) * enter * power * gate);
                    break;
                }
                case FxKind.FireballCharge:
                case FxKind.BloodBoltCharge:
                case FxKind.WitherBoltCharge:
                case FxKind.RaiseDeadCharge:
                case FxKind.CorpseBloomCharge:
                case FxKind.GraveChillCharge:
                case FxKind.DeathSentenceCharge:
                case FxKind.ArmyOfTheDeadCharge:
                    // Charge-up shared by eight kinds. At t = .5 the main tone is 118 + 302 × .25
                    // ≈ 194 Hz, and a lower second tone rises linearly from 46 to 132 Hz.
                    phase += Mathf.Lerp(118f, 420f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(46f, 132f, t) / SampleRate;
                    float enterCast = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .12f));
                    // The level climbs from .32 to 1 as the charge completes.
                    float powerCast = .32f + t * .68f;
                    // Equivalent to a SmoothStep from .91 to 1, so the tone fades out over the
                    // last 9 %.
                    float gateCast = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.91f, 1f, t));
                    // Using t² inside the sine makes the wobble speed up toward the end, for 6.5
                    // cycles in all.
                    float vibrato = .72f + Mathf.Sin(t * t * Mathf.PI * 13f) * .08f;
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .30f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .24f + grit * (.08f + t * .10f)) * enterCast * powerCast * gateCast * vibrato);
                    break;
                case FxKind.FireRainCharge:
                    // A lower, noisier charge than the shared one. Noise rises from .18 to .34
                    // across the clip.
                    phase += Mathf.Lerp(42f, 116f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(71f, 188f, t) / SampleRate;
                    float rainCharge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .16f));
                    float rainVibrato = .76f + Mathf.Sin(t * t * Mathf.PI * 17f) * .10f;
                    float rainGate = 1f - Mathf.SmoothStep(.91f, 1f, t);
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .34f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .17f + noise * (.18f + t * .16f) + grit * .07f) * rainCharge * rainVibrato * rainGate);
                    break;
                case FxKind.FrostNova:
                    // A hump over the first 18 % that is back near zero afterwards, so the tones
                    // sound only at the start and the rest is noise.
                    float frostGate = Mathf.Sin(Mathf.Clamp01(t / .18f) * Mathf.PI);
                    float frostEnter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .035f));
                    // Noise and the low tone fade from t = .18 to the end.
                    float frostEnd = 1f - Mathf.SmoothStep(.18f, 1f, t);
                    // The grit crackle fades sooner, by t = .82.
                    float frostShatter = 1f - Mathf.SmoothStep(.05f, .82f, t);
                    phase += Mathf.Lerp(82f, 31f, t) / SampleRate;
                    phase2 += Mathf.Lerp(340f, 96f, Mathf.Sqrt(t)) / SampleRate;
                    y = (float)Math.Sin(phase * Math.PI * 2.0) * .34f * frostGate * frostEnd +
                        (float)Math.Sin(phase2 * Math.PI * 2.0) * .12f * frostGate +
                        noise * .28f * frostEnter * frostEnd +
                        grit * .11f * frostEnter * frostShatter;
                    break;
                case FxKind.ChainLightning:
                {
                    // A downward chirp. At t = .25 the square root is .5, so the pitch is about
                    // 1900 − 860 = 1040 Hz.
                    float chirp = Mathf.Lerp(1900f, 180f, Mathf.Sqrt(t));
                    phase += chirp / SampleRate;
                    // A square wave with 14 cycles over the clip adds a buzzy edge.
                    float zap = Mathf.Sin(t * Mathf.PI * 28f) > 0f ? 1f : -1f;
                    // The .004 attack is about 1.3 ms of the 0.32 s clip, so the onset is nearly
                    // instant.
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .30f + zap * .12f + grit * .40f) * Envelope(t, .004f, 2.8f);
                    break;
                }
                case FxKind.ArcLightningCharge:
                    phase += Mathf.Lerp(68f, 310f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(120f, 680f, t) / SampleRate;
                    float arcCharge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .22f));
                    float arcVibrato = .78f + Mathf.Sin(t * t * Mathf.PI * 19f) * .13f;
                    float arcGate = 1f - Mathf.SmoothStep(.90f, 1f, t);
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .24f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .12f + grit * (.07f + t * .14f)) * arcCharge * arcVibrato * arcGate);
                    break;
                case FxKind.RunicWard:
                {
                    // Steady 220 and 330 Hz tones, a 3:2 pair.
                    phase += 220f / SampleRate;
                    phase2 += 330f / SampleRate;
                    float arch = Envelope(t, .11f, 1.35f);
                    // 4.02 gives 2.01 times the phase cycles, a slightly sharp second harmonic
                    // near 442 Hz that shimmers against the base tone.
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .28f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .18f + (float)Math.Sin(phase * Math.PI * 4.02) * .11f + noise * .15f) * arch);
                    break;
                }
                case FxKind.FireRainStart:
                    // A slow low swell with heavy noise. It lasts 5.13 s and fades in over 16 %
                    // and out over the last 12 %.
                    phase += Mathf.Lerp(34f, 78f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(57f, 112f, t) / SampleRate;
                    float rainStartGate = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .16f));
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .45f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .20f + noise * .34f) * rainStartGate * (1f - Mathf.SmoothStep(.88f, 1f, t));
                    break;
                case FxKind.FireRainBolt:
                    // A fast falling whistle from 980 to 115 Hz for each bolt.
                    float boltPitch = Mathf.Lerp(980f, 115f, Mathf.Pow(t, .58f));
                    phase += boltPitch / SampleRate;
                    phase2 += Mathf.Lerp(180f, 62f, t) / SampleRate;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .24f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .18f + grit * .42f) * Envelope(t, .015f, 1.15f);
                    break;
                case FxKind.FireRainImpact:
                {
                    phase += Mathf.Lerp(74f, 29f, t) / SampleRate;
                    phase2 += 46f / SampleRate;
                    // Exponential decay. At t = .5 the level is about .09.
                    float burst = Mathf.Exp(-t * 4.8f);
                    // The Clamp01 ramp of .006 keeps the first samples from starting with a click.
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .42f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .20f + noise * .40f + grit * .18f) * burst * Mathf.Clamp01(t / .006f);
                    break;
                }
                case FxKind.BlackHole:
                    // Two falling low tones for the 6 s pull.
                    phase += Mathf.Lerp(46f, 27f, t) / SampleRate;
                    phase2 += Mathf.Lerp(91f, 38f, t) / SampleRate;
                    // Fades in over 10 % and out over the last 16 %.
                    float drawGate = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .10f)) * (1f - Mathf.SmoothStep(.84f, 1f, t));
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .54f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .18f + noise * .24f) * drawGate;
                    break;
                case FxKind.VoidBlink:
                case FxKind.VoidRift:
                case FxKind.TimeDilation:
                case FxKind.VoidPortal:
                {
                    // Depth scales the first tone's start pitch and the second tone's end pitch.
                    // VoidPortal (1.75) starts highest and TimeDilation (.55) lowest.
                    float depth = kind == FxKind.TimeDilation ? .55f : kind == FxKind.VoidRift ? .92f : kind == FxKind.VoidPortal ? 1.75f : 1.35f;
                    // The Max(0, Sin) pulse below gives VoidRift (6) three pulses, VoidPortal (3)
                    // two, and VoidBlink (1) one.
                    float pulseHalfPeriods = kind == FxKind.VoidPortal ? 3f : kind == FxKind.VoidRift ? 6f : 1f;
                    phase += Mathf.Lerp(126f * depth, 31f, Mathf.Sqrt(t)) / SampleRate;
                    phase2 += Mathf.Lerp(340f, 74f * depth, t) / SampleRate;
                    // TimeDilation gets a steady wobble of .62 ± .22 with four cycles; the other
                    // kinds get the sharpened pulses.
                    float pulse = kind == FxKind.TimeDilation ? .62f + Mathf.Sin(t * Mathf.PI * 8f) * .22f : Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * pulseHalfPeriods)), 2.5f);
                    // A power of .72 makes TimeDilation's 10 s clip decay much more slowly than
                    // the others at 1.6.
                    float gate = Envelope(t, .018f, kind == FxKind.TimeDilation ? .72f : 1.6f);
                    // Pulses both add grit and raise the overall level from .48 to 1 at their
                    // peaks.
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .42f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .16f + noise * .28f + grit * pulse * .13f) * gate * (.48f + pulse * .52f);
                    break;
                }
                case FxKind.VoidRiftCharge:
                case FxKind.TimeDilationCharge:
                case FxKind.VoidPortalCharge:
                    // A charge shared by three void kinds: one tone rises from 42 to 118 Hz while
                    // the other falls from 186 to 72 Hz.
                    phase += Mathf.Lerp(42f, 118f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(186f, 72f, t) / SampleRate;
                    float voidChargeGate = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .13f));
                    float voidChargeVibrato = .76f + Mathf.Sin(t * t * Mathf.PI * 15f) * .10f;
                    float voidChargeEnd = 1f - Mathf.SmoothStep(.91f, 1f, t);
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .32f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .14f + noise * .24f) * voidChargeGate * voidChargeVibrato * voidChargeEnd);
                    break;
                case FxKind.BlackHoleCharge:
                    phase += Mathf.Lerp(58f, 112f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(132f, 48f, t) / SampleRate;
                    float collapse = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .12f));
                    // Grows from .52 to 1, mostly late, because of the 1.8 exponent.
                    float darkVibrato = .52f + Mathf.Pow(t, 1.8f) * .48f;
                    float darkEnd = 1f - Mathf.SmoothStep(.92f, 1f, t);
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .34f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .15f + noise * .24f) * collapse * darkVibrato * darkEnd);
                    break;
                case FxKind.Hemorrhage:
                {
                    // A fast decay. By t = .1 it is about .25, so the bright tone and crackle are
                    // only at the onset.
                    float snap = Mathf.Exp(-t * 14f);
                    phase += Mathf.Lerp(268f, 74f, Mathf.Pow(t, .50f)) / SampleRate;
                    // A steady 41 Hz tone under the whole clip.
                    phase2 += 41f / SampleRate;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .30f * snap +
                         (float)Math.Sin(phase2 * Math.PI * 2.0) * .34f +
                         noise * .30f + grit * snap * .34f) * Envelope(t, .008f, 1.5f);
                    break;
                }
                case FxKind.SanguineChains:
                    float pulses = 6f;
                    // Six half-periods give three pulses. The fourth power narrows each one, and
                    // they also set the level from .45 to 1.
                    float throb = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * pulses)), 4f);
                    phase += Mathf.Lerp(96f, 58f, t) / SampleRate;
                    phase2 += 143f / SampleRate;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .36f +
                         (float)Math.Sin(phase2 * Math.PI * 2.0) * .14f * throb +
                         noise * (.14f + throb * .22f)) * Envelope(t, .04f, 1.05f) * (.45f + throb * .55f);
                    break;
                case FxKind.CrimsonBulwark:
                {
                    // Fades in over 14 % and out from 62 %; the 72 Hz tone stays steady under a
                    // rising 58 to 96 Hz tone.
                    float charge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .14f));
                    phase += Mathf.Lerp(58f, 96f, Mathf.Pow(t, .7f)) / SampleRate;
                    phase2 += 72f / SampleRate;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .40f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .22f + noise * .26f) *
                        charge * (1f - Mathf.SmoothStep(.62f, 1f, t));
                    break;
                }
                case FxKind.Rupture:
                    phase += Mathf.Lerp(88f, 33f, Mathf.Pow(t, .55f)) / SampleRate;
                    phase2 += Mathf.Lerp(196f, 52f, t) / SampleRate;
                    // The crackle and upper tone die away quickly (about .03 by t = .5), while the
                    // body decays more slowly, at e^(−3.1t).
                    float rupture = Mathf.Exp(-t * 7.2f);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .50f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .20f * rupture + noise * .34f + grit * rupture * .28f) * Mathf.Clamp01(t / .004f) * Mathf.Exp(-t * 3.1f);
                    break;
                case FxKind.SanguineChainsCharge:
                case FxKind.RuptureCharge:
                case FxKind.HemorrhageCharge:
                case FxKind.CrimsonBulwarkCharge:
                    // A charge shared by four blood kinds, with the same structure as the other
                    // charges: fade in over 15 %, accelerating vibrato, fade out over the last 8
                    // %.
                    phase += Mathf.Lerp(52f, 124f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(163f, 78f, t) / SampleRate;
                    float sBlood = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .15f));
                    float sBloodVibrato = .74f + Mathf.Sin(t * t * Mathf.PI * 12f) * .14f;
                    float sBloodEnd = 1f - Mathf.SmoothStep(.92f, 1f, t);
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .32f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .16f + noise * .22f) * sBlood * sBloodVibrato * sBloodEnd);
                    break;
                case FxKind.RaiseDead:
                case FxKind.RisenBurst:
                case FxKind.ArmyOfTheDead:
                {
                    float amount = kind == FxKind.ArmyOfTheDead ? 1f : kind == FxKind.RaiseDead ? .8f : .5f;
                    phase += Mathf.Lerp(29f, 47f, t) / SampleRate;
                    // A low tone that falls from 88 to 61 Hz, quickly at first because of the
                    // square root.
                    phase2 += Mathf.Lerp(88f, 61f, Mathf.Sqrt(t)) / SampleRate;
                    // Noise and grit fade from t = .40, leaving mostly the low tones at the end.
                    float earth = 1f - Mathf.SmoothStep(.40f, 1f, t);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .52f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .16f + noise * .34f * earth + grit * .12f * earth) * Envelope(t, .020f, 1.2f) * amount;
                    break;
                }
                case FxKind.CorpseBloom:
                case FxKind.DeathSentenceBlast:
                {
                    phase += Mathf.Lerp(112f, 38f, Mathf.Pow(t, .6f)) / SampleRate;
                    // Grit decays at e^(−6.4t), faster than the overall e^(−2.9t).
                    float rot = Mathf.Exp(-t * 6.4f);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .44f + noise * .40f + grit * rot * .20f) * Mathf.Clamp01(t / .005f) * Mathf.Exp(-t * 2.9f);
                    break;
                }
                case FxKind.GraveChill:
                {
                    phase += Mathf.Lerp(46f, 39f, t) / SampleRate;
                    phase2 += 67f / SampleRate;
                    // A slow 28 % fade-in suits the 8 s clip; everything fades out from t = .70.
                    float chilling = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .28f));
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .34f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .13f + noise * .30f) * chilling * (1f - Mathf.SmoothStep(.70f, 1f, t));
                    break;
                }
                case FxKind.DeathSentence:
                {
                    // One sharp swell peaking at t = .25. The eighth power keeps it near zero
                    // elsewhere, and the negative half of the sine is clipped away.
                    float doom = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 2f)), 8f);
                    phase += 54f / SampleRate;
                    phase2 += 81f / SampleRate;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .46f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .22f * doom + noise * .18f) * (.30f + doom * .70f) * Envelope(t, .03f, 1.15f);
                    break;
                }
                case FxKind.BloodHarvest:
                {
                    phase += 64f / SampleRate;
                    // Positive lobes of sin(5πt) give three draws centred at t = .1, .5 and .9.
                    // The tenth power makes each one narrow.
                    float draw = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 5f)), 10f);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .44f + noise * .22f) * (.18f + draw * .82f) * Envelope(t, .05f, 1.25f);
                    break;
                }
                case FxKind.BloodHarvestCharge:
                    phase += Mathf.Lerp(48f, 108f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(146f, 62f, t) / SampleRate;
                    float drawGateFx = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .16f));
                    float bVibrato = .84f + Mathf.Sin(t * t * Mathf.PI * 13f) * .10f;
                    float bGate = 1f - Mathf.SmoothStep(.90f, 1f, t);
                    y = (((float)Math.Sin(phase * Math.PI * 2.0) * .30f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .13f + noise * .20f) * drawGateFx * bVibrato * bGate);
                    break;
                case FxKind.RendingEmpower:
                    phase += Mathf.Lerp(116f, 44f, t * t) / SampleRate;
                    // The second tone climbs from 260 to 760 Hz over the first 48 %, then holds.
                    phase2 += Mathf.Lerp(260f, 760f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .48f))) / SampleRate;
                    float empowerEnter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .24f));
                    // A Gaussian bump centred at t = .38, falling to about .37 at ± .075, that
                    // brightens the tone and adds grit.
                    float empowerSnap = Mathf.Exp(-Mathf.Pow((t - 0.38f) / 0.075f, 2f));
                    float empowerEnd = 1f - Mathf.SmoothStep(.62f, 1f, t);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .34f + (float)Math.Sin(phase2 * Math.PI * 2.0) * (.08f + empowerSnap * .20f) + noise * .24f + grit * empowerSnap * .16f) * empowerEnter * empowerEnd;
                    break;
                case FxKind.MusterAssault:
                case FxKind.SunderingStrike:
                    // Both kinds share the formula. Muster's impact comes later (.28 against .20),
                    // its pitches are lower, and it decays faster (.85 against 1.15).
                    bool isMuster = kind == FxKind.MusterAssault;
                    phase += Mathf.Lerp(isMuster ? 92f : 118f, isMuster ? 42f : 48f, Mathf.Sqrt(t)) / SampleRate;
                    phase2 += Mathf.Lerp(520f, isMuster ? 210f : 270f, t) / SampleRate;
                    // A narrow Gaussian impact accent that raises the high tone and the grit.
                    float aImpact = Mathf.Exp(-Mathf.Pow((t - (isMuster ? 0.28f : 0.20f)) / 0.055f, 2f));
                    // A hump from t = .12 to .84 that lifts the noise in the middle of the clip.
                    float aResolve = Mathf.Sin(Mathf.Clamp01((t - .12f) / .72f) * Mathf.PI);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .42f + (float)Math.Sin(phase2 * Math.PI * 2.0) * (.08f + aImpact * .24f) + noise * (.18f + aResolve * .24f) + grit * aImpact * .18f) * Envelope(t, .02f, isMuster ? .85f : 1.15f);
                    break;
                case FxKind.WarCry:
                case FxKind.SlaughterSpread:
                case FxKind.RallyStandard:
                case FxKind.WardingStandard:
                case FxKind.SunderingStandard:
                case FxKind.WarbandStands:
                case FxKind.Muster:
                {
                    // Shout group: a falling tone pair sounds only during the shout window, while
                    // noise swells separately.
                    phase += Mathf.Lerp(148f, 62f, Mathf.Sqrt(t)) / SampleRate;
                    phase2 += Mathf.Lerp(310f, 118f, t) / SampleRate;
                    // Rises within 4.5 % and is gone by t = .62.
                    float shout = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .045f)) * (1f - Mathf.SmoothStep(.10f, .62f, t));
                    // A hump over the first 55 %, back near zero afterwards, so the clip ends with
                    // little sound.
                    float swell = Mathf.Sin(Mathf.Clamp01(t / .55f) * Mathf.PI);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .46f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .20f) * shout + noise * .34f * swell + grit * .11f * shout;
                    break;
                }
                case FxKind.Bloodstorm:
                case FxKind.FlensingStorm:
                {
                    float gust = 4f;
                    // Four half-periods give two gusts, on t .00 to .25 and .50 to .75. During
                    // each gust the second tone sweeps up toward 430 Hz and the grit rises.
                    float intake = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * gust)), 3.2f);
                    phase += Mathf.Lerp(62f, 96f, t) / SampleRate;
                    phase2 += Mathf.Lerp(210f, 430f, intake) / SampleRate;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .30f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .16f * intake + noise * .22f + grit * (.06f + intake * .26f)) * (.30f + intake * .70f) * Envelope(t, .02f, 1.35f);
                    break;
                }
                case FxKind.Bearskin:
                    phase += Mathf.Lerp(58f, 41f, t) / SampleRate;
                    phase2 += Mathf.Lerp(126f, 88f, Mathf.Sqrt(t)) / SampleRate;
                    // The tonal body rises within 3 % and has faded by t = .48.
                    float skinBody = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .03f)) * (1f - Mathf.SmoothStep(.06f, .48f, t));
                    // Keeps a lighter layer of noise going across the whole clip after the body
                    // has faded.
                    float skinFold = Mathf.Sin(t * Mathf.PI) * .55f;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .44f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .14f) * skinBody + noise * (.26f * skinBody + .10f * skinFold);
                    break;
                case FxKind.RageUnbound:
                case FxKind.Bloodlust:
                case FxKind.Slaughter:
                case FxKind.Mountainform:
                case FxKind.JotunnForm:
                    phase += Mathf.Lerp(112f, 47f, Mathf.Sqrt(t)) / SampleRate;
                    phase2 += Mathf.Lerp(228f, 74f, t) / SampleRate;
                    float primal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .05f)) * (1f - Mathf.SmoothStep(.08f, .55f, t));
                    // Positive lobes of sin(5πt) give three roar accents at t = .1, .5 and .9,
                    // each sharpened by the eighth power.
                    float roar = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 5f)), 8f);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .48f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .18f) * (primal + roar * .42f) + noise * .30f * primal + grit * .09f * primal;
                    break;
                case FxKind.RendingBlow:
                    // A single arch over the clip, widened by the .55 exponent.
                    float strike = Mathf.Pow(Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI), .55f);
                    phase += Mathf.Lerp(108f, 58f, t) / SampleRate;
                    phase2 += Mathf.Lerp(196f, 92f, Mathf.Sqrt(t)) / SampleRate;
                    // sin(78t) runs about 12.4 cycles over the clip, a fast tremor between .44 and
                    // 1.
                    float violence = .72f + Mathf.Sin(t * 78f) * .28f;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .46f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .24f + noise * .34f + grit * .06f) * strike * violence * Envelope(t, .03f, 1.25f);
                    break;
                case FxKind.ExecutionersWake:
                case FxKind.Eviscerate:
                case FxKind.Maim:
                    // Three half-periods give ExecutionersWake two peaks, at t ≈ .17 and .83;
                    // Eviscerate and Maim get one, at t = .5.
                    float climaxHalfPeriods = kind == FxKind.ExecutionersWake ? 3f : 1f;
                    float slaughterClimax = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * climaxHalfPeriods)), 5f);
                    phase += Mathf.Lerp(164f, 58f, t) / SampleRate;
                    phase2 += Mathf.Lerp(960f, 240f, Mathf.Sqrt(t)) / SampleRate;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .34f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .26f * slaughterClimax + noise * .24f + grit * (.05f + slaughterClimax * .22f)) * (.28f + slaughterClimax * .72f) * Envelope(t, .015f, 1.55f);
                    break;
                case FxKind.Earthshatter:
                case FxKind.Tremor:
                case FxKind.SeismicSlam:
                case FxKind.TitansGrasp:
                case FxKind.JotunnShockwave:
                case FxKind.Thornstrike:
                {
                    phase += Mathf.Lerp(74f, 26f, Mathf.Sqrt(t)) / SampleRate;
                    phase2 += Mathf.Lerp(158f, 44f, t) / SampleRate;
                    // The boom rises within 1.2 % and is gone by t = .42.
                    float boom = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .012f)) * (1f - Mathf.SmoothStep(.02f, .42f, t));
                    // The grit tail lasts until the end and is modulated by the magnitude of the
                    // low-passed noise, which makes it uneven.
                    float tail = (1f - Mathf.SmoothStep(.25f, 1f, t)) * (.35f + Mathf.Abs(noise) * .65f);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .58f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .20f) * boom + noise * .38f * boom + grit * .16f * tail;
                    break;
                }
                case FxKind.EarthshatterDive:
                    // Unlike the impacts, both tones rise, from 66 to 138 Hz and from 184 to 392
                    // Hz.
                    phase += Mathf.Lerp(66f, 138f, t * t) / SampleRate;
                    phase2 += Mathf.Lerp(184f, 392f, t) / SampleRate;
                    // Fades in over 10 % while the level climbs from .35 to 1.
                    float diveRamp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .10f)) * (.35f + t * .65f);
                    float diveGate = 1f - Mathf.SmoothStep(.88f, 1f, t);
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .26f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .11f + noise * .30f + grit * .10f) * diveRamp * diveGate;
                    break;
                case FxKind.WarbandsOath:
                {
                    // Pitches barely drift (96 to 92 Hz and 144 to 138 Hz), holding close to a 3:2
                    // pair.
                    phase += Mathf.Lerp(96f, 92f, t) / SampleRate;
                    phase2 += Mathf.Lerp(144f, 138f, t) / SampleRate;
                    float oathFocus = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / .14f)) * (1f - Mathf.SmoothStep(.58f, 1f, t));
                    // 2.4π over the clip is 1.2 slow cycles of ± .18.
                    float oathPulse = .82f + Mathf.Sin(t * Mathf.PI * 2.4f) * .18f;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .42f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .28f + noise * .10f) * oathFocus * oathPulse;
                    break;
                }
                default:
                {
                    // The clip is split into thirds, each with its own rising pitch. For example,
                    // t = .5 gives note 1.
                    int note = Mathf.Min(2, (int)(t * 3f));
                    float[] notes = { 293.66f, 369.99f, 440f };
                    phase += notes[note] / SampleRate;
                    phase2 += notes[note] * 2.01f / SampleRate;
                    // Position within the current third, from 0 to 1, so each note gets its own
                    // attack and decay from Envelope. At t = .5 this is .5.
                    float local = t * 3f - note;
                    y = ((float)Math.Sin(phase * Math.PI * 2.0) * .34f + (float)Math.Sin(phase2 * Math.PI * 2.0) * .13f) * Envelope(local, .08f, 1.4f) * (1f - Mathf.SmoothStep(.88f, 1f, t));
                    break;
                }
            }
            samples[i] = y;
        }
        // Every clip is rescaled to the same peak (.72 for FireRainImpact, .68 for the rest).
        // Per-kind gain factors inside the formulas therefore only set the balance within a clip.
        Normalize(samples, kind == FxKind.FireRainImpact ? .72f : .68f);
        // The clip name is the kind's name in lowercase with a fixed prefix.
        return CreateClip("norns_" + kind.ToString().ToLowerInvariant(), samples, duration);
    }

    private static ClipData BuildBlackHoleImplosion()
    {
        // 29988 samples is 0.68 s at 44100 Hz, matching the duration handed to CreateClip.
        int count = 29988;
        float[] samples = new float[count];
        var random = new System.Random(19331);
        double phase1 = 0;
        float noise = 0;
        for (int i = 0; i < count; i++)
        {
            // Position runs from 0 up to just under 1 across the clip, computed from count rather
            // than SampleRate.
            float t = i / (float)count;
            float raw = (float)random.NextDouble() * 2f - 1f;
            // A slightly brighter low-pass than Build's (4.5 % per sample).
            noise += (raw - noise) * .045f;
            // The pitch falls from 86 to 24 Hz, steeply at first.
            phase1 += Mathf.Lerp(86f, 24f, Mathf.Sqrt(t)) / SampleRate;
            float attack = Mathf.Clamp01(t / .008f);
            float finalDecay = Mathf.Exp(-t * 5.4f);
            // Grit fades fast, to about .0001 of its level by t = .5.
            float grit = Mathf.Exp(-t * 18f) * (raw - noise);
            samples[i] = ((float)Math.Sin(phase1 * Math.PI * 2.0) * .62f + noise * .34f +
                          grit * .28f) * attack * finalDecay;
        }
        Normalize(samples, .78f);
        // A higher peak (.78) than Build's clips.
        return CreateClip("norns_black_hole_implosion", samples, .68f);
    }

    private static ClipData BuildArcLightningHop()
    {
        // About 6174 samples.
        int count = Mathf.CeilToInt(.14f * SampleRate);
        float[] samples = new float[count];
        var random = new System.Random(42811);
        float noise = 0;
        double phase = 0;
        for (int i = 0; i < count; i++)
        {
            float t = i / (float)count;
            float raw = (float)random.NextDouble() * 2f - 1f;
            // The brightest filter setting in the file (8.5 %), so grit carries the crack.
            noise += (raw - noise) * .085f;
            float grit = raw - noise;
            // A steep chirp from 2150 to 260 Hz.
            phase += Mathf.Lerp(2150f, 260f, Mathf.Sqrt(t)) / SampleRate;
            float attack = Mathf.Clamp01(t / .012f);
            float decay = Mathf.Exp(-t * 7.8f);
            // A square wave with 17 cycles over the clip adds a buzz.
            float snap = Mathf.Sin(t * Mathf.PI * 34f) > 0f ? 1f : -1f;
            samples[i] = ((float)Math.Sin(phase * Math.PI * 2.0) * .28f + grit * .62f + snap * .08f) * attack * decay;
        }
        Normalize(samples, .62f);
        return CreateClip("norns_arc_lightning_hop", samples, .14f);
    }

    /// <summary>
    /// Creates a mono, non-streamed AudioClip at SampleRate by reflection and copies the samples
    /// in. Any failed lookup or null result gives null, and every caller treats null as nothing to
    /// play.
    /// </summary>
    private static ClipData CreateClip(string name, float[] samples, float duration)
    {
        Type clipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
        MethodInfo create = clipType?.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) }, null);
        if (create == null) return null;
        // The arguments are name, length in samples, one channel, frequency, and false for no
        // streaming.
        object clip = create.Invoke(null, new object[] { name, samples.Length, 1, SampleRate, false });
        if (clip == null) return null;
        MethodInfo setData = clipType.GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null,
            new[] { typeof(float[]), typeof(int) }, null);
        if (setData == null) return null;
        // Offset 0 writes the whole array from the first sample.
        setData.Invoke(clip, new object[] { samples, 0 });
        // The duration is stored as given, not computed from the sample count.
        return new ClipData { Clip = clip as UnityEngine.Object, Duration = duration };
    }

    /// <summary>
    /// Reflection setter. A property the component lacks is skipped without error, though a value
    /// of the wrong type still throws.
    /// </summary>
    private static void Set(Component component, string property, object value)
    {
        component.GetType().GetProperty(property)?.SetValue(component, value, null);
    }

    /// <summary>
    /// Length in seconds per kind, used both for the sample count in Build and for the destroy
    /// delay in Play. Kinds not listed get 1.05 s.
    /// </summary>
    private static float Duration(FxKind kind)
    {
        switch (kind)
        {
            case FxKind.Fireball: return .48f; case FxKind.FireballCharge: return 1.15f; case FxKind.VoidBolt: return .92f;
            case FxKind.WitherBolt: return .62f; case FxKind.WitherBoltCharge: return 1.15f; case FxKind.RaiseDead: return 1.4f; case FxKind.RaiseDeadCharge: return 1f; case FxKind.RisenBurst: return .8f;
            case FxKind.CorpseBloom: return 1.5f; case FxKind.CorpseBloomCharge: return .8f; case FxKind.GraveChill: return 8f; case FxKind.GraveChillCharge: return .9f;
            case FxKind.DeathSentence: return 1.3f; case FxKind.DeathSentenceCharge: return 1.2f; case FxKind.DeathSentenceBlast: return 1.1f;
            case FxKind.ArmyOfTheDead: return 2.6f; case FxKind.ArmyOfTheDeadCharge: return 2.5f;
            case FxKind.BloodBolt: return .48f; case FxKind.VoidBoltCharge: case FxKind.BloodBoltCharge: return 1.15f;
            case FxKind.FrostNova: return .86f; case FxKind.ChainLightning: return .32f; case FxKind.ArcLightningCharge: return .80f;
            case FxKind.RunicWard: return 1.05f;
            case FxKind.FireRainStart: return 5.13f; case FxKind.FireRainCharge: return 2.5f; case FxKind.FireRainBolt: return .62f; case FxKind.FireRainImpact: return .72f;
            case FxKind.BlackHole: return 6f; case FxKind.BlackHoleCharge: return 1.5f; case FxKind.VoidBlink: return .55f;
            case FxKind.BloodHarvest: return 3.47f; case FxKind.BloodHarvestCharge: return 1.20f;
            case FxKind.Hemorrhage: return .72f;
            case FxKind.SanguineChains: return 4.9f;
            case FxKind.VoidRift: return 5.6f; case FxKind.VoidRiftCharge: return .65f; case FxKind.TimeDilation: return 10f; case FxKind.TimeDilationCharge: return 1f; case FxKind.VoidPortal: return 1.25f; case FxKind.VoidPortalCharge: return 1.6f;
            case FxKind.SanguineChainsCharge: return .6f; case FxKind.HemorrhageCharge: return .5f; case FxKind.CrimsonBulwarkCharge: return .45f;
            case FxKind.CrimsonBulwark: return 1.35f;
            case FxKind.Rupture: return 1.5f; case FxKind.RuptureCharge: return 1.4f; case FxKind.RendingBlow: return .95f; case FxKind.WarCry: return .85f; case FxKind.Bloodstorm: return 2.8f;
            case FxKind.Bearskin: return 1.05f; case FxKind.RendingEmpower: return 1.20f; case FxKind.RageUnbound: return 1.25f;
            case FxKind.ExecutionersWake: return 1.05f; case FxKind.Eviscerate: return .42f; case FxKind.Maim: return .58f; case FxKind.FlensingStorm: return 2.8f;
            case FxKind.Bloodlust: return 1.15f; case FxKind.Slaughter: return 1.35f; case FxKind.SlaughterSpread: return .6f; case FxKind.Tremor: return .72f; case FxKind.SeismicSlam: return .95f;
            case FxKind.TitansGrasp: return .85f; case FxKind.JotunnShockwave: return .46f; case FxKind.Thornstrike: return .40f; case FxKind.Mountainform: return 1.25f; case FxKind.JotunnForm: return 1.45f;
            case FxKind.RallyStandard: return .95f; case FxKind.WardingStandard: return .95f; case FxKind.SunderingStandard: return 1.05f; case FxKind.WarbandStands: return 1.2f; case FxKind.Muster: return 1.55f;
            case FxKind.SunderingStrike: return .82f; case FxKind.MusterAssault: return 1.18f; case FxKind.Earthshatter: return .95f; case FxKind.EarthshatterDive: return .82f;
            case FxKind.WarbandsOath: return 1.15f;
            default: return 1.05f;
        }
    }

    /// <summary>
    /// Linear attack up to the attack fraction, then a power-shaped decay to zero at position 1.
    /// Example: position .5, attack .025, power 1.7 gives 1 × .5^1.7 ≈ .31.
    /// </summary>
    private static float Envelope(float position, float attack, float power)
    {
        // Max guards against dividing by a zero attack, and Clamp01 keeps the decay base from
        // going negative past 1.
        return Mathf.Clamp01(position / Mathf.Max(.0001f, attack)) * Mathf.Pow(Mathf.Clamp01(1f - position), power);
    }

    /// <summary>
    /// Scales the samples in place so the largest absolute value equals peak. Example: a maximum of
    /// .34 with peak .68 doubles every sample.
    /// </summary>
    private static void Normalize(float[] samples, float peak)
    {
        // Starting above zero avoids dividing by zero on a silent clip, which then stays silent.
        float max = .0001f;
        foreach (float sample in samples) max = Mathf.Max(max, Mathf.Abs(sample));
        float multiplier = peak / max;
        for (int i = 0; i < samples.Length; i++) samples[i] *= multiplier;
    }
}
