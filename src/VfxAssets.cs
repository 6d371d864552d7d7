/*
 * Local-only VFX prefabs are served by asset path from a single AssetBundle that is read from disk
 * on first demand. GetPrefab calls EnsureBundleLoaded, loads the asset, has Jotunn fix its
 * references and keeps it only if ValidateLocalPrefab passes. Accepted prefabs go into a
 * case-insensitive cache. InstantiateLocal copies those prefabs while ZNetView initialisation is
 * forced off, and it can hold the master inactive so a configure callback runs before the copy
 * wakes. Shutdown drops the cache, unloads the bundle and allows one fresh load attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn;
using Jotunn.Utils;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Loads the VFX AssetBundle, resolves the mock references of its prefabs and
    /// instantiates them as local-only cosmetics.
    /// </summary>
    public static class VfxAssets
    {
        /// <summary>
        /// This is only the file name. BundlePath places it in an assets folder next to the plugin
        /// assembly.
        /// </summary>
        public const string BundleFileName = "norns_vfx";
        /// <summary>
        /// Each path is a key for GetPrefab and must name a prefab inside the bundle. Otherwise
        /// GetPrefab logs the bundle's full asset list and returns null.
        /// </summary>
        public const string PipelineTestAssetPath = "assets/mod/vfx/testing/prefabs/vfx_pipelinetest.prefab";
        public const string BlackHoleAssetPath = "assets/mod/vfx/abilities/blackhole/norns_vfx_blackhole.prefab";
        public const string BlackHoleCastAssetPath = "assets/mod/vfx/abilities/blackhole/norns_vfx_blackhole_cast.prefab";
        public const string FireballAssetPath = "assets/mod/vfx/abilities/emberbolt/norns_vfx_fireball.prefab";
        public const string FireballCastAssetPath = "assets/mod/vfx/abilities/emberbolt/norns_vfx_fireball_cast.prefab";
        public const string VoidBoltAssetPath = "assets/mod/vfx/abilities/specializedbolts/norns_vfx_voidbolt.prefab";
        public const string VoidBoltCastAssetPath = "assets/mod/vfx/abilities/specializedbolts/norns_vfx_voidbolt_cast.prefab";
        public const string VoidBlinkAssetPath = "assets/mod/vfx/abilities/voidmage/norns_vfx_voidblink.prefab";
        public const string VoidRiftAssetPath = "assets/mod/vfx/abilities/voidmage/norns_vfx_voidrift.prefab";
        public const string VoidRiftCastAssetPath = "assets/mod/vfx/abilities/voidmage/norns_vfx_voidrift_cast.prefab";
        public const string TimeDilationAssetPath = "assets/mod/vfx/abilities/voidmage/norns_vfx_timedilation.prefab";
        public const string TimeDilationCastAssetPath = "assets/mod/vfx/abilities/voidmage/norns_vfx_timedilation_cast.prefab";
        public const string VoidPortalAssetPath = "assets/mod/vfx/abilities/voidmage/norns_vfx_voidportal.prefab";
        public const string VoidPortalCastAssetPath = "assets/mod/vfx/abilities/voidmage/norns_vfx_voidportal_cast.prefab";
        public const string BloodBoltAssetPath = "assets/mod/vfx/abilities/specializedbolts/norns_vfx_bloodbolt.prefab";
        public const string BloodBoltCastAssetPath = "assets/mod/vfx/abilities/specializedbolts/norns_vfx_bloodbolt_cast.prefab";
        public const string SanguineFamiliarAssetPath = "assets/mod/vfx/summons/sanguinefamiliar/norns_vfx_sanguinefamiliar.prefab";
        public const string FrostNovaAssetPath = "assets/mod/vfx/abilities/frostnova/norns_vfx_frostnova.prefab";
        public const string ArcLightningAssetPath = "assets/mod/vfx/abilities/arclightning/norns_vfx_arclightning.prefab";
        public const string ArcLightningCastAssetPath = "assets/mod/vfx/abilities/arclightning/norns_vfx_arclightning_cast.prefab";
        public const string RunicWardAssetPath = "assets/mod/vfx/abilities/runicward/norns_vfx_runicward.prefab";
        public const string FallOfRagnarokCastAssetPath = "assets/mod/vfx/abilities/fallofragnarok/norns_vfx_fallofragnarok_cast.prefab";
        public const string FallOfRagnarokStormAssetPath = "assets/mod/vfx/abilities/fallofragnarok/norns_vfx_fallofragnarok_storm.prefab";
        public const string FallOfRagnarokBoltAssetPath = "assets/mod/vfx/abilities/fallofragnarok/norns_vfx_fallofragnarok_bolt.prefab";
        public const string FallOfRagnarokImpactAssetPath = "assets/mod/vfx/abilities/fallofragnarok/norns_vfx_fallofragnarok_impact.prefab";
        public const string BloodHarvestAssetPath = "assets/mod/vfx/abilities/bloodharvest/norns_vfx_bloodharvest.prefab";
        public const string BloodHarvestCastAssetPath = "assets/mod/vfx/abilities/bloodharvest/norns_vfx_bloodharvest_cast.prefab";
        public const string HemorrhageAssetPath = "assets/mod/vfx/abilities/bloodmage/norns_vfx_hemorrhage.prefab";
        public const string SanguineChainsAssetPath = "assets/mod/vfx/abilities/bloodmage/norns_vfx_sanguinechains.prefab";
        public const string SanguineChainsCastAssetPath = "assets/mod/vfx/abilities/bloodmage/norns_vfx_sanguinechains_cast.prefab";
        public const string CrimsonBulwarkAssetPath = "assets/mod/vfx/abilities/bloodmage/norns_vfx_crimsonbulwark.prefab";
        public const string RuptureAssetPath = "assets/mod/vfx/abilities/bloodmage/norns_vfx_rupture.prefab";
        public const string RuptureCastAssetPath = "assets/mod/vfx/abilities/bloodmage/norns_vfx_rupture_cast.prefab";
        public const string WitherBoltAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_witherbolt.prefab";
        public const string NecromancerCastAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_necromancer_cast.prefab";
        public const string RaiseDeadAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_raisedead.prefab";
        public const string RisenBurstAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_risenburst.prefab";
        public const string CorpseBloomAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_corpsebloom.prefab";
        public const string GraveChillAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_gravechill.prefab";
        public const string DeathSentenceAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_deathsentence.prefab";
        public const string DeathSentenceBlastAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_deathsentence_blast.prefab";
        public const string ArmyOfTheDeadAssetPath = "assets/mod/vfx/abilities/necromancer/norns_vfx_armyofthedead.prefab";
        public const string RisenThrallAssetPath = "assets/mod/vfx/summons/risenthrall/norns_vfx_risenthrall.prefab";
        public const string RendingBlowAssetPath = "assets/mod/vfx/abilities/rendingblow/norns_vfx_rendingblow.prefab";
        public const string WarCryAssetPath = "assets/mod/vfx/abilities/warcry/norns_vfx_warcry.prefab";
        public const string BloodstormAssetPath = "assets/mod/vfx/abilities/bloodstorm/norns_vfx_bloodstorm.prefab";
        public const string BearskinAssetPath = "assets/mod/vfx/abilities/bearskin/norns_vfx_bearskin.prefab";
        public const string RageUnboundAssetPath = "assets/mod/vfx/abilities/rageunbound/norns_vfx_rageunbound.prefab";
        public const string ExecutionersWakeAssetPath = "assets/mod/vfx/abilities/executionerswake/norns_vfx_executionerswake.prefab";
        public const string EarthshatterDiveAssetPath = "assets/mod/vfx/abilities/earthshatter/norns_vfx_earthshatter_dive.prefab";
        public const string EarthshatterImpactAssetPath = "assets/mod/vfx/abilities/earthshatter/norns_vfx_earthshatter_impact.prefab";
        public const string WarbandsOathAssetPath = "assets/mod/vfx/abilities/warbandsoath/norns_vfx_warbandsoath.prefab";
        public const string EviscerateAssetPath = "assets/mod/vfx/abilities/ravager/norns_vfx_eviscerate.prefab";
        public const string MaimAssetPath = "assets/mod/vfx/abilities/ravager/norns_vfx_maim.prefab";
        public const string SunderingStrikeAssetPath = "assets/mod/vfx/abilities/warlord/norns_vfx_sunderingstrike.prefab";
        public const string MusterAssaultAssetPath = "assets/mod/vfx/abilities/warlord/norns_vfx_musterassault.prefab";
        public const string ApprenticeStaffAssetPath = "assets/mod/vfx/equipment/magestaves/norns_staff_apprentice.prefab";
        public const string RunicStaffAssetPath = "assets/mod/vfx/equipment/magestaves/norns_staff_runic.prefab";
        public const string SeidrStaffAssetPath = "assets/mod/vfx/equipment/magestaves/norns_staff_seidr.prefab";
        public const string UruzCleaverAssetPath = "assets/mod/vfx/equipment/berserkerweapons/norns_weapon_uruzcleaver.prefab";
        /// <summary>
        /// Null until EnsureBundleLoaded succeeds, and null again after Shutdown.
        /// </summary>
        private static AssetBundle _bundle;
        /// <summary>
        /// Holds only prefabs that passed reference fixing and validation, so a cache hit skips
        /// both steps. Keys ignore case, so "Assets/..." and "assets/..." share one entry.
        /// </summary>
        private static readonly Dictionary<string, GameObject> PrefabCache = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set on the first load attempt whether it succeeds or not, so a missing or broken bundle
        /// is reported once rather than on every call. Only Shutdown clears it.
        /// </summary>
        private static bool _loadAttempted;

        public static string BundlePath
        {
            get
            {
                // Returns an empty string when the assembly location has no directory, and
                // EnsureBundleLoaded treats that as a bundle that was not found.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return !string.IsNullOrEmpty(dir) ? Path.Combine(dir, "assets", BundleFileName) : string.Empty;
            }
        }

        /// <summary>Istanzia una copia cosmetica solo locale del prefab caricato dal bundle; non crea ZDO e non usa RPC.
        /// <c>safetyLifetime</c>, se positivo, distrugge l'istanza dopo il tempo indicato.
        /// <c>configure</c> viene eseguito sull'istanza prima della sua attivazione.</summary>
        public static GameObject InstantiateLocal(
            string assetPath,
            Vector3 position,
            Quaternion rotation,
            float safetyLifetime)
        {
            // Without a configure callback the master prefab's active state is never touched.
            return InstantiateLocal(assetPath, position, rotation, safetyLifetime, null);
        }

        public static GameObject InstantiateLocal(
            string assetPath,
            Vector3 position,
            Quaternion rotation,
            float safetyLifetime,
            Action<GameObject> configure)
        {
            // Null here covers a blank path, a missing bundle, a missing asset and a prefab that
            // failed fixing or validation. GetPrefab has already logged each of these.
            GameObject prefab = GetPrefab(assetPath);
            if (prefab == null)
                return null;

            // m_forceDisableInit impedisce a ZNetView di inizializzarsi durante l'istanza locale;
            // il valore precedente viene ripristinato alla fine.
            bool previousForceDisableInit = ZNetView.m_forceDisableInit;
            // Captured before any change, so the finally block can restore the master exactly as
            // it was found.
            bool masterWasActive = prefab.activeSelf;
            try
            {
                // Set inside the try so the finally block restores the previous flag even if
                // Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                // With the master inactive, Instantiate produces an inactive copy. Awake and
                // OnEnable on the copy then run only at the SetActive(true) below, after configure
                // has edited it.
                if (configure != null && masterWasActive)
                    prefab.SetActive(false);

                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                // Replaces Unity's "(Clone)" suffix with a prefix that marks the copy as a local
                // cosmetic.
                instance.name = "norns_local_" + prefab.name;
                if (configure != null)
                {
                    try
                    {
                        // If the callback throws, the error is logged and the copy is still
                        // activated and returned without the caller's changes.
                        configure(instance);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError("VFX AssetBundle: configure di '" + assetPath + "': " + e);
                    }
                }
                // Activates the copy on every path, including a prefab stored inactive in the
                // bundle. On the configure path this is when the copy's components first wake.
                instance.SetActive(true);
                // Zero or a negative value leaves destruction to the caller. For example, 5f
                // destroys the copy five seconds after it is created.
                if (safetyLifetime > 0f)
                    UnityEngine.Object.Destroy(instance, safetyLifetime);
                return instance;
            }
            finally
            {
                // Reactivates the master only if this call deactivated it, so a prefab stored
                // inactive stays inactive.
                if (configure != null && masterWasActive)
                    prefab.SetActive(true);
                // Restores the caller's previous value rather than false, so an outer setting of
                // the flag survives this call.
                ZNetView.m_forceDisableInit = previousForceDisableInit;
            }
        }

        /// <summary>Test del percorso AssetBundle: nessuna sorgente di gameplay, danno o cast.</summary>
        public static GameObject InstantiatePipelineTest(Vector3 position)
        {
            // Uses identity rotation, no configure callback and a five-second safety lifetime.
            return InstantiateLocal(PipelineTestAssetPath, position, Quaternion.identity, 5f);
        }

        public static GameObject GetPrefab(string assetPath)
        {
            // A path that is empty or only whitespace is rejected before the cache or the bundle
            // is consulted.
            if (string.IsNullOrWhiteSpace(assetPath))
            {
                Plugin.Log.LogError("VFX AssetBundle: percorso prefab vuoto.");
                return null;
            }

            GameObject cached;
            // A destroyed cache entry compares equal to null and falls through to a fresh load.
            if (PrefabCache.TryGetValue(assetPath, out cached) && cached != null)
                return cached;
            // Once a load attempt has failed, this returns false at once without touching the disk
            // again.
            if (!EnsureBundleLoaded())
                return null;

            GameObject prefab;
            try
            {
                prefab = _bundle.LoadAsset<GameObject>(assetPath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("VFX AssetBundle: errore caricando '" + assetPath + "': " + e);
                return null;
            }
            if (prefab == null)
            {
                // Lists every asset name in the bundle so a mistyped path can be compared with
                // what was actually built.
                Plugin.Log.LogError("VFX AssetBundle: prefab '" + assetPath + "' assente. Asset disponibili: " +
                    string.Join(", ", _bundle.GetAllAssetNames()));
                return null;
            }

            // Jotunn risolve i riferimenti mock (shader, texture, mesh); se fallisce il prefab
            // non viene esposto al gioco.
            try
            {
                // Runs before validation, because validation rejects any shader still named
                // JVLmock_. The true argument asks Jotunn to process child objects as well.
                PrefabExtension.FixReferences(prefab, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("VFX AssetBundle: risoluzione mock fallita per '" + assetPath + "': " + e);
                return null;
            }
            // A rejected prefab is not cached. Each later call repeats loading, fixing and
            // validation, and logs again.
            if (!ValidateLocalPrefab(prefab, assetPath))
                return null;

            PrefabCache[assetPath] = prefab;
            Plugin.Log.LogInfo("VFX prefab pronto: " + assetPath);
            return prefab;
        }

        /// <summary>
        /// After this, the next GetPrefab reloads the bundle from disk, because both the handle and
        /// the attempt flag are reset.
        /// </summary>
        public static void Shutdown()
        {
            PrefabCache.Clear();
            if (_bundle != null)
            {
                // With false, the bundle's own data is released while assets already loaded from
                // it, and their live instances, stay in memory.
                _bundle.Unload(false);
                _bundle = null;
            }
            _loadAttempted = false;
        }

        /// <summary>
        /// Returns true when a bundle is already held. Otherwise it makes at most one load attempt
        /// per Shutdown cycle and logs the reason for any failure.
        /// </summary>
        private static bool EnsureBundleLoaded()
        {
            if (_bundle != null)
                return true;
            if (_loadAttempted)
                return false;

            _loadAttempted = true;
            string path = BundlePath;
            // An empty BundlePath, from an assembly location with no directory, also ends up here.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Plugin.Log.LogError("VFX AssetBundle non trovato: '" + path + "'. Eseguire " +
                    "scripts/Build-VfxAssetBundle.ps1 dopo aver installato Unity 6000.0.61f1.");
                return false;
            }

            try
            {
                // An exception and a null result both leave _bundle null. Later calls then return
                // false through _loadAttempted.
                _bundle = AssetUtils.LoadAssetBundle(path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("VFX AssetBundle non caricabile da '" + path + "': " + e);
                return false;
            }
            if (_bundle == null)
            {
                Plugin.Log.LogError("VFX AssetBundle.Load ha restituito null per '" + path +
                    "'. Controllare versione Unity e piattaforma Windows x64.");
                return false;
            }

            Plugin.Log.LogInfo("VFX AssetBundle caricato: " + path);
            return true;
        }

        /// <summary>
        /// Rejects a prefab with no ParticleSystem anywhere in its hierarchy, with any ZNetView, or
        /// with any material whose shader is missing, still a mock, or Unity's error shader. The
        /// true arguments include inactive children. The first failure is logged and ends the
        /// check.
        /// </summary>
        private static bool ValidateLocalPrefab(GameObject prefab, string assetPath)
        {
            if (prefab.GetComponentInChildren<ParticleSystem>(true) == null)
            {
                Plugin.Log.LogError("VFX prefab '" + assetPath + "' privo di ParticleSystem: bundle rifiutato.");
                return false;
            }
            // Such prefabs are refused outright instead of relying on the m_forceDisableInit
            // suppression in InstantiateLocal.
            if (prefab.GetComponentInChildren<ZNetView>(true) != null)
            {
                Plugin.Log.LogError("VFX prefab locale '" + assetPath + "' contiene ZNetView. Rimuoverlo: la cosmetica authorata non deve creare ZDO.");
                return false;
            }

            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                // sharedMaterials reads the asset materials without creating per-renderer copies.
                var materials = renderers[r].sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    // A null slot counts as missing, so one empty material slot on any renderer
                    // rejects the whole prefab.
                    if (material == null || material.shader == null)
                    {
                        Plugin.Log.LogError("VFX prefab '" + assetPath + "' contiene un materiale/shader mancante.");
                        return false;
                    }

                    // The ?? guard lets the prefix and substring checks run even on a shader with
                    // no name.
                    string shaderName = material.shader.name ?? string.Empty;
                    // Ordinal and case-sensitive, so only the exact JVLmock_ prefix marks an
                    // unresolved mock.
                    bool mockShader = shaderName.StartsWith("JVLmock_", StringComparison.Ordinal);
                    // Matched anywhere in the name and regardless of case, for example
                    // "Hidden/InternalErrorShader".
                    bool errorShader = shaderName.IndexOf("InternalErrorShader", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (mockShader || errorShader)
                    {
                        Plugin.Log.LogError("VFX prefab '" + assetPath + "': shader non risolto '" +
                            shaderName + "' sul materiale '" + material.name + "'.");
                        return false;
                    }
                }
            }

            // Reached only when every material slot on every renderer has passed.
            return true;
        }
    }
}
