/*
 * Builds the local visuals for spell events on each client. Play receives an FxKind and two
 * points, a and b, whose meaning depends on the kind. It first plays the kind's sound through
 * SpellAudio. Most kinds then try an authored prefab through VfxAssets.InstantiateLocal, and when
 * that helper returns false they start a fallback coroutine on Plugin.Instance. The fallbacks
 * build primitive spheres, cubes, LineRenderers and point lights, animate them each frame from
 * Time.deltaTime, and finally pass them to Kill. All of them share one lazily found additive
 * material, which Kill never destroys, while per-object materials and meshes are destroyed along
 * with their objects. Charge kinds spawn cast prefabs, and their Cancel kinds call CancelNearest
 * on the matching controller type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Le spell sono eseguite da ogni client. Qui si generano gli effetti visivi locali.
    /// Prefab dedicati dove presenti, altrimenti GameObject primitivi a colori additivi.
    /// </summary>
    public static class SpellFx
    {
        /// <summary>
        /// Shared material that Additive returns and that most fallback renderers start from; it
        /// stays null if no listed shader exists, and Kill skips it by reference.
        /// </summary>
        private static Material _additive;
        /// <summary>
        /// Set on the first call to Additive, so the shader search and its log line run at most
        /// once; after a failed search every later call returns null at once.
        /// </summary>
        private static bool _materialTried;

        /// <summary>
        /// Public palette for the fire, frost, storm and rune fallbacks; the alpha of these colours
        /// is 1, and fades are applied later through Tint or by changing the material colour.
        /// </summary>
        public static readonly Color Ember = new Color(1f, 0.55f, 0.18f);
        public static readonly Color EmberCore = new Color(1f, 0.92f, 0.7f);
        public static readonly Color Frost = new Color(0.55f, 0.88f, 1f);
        public static readonly Color Storm = new Color(0.7f, 0.85f, 1f);
        public static readonly Color Rune = new Color(0.85f, 0.72f, 0.44f);
        /// <summary>
        /// Crimson and gold shared by every berserker fallback (slashes, wakes, pulses, auras, the
        /// dive and the blood storm); they are private, so only this class uses them.
        /// </summary>
        private static readonly Color BerserkerCrimson = new Color(0.92f, 0.08f, 0.035f);
        private static readonly Color BerserkerGold = new Color(1f, 0.6f, 0.16f);
        /// <summary>
        /// Outer radius, in world units, of the ribbons drawn by BloodstormWeaponRoutine; each
        /// ribbon widens from 0.24 at the weapon to this value at its far end.
        /// </summary>
        private const float BloodstormVisualRadius = 3.6f;

        /// <summary>
        /// Units per second used by BoltTravelTime, which divides the distance by this speed; for
        /// example 24 units gives 0.5 s of flight before the clamp is applied.
        /// </summary>
        public const float BoltSpeed = 48f;
        /// <summary>
        /// Point count for both fallback lightning lines; Jitter writes exactly this many
        /// positions, so it must match the positionCount that ArcRoutine gives the lines.
        /// </summary>
        private const int ArcSegments = 14;

        /// <summary>
        /// Searches the listed shaders in order and keeps the first one Unity can find. The new
        /// material gets HideAndDontSave so it is neither saved with the scene nor unloaded as
        /// unused, and its blend is then set to additive. If no shader is found, it logs a warning
        /// once and returns null. Callers then assign a null material, so their renderers draw
        /// nothing.
        /// </summary>
        private static Material Additive()
        {
            // Cached result, which can be null after a failed search; later calls never repeat the
            // search.
            if (_materialTried) return _additive;
            // Marked before searching, so a search that finds nothing is not run again on every
            // effect.
            _materialTried = true;
            string[] shaders =
            {
                "Particles/Additive", "Legacy Shaders/Particles/Additive",
                "Particles/Standard Unlit", "Sprites/Default", "Unlit/Color"
            };
            // The order is the preference: the particle additive shaders come first, and
            // Sprites/Default and Unlit/Color are last resorts that may not blend additively.
            foreach (string name in shaders)
            {
                Shader shader = Shader.Find(name);
                if (shader == null) continue;
                // HideAndDontSave includes DontUnloadUnusedAsset, the flag that Kill tests; that
                // is why Kill compares materials against _additive before it destroys one.
                _additive = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // Blend settings are applied once here; copies made from this material inherit
                // them.
                ConfigureAdditiveBlend(_additive);
                Plugin.Log.LogInfo("Shader degli effetti: " + name);
                return _additive;
            }
            Plugin.Log.LogWarning("Nessuno shader utilizzabile trovato: gli effetti saranno invisibili.");
            return null;
        }

        // Copia del materiale additivo condiviso, senza duplicare la lista di fallback.
        internal static Material CreateAdditiveMaterial()
        {
            // Returns a fresh copy that the caller owns and may recolour without touching the
            // shared material. It also carries HideAndDontSave, so Kill destroys it together with
            // the renderer that uses it. When no shader was found the result is null.
            Material source = Additive();
            return source == null ? null
                : new Material(source) { hideFlags = HideFlags.HideAndDontSave };
        }

        /// <summary>
        /// Turns a material into SrcAlpha/One blending: each fragment's colour, scaled by its
        /// alpha, is added to what is already on screen. Black then contributes nothing, and
        /// lowering alpha fades the effect out. Depth writes are turned off so overlapping
        /// transparent layers do not cut each other. Each property is set only if the shader
        /// exposes it, so fallback shaders without these properties keep their own blending.
        /// </summary>
        private static void ConfigureAdditiveBlend(Material material)
        {
            // Guard for a null material, although Additive only calls this after creating one.
            if (material == null) return;
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            // Keyword changes do nothing on shaders that do not declare these keywords, so they
            // need no HasProperty check.
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            // The Transparent queue draws after opaque geometry, which additive blending needs in
            // order to add onto the finished scene.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        /// <summary>Locale (proiettili e accumuli) e RPC verso gli altri client.</summary>
        public static void PlayShared(FxKind kind, Vector3 a, Vector3 b)
        {
            // The effect plays locally first, so the caster sees it at once; the same kind and
            // points then go to Network.BroadcastFx for the other clients.
            Play(kind, a, b);
            Network.BroadcastFx(kind, a, b);
        }

        /// <summary>
        /// Single entry point for every effect kind. For bolts a is the start and b the target; for
        /// charges a is the caster position and b the cast origin; for the fire rain bolt a is the
        /// ground and b the sky point. Kinds without a case get only their sound.
        /// </summary>
        public static void Play(FxKind kind, Vector3 a, Vector3 b)
        {
            // Without the plugin instance there is no MonoBehaviour to host coroutines, so nothing
            // plays at all, not even audio.
            if (Plugin.Instance == null) return;
            // StartCoroutine runs a routine synchronously up to its first yield, so exceptions
            // from audio, prefab setup or that first step land here and are only logged;
            // exceptions thrown after a yield are not caught by this block.
            try
            {
                // Sound plays before any visual and for every kind, even when the visual part
                // later fails or has no case.
                SpellAudio.Play(kind, a, b);
                switch (kind)
                {
                    // Pattern used by most cases: the authored method returns false when the
                    // prefab is missing or lacks its controller, and only then does the primitive
                    // fallback start, so the two never play together.
                    case FxKind.Fireball:
                        if (!PlayAuthoredFireball(a, b))
                        {
                            Plugin.Instance.StartCoroutine(BoltRoutine(a, b));
                        }
                        break;
                    // Void and blood bolts fall back to the same ember-coloured BoltRoutine as the
                    // fireball, so without their prefabs they look like fireballs.
                    case FxKind.VoidBolt:
                    case FxKind.BloodBolt:
                        if (!PlayAuthoredSpecializedBolt(kind, a, b))
                        {
                            Plugin.Instance.StartCoroutine(BoltRoutine(a, b));
                        }
                        break;
                    // The frost nova fallback uses vanilla ice effects plus a fading light rather
                    // than primitives.
                    case FxKind.FrostNova:
                        if (!PlayAuthoredFrostNova(a))
                        {
                            Plugin.Instance.StartCoroutine(NovaRoutine(a));
                        }
                        break;
                    // Chain lightning falls back to a jittered two-line arc between a and b.
                    case FxKind.ChainLightning:
                        if (!PlayAuthoredArcLightning(a, b))
                        {
                            Plugin.Instance.StartCoroutine(ArcRoutine(a, b));
                        }
                        break;
                    case FxKind.RunicWard:
                        if (!PlayAuthoredRunicWard(a))
                        {
                            Plugin.Instance.StartCoroutine(WardRoutine(a));
                        }
                        break;
                    // Fire rain comes in three stages sent as separate events: the storm at the
                    // centre, each falling bolt, and each impact.
                    case FxKind.FireRainStart:
                        if (!PlayAuthoredFireRainStart(a))
                        {
                            Plugin.Instance.StartCoroutine(FireRainStartRoutine(a));
                        }
                        break;
                    // For this kind a is the ground point and b the sky point, in the order the
                    // authored and fallback methods expect.
                    case FxKind.FireRainBolt:
                        if (!PlayAuthoredFireRainBolt(a, b))
                        {
                            Plugin.Instance.StartCoroutine(FireRainBoltRoutine(a, b));
                        }
                        break;
                    case FxKind.FireRainImpact:
                        if (!PlayAuthoredFireRainImpact(a))
                        {
                            Plugin.Instance.StartCoroutine(FireRainImpactRoutine(a));
                        }
                        break;
                    // The fire rain charge has no primitive fallback; if its cast prefab is
                    // missing, only the sound plays.
                    case FxKind.FireRainCharge:
                        PlayFireRainCharge(a, b);
                        break;
                    // Cancel kinds pass one of the two points, sometimes with a distance, to the
                    // controller's CancelNearest. This case uses b, while the black hole cancel
                    // uses a, so the sender has to fill the vector that the matching charge was
                    // spawned from.
                    case FxKind.FireRainChargeCancel:
                        FallOfRagnarokChargeVfxController.CancelNearest(b, 3.5f);
                        break;
                    // Level up has no authored prefab and always uses the primitive rune rings.
                    case FxKind.LevelUp:
                        Plugin.Instance.StartCoroutine(LevelUpRoutine(a));
                        break;
                    case FxKind.BlackHole:
                        if (!PlayAuthoredBlackHole(a))
                        {
                            Plugin.Instance.StartCoroutine(BlackHoleRoutine(a));
                        }
                        break;
                    // The charge prefab is placed at b, the cast origin; a is not used for the
                    // visual.
                    case FxKind.BlackHoleCharge:
                        PlayBlackHoleCharge(a, b);
                        break;
                    case FxKind.BlackHoleChargeCancel:
                        BlackHoleChargeVfxController.CancelNearest(a, 3f);
                        break;
                    case FxKind.FireballCharge:
                        PlayFireballCharge(a, b);
                        break;
                    case FxKind.FireballChargeCancel:
                        FireballChargeVfxController.CancelNearest(b, 3f);
                        break;
                    // Both specialized bolt charges share one method that picks the prefab by
                    // kind, and their cancels go to FireballChargeVfxController, the same
                    // controller the fireball cancel uses.
                    case FxKind.VoidBoltCharge:
                    case FxKind.BloodBoltCharge:
                        PlaySpecializedBoltCharge(kind, a, b);
                        break;
                    case FxKind.VoidBoltChargeCancel:
                    case FxKind.BloodBoltChargeCancel:
                        FireballChargeVfxController.CancelNearest(b, 3f);
                        break;
                    // Void blink, void rift and time dilation have no fallback; a missing prefab
                    // leaves only the sound.
                    case FxKind.VoidBlink:
                        PlayAuthoredVoidBlink(a, b);
                        break;
                    case FxKind.VoidRift:
                        PlayAuthoredVoidRift(a, b);
                        break;
                    case FxKind.TimeDilation:
                        PlayAuthoredTimeDilation(a);
                        break;
                    // All three void mage charges share one method that chooses the cast prefab
                    // from the kind, and all their cancels share one CancelNearest on b.
                    case FxKind.VoidRiftCharge:
                    case FxKind.TimeDilationCharge:
                    case FxKind.VoidPortalCharge:
                        PlayVoidMageCharge(kind, b);
                        break;
                    case FxKind.VoidRiftChargeCancel:
                    case FxKind.TimeDilationChargeCancel:
                    case FxKind.VoidPortalChargeCancel:
                        VoidMageChargeVfxController.CancelNearest(b);
                        break;
                    // Wither bolt also falls back to the ember BoltRoutine when its prefab or
                    // controller is missing.
                    case FxKind.WitherBolt:
                        if (!PlayAuthoredWitherBolt(a, b))
                        {
                            Plugin.Instance.StartCoroutine(BoltRoutine(a, b));
                        }
                        break;
                    // Necromancer effects spawn at the ground under a; the third argument is the
                    // lifetime passed to InstantiateLocal, and none of these kinds has a fallback.
                    case FxKind.RaiseDead:
                        PlayAuthoredNecromancer("assets/mod/vfx/abilities/necromancer/norns_vfx_raisedead.prefab", a, 4f);
                        break;
                    case FxKind.RisenBurst:
                        PlayAuthoredNecromancer("assets/mod/vfx/abilities/necromancer/norns_vfx_risenburst.prefab", a, 3f);
                        break;
                    case FxKind.CorpseBloom:
                        PlayAuthoredNecromancer("assets/mod/vfx/abilities/necromancer/norns_vfx_corpsebloom.prefab", a, 8f);
                        break;
                    case FxKind.GraveChill:
                        PlayAuthoredNecromancer("assets/mod/vfx/abilities/necromancer/norns_vfx_gravechill.prefab", a, 17.5f);
                        break;
                    case FxKind.DeathSentence:
                        PlayAuthoredNecromancer("assets/mod/vfx/abilities/necromancer/norns_vfx_deathsentence.prefab", a, 3f);
                        break;
                    case FxKind.DeathSentenceBlast:
                        PlayAuthoredNecromancer("assets/mod/vfx/abilities/necromancer/norns_vfx_deathsentence_blast.prefab", a, 3f);
                        break;
                    case FxKind.ArmyOfTheDead:
                        PlayAuthoredNecromancer("assets/mod/vfx/abilities/necromancer/norns_vfx_armyofthedead.prefab", a, 5f);
                        break;
                    // Every necromancer charge kind shows the same cast prefab at b.
                    case FxKind.WitherBoltCharge:
                    case FxKind.RaiseDeadCharge:
                    case FxKind.CorpseBloomCharge:
                    case FxKind.GraveChillCharge:
                    case FxKind.DeathSentenceCharge:
                    case FxKind.ArmyOfTheDeadCharge:
                        PlayNecromancerCharge(b);
                        break;
                    case FxKind.WitherBoltChargeCancel:
                    case FxKind.RaiseDeadChargeCancel:
                    case FxKind.CorpseBloomChargeCancel:
                    case FxKind.GraveChillChargeCancel:
                    case FxKind.DeathSentenceChargeCancel:
                    case FxKind.ArmyOfTheDeadChargeCancel:
                        NecromancerChargeVfxController.CancelNearest(b);
                        break;
                    // Blood mage effects have no fallback; each authored method calls Initialize
                    // on its controller only when both the instance and the controller exist.
                    case FxKind.Hemorrhage:
                        PlayAuthoredHemorrhage(a, b);
                        break;
                    case FxKind.SanguineChains:
                        PlayAuthoredSanguineChains(a, b);
                        break;
                    case FxKind.CrimsonBulwark:
                        PlayAuthoredCrimsonBulwark(a);
                        break;
                    case FxKind.Rupture:
                        PlayAuthoredRupture(a);
                        break;
                    // Only RuptureCharge gets its own cast prefab; the other three blood mage
                    // charges share the sanguine chains cast.
                    case FxKind.SanguineChainsCharge:
                    case FxKind.RuptureCharge:
                    case FxKind.HemorrhageCharge:
                    case FxKind.CrimsonBulwarkCharge:
                        PlayBloodMageCharge(kind, b);
                        break;
                    case FxKind.SanguineChainsChargeCancel:
                    case FxKind.RuptureChargeCancel:
                    case FxKind.HemorrhageChargeCancel:
                    case FxKind.CrimsonBulwarkChargeCancel:
                        BloodMageChargeVfxController.CancelNearest(b);
                        break;
                    // The arc lightning charge prefab is destroyed again if it lacks its
                    // controller, so cancelling never has to find a bare copy.
                    case FxKind.ArcLightningCharge:
                        PlayArcLightningCharge(a, b);
                        break;
                    case FxKind.ArcLightningChargeCancel:
                        ArcLightningChargeVfxController.CancelNearest(b, 3.5f);
                        break;
                    // Blood harvest falls back to veins drawn to the enemies found at the moment
                    // the effect starts.
                    case FxKind.BloodHarvest:
                        if (!PlayAuthoredBloodHarvest(a))
                        {
                            Plugin.Instance.StartCoroutine(BloodHarvestRoutine(a));
                        }
                        break;
                    case FxKind.BloodHarvestCharge:
                        PlayBloodHarvestCharge(a, b);
                        break;
                    case FxKind.BloodHarvestChargeCancel:
                        BloodHarvestChargeVfxController.CancelNearest(b);
                        break;
                    // Rending blow first consumes the nearest RendingBlowVfxController at a and
                    // then always draws the slash; the slash gets this kind, so it takes the
                    // lighter crimson variant.
                    case FxKind.RendingBlow:
                        RendingBlowVfxController.ConsumeNearest(a);
                        Plugin.Instance.StartCoroutine(
                            BerserkerSlashRoutine(kind, a, b));
                        break;
                    // The authored wake is oriented from a toward b; the fallback draws three
                    // crimson arcs in front of a.
                    case FxKind.ExecutionersWake:
                        if (!PlayAuthoredExecutionersWake(a, b))
                        {
                            Plugin.Instance.StartCoroutine(ExecutionersWakeRoutine(a, b));
                        }
                        break;
                    // Eviscerate and Maim use their own ravager prefabs but share the
                    // Executioner's Wake fallback.
                    case FxKind.Eviscerate:
                        if (!PlayAuthoredRavagerStrike("assets/mod/vfx/abilities/ravager/norns_vfx_eviscerate.prefab", a, b))
                        {
                            Plugin.Instance.StartCoroutine(
                                ExecutionersWakeRoutine(a, b));
                        }
                        break;
                    case FxKind.Maim:
                        if (!PlayAuthoredRavagerStrike("assets/mod/vfx/abilities/ravager/norns_vfx_maim.prefab", a, b))
                        {
                            Plugin.Instance.StartCoroutine(
                                ExecutionersWakeRoutine(a, b));
                        }
                        break;
                    // Flensing Storm uses the Bloodstorm prefab and the same weapon ribbon
                    // fallback.
                    case FxKind.FlensingStorm:
                        if (!PlayAuthoredBloodstorm(a))
                        {
                            Plugin.Instance.StartCoroutine(BloodstormWeaponRoutine(a));
                        }
                        break;
                    // Bloodlust, Slaughter and JotunnForm reuse the Rage Unbound prefab; their
                    // fallback aura takes the calmer non-rage variant, because
                    // BerserkerAuraRoutine treats only RageUnbound as rage.
                    case FxKind.Bloodlust:
                        if (!PlayAuthoredRageUnbound(a))
                        {
                            Plugin.Instance.StartCoroutine(
                                BerserkerAuraRoutine(kind, a));
                        }
                        break;
                    case FxKind.Slaughter:
                        if (!PlayAuthoredRageUnbound(a))
                        {
                            Plugin.Instance.StartCoroutine(
                                BerserkerAuraRoutine(kind, a));
                        }
                        break;
                    // These kinds reuse the war cry prefab; in the fallback pulse the colour and
                    // radius are special-cased only for WarCry, Earthshatter and WarbandsOath, so
                    // the others draw a crimson ring of radius 3.2.
                    case FxKind.SlaughterSpread:
                        if (!PlayAuthoredWarCry(a))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    case FxKind.Tremor:
                    case FxKind.TitansGrasp:
                    case FxKind.JotunnShockwave:
                        if (!PlayAuthoredWarCry(a))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    // Seismic Slam reuses the Earthshatter dive, with b as the landing point.
                    case FxKind.SeismicSlam:
                        if (!PlayAuthoredEarthshatterDive(a, b))
                        {
                            Plugin.Instance.StartCoroutine(EarthshatterDiveRoutine(a, b));
                        }
                        break;
                    // The standards and Muster reuse the Warband's Oath prefab, whose radius and
                    // lifetime come from the warband settings.
                    case FxKind.RallyStandard:
                    case FxKind.WardingStandard:
                    case FxKind.WarbandStands:
                        if (!PlayAuthoredWarbandsOath(a))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    case FxKind.Muster:
                        if (!PlayAuthoredWarbandsOath(a))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    case FxKind.SunderingStandard:
                        if (!PlayAuthoredWarCry(a))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    // Warlord impacts are spawned on the ground at a; 1 keeps the prefab at its
                    // authored scale.
                    case FxKind.SunderingStrike:
                        if (!PlayAuthoredWarlordImpact("assets/mod/vfx/abilities/warlord/norns_vfx_sunderingstrike.prefab", a, 1f))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    // b.x is clamped to 1–5 and mapped linearly onto a scale of 0.82–1.18: b.x = 3
                    // gives InverseLerp 0.5 and scale 1.0, while b.x = 7 clamps to 5 and gives
                    // 1.18.
                    case FxKind.MusterAssault:
                        if (!PlayAuthoredWarlordImpact("assets/mod/vfx/abilities/warlord/norns_vfx_musterassault.prefab", a,
                            Mathf.Lerp(0.82f, 1.18f, Mathf.InverseLerp(1f, 5f, Mathf.Clamp(b.x, 1f, 5f)))))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    // Thornstrike reuses the war cry prefab at ThornstrikeRadius, left at the
                    // impact point rather than anchored to the caster, with its light reduced to
                    // 0.32.
                    case FxKind.Thornstrike:
                        if (!PlayAuthoredWarCry(a, RuneEffects.ThornstrikeRadius, false, 0.32f))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    // Mountainform reuses the Bearskin aura prefab.
                    case FxKind.Mountainform:
                        if (!PlayAuthoredBearskin(a))
                        {
                            Plugin.Instance.StartCoroutine(
                                BerserkerAuraRoutine(kind, a));
                        }
                        break;
                    case FxKind.JotunnForm:
                        if (!PlayAuthoredRageUnbound(a))
                        {
                            Plugin.Instance.StartCoroutine(
                                BerserkerAuraRoutine(kind, a));
                        }
                        break;
                    // The gesture controller near a is played first, then a new rending blow
                    // prefab replaces any older one; the crimson beam fallback draws only if that
                    // prefab cannot be made.
                    case FxKind.RendingEmpower:
                        RendingBlowGestureController.PlayNearest(a);
                        if (!PlayAuthoredRendingBlow(a))
                        {
                            Plugin.Instance.StartCoroutine(RendingEmpowerRoutine(a));
                        }
                        break;
                    case FxKind.WarCry:
                        if (!PlayAuthoredWarCry(a))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    case FxKind.WarbandsOath:
                        if (!PlayAuthoredWarbandsOath(a))
                        {
                            Plugin.Instance.StartCoroutine(
                                BerserkerPulseRoutine(kind, a));
                        }
                        break;
                    // The authored impact also spawns the vanilla meteor hit, and the fallback
                    // spawns the same effect itself.
                    case FxKind.Earthshatter:
                        if (!PlayAuthoredEarthshatterImpact(a))
                        {
                            Plugin.Instance.StartCoroutine(EarthshatterExplosionRoutine(a));
                        }
                        break;
                    case FxKind.EarthshatterDive:
                        if (!PlayAuthoredEarthshatterDive(a, b))
                        {
                            Plugin.Instance.StartCoroutine(EarthshatterDiveRoutine(a, b));
                        }
                        break;
                    case FxKind.Bearskin:
                        if (!PlayAuthoredBearskin(a))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerAuraRoutine(kind, a));
                        }
                        break;
                    case FxKind.RageUnbound:
                        if (!PlayAuthoredRageUnbound(a))
                        {
                            Plugin.Instance.StartCoroutine(BerserkerAuraRoutine(kind, a));
                        }
                        break;
                    case FxKind.Bloodstorm:
                        if (!PlayAuthoredBloodstorm(a))
                        {
                            Plugin.Instance.StartCoroutine(BloodstormWeaponRoutine(a));
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace, and the remaining
                // parts of this effect are skipped.
                Plugin.Log.LogWarning("Effetto " + kind + " fallito: " + e.Message);
            }
        }

        /// <summary>
        /// Creates a world-space line with a fixed number of points and equal start and end widths.
        /// Colour is carried by the start and end vertex colours, which Tint later rewrites to fade
        /// the line. Positions start at the origin, so the caller fills them before the first
        /// frame. The end caps and corners get a few vertices each for rounded joints.
        /// </summary>
        private static LineRenderer NewLine(int points, Color color, float width)
        {
            GameObject go = new GameObject("norns_fx_line");
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.material = Additive();
            line.useWorldSpace = true;
            line.positionCount = points;
            line.startWidth = width;
            line.endWidth = width;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.startColor = color;
            line.endColor = color;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Sphere primitive used as a glowing orb. Its collider is destroyed so it never blocks or
        /// triggers physics, although Destroy only takes effect at the end of the frame. Shadows
        /// are disabled because the orb stands for light.
        /// </summary>
        private static GameObject NewOrb(Color color, float diameter)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider collider = go.GetComponent<Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
            MeshRenderer rend = go.GetComponent<MeshRenderer>();
            rend.material = Additive();
            // Reading Renderer.material gives this renderer its own material instance, so this
            // colour, and later per-frame colour changes, leave the shared additive material
            // alone.
            rend.material.color = color;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            go.transform.localScale = Vector3.one * diameter;
            return go;
        }

        /// <summary>
        /// Opaque sphere for dark shapes. Additive blending adds light, so near-black would vanish,
        /// which is why the black hole fallback uses these. It tries Standard, then Legacy Diffuse,
        /// then Unlit/Color. If none is found, the primitive keeps its default material and the
        /// colour is not applied.
        /// </summary>
        private static GameObject NewOpaqueOrb(Color color, float diameter)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider collider = go.GetComponent<Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
            MeshRenderer rend = go.GetComponent<MeshRenderer>();
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")
                ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                rend.material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // sharedMaterial is now the material just created for this renderer, so setting
                // its colour here creates no further instance.
                rend.sharedMaterial.color = color;
            }
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            go.transform.localScale = Vector3.one * diameter;
            return go;
        }

        /// <summary>
        /// Opaque cube used for the stone shards; it is unlike the orb helpers in that it sets no
        /// scale, so the caller sizes it.
        /// </summary>
        private static GameObject NewOpaqueShard(Color color)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Collider collider = go.GetComponent<Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
            MeshRenderer rend = go.GetComponent<MeshRenderer>();
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")
                ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                rend.material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                rend.sharedMaterial.color = color;
            }
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return go;
        }

        // Pozza di sangue: anelli concentrici dal bordo irregolare, schiacciati in
        // profondità e appoggiati al terreno punto per punto.
        private static LineRenderer[] NewBloodPool(Vector3 center, float radius)
        {
            // Each ring has 65 points: the angle reaches a full turn at i = 64, so the last point
            // meets the first and the loop closes. There are 17 concentric bands.
            const int pointCount = 65;
            const int bandCount = 17;
            LineRenderer[] pool = new LineRenderer[bandCount];
            // The band width is 1.34 times the ring spacing, so neighbouring rings overlap and
            // leave no gaps; for a radius of 4.7 the spacing is about 0.276 and the width about
            // 0.37.
            float spacing = radius / bandCount;
            Vector3 origin = Effects.SurfacePoint(center);
            for (int b = 0; b < bandCount; b++)
            {
                // Band b sits at (b + 0.42)/17 of the radius: band 0 at about 2.5 % and band 16 at
                // about 96.6 %.
                float mid = (b + 0.42f) / bandCount;
                float distance = radius * mid;
                // The alpha starts at 0, so the pool is invisible until the caller tints it in.
                LineRenderer band = NewLine(pointCount, new Color(0.46f, 0.003f, 0.008f, 0f), spacing * 1.34f);
                band.name = "norns_blood_pool_band";
                band.endWidth = band.startWidth;
                // Each band gets its own copy with SrcAlpha/OneMinusSrcAlpha, normal alpha
                // blending, so dark red covers the ground instead of being added as light. The
                // material colour and _RendererColor are set to white so that only the line's
                // vertex colours tint it. The copy carries HideAndDontSave, so Kill destroys it.
                // If Additive returned null, the band keeps the null material from NewLine.
                Material material = Additive();
                if (material != null)
                {
                    Material copy = new Material(material) { hideFlags = HideFlags.HideAndDontSave };
                    copy.color = Color.white;
                    if (copy.HasProperty("_RendererColor")) copy.SetColor("_RendererColor", Color.white);
                    if (copy.HasProperty("_SrcBlend"))
                        copy.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    if (copy.HasProperty("_DstBlend"))
                        copy.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    if (copy.HasProperty("_ZWrite")) copy.SetInt("_ZWrite", 0);
                    copy.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    band.material = copy;
                }
                for (int i = 0; i < pointCount; i++)
                {
                    float angle = i * Mathf.PI * 2f / (pointCount - 1);
                    // Tre sinusoidi sfasate rendono irregolare il bordo di ogni anello.
                    float edgeNoise = Mathf.Sin(angle * 3f + 0.7f) * 0.075f
                        + Mathf.Sin(angle * 7f - 1.1f) * 0.040f
                        + Mathf.Sin(angle * 11f + 2.4f) * 0.025f;
                    // The noise is scaled by mid, so inner rings stay nearly circular while outer
                    // rings get ragged; the three sines add to at most 0.14, which moves the
                    // outermost ring by up to about 13.5 %.
                    float rim = 1f + mid * edgeNoise;
                    // The z extent is scaled by 0.84, which squashes the pool into an ellipse
                    // along world z.
                    Vector3 local = new Vector3(Mathf.Cos(angle) * distance * rim, 0f,
                        Mathf.Sin(angle) * distance * rim * 0.84f);
                    // Every point is snapped to the surface under it and raised 5.5 cm, so the
                    // pool follows uneven terrain and does not sink into it.
                    band.SetPosition(i, Effects.SurfacePoint(origin + local)
                        + Vector3.up * 0.055f);
                }
                pool[b] = band;
            }
            return pool;
        }

        /// <summary>
        /// Point light without shadows; several callers create it at intensity 0 and raise it from
        /// their per-frame fade.
        /// </summary>
        private static Light NewLight(Vector3 position, Color color, float range, float intensity)
        {
            GameObject go = new GameObject("norns_fx_light");
            go.transform.position = position;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Writes a horizontal ring at the centre's height. With i running to points − 1 and the
        /// angle reaching 2π, the last point equals the first and the ring closes, which is why
        /// callers pass the renderer's own point count.
        /// </summary>
        private static void SetCircle(LineRenderer line, Vector3 center, float radius, int points)
        {
            for (int i = 0; i < points; i++)
            {
                float a = i * Mathf.PI * 2f / (points - 1);
                line.SetPosition(i, center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }
        }

        /// <summary>
        /// Rewrites both end colours with the given alpha; this vertex alpha is the fade control
        /// for every line in the fallbacks.
        /// </summary>
        private static void Tint(LineRenderer line, Color color, float alpha)
        {
            Color c = color;
            c.a = alpha;
            line.startColor = c;
            line.endColor = c;
        }

        /// <summary>
        /// Accepts components and GameObjects. For a component, the whole GameObject that holds it
        /// is destroyed, not just the component. The material and mesh check also covers inactive
        /// child renderers. Null entries, including objects Unity already destroyed, are skipped.
        /// Any other object, such as a bare material, is destroyed directly. Unity performs Destroy
        /// at the end of the current frame.
        /// </summary>
        private static void Kill(params UnityEngine.Object[] objects)
        {
            foreach (UnityEngine.Object o in objects)
            {
                if (o == null) continue;
                Component component = o as Component;
                // Materials and meshes made here with HideAndDontSave are never unloaded, so they
                // go with their object; the shared additive material stays.
                GameObject go = component != null ? component.gameObject : o as GameObject;
                if (go != null)
                    foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
                    {
                        Material material = rend.sharedMaterial;
                        // Prefab and built-in materials lack DontUnloadUnusedAsset, so they are
                        // left for Unity; only materials created in this class with
                        // HideAndDontSave, other than the shared one, are destroyed here.
                        if (material != null && material != _additive && (material.hideFlags & HideFlags.DontUnloadUnusedAsset) != 0)
                            UnityEngine.Object.Destroy(material);
                        MeshFilter filter = rend.GetComponent<MeshFilter>();
                        if (filter != null && filter.sharedMesh != null && (filter.sharedMesh.hideFlags & HideFlags.DontUnloadUnusedAsset) != 0)
                            UnityEngine.Object.Destroy(filter.sharedMesh);
                    }
                if (component != null) UnityEngine.Object.Destroy(component.gameObject);
                else UnityEngine.Object.Destroy(o);
            }
        }

        /// <summary>
        /// A previous rending blow gesture near the point is superseded before the new instance
        /// exists, so the new instance cannot be caught by that call. The instance gets 9.5 s from
        /// InstantiateLocal while its controller lifetime is set to 8. A prefab without the
        /// controller is destroyed, and false is returned so the beam fallback runs instead.
        /// </summary>
        private static bool PlayAuthoredRendingBlow(Vector3 position)
        {
            // Il nuovo atto invalida il gesto ancora vivo.
            RendingBlowVfxController.SupersedeNearest(position);
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/rendingblow/norns_vfx_rendingblow.prefab",
                position, Quaternion.identity, 9.5f);
            if (root == null) return false;
            RendingBlowVfxController controller = root.GetComponent<RendingBlowVfxController>();
            if (controller == null) { Kill(root); return false; }
            controller.Lifetime = 8f;
            return true;
        }

        /// <summary>
        /// Default war cry: WarCryRadius, anchored to the caster, full light.
        /// </summary>
        private static bool PlayAuthoredWarCry(Vector3 position)
        {
            return PlayAuthoredWarCry(position, BerserkerClass.WarCryRadius, true, 1f);
        }

        /// <summary>
        /// configured becomes true only if InstantiateLocal invokes the callback with an object
        /// that has WarCryVfxController before returning. Otherwise the instance is killed, an
        /// error is logged and false lets the pulse fallback run. The callback sets the radius,
        /// anchoring and light scale, so these values are in place before the method returns.
        /// </summary>
        private static bool PlayAuthoredWarCry(Vector3 position, float radius,
            bool anchorToCaster, float lightScale)
        {
            bool configured = false;
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/warcry/norns_vfx_warcry.prefab",
                Effects.SurfacePoint(position), Quaternion.identity, 4.5f, go =>
                {
                    WarCryVfxController controller = go.GetComponent<WarCryVfxController>();
                    if (controller == null) return;
                    controller.Radius = radius;
                    controller.AnchorToCaster = anchorToCaster;
                    controller.LightScale = lightScale;
                    configured = true;
                });
            if (root == null) return false;
            if (!configured)
            {
                Kill(root);
                Plugin.Log.LogError("Prefab War Cry privo di WarCryVfxController; uso fallback.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The instance gets 5.55 s from InstantiateLocal, and the controller's lifetime comes from
        /// BerserkerClass.BloodstormDuration; without a controller the instance is killed and the
        /// ribbon fallback runs.
        /// </summary>
        private static bool PlayAuthoredBloodstorm(Vector3 position)
        {
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/bloodstorm/norns_vfx_bloodstorm.prefab",
                position, Quaternion.identity, 5.55f);
            if (root == null) return false;
            BloodstormVfxController vfx = root.GetComponent<BloodstormVfxController>();
            if (vfx == null)
            {
                Kill(root);
                Plugin.Log.LogError("Prefab Bloodstorm privo di controller; uso fallback.");
                return false;
            }
            vfx.Lifetime = BerserkerClass.BloodstormDuration;
            return true;
        }

        /// <summary>
        /// Bearskin passes 0 as the heartbeat interval and 0.42 as intensity, where Rage Unbound
        /// passes 1.35 and 0.78.
        /// </summary>
        private static bool PlayAuthoredBearskin(Vector3 position)
        {
            return PlayAuthoredBerserkerAura("assets/mod/vfx/abilities/bearskin/norns_vfx_bearskin.prefab", position, BerserkerClass.BearskinDuration, 0f,
                0.42f, "Bearskin");
        }

        private static bool PlayAuthoredRageUnbound(Vector3 position)
        {
            return PlayAuthoredBerserkerAura("assets/mod/vfx/abilities/rageunbound/norns_vfx_rageunbound.prefab", position, BerserkerClass.RageDuration,
                1.35f, 0.78f,
                "Rage Unbound");
        }

        /// <summary>
        /// Shared setup for aura prefabs. InstantiateLocal gets duration + 3.5 s, so the object
        /// outlives the controller's own Lifetime by 3.5 s. The heartbeat and intensity go straight
        /// to the controller. label is used only in the error message.
        /// </summary>
        private static bool PlayAuthoredBerserkerAura(
            string assetPath, Vector3 position, float duration,
            float heartbeatInterval, float intensity, string label)
        {
            GameObject root = VfxAssets.InstantiateLocal(assetPath, position,
                Quaternion.identity, duration + 3.5f);
            if (root == null) return false;
            BerserkerAuraVfxController controller =
                root.GetComponent<BerserkerAuraVfxController>();
            if (controller == null)
            {
                Kill(root);
                Plugin.Log.LogError("Prefab " + label +
                    " privo di BerserkerAuraVfxController; uso fallback.");
                return false;
            }
            controller.Lifetime = duration;
            controller.HeartbeatInterval = heartbeatInterval;
            controller.BaseIntensity = intensity;
            return true;
        }

        /// <summary>
        /// The direction is flattened to the horizontal plane, so the wake yaws toward the target
        /// and never tilts. When the two points are nearly the same, with a squared length of
        /// 0.0001 or less, identity is used, because LookRotation cannot take a zero vector.
        /// Initialize then receives both points and ExecutionRange.
        /// </summary>
        private static bool PlayAuthoredExecutionersWake(Vector3 from, Vector3 to)
        {
            Vector3 forward = to - from;
            forward.y = 0f;
            Quaternion rotation = forward.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(forward.normalized, Vector3.up)
                : Quaternion.identity;
            GameObject root = VfxAssets.InstantiateLocal(
                "assets/mod/vfx/abilities/executionerswake/norns_vfx_executionerswake.prefab", from, rotation, 4f);
            if (root == null) return false;
            ExecutionersWakeVfxController vfx =
                root.GetComponent<ExecutionersWakeVfxController>();
            if (vfx == null)
            {
                Kill(root);
                Plugin.Log.LogError("Prefab Executioner's Wake privo di controller; uso fallback.");
                return false;
            }
            vfx.Initialize(from, to, BerserkerSpecializations.ExecutionRange);
            return true;
        }

        /// <summary>
        /// Same flattened orientation as the wake, but no controller is checked: any instance
        /// counts as success, so the fallback runs only when the prefab cannot be made.
        /// </summary>
        private static bool PlayAuthoredRavagerStrike(string assetPath, Vector3 from, Vector3 to)
        {
            Vector3 forward = to - from;
            forward.y = 0f;
            Quaternion rotation = forward.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(forward.normalized, Vector3.up)
                : Quaternion.identity;
            return VfxAssets.InstantiateLocal(assetPath, from, rotation, 4f) != null;
        }

        /// <summary>
        /// The scale is applied inside the InstantiateLocal callback on the new object, and success
        /// means only that an object came back.
        /// </summary>
        private static bool PlayAuthoredWarlordImpact(string assetPath, Vector3 position, float scale)
        {
            GameObject root = VfxAssets.InstantiateLocal(assetPath,
                Effects.SurfacePoint(position), Quaternion.identity, 5f,
                value => value.transform.localScale = Vector3.one * scale);
            return root != null;
        }

        /// <summary>
        /// The landing point is snapped to the surface before the prefab is created at the caster
        /// position, and the controller then receives that surface point.
        /// </summary>
        private static bool PlayAuthoredEarthshatterDive(Vector3 position, Vector3 target)
        {
            Vector3 surfaceTarget = Effects.SurfacePoint(target);
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/earthshatter/norns_vfx_earthshatter_dive.prefab", position,
                Quaternion.identity, 4f);
            if (root == null) return false;
            EarthshatterDiveVfxController controller =
                root.GetComponent<EarthshatterDiveVfxController>();
            if (controller == null)
            {
                Kill(root);
                Plugin.Log.LogError("Prefab Earthshatter dive privo di controller; uso fallback.");
                return false;
            }
            controller.Initialize(surfaceTarget);
            return true;
        }

        /// <summary>
        /// The vanilla meteor hit is added only when the authored impact succeeds; the fallback
        /// routine spawns the same effect itself, so each path shows it exactly once.
        /// </summary>
        private static bool PlayAuthoredEarthshatterImpact(Vector3 position)
        {
            Vector3 impactPoint = Effects.SurfacePoint(position);
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/earthshatter/norns_vfx_earthshatter_impact.prefab", impactPoint,
                Quaternion.identity, 6f);
            if (root == null) return false;
            EarthshatterImpactVfxController controller =
                root.GetComponent<EarthshatterImpactVfxController>();
            if (controller == null)
            {
                Kill(root);
                Plugin.Log.LogError("Prefab Earthshatter impact privo di controller; uso fallback.");
                return false;
            }
            controller.Radius = BerserkerSpecializations.EarthshatterRadius;
            Effects.InstantiateLocal("fx_goblinking_meteor_hit", impactPoint,
                Quaternion.identity, 6f);
            return true;
        }

        // Aura spirito: copia ridotta del prefab del giuramento, agganciata all'alleato.
        public static GameObject AttachWarbandSpiritAura(Transform host)
        {
            if (host == null) return null;
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/warbandsoath/norns_vfx_warbandsoath.prefab", host.position,
                host.rotation, 0f);
            if (root == null) return null;
            // Senza controller l'istanza resta ferma e segue soltanto l'alleato.
            WarbandsOathVfxController controller = root.GetComponent<WarbandsOathVfxController>();
            // Destroy is deferred to the end of the frame, so the controller is removed before the
            // next frame's updates.
            if (controller != null) UnityEngine.Object.Destroy(controller);
            root.transform.SetParent(host, false);
            root.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one * 0.34f;
            return root;
        }

        /// <summary>
        /// Spawned on the ground under the point with 16 s for InstantiateLocal; the radius and
        /// lifetime of the visible effect come from the warband settings.
        /// </summary>
        private static bool PlayAuthoredWarbandsOath(Vector3 position)
        {
            GameObject root = VfxAssets.InstantiateLocal(
                "assets/mod/vfx/abilities/warbandsoath/norns_vfx_warbandsoath.prefab", Effects.SurfacePoint(position),
                Quaternion.identity, 16f);
            if (root == null) return false;
            WarbandsOathVfxController controller = root.GetComponent<WarbandsOathVfxController>();
            if (controller == null)
            {
                Kill(root);
                Plugin.Log.LogError("Prefab Warband's Oath privo di controller; uso fallback.");
                return false;
            }
            controller.Radius = BerserkerSpecializations.WarbandRadius;
            controller.Lifetime = BerserkerSpecializations.WarbandDuration;
            return true;
        }

        /// <summary>
        /// Returns the closest player strictly nearer than maximumDistance, or null. best starts at
        /// the limit, so a player at exactly 4 is skipped, and on a tie the first player found
        /// stays. For example, with players at 2.5 and 3.9 and a limit of 4, the one at 2.5 is
        /// chosen.
        /// </summary>
        private static Transform NearestPlayerAnchor(Vector3 position,
            float maximumDistance = 4f)
        {
            Transform anchor = null;
            float best = maximumDistance;
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate == null) continue;
                float distance = Vector3.Distance(candidate.transform.position, position);
                if (distance >= best) continue;
                best = distance;
                anchor = candidate.transform;
            }
            return anchor;
        }

        /// <summary>
        /// Only humanoid rigs give a right-hand bone; for any other rig, or with no player, it
        /// returns null, and callers then fall back to offsets from the player or the event point.
        /// </summary>
        private static Transform RightHandAnchor(Transform player)
        {
            if (player == null) return null;
            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator == null || !animator.isHuman) return null;
            return animator.GetBoneTransform(HumanBodyBones.RightHand);
        }

        /// <summary>
        /// A crimson beam drops from 14 units above the weapon hand down to the hand, with three
        /// spirals and a glowing orb around it. The anchor and hand are looked up once, then
        /// re-read each frame, so the beam follows the player. The whole effect lasts 0.95 s.
        /// </summary>
        private static IEnumerator RendingEmpowerRoutine(Vector3 position)
        {
            Transform anchor = NearestPlayerAnchor(position);
            Transform hand = RightHandAnchor(anchor);
            LineRenderer beam = NewLine(33, BerserkerCrimson, 0.62f);
            LineRenderer core = NewLine(33, new Color(1f, 0.42f, 0.16f), 0.14f);
            LineRenderer[] sideBeams =
            {
                NewLine(21, new Color(0.75f, 0.015f, 0.01f), 0.16f),
                NewLine(21, new Color(1f, 0.1f, 0.025f), 0.11f),
                NewLine(21, new Color(0.62f, 0.01f, 0.02f), 0.13f)
            };
            GameObject weaponGlow = NewOrb(new Color(1f, 0.1f, 0.025f, 0.72f), 0.42f);
            Light light = NewLight(position + Vector3.up * 1.4f, BerserkerCrimson, 9f, 0f);
            const float duration = 0.95f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Fallback chain: hand bone, else 1.45 above the player, else 1.45 above the event
                // point; Unity's null check also catches a player destroyed mid-effect.
                Vector3 start = hand != null ? hand.position
                    : (anchor != null ? anchor.position : position) + Vector3.up * 1.45f;
                Vector3 end = start + Vector3.up * 14f;
                // The beam head comes down over the first 0.2 s with SmoothStep; at 0.1 s the
                // clamp gives 0.5, and SmoothStep of 0.5 is 0.5, so the head is halfway down.
                float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.2f));
                Vector3 headTip = Vector3.Lerp(end, start, progress);
                // fade stays at 1 until 0.61 s and then falls linearly to 0 at 0.95 s.
                float fade = Mathf.Clamp01((duration - elapsed) / 0.34f);
                float pulse = 0.78f + Mathf.Sin(elapsed * 31f) * 0.16f;
                // The beam and its core share the same points from the top down to the moving
                // head; the jitter is scaled by sin(tπ), so both ends stay fixed and only the
                // middle shivers.
                for (int i = 0; i < beam.positionCount; i++)
                {
                    float t = (float)i / (beam.positionCount - 1);
                    float bell = Mathf.Sin(t * Mathf.PI);
                    Vector3 jitter = new Vector3(Mathf.Sin(i * 2.41f + elapsed * 18f), 0f,
                        Mathf.Cos(i * 1.73f - elapsed * 15f)) * 0.055f * bell;
                    Vector3 point = Vector3.Lerp(end, headTip, t) + jitter;
                    beam.SetPosition(i, point);
                    core.SetPosition(i, point);
                }
                // The three spirals start 120° apart and make 2.5 turns along the beam, since t·5π
                // reaches 5π. They spin at 7 rad/s and bulge with sin(tπ) to radii of 0.28, 0.32
                // and 0.36.
                for (int sideIndex = 0; sideIndex < sideBeams.Length; sideIndex++)
                {
                    LineRenderer side = sideBeams[sideIndex];
                    float turn = sideIndex * Mathf.PI * 2f / sideBeams.Length;
                    for (int i = 0; i < side.positionCount; i++)
                    {
                        float t = (float)i / (side.positionCount - 1);
                        float spiralRadius = Mathf.Sin(t * Mathf.PI) * (0.28f + sideIndex * 0.04f);
                        float angle = turn + t * Mathf.PI * 5f + elapsed * 7f;
                        side.SetPosition(i, Vector3.Lerp(end, headTip, t)
                            + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spiralRadius);
                    }
                    Tint(side, BerserkerCrimson, progress * fade * 0.62f);
                }
                Tint(beam, BerserkerCrimson, progress * fade * pulse);
                Tint(core, new Color(1f, 0.58f, 0.25f), progress * fade);
                weaponGlow.transform.position = start;
                // The orb pulses around 0.34 and is multiplied by progress and fade, so it grows
                // in with the beam and vanishes with it.
                weaponGlow.transform.localScale = Vector3.one * (0.34f
                    + Mathf.Sin(elapsed * 24f) * 0.07f) * progress * fade;
                light.transform.position = start;
                light.intensity = progress * fade * 2.4f;
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(beam, core, sideBeams[0], sideBeams[1], sideBeams[2], weaponGlow, light);
        }

        /// <summary>
        /// Four crimson ribbons spiral out from the weapon hand to the storm radius while eleven
        /// blood drops orbit the player, for 2.83 s. The player, hand and orientation are re-read
        /// each frame, so the storm turns and moves with the caster.
        /// </summary>
        private static IEnumerator BloodstormWeaponRoutine(Vector3 position)
        {
            Transform anchor = NearestPlayerAnchor(position);
            Transform hand = RightHandAnchor(anchor);
            LineRenderer[] ribbons =
            {
                NewLine(43, new Color(0.88f, 0.01f, 0.015f), 0.34f),
                NewLine(43, BerserkerCrimson, 0.24f),
                NewLine(43, new Color(0.48f, 0.005f, 0.01f), 0.3f),
                NewLine(43, new Color(1f, 0.26f, 0.05f), 0.12f)
            };
            GameObject[] drops = new GameObject[11];
            for (int i = 0; i < drops.Length; i++)
            {
                drops[i] = NewOrb(i % 3 == 0 ? new Color(1f, 0.2f, 0.04f)
                    : new Color(0.72f, 0.01f, 0.015f), 0.12f + (i % 3) * 0.035f);
            }
            Light light = NewLight(position + Vector3.up, BerserkerCrimson, 8f, 0f);
            const float duration = 2.83f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Appears over 0.12 s and fades over the last 0.34 s; the product scales every
                // alpha, the drop sizes and the light.
                float boltUp = Mathf.Clamp01(elapsed / 0.12f);
                float fade = Mathf.Clamp01((duration - elapsed) / 0.34f);
                float appear = boltUp * fade;
                Vector3 center = (anchor != null ? anchor.position : position)
                    + Vector3.up * 0.92f;
                Vector3 right = anchor != null ? anchor.right : Vector3.right;
                Vector3 forward = anchor != null ? anchor.forward : Vector3.forward;
                // The first point of every ribbon is pinned to the hand, or 0.45 to the player's
                // right without one, so the ribbons seem to pour out of the weapon.
                Vector3 retainedTip = hand != null ? hand.position
                    : center + right * 0.45f;
                for (int rib = 0; rib < ribbons.Length; rib++)
                {
                    LineRenderer ribbon = ribbons[rib];
                    float turn = rib * Mathf.PI * 2f / ribbons.Length;
                    for (int i = 0; i < ribbon.positionCount; i++)
                    {
                        float t = (float)i / (ribbon.positionCount - 1);
                        if (i == 0) { ribbon.SetPosition(i, retainedTip); continue; }
                        // The radius widens from 0.24 to BloodstormVisualRadius along each ribbon;
                        // the angle advances at 15.7 rad/s, about 2.5 turns a second, and trails
                        // back by 1.45π toward the far end.
                        float radius = Mathf.Lerp(0.24f, BloodstormVisualRadius, t);
                        float angle = elapsed * 15.7f - t * Mathf.PI * 1.45f + turn;
                        // Height is a sine wave of ±0.24 added to a slope that runs from 0.42 at
                        // the hand down to −0.12 at the far end.
                        float height = Mathf.Sin(t * Mathf.PI * 2f + turn) * 0.24f
                            + (0.42f - t * 0.54f);
                        ribbon.SetPosition(i, center + right * (Mathf.Cos(angle) * radius)
                            + forward * (Mathf.Sin(angle) * radius)
                            + Vector3.up * height);
                    }
                    // Ribbon index 3 is the thin orange core and gets a higher alpha than the
                    // three crimson ones.
                    Color topColor = rib == 3 ? new Color(1f, 0.34f, 0.08f) : BerserkerCrimson;
                    Tint(ribbon, topColor, appear * (rib == 3 ? 0.92f : 0.76f));
                }
                for (int i = 0; i < drops.Length; i++)
                {
                    float seed = i * 2.37f;
                    // Drops use five orbit radii from 0.65 to 3.13 in steps of 0.62, each with a
                    // slightly different angular speed.
                    float orbitRadius = 0.65f + ((i % 5) * 0.62f);
                    float angle = elapsed * (13f + i * 0.16f) + seed;
                    drops[i].transform.position = center + right * (Mathf.Cos(angle) * orbitRadius)
                        + forward * (Mathf.Sin(angle) * orbitRadius)
                        + Vector3.up * (Mathf.Sin(angle * 1.7f) * 0.34f - 0.05f);
                    // This scale replaces the diameter given in NewOrb from the first frame on;
                    // sizes run from 0.08 to 0.15 times appear.
                    drops[i].transform.localScale = Vector3.one * (0.08f + ((i % 3) * 0.035f))
                        * appear;
                }
                light.transform.position = center;
                light.intensity = appear * 1.5f;
                elapsed += Time.deltaTime;
                yield return null;
            }
            foreach (LineRenderer ribbon in ribbons) Kill(ribbon);
            foreach (GameObject drop in drops) Kill(drop);
            Kill(light);
        }

        /// <summary>
        /// The slash curve is a quadratic Bézier computed once, and only its alpha animates for
        /// 0.42 s. Only ExecutionersWake would get the heavy, wider variant, and Play starts this
        /// routine only for RendingBlow, so the light crimson form is drawn.
        /// </summary>
        private static IEnumerator BerserkerSlashRoutine(FxKind kind, Vector3 from, Vector3 to)
        {
            bool heavy = kind == FxKind.ExecutionersWake;
            Color color = heavy ? new Color(1f, 0.17f, 0.06f) : BerserkerCrimson;
            LineRenderer glow = NewLine(29, color, heavy ? 0.48f : 0.3f);
            LineRenderer core = NewLine(29, BerserkerGold, heavy ? 0.11f : 0.07f);

            Vector3 start = from + Vector3.up * 1f;
            Vector3 end = to + Vector3.up * (heavy ? 0.45f : 0.75f);
            Vector3 forward = end - start;
            // The sideways axis is horizontal and perpendicular to the slash; when the slash is
            // vertical or has zero length the cross product is near zero, so world right is used
            // instead.
            Vector3 side = Vector3.Cross(Vector3.up, forward.normalized);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            // The control point is pushed sideways by 1.5 (3 when heavy) and raised by 1, which
            // bows the slash into an arc.
            Vector3 control = (start + end) * 0.5f + side * (heavy ? 3f : 1.5f)
                + Vector3.up * 1f;
            for (int i = 0; i < glow.positionCount; i++)
            {
                float t = (float)i / (glow.positionCount - 1);
                // Quadratic Bézier weights: at t = 0.5 the point is 0.25·start + 0.5·control +
                // 0.25·end.
                Vector3 p = (1f - t) * (1f - t) * start + 2f * (1f - t) * t * control
                    + t * t * end;
                glow.SetPosition(i, p);
                core.SetPosition(i, p);
            }

            float elapsed = 0f;
            const float duration = 0.42f;
            while (elapsed < duration)
            {
                // The alpha follows a single sine hump that peaks at 0.21 s and returns to 0 at
                // 0.42 s.
                float fade = Mathf.Sin(Mathf.Clamp01(elapsed / duration) * Mathf.PI);
                Tint(glow, color, fade * 0.72f);
                Tint(core, BerserkerGold, fade);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(glow, core);
        }

        /// <summary>
        /// Three concentric arcs of radius 3.1, 4.38 and 5.66 sweep from −67° to +67° around the
        /// horizontal direction toward the target. A thin gold core rides along the middle arc. The
        /// sweep opens over 0.26 s, and the whole effect fades with a sine over 0.62 s.
        /// </summary>
        private static IEnumerator ExecutionersWakeRoutine(Vector3 from, Vector3 to)
        {
            Vector3 forward = to - from;
            forward.y = 0f;
            // A near-zero horizontal direction falls back to world forward, so the arcs still have
            // an orientation.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;

            LineRenderer[] wakes =
            {
                NewLine(47, new Color(0.58f, 0.005f, 0.01f), 0.42f),
                NewLine(47, BerserkerCrimson, 0.34f),
                NewLine(47, new Color(1f, 0.28f, 0.06f), 0.16f)
            };
            LineRenderer core = NewLine(47, BerserkerGold, 0.075f);
            Light light = NewLight(from + forward * 3.4f + Vector3.up, BerserkerCrimson, 9f, 0f);
            const float duration = 0.62f;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                float grow = Mathf.Clamp01(elapsed / 0.26f);
                float fade = Mathf.Sin(Mathf.Clamp01(elapsed / duration) * Mathf.PI);
                for (int wake = 0; wake < wakes.Length; wake++)
                {
                    float radius = 3.1f + wake * 1.28f;
                    for (int i = 0; i < 47; i++)
                    {
                        float t = i / 46f;
                        // Points beyond the grown fraction are held at the current end: with grow
                        // = 0.5, every point whose t is above 0.5 sits at 0°, so the arc appears
                        // to sweep open.
                        float visible = Mathf.Min(t, grow);
                        float angle = Mathf.Lerp(-67f, 67f, visible) * Mathf.Deg2Rad;
                        Vector3 direction = forward * Mathf.Cos(angle)
                            + right * Mathf.Sin(angle);
                        // Height rises from 0.62 at the arc ends to 1.34–1.54 in the middle; outer
                        // arcs arch slightly higher.
                        float height = 0.62f + Mathf.Sin(visible * Mathf.PI)
                            * (0.72f + wake * 0.1f);
                        wakes[wake].SetPosition(i, from + direction * radius
                            + Vector3.up * height);
                        // The core traces the middle arc 3 cm outward and 2.5 cm higher, so it
                        // shows on top of the crimson band.
                        if (wake == 1)
                            core.SetPosition(i, from + direction * (radius + 0.03f)
                                + Vector3.up * (height + 0.025f));
                    }
                    // The alpha rises outward, 0.58, 0.70 and 0.82; the outermost arc is orange.
                    Tint(wakes[wake], wake == 2 ? new Color(1f, 0.28f, 0.06f)
                        : BerserkerCrimson, fade * (0.58f + wake * 0.12f));
                }
                Tint(core, BerserkerGold, fade);
                light.intensity = fade * 1.8f;
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(wakes[0], wakes[1], wakes[2], core, light);
        }

        /// <summary>
        /// Draws two ground rings that expand from the point over 0.85 s (1.25 s for the oath). The
        /// radius is the war cry, earthshatter or warband radius, and 3.2 for any other kind. The
        /// light's range is capped at 9, however large the ring.
        /// </summary>
        private static IEnumerator BerserkerPulseRoutine(FxKind kind, Vector3 position)
        {
            Color color = kind == FxKind.WarbandsOath ? BerserkerGold
                : kind == FxKind.Earthshatter ? new Color(0.65f, 0.82f, 0.92f)
                : BerserkerCrimson;
            float radius = kind == FxKind.WarCry ? BerserkerClass.WarCryRadius
                : kind == FxKind.Earthshatter ? BerserkerSpecializations.EarthshatterRadius
                : kind == FxKind.WarbandsOath ? BerserkerSpecializations.WarbandRadius : 3.2f;
            float duration = kind == FxKind.WarbandsOath ? 1.25f : 0.85f;
            if (kind == FxKind.WarCry || kind == FxKind.WarbandsOath)
            {
                // The vanilla activation burst is added only for the war cry and the oath.
                Effects.InstantiateLocal("fx_GP_Activation", position,
                    Quaternion.identity, 3f);
            }
            LineRenderer outer = NewLine(73, color, 0.25f);
            LineRenderer inner = NewLine(73, BerserkerGold, 0.07f);
            Light light = NewLight(position + Vector3.up * 0.4f, color,
                Mathf.Min(radius, 9f), 0f);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                float t = Mathf.Clamp01(elapsed / duration);
                // Ease-out quadratic: at t = 0.5 the ring has reached 75 % of its radius.
                float eased = 1f - (1f - t) * (1f - t);
                // The centre is re-snapped to the surface every frame, so the rings follow terrain
                // height at the point.
                Vector3 center = Effects.SurfacePoint(position) + Vector3.up * 0.08f;
                SetCircle(outer, center, Mathf.Lerp(0.35f, radius, eased), 73);
                SetCircle(inner, center + Vector3.up * 0.025f,
                    Mathf.Lerp(0.22f, radius * 0.82f, eased), 73);
                float fade = Mathf.Sin(t * Mathf.PI);
                Tint(outer, color, fade * 0.76f);
                Tint(inner, BerserkerGold, fade * 0.86f);
                light.intensity = fade * 1.1f;
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(outer, inner, light);
        }

        /// <summary>
        /// Three rings wrap the nearest player for a fixed 12 s, independent of the ability
        /// durations used by the authored path. The rage variant is larger, spins faster and
        /// wobbles more.
        /// </summary>
        private static IEnumerator BerserkerAuraRoutine(FxKind kind, Vector3 position)
        {
            bool rage = kind == FxKind.RageUnbound;
            float duration = 12f;
            Transform anchor = NearestPlayerAnchor(position);
            if (rage)
            {
                Effects.InstantiateLocal("fx_GP_Activation", position,
                    Quaternion.identity, 3f);
            }
            LineRenderer[] rings =
            {
                NewLine(49, BerserkerCrimson, rage ? 0.18f : 0.13f),
                NewLine(49, BerserkerGold, rage ? 0.07f : 0.09f),
                NewLine(49, new Color(1f, 0.25f, 0.06f), rage ? 0.12f : 0.08f)
            };
            Light light = NewLight(position + Vector3.up, BerserkerCrimson,
                7f, 0f);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                Vector3 center = (anchor != null ? anchor.position : position)
                    + Vector3.up * 0.9f;
                float appear = Mathf.Clamp01(elapsed / 0.2f);
                float disappear = Mathf.Clamp01((duration - elapsed) / 0.55f);
                float fade = appear * disappear;
                for (int g = 0; g < rings.Length; g++)
                {
                    // The ring radii are 1.15, 1.39 and 1.63 in the rage variant and 0.92, 1.12
                    // and 1.32 otherwise. (g − 1) places the middle ring at the centre height and
                    // the other two below and above it.
                    float baseR = (rage ? 1.15f : 0.92f) + g * (rage ? 0.24f : 0.2f);
                    float liftBase = (g - 1) * (rage ? 0.48f : 0.58f);
                    for (int i = 0; i < 49; i++)
                    {
                        // The angle spins over time, and odd rings turn the other way, so
                        // neighbouring rings counter-rotate.
                        float angle = i * Mathf.PI * 2f / (49f - 1)
                            + elapsed * (rage ? 2.1f : 1.15f) * (g % 2 == 0 ? 1f : -1f);
                        float wobble = Mathf.Sin(angle * 3f + elapsed * 7f)
                            * (rage ? 0.1f : 0.07f);
                        float radius = baseR + wobble;
                        rings[g].SetPosition(i, center + new Vector3(
                            Mathf.Cos(angle) * radius, liftBase, Mathf.Sin(angle) * radius));
                    }
                    Tint(rings[g], g == 1 ? BerserkerGold : BerserkerCrimson,
                        fade * (rage ? 0.48f : 0.58f));
                }
                light.transform.position = center;
                light.intensity = fade * (rage ? 0.82f : 0.62f);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(rings[0], rings[1], rings[2], light);
        }

        // Durata in volo della palla di fuoco, identica a BoltRoutine.
        // La durata del volo deriva dalla distanza: la palla viaggia a velocità
        // costante e non accelera mai (vedi BoltRoutine, interpolazione lineare).
        public static float BoltTravelTime(Vector3 from, Vector3 to) =>
            Mathf.Clamp(Vector3.Distance(from, to) / BoltSpeed, 0.08f, 0.95f);

        private static bool PlayAuthoredFireball(Vector3 from, Vector3 to)
        {
            // BoltTravelTime is clamped to 0.08–0.95 s, so any distance under 3.84 units takes
            // 0.08 s and any beyond 45.6 takes 0.95 s; the speed of 48 holds only between those
            // distances.
            float travelTime = BoltTravelTime(from, to);
            Vector3 rawDelta = to - from;
            // The rotation faces the full 3D direction, unlike the berserker strikes which flatten
            // it; identity covers a zero-length shot.
            Quaternion rotation = rawDelta.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(rawDelta.normalized, Vector3.up)
                : Quaternion.identity;
            // The instance lives for the flight time plus 1.1 s, which leaves room for the impact
            // after arrival.
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/emberbolt/norns_vfx_fireball.prefab", from,
                rotation, travelTime + 1.1f);
            if (root == null) return false;
            FireballVfxController vfx = root.GetComponent<FireballVfxController>();
            if (vfx == null)
            {
                // A prefab without the controller is destroyed here with Destroy rather than Kill,
                // and the ember fallback then runs.
                UnityEngine.Object.Destroy(root);
                Plugin.Log.LogError("Prefab Fireball privo di FireballVfxController; uso fallback.");
                return false;
            }
            vfx.Initialize(from, to, travelTime);
            return true;
        }

        /// <summary>
        /// Shares the fireball controller but switches off the vanilla fire impact before
        /// Initialize, since the impact settings have to be in place when the flight starts.
        /// </summary>
        private static bool PlayAuthoredSpecializedBolt(FxKind kind, Vector3 from, Vector3 to)
        {
            string path = kind == FxKind.VoidBolt ? "assets/mod/vfx/abilities/specializedbolts/norns_vfx_voidbolt.prefab"
                : "assets/mod/vfx/abilities/specializedbolts/norns_vfx_bloodbolt.prefab";
            float travel = BoltTravelTime(from, to);
            Vector3 delta = to - from;
            Quaternion rotation = delta.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(delta.normalized, Vector3.up)
                : Quaternion.identity;
            GameObject root = VfxAssets.InstantiateLocal(path, from, rotation, travel + 1.1f);
            if (root == null) return false;
            FireballVfxController vfx = root.GetComponent<FireballVfxController>();
            if (vfx == null)
            {
                UnityEngine.Object.Destroy(root);
                return false;
            }
            vfx.UseVanillaFireImpact = false;
            vfx.Initialize(from, to, travel);
            return true;
        }

        /// <summary>
        /// Three nested orbs (core, body, halo) fly together with a trail and a light. When they
        /// arrive, the orbs are destroyed and the same light is handed to Explosion, which moves it
        /// and fades it out. The light is killed only after the explosion coroutine has finished.
        /// </summary>
        private static IEnumerator BoltRoutine(Vector3 from, Vector3 to)
        {
            GameObject core = NewOrb(EmberCore, 0.3f);
            GameObject body = NewOrb(Ember, 0.62f);
            GameObject halo = NewOrb(new Color(0.85f, 0.22f, 0.05f, 0.5f), 1.05f);

            TrailRenderer trail = core.AddComponent<TrailRenderer>();
            trail.material = Additive();
            trail.time = 0.35f;
            trail.startWidth = 0.62f;
            trail.endWidth = 0f;
            trail.startColor = Ember;
            trail.endColor = new Color(0.7f, 0.12f, 0f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            Light light = NewLight(from, Ember, 11f, 3f);

            // Same clamped time as the authored bolt, so both paths reach the target together; for
            // example 24 units gives 0.5 s.
            float duration = BoltTravelTime(from, to);
            float elapsed = 0f;
            // Interpolazione della posizione lineare dall'inizio alla fine
            // (niente Slerp o movimento fuori asse): velocità
            // esattamente costante e nessun sobbalzo nelle porzioni iniziale e
            // finale del volo.
            while (elapsed < duration)
            {
                float t = elapsed / duration;
                Vector3 pos = Vector3.Lerp(from, to, t);
                core.transform.position = pos;
                body.transform.position = pos;
                halo.transform.position = pos;
                light.transform.position = pos;
                // The body flickers by ±14 % at 47 rad/s, and the halo scales by 2 − flame, so it
                // shrinks while the body swells.
                float flame = 1f + 0.14f * Mathf.Sin(Time.time * 47f);
                body.transform.localScale = Vector3.one * 0.62f * flame;
                halo.transform.localScale = Vector3.one * 1.05f * (2f - flame);
                elapsed += Time.deltaTime;
                yield return null;
            }
            // The light is not destroyed here because the explosion still uses it.
            UnityEngine.Object.Destroy(core);
            UnityEngine.Object.Destroy(body);
            UnityEngine.Object.Destroy(halo);
            // Esplosione: burst vanilla del fuoco + sfera in espansione con schegge + luce che sfuma.
            Effects.InstantiateLocal("fx_fireball_staff_explosion", to, Quaternion.identity, 5f);
            SpellAudio.PlayFireballImpact(to);
            // Yielding an IEnumerator makes Unity run Explosion as a nested coroutine and wait for
            // it before the light is killed.
            yield return Explosion(to, light, Ember, EmberCore, 0.9f, 4.2f, 0.34f, 10);
            Kill(light);
        }

        /// <summary>
        /// A core orb swells from fromSize to toSize with an ease-out while its colour shifts from
        /// coreColor to color and its alpha falls to 0. Meanwhile shardCount cube shards fly out,
        /// spin and fall. The random generator is seeded with the centre's hash, so the same
        /// coordinates always produce the same shard pattern. An optional light is moved to the
        /// centre and faded from 6 to 0.
        /// </summary>
        private static IEnumerator Explosion(Vector3 center, Light light, Color color, Color coreColor,
            float fromSize, float toSize, float duration, int shardCount)
        {
            GameObject burst = NewOrb(coreColor, fromSize);
            burst.transform.position = center;
            if (light != null) light.transform.position = center;

            GameObject[] shards = new GameObject[shardCount];
            Vector3[] directions = new Vector3[shardCount];
            Vector3[] spins = new Vector3[shardCount];
            System.Random rnd = new System.Random(center.GetHashCode());
            for (int i = 0; i < shardCount; i++)
            {
                GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Collider collider = shard.GetComponent<Collider>();
                if (collider != null) UnityEngine.Object.Destroy(collider);
                MeshRenderer rend = shard.GetComponent<MeshRenderer>();
                // Each shard gets its own material copy so its alpha can fade independently; the
                // copy carries HideAndDontSave, so Kill destroys it.
                rend.material = new Material(Additive()) { hideFlags = HideFlags.HideAndDontSave };
                rend.sharedMaterial.color = coreColor;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                shard.transform.position = center;
                shard.transform.localScale = new Vector3(0.1f, 0.1f, 0.45f);
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float up = 0.15f + (float)rnd.NextDouble() * 0.75f;
                // Each direction is a random horizontal angle tilted 0.15–0.9 upward, normalised
                // and scaled to a speed factor of 0.6–1.15.
                directions[i] = new Vector3(Mathf.Cos(a), up, Mathf.Sin(a)).normalized
                    * (0.6f + (float)rnd.NextDouble() * 0.55f);
                // Next's upper bound is exclusive, so each spin axis gets −360 to 359 degrees over
                // the whole effect.
                spins[i] = new Vector3(rnd.Next(-360, 360), rnd.Next(-360, 360),
                    rnd.Next(-360, 360));
                shards[i] = shard;
            }

            float elapsed = 0f;
            while (elapsed < duration)
            {
                float k = elapsed / duration;
                float grow = 1f - (1f - k) * (1f - k);
                burst.transform.localScale = Vector3.one * Mathf.Lerp(fromSize, toSize, grow);
                Color c = Color.Lerp(coreColor, color, k);
                c.a = 1f - k;
                // This is the material instance that NewOrb already created for the burst, so
                // changing its colour leaves the shared material unchanged.
                burst.GetComponent<MeshRenderer>().material.color = c;

                for (int i = 0; i < shards.Length; i++)
                {
                    if (shards[i] == null) continue;
                    // Shards travel grow × toSize × 1.35 along their direction; with toSize 4.2
                    // that is 5.67 at the end, or about 3.4–6.5 units after the speed factor.
                    float travel = grow * toSize * 1.35f;
                    Vector3 offset = directions[i] * travel;
                    // The drop grows with k², reaching 3.2 units at the end.
                    offset.y -= 3.2f * k * k; // caduta
                    shards[i].transform.position = center + offset;
                    shards[i].transform.rotation = Quaternion.Euler(spins[i] * k);
                    Color sc = coreColor;
                    sc.a = 1f - k;
                    shards[i].GetComponent<MeshRenderer>().sharedMaterial.color = sc;
                }
                // The light runs from 6 down to 0 whatever intensity it had before.
                if (light != null) light.intensity = Mathf.Lerp(6f, 0f, k);
                elapsed += Time.deltaTime;
                yield return null;
            }
            foreach (GameObject shard in shards) Kill(shard);
            Kill(burst);
        }

        /// <summary>
        /// No controller is required; only a failed instantiation selects the vanilla nova
        /// fallback.
        /// </summary>
        private static bool PlayAuthoredFrostNova(Vector3 center)
        {
            // The nova is placed 8 cm above the ground under the centre.
            center = Effects.SurfacePoint(center) + Vector3.up * 0.08f;
            if (VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/frostnova/norns_vfx_frostnova.prefab", center,
                Quaternion.identity, 3.1f) == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows three vanilla ice effects plus a frost light over 0.58 s. The light is created at
        /// 3.2, but the first frame sets it to 4.2, and it then falls off with k².
        /// </summary>
        private static IEnumerator NovaRoutine(Vector3 center)
        {
            center.y += 0.15f;
            // Nova vanilla che si espande dal centro.
            Effects.InstantiateLocal("fx_fenring_icenova", center, Quaternion.identity, 6f);
            Effects.InstantiateLocal("fx_DvergerMage_Nova_ring", center, Quaternion.identity, 5f);
            Effects.InstantiateLocal("fx_DvergerMage_Ice_hit", center + Vector3.up * 0.65f, Quaternion.identity, 5f);
            Light light = NewLight(center, Frost, 14f, 3.2f);
            float elapsed = 0f;
            const float duration = 0.58f;
            while (elapsed < duration)
            {
                float k = elapsed / duration;
                light.intensity = Mathf.Lerp(4.2f, 0f, k * k);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(light);
        }

        private static bool PlayAuthoredArcLightning(Vector3 from, Vector3 to)
        {
            // The instance gets 1.35 s from InstantiateLocal; a prefab without
            // ArcLightningVfxController is killed and false starts the primitive arc.
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/arclightning/norns_vfx_arclightning.prefab",
                from, Quaternion.identity, 1.35f);
            if (root == null) return false;
            ArcLightningVfxController controller =
                root.GetComponent<ArcLightningVfxController>();
            if (controller == null) { Kill(root); return false; }
            controller.Initialize(from, to, 0f, 0);
            return true;
        }

        private static void PlayArcLightningCharge(Vector3 casterPosition, Vector3 castOrigin)
        {
            // The cast prefab is placed at the cast origin and destroyed if it lacks its
            // controller.
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/arclightning/norns_vfx_arclightning_cast.prefab",
                castOrigin, Quaternion.identity, 1.2f);
            if (root == null) return;
            if (root.GetComponent<ArcLightningChargeVfxController>() == null) Kill(root);
        }

        /// <summary>
        /// Two lines, a thin one and a wide one, are re-jittered every frame between the two points
        /// and fade over 0.26 s, while a vanilla chain-lightning hit plays at the target.
        /// </summary>
        private static IEnumerator ArcRoutine(Vector3 from, Vector3 to)
        {
            Effects.InstantiateLocal("fx_chainlightning_hit", to, Quaternion.identity, 4f);
            LineRenderer arc = NewLine(ArcSegments, Storm, 0.16f);
            LineRenderer glow = NewLine(ArcSegments, Storm, 0.42f);
            Light light = NewLight(to, Storm, 10f, 2.6f);

            float elapsed = 0f;
            const float duration = 0.26f;
            // Seminato fisso per evento: remoto e locale restano coerenti fotogramma per fotogramma.
            System.Random random = new System.Random(from.GetHashCode() ^ to.GetHashCode());
            while (elapsed < duration)
            {
                Jitter(arc, glow, from, to, random);
                float k = elapsed / duration;
                Tint(arc, Color.white, 1f - k);
                Tint(glow, Storm, (1f - k) * 0.55f);
                light.intensity = Mathf.Lerp(2.6f, 0f, k);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(arc, glow, light);
        }

        // Fulmine spezzato: ogni punto intermedio si sposta a caso sul piano
        // perpendicolare, con ampiezza massima a metà e nulla agli estremi.
        private static void Jitter(LineRenderer arc, LineRenderer glow, Vector3 from, Vector3 to,
            System.Random random)
        {
            // Offsets lie in the plane perpendicular to the bolt, along a horizontal side axis and
            // a lift axis. The amplitude is 9 % of the length, clamped to 0.15–1.3, so a 10-unit
            // arc gets 0.9 and a 20-unit arc hits the 1.3 cap. Shorter than 0.01, the lines are
            // left as they were.
            Vector3 direction = to - from;
            float length = direction.magnitude;
            if (length < 0.01f) return;
            direction /= length;
            Vector3 side = Vector3.Cross(direction, Vector3.up).normalized;
            // A vertical bolt makes the side axis zero, so world right is used instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            Vector3 lift = Vector3.Cross(side, direction);
            float amplitude = Mathf.Clamp(length * 0.09f, 0.15f, 1.3f);
            for (int i = 0; i < ArcSegments; i++)
            {
                float t = i / (float)(ArcSegments - 1);
                Vector3 point = Vector3.Lerp(from, to, t);
                float envelope = Mathf.Sin(t * Mathf.PI);
                // Each offset is uniform in ±amplitude times sin(tπ), so both endpoints stay
                // exactly on from and to.
                float sideOffset = ((float)random.NextDouble() - 0.5f) * 2f * amplitude * envelope;
                float liftOffset = ((float)random.NextDouble() - 0.5f) * 2f * amplitude * envelope;
                point += side * sideOffset + lift * liftOffset;
                arc.SetPosition(i, point);
                glow.SetPosition(i, point);
            }
        }

        /// <summary>
        /// The storm is placed 6 cm above the ground; it counts as success only with
        /// FallOfRagnarokStormVfxController present, and otherwise the instance is removed and the
        /// ring fallback runs.
        /// </summary>
        private static bool PlayAuthoredFireRainStart(Vector3 center)
        {
            center = Effects.SurfacePoint(center) + Vector3.up * 0.06f;
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/fallofragnarok/norns_vfx_fallofragnarok_storm.prefab", center,
                Quaternion.identity, 6.83f);
            if (root == null) return false;
            if (root.GetComponent<FallOfRagnarokStormVfxController>() != null) return true;
            Kill(root);
            return false;
        }

        /// <summary>
        /// The bolt prefab is spawned at the sky point, and its controller flies it to the ground
        /// over MageClass.FireRainBoltTravelTime, the same time the fallback uses.
        /// </summary>
        private static bool PlayAuthoredFireRainBolt(Vector3 ground, Vector3 sky)
        {
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/fallofragnarok/norns_vfx_fallofragnarok_bolt.prefab", sky,
                Quaternion.identity, 1.62f);
            if (root == null) return false;
            FallOfRagnarokBoltVfxController vfx =
                root.GetComponent<FallOfRagnarokBoltVfxController>();
            if (vfx == null) { Kill(root); return false; }
            vfx.Initialize(sky, ground, MageClass.FireRainBoltTravelTime);
            return true;
        }

        /// <summary>
        /// The vanilla staff explosion is added only when the authored impact has its controller,
        /// because the fallback spawns its own copy.
        /// </summary>
        private static bool PlayAuthoredFireRainImpact(Vector3 center)
        {
            center = Effects.SurfacePoint(center) + Vector3.up * 0.08f;
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/fallofragnarok/norns_vfx_fallofragnarok_impact.prefab", center,
                Quaternion.identity, 2.7f);
            if (root == null) return false;
            if (root.GetComponent<FallOfRagnarokImpactVfxController>() == null)
            {
                Kill(root);
                return false;
            }
            Effects.InstantiateLocal("fx_fireball_staff_explosion", center,
                Quaternion.identity, 4f);
            return true;
        }

        /// <summary>
        /// Draws the fire rain area for MageClass.FireRainDuration: an outer ring at
        /// FireRainRadius, an inner ring of 7.2 and twelve embers rising and falling in a loop. The
        /// fixed seed gives every client the same ember layout. Everything fades in over 0.28 s and
        /// out over the last 0.55 s.
        /// </summary>
        private static IEnumerator FireRainStartRoutine(Vector3 center)
        {
            center.y += 0.12f;
            Effects.InstantiateLocal("fx_Fader_Fissure_Prespawn", center, Quaternion.identity, 6.13f);
            LineRenderer outer = NewLine(72, Ember, 0.2f);
            LineRenderer inner = NewLine(56, EmberCore, 0.08f);
            SetCircle(outer, center, MageClass.FireRainRadius, 72);
            SetCircle(inner, center, 7.2f, 56);
            GameObject[] embers = new GameObject[12];
            Vector3[] seeds = new Vector3[12];
            System.Random rnd = new System.Random(9031);
            for (int i = 0; i < embers.Length; i++)
            {
                embers[i] = NewOrb(i % 3 == 0 ? EmberCore : Ember, 0.09f + (i % 4) * 0.025f);
                // Each seed stores a start angle, a rise phase from 0 to 1, and an orbit radius
                // from 1.5 to 9.5.
                seeds[i] = new Vector3((float)rnd.NextDouble() * Mathf.PI * 2f,
                    (float)rnd.NextDouble(), 1.5f + (float)rnd.NextDouble() * 8f);
            }
            Light light = NewLight(center + Vector3.up * 2f, Ember, 24f, 1.5f);
            float elapsed = 0f;
            while (elapsed < MageClass.FireRainDuration)
            {
                float appear = Mathf.Clamp01(elapsed / 0.28f);
                float leave = Mathf.Clamp01((MageClass.FireRainDuration - elapsed) / 0.55f);
                float fade = appear * leave;
                float glow = 0.76f + Mathf.Sin(elapsed * 4.5f) * 0.18f;
                Tint(outer, Ember, fade * glow);
                Tint(inner, EmberCore, fade * (0.25f + Mathf.Sin(elapsed * 2.9f) * 0.1f));
                for (int i = 0; i < embers.Length; i++)
                {
                    // Repeat wraps the rise back to 0, so an ember that reaches 4.2 units up
                    // returns to the ground and climbs again; it also shrinks as it rises.
                    float rise = Mathf.Repeat(seeds[i].y + elapsed * (0.34f + i * 0.009f), 1f);
                    float angle = seeds[i].x + elapsed * (0.16f + i * 0.006f);
                    float radius = seeds[i].z;
                    embers[i].transform.position = center + new Vector3(Mathf.Cos(angle), 0f,
                        Mathf.Sin(angle)) * radius + Vector3.up * (0.08f + rise * 4.2f);
                    embers[i].transform.localScale = Vector3.one
                        * (0.07f + (1f - rise) * 0.1f) * fade;
                }
                light.intensity = fade * (1.1f + Mathf.Sin(elapsed * 5.2f) * 0.35f);
                elapsed += Time.deltaTime;
                yield return null;
            }
            foreach (GameObject ember in embers) Kill(ember);
            Kill(outer, inner, light);
        }

        /// <summary>
        /// A fiery orb falls from the sky point to 0.16 above the ground with t² easing, so it
        /// speeds up as it falls. A ring at FireRainImpactRadius marks the landing spot and
        /// brightens from 0.1 to 0.58 alpha. There is no impact here; the impact is a separate
        /// event.
        /// </summary>
        private static IEnumerator FireRainBoltRoutine(Vector3 ground, Vector3 sky)
        {
            GameObject core = NewOrb(EmberCore, 0.22f);
            GameObject body = NewOrb(Ember, 0.52f);
            GameObject glow = NewOrb(new Color(1f, 0.26f, 0.04f, 0.42f), 1.05f);
            TrailRenderer trail = body.AddComponent<TrailRenderer>();
            trail.material = Additive();
            trail.time = 0.52f;
            trail.startWidth = 0.86f;
            trail.endWidth = 0f;
            trail.startColor = EmberCore;
            trail.endColor = new Color(0.7f, 0.08f, 0f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            LineRenderer marker = NewLine(40, Ember, 0.1f);
            SetCircle(marker, ground + Vector3.up * 0.1f, MageClass.FireRainImpactRadius, 40);
            Light light = NewLight(sky, Ember, 9f, 2.3f);
            float elapsed = 0f;
            // This const assignment works only because MageClass.FireRainBoltTravelTime is itself
            // a compile-time constant.
            const float duration = MageClass.FireRainBoltTravelTime;
            while (elapsed < duration)
            {
                float t = elapsed / duration;
                float eased = t * t;
                Vector3 position = Vector3.Lerp(sky, ground + Vector3.up * 0.16f, eased);
                core.transform.position = position;
                body.transform.position = position;
                glow.transform.position = position;
                light.transform.position = position;
                // The flicker phase is offset by sky.x, so bolts falling at the same time do not
                // pulse in step.
                float flame = 1f + Mathf.Sin(Time.time * 43f + sky.x) * 0.13f;
                body.transform.localScale = Vector3.one * 0.52f * flame;
                glow.transform.localScale = Vector3.one * 1.05f * (2f - flame);
                Tint(marker, Ember, 0.1f + t * 0.48f);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(core, body, glow, marker, light);
        }

        /// <summary>
        /// A shock ring, an inner rim, a flash orb and a light expand over 0.38 s. A smaller
        /// lightless Explosion runs in parallel as its own coroutine and is not awaited here.
        /// </summary>
        private static IEnumerator FireRainImpactRoutine(Vector3 center)
        {
            center.y += 0.15f;
            Effects.InstantiateLocal("fx_fireball_staff_explosion", center,
                Quaternion.identity, 4f);
            LineRenderer shock = NewLine(44, Ember, 0.28f);
            LineRenderer rim = NewLine(44, EmberCore, 0.11f);
            GameObject flash = NewOrb(EmberCore, 0.75f);
            flash.transform.position = center + Vector3.up * 0.2f;
            Light light = NewLight(center, Ember, 11f, 3.2f);
            Plugin.Instance.StartCoroutine(Explosion(center + Vector3.up * 0.35f, null,
                Ember, EmberCore, 0.3f, 2.35f, 0.46f, 8));
            const float duration = 0.38f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                float t = elapsed / duration;
                // Ease-out: halfway through, the shock ring has covered 75 % of the way to
                // FireRainImpactRadius.
                float eased = 1f - (1f - t) * (1f - t);
                SetCircle(shock, center, Mathf.Lerp(0.35f, MageClass.FireRainImpactRadius, eased), 44);
                SetCircle(rim, center, Mathf.Lerp(0.22f, 2.496f, eased), 44);
                float fade = (1f - t);
                Tint(shock, Ember, fade * 0.78f);
                Tint(rim, EmberCore, fade * 0.84f);
                flash.transform.localScale = Vector3.one * Mathf.Lerp(0.75f, 2.3f, eased);
                Color flashColor = EmberCore;
                flashColor.a = 1f - eased;
                flash.GetComponent<MeshRenderer>().material.color = flashColor;
                light.intensity = Mathf.Lerp(3.2f, 0f, t);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(shock, rim, flash, light);
        }

        /// <summary>
        /// The cast prefab is placed at the cast origin with a 1.45 s lifetime; the position is set
        /// again after creation, and the returned object is not checked for a controller.
        /// </summary>
        private static void PlayFireballCharge(Vector3 casterPosition, Vector3 castOrigin)
        {
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/emberbolt/norns_vfx_fireball_cast.prefab", castOrigin,
                Quaternion.identity, 1.45f);
            if (root == null) return;
            root.transform.position = castOrigin;
        }

        private static void PlaySpecializedBoltCharge(FxKind kind, Vector3 casterPosition,
            Vector3 castOrigin)
        {
            // VoidBoltCharge picks the void cast prefab; any other kind that reaches this method
            // gets the blood cast prefab.
            string path = kind == FxKind.VoidBoltCharge ? "assets/mod/vfx/abilities/specializedbolts/norns_vfx_voidbolt_cast.prefab"
                : "assets/mod/vfx/abilities/specializedbolts/norns_vfx_bloodbolt_cast.prefab";
            GameObject root = VfxAssets.InstantiateLocal(path, castOrigin, Quaternion.identity,
                1.45f);
            if (root != null) root.transform.position = castOrigin;
        }

        /// <summary>
        /// The same blink prefab plays at both ends, 0.55 above each point, both facing the
        /// direction of travel; a jump shorter than 0.1 units uses identity.
        /// </summary>
        private static void PlayAuthoredVoidBlink(Vector3 departure, Vector3 arrival)
        {
            Vector3 direction = arrival - departure;
            Quaternion rotation = direction.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(direction.normalized, Vector3.up)
                : Quaternion.identity;
            VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/voidmage/norns_vfx_voidblink.prefab",
                departure + Vector3.up * 0.55f, rotation, 1.2f);
            VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/voidmage/norns_vfx_voidblink.prefab",
                arrival + Vector3.up * 0.55f, rotation, 1.2f);
        }

        private static void PlayAuthoredVoidRift(Vector3 start, Vector3 end)
        {
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/voidmage/norns_vfx_voidrift.prefab",
                start, Quaternion.identity, 6.6f);
            // Null-conditional calls make a missing prefab or controller a silent no-op, with no
            // fallback.
            root?.GetComponent<VoidRiftVfxController>()?.Initialize(start, end);
        }

        private static bool PlayAuthoredWitherBolt(Vector3 from, Vector3 to)
        {
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/necromancer/norns_vfx_witherbolt.prefab",
                from, Quaternion.identity, 6f);
            // If the instance is null the controller is null too, and Kill ignores null entries,
            // so both failures end in the ember bolt fallback.
            FireballVfxController controller = root?.GetComponent<FireballVfxController>();
            if (controller == null) { Kill(root); return false; }
            controller.Initialize(from, to, BoltTravelTime(from, to));
            return true;
        }

        /// <summary>
        /// Shared by all necromancer effects: the prefab is placed 8 cm above the ground under the
        /// point and lives for the given time.
        /// </summary>
        private static void PlayAuthoredNecromancer(string path, Vector3 center, float lifetime)
        {
            Vector3 surface = Effects.SurfacePoint(center) + Vector3.up * 0.08f;
            VfxAssets.InstantiateLocal(path, surface, Quaternion.identity, lifetime);
        }

        private static void PlayNecromancerCharge(Vector3 castOrigin)
        {
            VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/necromancer/norns_vfx_necromancer_cast.prefab",
                castOrigin, Quaternion.identity, 3.5f);
        }

        /// <summary>
        /// The instance is created at the origin, and the controller receives both the origin and
        /// the aim point.
        /// </summary>
        private static void PlayAuthoredHemorrhage(Vector3 origin, Vector3 aim)
        {
            VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/bloodmage/norns_vfx_hemorrhage.prefab",
                origin, Quaternion.identity, 3f)
                ?.GetComponent<HemorrhageVfxController>()
                ?.Initialize(origin, aim);
        }

        private static void PlayAuthoredSanguineChains(Vector3 origin, Vector3 caster)
        {
            VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/bloodmage/norns_vfx_sanguinechains.prefab",
                origin, Quaternion.identity, 5.7f)
                ?.GetComponent<SanguineChainsVfxController>()
                ?.Initialize(origin, caster);
        }

        /// <summary>
        /// Unlike Rupture, the bulwark is placed at the raw point without snapping to the surface.
        /// </summary>
        private static void PlayAuthoredCrimsonBulwark(Vector3 center)
        {
            VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/bloodmage/norns_vfx_crimsonbulwark.prefab",
                center, Quaternion.identity, 21.5f)
                ?.GetComponent<CrimsonBulwarkVfxController>()
                ?.Initialize(center);
        }

        private static void PlayAuthoredRupture(Vector3 center)
        {
            center = Effects.SurfacePoint(center) + Vector3.up * 0.10f;
            VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/bloodmage/norns_vfx_rupture.prefab", center,
                Quaternion.identity, 3.2f)
                ?.GetComponent<RuptureVfxController>()
                ?.Initialize(center);
        }

        /// <summary>
        /// Only RuptureCharge selects the rupture cast; every other kind sent here shows the
        /// sanguine chains cast.
        /// </summary>
        private static void PlayBloodMageCharge(FxKind kind, Vector3 castOrigin)
        {
            VfxAssets.InstantiateLocal(kind == FxKind.RuptureCharge
                    ? "assets/mod/vfx/abilities/bloodmage/norns_vfx_rupture_cast.prefab"
                    : "assets/mod/vfx/abilities/bloodmage/norns_vfx_sanguinechains_cast.prefab",
                castOrigin, Quaternion.identity, 3f);
        }

        private static void PlayAuthoredTimeDilation(Vector3 center)
        {
            VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/voidmage/norns_vfx_timedilation.prefab",
                center, Quaternion.identity, 11f);
        }

        /// <summary>
        /// TimeDilationCharge and VoidRiftCharge have their own casts; any other kind, including
        /// VoidPortalCharge, falls to the portal cast.
        /// </summary>
        private static void PlayVoidMageCharge(FxKind kind, Vector3 castOrigin)
        {
            string path;
            switch (kind)
            {
                case FxKind.TimeDilationCharge:
                    path = "assets/mod/vfx/abilities/voidmage/norns_vfx_timedilation_cast.prefab";
                    break;
                case FxKind.VoidRiftCharge:
                    path = "assets/mod/vfx/abilities/voidmage/norns_vfx_voidrift_cast.prefab";
                    break;
                default:
                    path = "assets/mod/vfx/abilities/voidmage/norns_vfx_voidportal_cast.prefab";
                    break;
            }
            VfxAssets.InstantiateLocal(path, castOrigin, Quaternion.identity, 3f);
        }

        /// <summary>
        /// Unlike most authored methods, this one succeeds even when the prefab has no
        /// BlackHoleVfxController. When the controller exists, its active time comes from
        /// BlackHoleDuration and 1.2 s of residual fade is added.
        /// </summary>
        private static bool PlayAuthoredBlackHole(Vector3 center)
        {
            center = Effects.SurfacePoint(center) + Vector3.up * 0.06f;
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/blackhole/norns_vfx_blackhole.prefab",
                center, Quaternion.identity, 7.5f);
            if (root == null) return false;
            BlackHoleVfxController vfx = root.GetComponent<BlackHoleVfxController>();
            if (vfx != null)
            {
                vfx.ActiveDuration = MageSpecializations.BlackHoleDuration;
                vfx.ResidualDuration = 1.2f;
            }
            return true;
        }

        private static void PlayBlackHoleCharge(Vector3 casterPosition, Vector3 castOrigin)
        {
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/blackhole/norns_vfx_blackhole_cast.prefab",
                castOrigin, Quaternion.identity, 2.1f);
            if (root == null) return;
            root.transform.position = castOrigin;
        }

        /// <summary>
        /// The controller's radius, pulse count and interval come from the specialization's blood
        /// rite settings; without the controller the instance is killed and the vein fallback runs.
        /// </summary>
        private static bool PlayAuthoredBloodHarvest(Vector3 center)
        {
            center = Effects.SurfacePoint(center) + Vector3.up * 0.045f;
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/bloodharvest/norns_vfx_bloodharvest.prefab",
                center, Quaternion.identity, 4.15f);
            if (root == null) return false;
            BloodHarvestVfxController vfx = root.GetComponent<BloodHarvestVfxController>();
            if (vfx == null)
            {
                Kill(root);
                return false;
            }
            vfx.Radius = MageSpecializations.BloodRiteRadius;
            vfx.PulseCount = MageSpecializations.BloodRitePulses;
            vfx.PulseInterval = MageSpecializations.BloodRiteInterval;
            return true;
        }

        private static void PlayBloodHarvestCharge(Vector3 casterPosition, Vector3 castOrigin)
        {
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/bloodharvest/norns_vfx_bloodharvest_cast.prefab",
                castOrigin, Quaternion.identity, 1.65f);
            if (root == null) return;
            if (root.GetComponent<BloodHarvestChargeVfxController>() == null) Kill(root);
        }

        // Orb oscuro sospeso sopra un disco scuro a terra, con spirali e particelle
        // porpora che cadono verso il centro.
        private static IEnumerator BlackHoleRoutine(Vector3 center)
        {
            // The whole effect sits on a ground point 6 cm up; the suspended well and the top of
            // the spirals are 2.25 above it.
            center = Effects.SurfacePoint(center) + Vector3.up * 0.06f;
            // Both shapes are opaque near-black, because additive blending could never darken the
            // scene.
            GameObject field = NewOpaqueOrb(new Color(0.002f, 0.004f, 0.009f, 1f), 0.2f);
            field.name = "norns_gravity_field";
            GameObject well = NewOpaqueOrb(new Color(0.001f, 0.001f, 0.003f, 1f), 0.2f);
            well.name = "norns_suspended_singularity";
            LineRenderer rim = NewLine(97, new Color(0.72f, 0.24f, 1f), 0.12f);
            const int arms = 5;
            LineRenderer[] spirals = new LineRenderer[arms];
            for (int a = 0; a < arms; a++)
            {
                spirals[a] = NewLine(97, a % 2 == 0 ? new Color(0.68f, 0.2f, 1f)
                        : new Color(0.3f, 0.06f, 0.72f), 0.06f);
                // Each spiral is thin at its outer start and widens to 0.22 where it meets the
                // well.
                spirals[a].endWidth = 0.22f;
            }
            GameObject[] motes = new GameObject[15];
            Vector3[] seeds = new Vector3[15];
            // A fixed seed gives every client the same mote layout.
            System.Random rnd = new System.Random(7731);
            for (int mote = 0; mote < motes.Length; mote++)
            {
                motes[mote] = NewOrb(mote % 3 == 0 ? new Color(0.92f, 0.62f, 1f, 0.88f)
                    : new Color(0.54f, 0.16f, 0.94f, 0.76f), 0.06f + (mote % 4) * 0.018f);
                // Anello largo sotto il bordo e caduta continua verso un raggio piccolo.
                seeds[mote] = new Vector3((float)rnd.NextDouble() * Mathf.PI * 2f,
                    4.2f + (float)rnd.NextDouble() * 3.2f,
                    (float)rnd.NextDouble());
            }
            Light light = NewLight(center + Vector3.up * 2.25f,
                new Color(0.48f, 0.14f, 0.86f), 8f, 0.72f);
            float elapsed = 0f;
            const float duration = MageSpecializations.BlackHoleDuration;
            while (elapsed < duration)
            {
                float intro = Mathf.Clamp01(elapsed / 0.35f);
                float leave = Mathf.Clamp01((duration - elapsed) / 0.65f);
                float appear = intro * leave;
                float smoothIntro = Mathf.SmoothStep(0f, 1f, intro);
                // The disc radius eases up to 2.75 over 0.35 s and shrinks to 4 % during the last
                // 0.65 s; at 0.175 s SmoothStep gives 0.5, so the radius is 1.375.
                float radius = 2.75f * smoothIntro
                    * Mathf.Lerp(0.04f, 1f, leave);
                // The suspended well eases up to a radius of 0.43 and shrinks to 18 % at the end;
                // the purple rim circles it at 1.16 times that radius.
                float eventRadius = 0.43f * smoothIntro
                    * Mathf.Lerp(0.18f, 1f, leave);
                field.transform.position = center - Vector3.up * 0.035f;
                // The field is a sphere flattened to 0.035 units high, so it reads as a dark disc
                // on the ground.
                field.transform.localScale = new Vector3(radius * 2f, 0.035f, radius * 2f);
                well.transform.position = center + Vector3.up * 2.25f;
                well.transform.localScale = Vector3.one * eventRadius * 2f;
                SetCircle(rim, center + Vector3.up * 2.25f, eventRadius * 1.16f, rim.positionCount);
                Tint(rim, new Color(0.78f, 0.34f, 1f), appear * 0.88f);
                for (int a = 0; a < arms; a++)
                {
                    LineRenderer line = spirals[a];
                    float turn = a * Mathf.PI * 2f / arms;
                    for (int i = 0; i < line.positionCount; i++)
                    {
                        float t = (float)i / (line.positionCount - 1);
                        // Each arm runs from 8.2 out on the ground into 0.62 times the well
                        // radius. With t², half of the points lie in the outer quarter of that
                        // distance, so the curve tightens sharply near the well.
                        float distance = Mathf.Lerp(8.2f, eventRadius * 0.62f, t * t)
                            * smoothIntro;
                        float angle = turn + t * Mathf.PI * 3.6f + elapsed * (0.72f + a * 0.021f);
                        // Lift rises from 0.08 to the well height of 2.25, with an extra bulge of
                        // up to 0.34 in the middle.
                        float lift = Mathf.Lerp(0.08f, 2.25f,
                            Mathf.SmoothStep(0f, 1f, t)) + Mathf.Sin(t * Mathf.PI) * 0.34f;
                        line.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * distance,
                            lift, Mathf.Sin(angle) * distance));
                    }
                    // The start colour is the dim outer tint and the end colour the bright core,
                    // so each arm brightens toward the well.
                    Color outer = a % 2 == 0 ? new Color(0.46f, 0.1f, 0.88f, appear * 0.48f)
                        : new Color(0.2f, 0.035f, 0.58f, appear * 0.38f);
                    Color core = new Color(0.9f, 0.58f, 1f, appear * 0.9f);
                    line.startColor = outer;
                    line.endColor = core;
                }
                for (int mote = 0; mote < motes.Length; mote++)
                {
                    // rise wraps from 0 to 1. Each mote moves from its seeded distance of 4.2–7.4
                    // in to 0.45 times the well radius, and from 0.1 up to 2.25, so it spirals
                    // into the well and then starts again outside.
                    float rise = Mathf.Repeat(seeds[mote].z
                        + elapsed * (0.34f + mote * 0.005f), 1f);
                    float distance = Mathf.Lerp(seeds[mote].y, eventRadius * 0.45f,
                        rise * rise);
                    float angle = seeds[mote].x + elapsed * (1.15f + mote * 0.012f)
                        + rise * 6.2f;
                    motes[mote].transform.position = center + new Vector3(
                        Mathf.Cos(angle) * distance,
                        Mathf.Lerp(0.1f, 2.25f, rise) + Mathf.Sin(angle * 1.7f + mote) * 0.12f,
                        Mathf.Sin(angle) * distance);
                    motes[mote].transform.localScale = Vector3.one * (0.04f + (1f - rise) * 0.08f)
                        * appear;
                }
                light.intensity = appear * (0.62f + Mathf.Sin(elapsed * 3.5f) * 0.1f);
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(field, well, rim, light);
            foreach (LineRenderer line in spirals) Kill(line);
            foreach (GameObject mote in motes) Kill(mote);
        }

        // Raccolta: una linea per ogni bersaglio trovato all'inizio, che pulsa
        // insieme a cuore e pozza.
        private static IEnumerator BloodHarvestRoutine(Vector3 center)
        {
            // A beating heart orb hovers 1 above the centre over a 4.7-radius blood pool, and a
            // vein links it to each enemy, for 3.47 s. The enemy list is taken once at the start
            // and never refreshed.
            center = Effects.SurfacePoint(center) + Vector3.up * 0.035f;
            const int maximumTargets = 14;
            const int segmentCount = 13;
            const float duration = 3.47f;

            List<Character> targets = Effects.EnemiesInRange(center, MageSpecializations.BloodRiteRadius, null);
            // Only the first 14 enemies, in the order EnemiesInRange returns them, get a vein.
            if (targets.Count > maximumTargets)
                targets.RemoveRange(maximumTargets, targets.Count - maximumTargets);
            LineRenderer[] veins = new LineRenderer[targets.Count];
            for (int v = 0; v < veins.Length; v++)
            {
                veins[v] = NewLine(segmentCount, v % 3 == 0
                    ? new Color(1f, 0.18f, 0.16f) : new Color(0.52f, 0.015f, 0.025f),
                    v % 3 == 0 ? 0.1f : 0.065f);
            }
            GameObject heart = NewOrb(new Color(0.92f, 0.04f, 0.08f, 0.78f), 0.45f);
            LineRenderer[] pool = NewBloodPool(center, 4.7f);
            Light light = NewLight(center + Vector3.up, new Color(0.72f, 0.03f, 0.05f), 9f, 1.4f);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                float fadeOut = Mathf.Clamp01((duration - elapsed) / 0.45f);
                // Battito: un picco stretto ogni 1,36 s, poi quiete.
                float beat = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(elapsed * Mathf.PI / 0.68f)), 5f);
                Vector3 heartCenter = center + Vector3.up * (1f + beat * 0.1f);
                heart.transform.position = heartCenter;
                // The heart shrinks with fadeOut during the last 0.45 s, while beats lift it by up
                // to 0.1 and grow it by up to 0.24.
                heart.transform.localScale = Vector3.one * (0.34f + beat * 0.24f) * fadeOut;
                float appear = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.38f));
                for (int b = 0; b < pool.Length; b++)
                {
                    Color poolColor = b % 4 == 0 ? new Color(0.66f, 0.008f, 0.012f)
                        : new Color(0.4f, 0.002f, 0.006f);
                    Tint(pool[b], poolColor, appear * fadeOut * (0.82f + beat * 0.12f));
                }
                for (int v = 0; v < veins.Length; v++)
                {
                    // Unity's null check also catches enemies destroyed since the start; their
                    // vein goes transparent but stays allocated until the end.
                    if (targets[v] == null || targets[v].IsDead())
                    {
                        Tint(veins[v], Color.red, 0f);
                        continue;
                    }
                    Vector3 victim = targets[v].GetCenterPoint();
                    Vector3 axis = (heartCenter - victim).normalized;
                    // For an enemy straight above or below the heart this cross product is zero,
                    // and the vein draws straight without its wiggle.
                    Vector3 perpendicular = Vector3.Cross(axis, Vector3.up);
                    for (int i = 0; i < veins[v].positionCount; i++)
                    {
                        float t = (float)i / (veins[v].positionCount - 1);
                        Vector3 point = Vector3.Lerp(victim, heartCenter, t);
                        // The wiggle has an amplitude of 0.1, is zero at both ends by sin(tπ), and
                        // is phase-shifted by the vein index so the veins do not move in unison.
                        point += perpendicular
                            * Mathf.Sin(t * Mathf.PI * 4f + elapsed * 7f + v) * 0.1f
                            * Mathf.Sin(t * Mathf.PI);
                        veins[v].SetPosition(i, point);
                    }
                    Color veinColor = v % 3 == 0 ? new Color(1f, 0.15f, 0.13f)
                        : new Color(0.55f, 0.02f, 0.03f);
                    Tint(veins[v], veinColor, fadeOut * (0.42f + beat * 0.48f));
                }
                light.intensity = fadeOut * (0.65f + beat * 1.35f);
                elapsed += Time.deltaTime;
                yield return null;
            }
            foreach (LineRenderer vein in veins) Kill(vein);
            foreach (LineRenderer blood in pool) Kill(blood);
            Kill(heart, light);
        }

        // Earthshatter: la colonna segue il caster e si chiude quando arriva
        // a 1,1 m dal punto d'impatto.
        private static IEnumerator EarthshatterDiveRoutine(Vector3 position, Vector3 target)
        {
            // Only a player within 7 units of the event can carry the column; if there is none,
            // the routine ends before creating anything.
            Transform anchor = NearestPlayerAnchor(position, 7f);
            if (anchor == null) yield break;
            Vector3 surface = Effects.SurfacePoint(target) + Vector3.up * 0.08f;
            LineRenderer glow = NewLine(28, BerserkerCrimson, 0.68f);
            LineRenderer core = NewLine(28, BerserkerGold, 0.2f);
            LineRenderer lowerRing = NewLine(49, BerserkerCrimson, 0.2f);
            LineRenderer targetRing = NewLine(49, BerserkerGold, 0.07f);
            SetCircle(lowerRing, surface, 2.2f, 49);
            SetCircle(targetRing, surface + Vector3.up * 0.025f, 1.55f, 49);
            GameObject head = NewOrb(new Color(1f, 0.34f, 0.04f, 0.78f), 1.25f);
            Light light = NewLight(anchor.position + Vector3.up, BerserkerCrimson, 12f, 3.2f);
            GameObject[] sparks = new GameObject[10];
            for (int i = 0; i < sparks.Length; i++)
            {
                sparks[i] = NewOrb(i % 3 == 0 ? BerserkerGold : BerserkerCrimson,
                    0.08f + (i % 4) * 0.025f);
            }
            float elapsed = 0f;
            const float duration = 2.2f;
            // The loop ends after 2.2 s, when the player object is gone, or once the player comes
            // within 1.1 of the target; the 0.08 s guard still shows the column briefly when the
            // caster starts close to the target.
            while (elapsed < duration && anchor != null)
            {
                Vector3 bottom = anchor.position + Vector3.up * 0.92f;
                float appearance = Mathf.Clamp01(elapsed / 0.08f);
                float flicker = 0.9f + Mathf.Sin(elapsed * 22f) * 0.1f;
                for (int i = 0; i < 28; i++)
                {
                    float t = i / 27f;
                    float angle = elapsed * 11f + t * Mathf.PI * 5f;
                    float radius = Mathf.Sin(t * Mathf.PI) * 0.2f;
                    // The column rises 6.5 above a point 0.92 over the player; its spiral radius
                    // is zero at both ends and at most 0.2 in the middle.
                    Vector3 local = new Vector3(Mathf.Cos(angle) * radius,
                        t * 6.5f, Mathf.Sin(angle) * radius);
                    glow.SetPosition(i, bottom + local);
                    core.SetPosition(i, bottom + local * 0.72f);
                }
                Tint(glow, BerserkerCrimson, appearance * (0.72f + flicker * 0.2f));
                Tint(core, BerserkerGold, appearance);
                Tint(lowerRing, BerserkerCrimson, appearance * (0.58f + flicker * 0.2f));
                Tint(targetRing, BerserkerGold, appearance * 0.92f);
                head.transform.position = bottom;
                head.transform.localScale = Vector3.one * (1.15f * flicker);
                light.transform.position = bottom;
                light.intensity = appearance * (2.6f + flicker);
                for (int i = 0; i < sparks.Length; i++)
                {
                    // Each spark loops its phase from 0 to 1, climbing 3.6 and widening from 0.18
                    // to 0.76 while it shrinks.
                    float phase = Mathf.Repeat(elapsed * (1.8f + i * 0.07f) + i * 0.17f, 1f);
                    float angle = i * 2.399f + elapsed * (i % 2 == 0 ? 5f : -4f);
                    float radius = 0.18f + phase * 0.58f;
                    sparks[i].transform.position = bottom + new Vector3(
                        Mathf.Cos(angle) * radius, phase * 3.6f, Mathf.Sin(angle) * radius);
                    sparks[i].transform.localScale = Vector3.one
                        * (0.05f + (1f - phase) * 0.16f) * appearance;
                }
                if (Vector3.Distance(anchor.position, surface) < 1.1f && elapsed > 0.08f)
                    break;
                elapsed += Time.deltaTime;
                yield return null;
            }
            foreach (GameObject spark in sparks) Kill(spark);
            Kill(glow, core, lowerRing, targetRing, head, light);
        }

        // Impatto finale unico: onda corta, pietre, spaccatura e anello di terra.
        private static IEnumerator EarthshatterExplosionRoutine(Vector3 position)
        {
            // One ground impact plays for 1.05 s. A shock ring pair expands to EarthshatterRadius,
            // fourteen cracks open outward, twenty stone shards fly out and fall, and a flattened
            // glow disc widens. The fixed seed makes cracks and shards identical on every client.
            const int blades = 14;
            const int segments = 9;
            Vector3 center = Effects.SurfacePoint(position) + Vector3.up * 0.07f;
            Effects.InstantiateLocal("fx_goblinking_meteor_hit", center,
                Quaternion.identity, 6f);
            LineRenderer[] shock =
            {
                NewLine(81, new Color(0.94f, 0.16f, 0.035f), 0.52f),
                NewLine(81, new Color(1f, 0.72f, 0.16f), 0.11f)
            };
            GameObject core = NewOrb(new Color(1f, 0.48f, 0.08f, 0.72f), 1f);
            Light light = NewLight(center + Vector3.up * 0.35f,
                new Color(0.94f, 0.16f, 0.035f), 13f, 0f);
            LineRenderer[] rupture = new LineRenderer[blades];
            Vector3[][] ruptureSteps = new Vector3[blades][];
            System.Random rnd = new System.Random(7319);
            for (int b = 0; b < blades; b++)
            {
                rupture[b] = NewLine(segments, b % 4 == 0
                    ? new Color(1f, 0.72f, 0.16f)
                    : new Color(0.94f, 0.16f, 0.035f),
                    b % 3 == 0 ? 0.16f : 0.11f);
                ruptureSteps[b] = new Vector3[segments];
                // The cracks are spaced evenly around the circle, each turned by up to ±0.11 rad.
                float angle = b * Mathf.PI * 2f / blades + ((float)rnd.NextDouble() - 0.5f) * 0.22f;
                // Each crack reaches 58–98 % of EarthshatterRadius.
                float radius = BerserkerSpecializations.EarthshatterRadius * (0.58f + (float)rnd.NextDouble() * 0.4f);
                for (int i = 0; i < segments; i++)
                {
                    float t = (float)i / (segments - 1);
                    float curve = Mathf.Sin(i * 2.13f + b) * 0.12f
                        + ((float)rnd.NextDouble() - 0.5f) * 0.08f;
                    float pointAngle = angle + curve;
                    Vector3 distant = center + new Vector3(Mathf.Cos(pointAngle), 0f,
                        Mathf.Sin(pointAngle)) * (radius * t);
                    // Every crack point is precomputed on the terrain 5.5 cm up, so the animation
                    // only reveals points and never samples the surface again.
                    ruptureSteps[b][i] = Effects.SurfacePoint(distant) + Vector3.up * 0.055f;
                    // All points start at the centre, so each crack is collapsed until the
                    // animation reveals it.
                    rupture[b].SetPosition(i, center);
                }
            }
            GameObject[] shards = new GameObject[20];
            Vector3[] shardDirections = new Vector3[20];
            Vector3[] shardSpins = new Vector3[20];
            Vector3[] shardScales = new Vector3[20];
            for (int s = 0; s < shards.Length; s++)
            {
                Color stone = s % 5 == 0 ? new Color(1f, 0.72f, 0.16f)
                    : Color.Lerp(new Color(0.22f, 0.2f, 0.18f), new Color(0.94f, 0.16f, 0.035f),
                        0.18f + (float)rnd.NextDouble() * 0.24f);
                shards[s] = NewOpaqueShard(stone);
                float angle = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float distance = 2.2f + (float)rnd.NextDouble() * 5.8f;
                shardDirections[s] = new Vector3(Mathf.Cos(angle) * distance,
                    4.2f + (float)rnd.NextDouble() * 5.5f,
                    Mathf.Sin(angle) * distance);
                shardSpins[s] = new Vector3(-240f + (float)rnd.NextDouble() * 480f,
                    -240f + (float)rnd.NextDouble() * 480f, -240f + (float)rnd.NextDouble() * 480f);
                float size = 0.11f + (float)rnd.NextDouble() * 0.24f;
                shardScales[s] = new Vector3(size * (0.65f + (float)rnd.NextDouble()),
                    size, size * (0.65f + (float)rnd.NextDouble()));
                shards[s].transform.position = center;
                shards[s].transform.localScale = shardScales[s];
            }

            float elapsed = 0f;
            const float duration = 1.05f;
            while (elapsed < duration)
            {
                float t = Mathf.Clamp01(elapsed / duration);
                // Cubic ease-out over 0.42 s: at 0.21 s the ring has covered 1 − 0.5³ = 87.5 % of
                // its growth.
                float grow = 1f - Mathf.Pow(1f - Mathf.Clamp01(elapsed / 0.42f), 3f);
                float radius = Mathf.Lerp(0.25f, BerserkerSpecializations.EarthshatterRadius, grow);
                SetCircle(shock[0], center, radius, 81);
                SetCircle(shock[1], center + Vector3.up * 0.025f, radius * 0.92f, 81);
                float fade = Mathf.Sin(t * Mathf.PI) * (1f - t * 0.35f);
                Tint(shock[0], new Color(0.94f, 0.16f, 0.035f), fade * 0.86f);
                Tint(shock[1], new Color(1f, 0.72f, 0.16f), fade);

                // open runs from 0 to 8 over 0.34 s; crack b lags b × 0.08 segments behind, so
                // with open = 4 crack 13 shows floor(2.96) = 2 segments.
                float open = Mathf.Clamp01(elapsed / 0.34f) * (segments - 1);
                for (int b = 0; b < blades; b++)
                {
                    int visible = Mathf.Clamp(Mathf.FloorToInt(open - b * 0.08f), 0, segments - 1);
                    Vector3 latest = ruptureSteps[b][visible];
                    // Points not yet revealed are stacked on the newest visible point, so the
                    // crack grows from the centre without a stray line.
                    for (int i = 0; i < segments; i++)
                        rupture[b].SetPosition(i, i <= visible
                            ? ruptureSteps[b][i] : latest);
                    Tint(rupture[b], b % 4 == 0
                        ? new Color(1f, 0.72f, 0.16f)
                        : new Color(0.94f, 0.16f, 0.035f),
                        Mathf.Clamp01((duration - elapsed) / 0.38f) * 0.9f);
                }

                float shardFade = Mathf.Clamp01((duration - elapsed) / 0.3f);
                for (int s = 0; s < shards.Length; s++)
                {
                    // Ballistic motion: the start velocity is the seeded direction, 4.2–9.7
                    // upward, and 7.4·t² amounts to a downward acceleration of 14.8 units/s².
                    shards[s].transform.position = center + shardDirections[s] * elapsed
                        + Vector3.down * (7.4f * elapsed * elapsed);
                    shards[s].transform.rotation = Quaternion.Euler(shardSpins[s] * elapsed);
                    shards[s].transform.localScale = shardScales[s] * shardFade;
                }
                core.transform.position = center + Vector3.up * 0.12f;
                // The glow disc widens from 1 to 6.5 while flattening from 0.77 to 0.12 high, and
                // shrinks to nothing during the last 0.52 s.
                core.transform.localScale = new Vector3(
                    1f + grow * 5.5f, 0.12f + (1f - grow) * 0.65f,
                    1f + grow * 5.5f) * Mathf.Clamp01((duration - elapsed) / 0.52f);
                light.intensity = Mathf.Clamp01((duration - elapsed) / 0.45f) * 2.8f;
                elapsed += Time.deltaTime;
                yield return null;
            }
            foreach (LineRenderer line in rupture) Kill(line);
            foreach (GameObject shard in shards) Kill(shard);
            Kill(shock[0], shock[1], core, light);
        }

        /// <summary>
        /// Rune texture generated on the first fallback ward and reused by later ones; Kill
        /// destroys only the shell material, so the texture stays cached.
        /// </summary>
        private static Texture2D _wardRuneSheet;
        private static bool PlayAuthoredRunicWard(Vector3 position)
        {
            // The ward prefab is placed one unit above the point; the vanilla shield start is
            // added only on success, since the fallback spawns its own.
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/runicward/norns_vfx_runicward.prefab",
                position + Vector3.up, Quaternion.identity, 21.5f);
            if (root == null) return false;
            if (root.GetComponent<RunicWardVfxController>() == null) { Kill(root); return false; }
            Effects.InstantiateLocal("fx_shield_start", position, Quaternion.identity, 5f);
            return true;
        }

        // Barriera runica: guscio con foglio di rune, archi rivolti alla camera,
        // particelle in orbita e cristalli alla base, per 20 s attorno al giocatore.
        private static IEnumerator WardRoutine(Vector3 position)
        {
            Effects.InstantiateLocal("fx_shield_start", position, Quaternion.identity, 5f);
            // The ward follows the nearest player within 16 units, or stays at the point if there
            // is none.
            Transform anchor = NearestPlayerAnchor(position, 16f);
            const float diameter = 7.6f;
            // ClassArt.RuneSheet is called only while the cache is empty.
            if (_wardRuneSheet == null)
                _wardRuneSheet = ClassArt.RuneSheet(1024, 512, Color.white, 15, 8147);
            // Both shells start with alpha 0 and are faded in by WardShellColor.
            GameObject membrane = NewWardShell("norns_ward_membrane", Vector3.one * (diameter * 0.97f),
                null, new Color(0.38f, 0.88f, 1f, 0f));
            GameObject runes = NewWardShell("norns_ward_runes", Vector3.one * diameter,
                _wardRuneSheet, new Color(0.75f, 0.92f, 1f, 0f));
            LineRenderer halo = NewLine(97, new Color(0.45f, 0.92f, 1f, 0f), 0.28f);
            LineRenderer edge = NewLine(97, new Color(1f, 0.97f, 0.88f, 0f), 0.065f);
            LineRenderer cyanArc = NewLine(31, new Color(0.25f, 0.95f, 1f, 0f), 0.16f);
            LineRenderer violetArc = NewLine(29, new Color(0.95f, 0.34f, 1f, 0f), 0.2f);
            LineRenderer amberArc = NewLine(25, new Color(1f, 0.47f, 0.16f, 0f), 0.14f);
            const int moteCount = 14;
            GameObject[] motes = new GameObject[moteCount];
            Vector3[] moteSeeds = new Vector3[moteCount];
            float[] moteSizes = new float[moteCount];
            System.Random rnd = new System.Random(5149);
            for (int i = 0; i < moteCount; i++)
            {
                Color moteColor = i % 3 == 0 ? new Color(1f, 0.45f, 0.95f, 0.48f)
                    : i % 3 == 1 ? new Color(0.32f, 0.95f, 1f, 0.52f)
                    : new Color(1f, 0.72f, 0.28f, 0.42f);
                moteSizes[i] = 0.045f + (float)rnd.NextDouble() * 0.075f;
                motes[i] = NewWardMote(moteColor, moteSizes[i], i < 6);
                moteSeeds[i] = new Vector3((float)rnd.NextDouble() * Mathf.PI * 2f,
                    (float)rnd.NextDouble() * 3.8f, 0.45f + (float)rnd.NextDouble() * 1.55f);
            }
            GameObject[] crystals = new GameObject[4];
            Vector3[] crystalOffsets =
            {
                new Vector3(-1.72f, -1.92f, 0.18f), new Vector3(-1.34f, -1.76f, -0.48f),
                new Vector3(1.66f, -1.9f, 0.12f), new Vector3(1.25f, -1.7f, -0.55f)
            };
            for (int c = 0; c < crystals.Length; c++)
            {
                Color crystalColor = c % 2 == 0 ? new Color(0.48f, 0.92f, 1f, 0.24f)
                    : new Color(0.88f, 0.55f, 1f, 0.2f);
                crystals[c] = NewWardCrystal(crystalColor, 0.72f + c * 0.09f, 0.2f + c * 0.015f);
                crystals[c].transform.rotation = Quaternion.Euler(c % 2 == 0 ? -9f : 11f, c * 57f,
                    c % 2 == 0 ? 13f : -15f);
            }
            Light light = NewLight(position, new Color(0.55f, 0.78f, 1f), 8f, 0.9f);
            const float duration = MageClass.WardDuration;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                Vector3 center = (anchor != null ? anchor.position : position) + Vector3.up;
                float appear = Mathf.Clamp01(elapsed / 0.3f);
                float leave = Mathf.Clamp01((duration - elapsed) / 0.8f);
                // A slow breathing of 0.84–1.0 multiplies every alpha in the ward.
                float breath = 0.92f + 0.08f * Mathf.Sin(elapsed * 1.8f);
                float alpha = appear * leave * breath;
                membrane.transform.position = center;
                runes.transform.position = center;
                runes.transform.rotation = Quaternion.Euler(0f, elapsed * 1.15f, 0f);
                // Shells, arcs and crystals start at 86 % size and ease up to full size during the
                // 0.3 s fade-in.
                float grow = Mathf.SmoothStep(0.86f, 1f, appear);
                membrane.transform.localScale = Vector3.one * diameter * 0.97f * grow;
                runes.transform.localScale = Vector3.one * diameter * grow;
                // The membrane stays faint, at most 2.8 % alpha, while the rune shell reaches 15
                // %.
                WardShellColor(membrane, new Color(0.4f, 0.82f, 1f), alpha * 0.028f);
                WardShellColor(runes, Color.Lerp(new Color(0.58f, 0.92f, 1f), Rune, 0.18f),
                    alpha * 0.15f);
                // The arcs are laid out in the camera's right and up plane, so from any view they
                // trace the sphere's silhouette; without a main camera, world axes are used.
                Camera view = Camera.main;
                Vector3 right = view != null ? view.transform.right : Vector3.right;
                Vector3 up = view != null ? view.transform.up : Vector3.up;
                float radius = diameter * 0.5f * grow;
                SetWardArc(halo, center, right, up, radius, 0f, 360f, elapsed, 0.3f);
                SetWardArc(edge, center, right, up, radius, 0f, 360f, elapsed, 1.7f);
                // The coloured arcs cover −18° to 87°, 78° to 170° and 192° to 268°, and sit
                // fractionally outside the ring so they draw over it.
                SetWardArc(cyanArc, center, right, up, radius * 1.005f, -18f, 105f, elapsed, 2.4f);
                SetWardArc(violetArc, center, right, up, radius * 1.009f, 78f, 92f, elapsed, 4.1f);
                SetWardArc(amberArc, center, right, up, radius * 1.004f, 192f, 76f, elapsed, 5.8f);
                Tint(halo, new Color(0.42f, 0.9f, 1f), alpha * 0.24f);
                Tint(edge, new Color(1f, 0.97f, 0.88f), alpha * (0.72f + Mathf.Sin(elapsed * 4.3f) * 0.08f));
                Tint(cyanArc, new Color(0.22f, 0.95f, 1f), alpha * 0.55f);
                Tint(violetArc, new Color(0.96f, 0.34f, 1f), alpha * 0.48f);
                Tint(amberArc, new Color(1f, 0.47f, 0.15f), alpha * 0.4f);
                for (int i = 0; i < motes.Length; i++)
                {
                    // Height loops from −1.75 to 1.75, and shell = √(1 − h²/6.8) pulls motes
                    // toward the axis near the top and bottom, keeping them on a rounded volume.
                    float height = -1.75f + Mathf.Repeat(moteSeeds[i].y + elapsed * (0.18f + i * 0.006f), 3.5f);
                    float shell = Mathf.Sqrt(Mathf.Clamp01(1f - height * height / 6.8f));
                    float angle = moteSeeds[i].x + elapsed * (0.18f + i * 0.009f);
                    float distance = moteSeeds[i].z * shell;
                    motes[i].transform.position = center + new Vector3(Mathf.Cos(angle) * distance,
                        height, Mathf.Sin(angle) * distance);
                    float twinkle = (0.82f + Mathf.Sin(elapsed * (3.8f + i * 0.13f) + i) * 0.18f) * grow;
                    motes[i].transform.localScale = Vector3.one * moteSizes[i] * twinkle;
                }
                for (int c = 0; c < crystals.Length; c++)
                {
                    // Crystals hang about 1.7–1.9 below the centre, follow the ward's growth and
                    // spin a little each frame in alternating directions.
                    crystals[c].transform.position = center + crystalOffsets[c] * grow;
                    crystals[c].transform.Rotate(Vector3.up, Time.deltaTime * (c % 2 == 0 ? 5f : -4f),
                        Space.World);
                }
                light.transform.position = center;
                // The light colour swings between cyan and violet with a period of about 8.7 s
                // (2π/0.72).
                light.color = Color.Lerp(new Color(0.42f, 0.88f, 1f), new Color(0.9f, 0.52f, 1f),
                    0.5f + Mathf.Sin(elapsed * 0.72f) * 0.5f);
                light.intensity = alpha * 0.82f;
                elapsed += Time.deltaTime;
                yield return null;
            }
            Kill(membrane, runes, halo, edge, cyanArc, violetArc, amberArc, light);
            foreach (GameObject mote in motes) Kill(mote);
            foreach (GameObject crystal in crystals) Kill(crystal);
        }

        /// <summary>
        /// Sphere shell with its own additive material copy, so each shell's texture and colour
        /// change independently; the copy carries HideAndDontSave and goes with Kill.
        /// </summary>
        private static GameObject NewWardShell(string name, Vector3 scale, Texture texture,
            Color color)
        {
            GameObject shell = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            shell.name = name;
            Collider collider = shell.GetComponent<Collider>();
            if (collider != null) UnityEngine.Object.Destroy(collider);
            MeshRenderer renderer = shell.GetComponent<MeshRenderer>();
            renderer.material = new Material(Additive()) { hideFlags = HideFlags.HideAndDontSave };
            if (texture != null) renderer.sharedMaterial.mainTexture = texture;
            renderer.sharedMaterial.color = color;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            shell.transform.localScale = scale;
            return shell;
        }

        /// <summary>
        /// Writes colour and alpha into the shell's own material; a missing shell or renderer is
        /// ignored.
        /// </summary>
        private static void WardShellColor(GameObject shell, Color color, float alpha)
        {
            MeshRenderer renderer = shell != null ? shell.GetComponent<MeshRenderer>() : null;
            if (renderer == null) return;
            color.a = alpha;
            renderer.sharedMaterial.color = color;
        }

        /// <summary>
        /// Places points from startDegrees through startDegrees + sweepDegrees on a circle in the
        /// plane of the two given axes. Two small ripples, together at most ±1.6 %, slide along the
        /// radius over time. phase keeps separate arcs from rippling in step.
        /// </summary>
        private static void SetWardArc(LineRenderer line, Vector3 center, Vector3 right,
            Vector3 up, float radius, float startDegrees, float sweepDegrees,
            float time, float phase)
        {
            int count = line.positionCount;
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / (count - 1);
                float a = (startDegrees + sweepDegrees * t) * Mathf.Deg2Rad;
                float pulse = 1f + Mathf.Sin(a * 5f + time * 2.1f + phase) * 0.01f
                    + Mathf.Sin(a * 11f - time * 1.3f + phase) * 0.006f;
                line.SetPosition(i, center + (right * Mathf.Cos(a) + up * Mathf.Sin(a))
                    * radius * pulse);
            }
        }

        /// <summary>
        /// Orb mote, optionally with a comet trail whose own material copy fades to alpha 0;
        /// WardRoutine gives trails only to the first six motes.
        /// </summary>
        private static GameObject NewWardMote(Color color, float diameter, bool trail)
        {
            GameObject mote = NewOrb(color, diameter); mote.name = "norns_ward_mote";
            if (!trail) return mote;
            TrailRenderer comet = mote.AddComponent<TrailRenderer>();
            comet.material = new Material(Additive()) { hideFlags = HideFlags.HideAndDontSave };
            comet.time = 0.42f; comet.startWidth = diameter * 0.72f; comet.endWidth = 0f;
            comet.startColor = color; Color tail = color; tail.a = 0f; comet.endColor = tail;
            comet.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            comet.receiveShadows = false; return mote;
        }

        /// <summary>
        /// Builds a two-pointed crystal. The apex is at 0.55·height and the bottom tip at
        /// −0.45·height, with four rim points forming a square at a waist 0.18·height below the
        /// origin. Eight triangles join both tips to the rim. The mesh and material carry
        /// HideAndDontSave, so Kill destroys both when the crystal is killed.
        /// </summary>
        private static GameObject NewWardCrystal(Color color, float height, float width)
        {
            GameObject root = new GameObject("norns_ward_crystal");
            Mesh mesh = new Mesh { name = "norns_ward_crystal_mesh",
                hideFlags = HideFlags.HideAndDontSave };
            float waist = height * 0.18f;
            mesh.vertices = new[] { new Vector3(0f, height * 0.55f, 0f),
                new Vector3(0f, -height * 0.45f, 0f), new Vector3(width, -waist, 0f),
                new Vector3(0f, -waist, width), new Vector3(-width, -waist, 0f),
                new Vector3(0f, -waist, -width) };
            mesh.triangles = new[] { 0,2,3, 0,3,4, 0,4,5, 0,5,2, 1,3,2, 1,4,3, 1,5,4, 1,2,5 };
            mesh.RecalculateNormals();
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.material = new Material(Additive()) { hideFlags = HideFlags.HideAndDontSave };
            renderer.sharedMaterial.color = color;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false; return root;
        }

        // Level Up: tre anelli runici che salgono dai piedi restringendosi,
        // con una luce che sfuma.
        private static IEnumerator LevelUpRoutine(Vector3 feet)
        {
            Effects.InstantiateLocal("fx_GP_Activation", feet, Quaternion.identity, 5f);
            LineRenderer[] rings = new LineRenderer[3];
            for (int i = 0; i < rings.Length; i++) rings[i] = NewLine(48, Rune, 0.09f);
            Light light = NewLight(feet + Vector3.up, Rune, 10f, 2.4f);

            float elapsed = 0f;
            const float duration = 1.3f;
            while (elapsed < duration)
            {
                float t = elapsed / duration;
                for (int r = 0; r < rings.Length; r++)
                {
                    // Ring r starts at fraction 0.22·r of the run (0, 0.286 s and 0.572 s) and
                    // uses the remaining time for its own rise.
                    float start = r * 0.22f;
                    // For example, at t = 0.61 ring 1 has local (0.61 − 0.22)/0.78 = 0.5, so it
                    // sits 1.325 up with a radius of 0.8.
                    float local = Mathf.Clamp01((t - start) / (1f - start));
                    float lift = Mathf.Lerp(0.05f, 2.6f, local);
                    float radius = Mathf.Lerp(1.25f, 0.35f, local);
                    SetCircle(rings[r], feet + Vector3.up * lift, radius, 48);
                    // A ring that has not started stays fully transparent, then fades from 1 to 0
                    // as it rises.
                    Tint(rings[r], Rune, local <= 0f ? 0f : 1f - local);
                }
                light.intensity = Mathf.Lerp(2.4f, 0f, t);
                elapsed += Time.deltaTime;
                yield return null;
            }
            foreach (LineRenderer ring in rings) Kill(ring);
            Kill(light);
        }

        private static void PlayFireRainCharge(Vector3 casterPosition, Vector3 castOrigin)
        {
            // The cast prefab is placed at the cast origin and destroyed if it lacks its charge
            // controller, so FireRainChargeCancel only finds proper instances.
            GameObject root = VfxAssets.InstantiateLocal("assets/mod/vfx/abilities/fallofragnarok/norns_vfx_fallofragnarok_cast.prefab", castOrigin,
                Quaternion.identity, 2.9f);
            if (root == null) return;
            if (root.GetComponent<FallOfRagnarokChargeVfxController>() == null) Kill(root);
        }
    }
}
