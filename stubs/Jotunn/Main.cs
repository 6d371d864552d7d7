// Replacement for the Jotunn modding library: its plug-in, which hooks the game's ObjectDB and ZNetScene start-up.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        internal static readonly ManualLogSource Log = new ManualLogSource(ModName);

        private static bool _vanillaAnnounced;
        private static ObjectDB _registeredDb;
        private static ZNetScene _registeredScene;

        private void Awake()
        {
            var harmony = new Harmony(ModGuid);
            var postfix = new HarmonyMethod(typeof(Main), nameof(AfterGameAwake));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: postfix);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: postfix);
            Localization.OnLanguageChange += LocalizationManager.Instance.Apply;
        }

        // The live game databases, once both have woken and received the custom content.
        internal static bool IsLive => _registeredDb != null && _registeredDb == ObjectDB.instance
            && _registeredScene != null && _registeredScene == ZNetScene.instance;

        // Once both ObjectDB and ZNetScene are awake: the vanilla events (first time only), then every
        // custom prefab, creature, item, status effect and piece goes into them, then OnPiecesRegistered.
        private static void AfterGameAwake()
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null || IsLive) return;
            _registeredDb = ObjectDB.instance;
            _registeredScene = ZNetScene.instance;
            if (!_vanillaAnnounced)
            {
                _vanillaAnnounced = true;
                Raise(PrefabManager.OnVanillaPrefabsAvailable);
                Raise(CreatureManager.OnVanillaCreaturesAvailable);
            }
            PrefabManager.Instance.RegisterAll();
            CreatureManager.Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
            LocalizationManager.Instance.Apply();
            Raise(PieceManager.OnPiecesRegistered);
        }

        // Each handler runs even when an earlier one throws, as Jotunn's safe invoke does.
        private static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Log.LogError($"Exception in event handler {handler.Method.DeclaringType}.{handler.Method.Name}: {e}"); }
            }
        }

        // Adds a prefab to the live ZNetScene so that it can be looked up and spawned by name.
        internal static void AddToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public static class PrefabExtension
    {
        // Jotunn swaps the placeholder ("JVLmock_") shaders, meshes and textures of asset-bundle
        // prefabs for the game's own; the stand-in engine loads no bundles, so there is nothing to swap.
        public static void FixReferences(this GameObject gameObject, bool recursive) { }
    }
}

// Present so that `using Jotunn.Extensions;` resolves against the Jotunn assembly.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions { }
}
