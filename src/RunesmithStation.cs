/*
 * Registers a custom hammer build piece cloned from a floor prefab once vanilla prefabs are
 * available. It then waits for the piece-registration callback to confirm the piece appears in the
 * hammer table; only after that does it treat matching game objects as live stations. A Harmony
 * postfix on Piece.Awake sends every piece through DecorateInstance. For stations, that hides the
 * inherited floor renderers on fresh objects and adds three components. The model component builds
 * the visible anvil at Start from resized copies of other prefabs' meshes. The interactable opens
 * the runesmith GUI for the local player. The visual component animates glowing lines and a
 * brazier light every frame.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Registers the Runesmith crafting station. The custom prefab is appended
    /// to the native Hammer table.
    /// </summary>
    public static class RunesmithStation
    {
        /// <summary>
        /// Matched by prefix everywhere, so instance names carrying a suffix such as Unity's
        /// "(Clone)" still count as the station.
        /// </summary>
        public const string PrefabName = "piece_norns_runesmith";

        private const string BasePrefab = "stone_floor_2x2";
        private const string IconFile = "runesmith_anvil.png";

        /// <summary>
        /// Layout heights and offsets in the prefab's local space. They are shared by the model
        /// builders and NornsRunesmithVisual, so the glow lines sit on the built stone; changing
        /// one moves both.
        /// </summary>
        internal const float DeckHeight = 0.3f;
        internal const float BenchTop = 1.02f;
        internal const float BenchHalfWidth = 0.92f;
        internal const float BenchZ = -0.16f;
        internal const float SlabHeight = 2.35f;

        /// <summary>
        /// _hooked tracks the prefab-available subscription, _created stops a second piece from
        /// being added, and _registrationReady gates IsRuntimeInstance and therefore all
        /// decoration.
        /// </summary>
        private static bool _hooked;
        private static bool _created;
        private static bool _registrationReady;

        public static string DisplayName => Loc.Token("piece_runesmith_name");

        /// <summary>
        /// Repeated calls subscribe only once.
        /// </summary>
        public static void Register()
        {
            if (_hooked) return;
            _hooked = true;
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        /// <summary>
        /// Clearing _registrationReady makes IsRuntimeInstance false, so later instances are not
        /// decorated. _created is kept, so a later Register followed by Create adds nothing.
        /// </summary>
        public static void Shutdown()
        {
            if (_hooked)
                PrefabManager.OnVanillaPrefabsAvailable -= Create;
            PieceManager.OnPiecesRegistered -= MarkRegistrationReady;
            _hooked = false;
            _registrationReady = false;
        }

        private static void Create()
        {
            // Unsubscribes itself first, so a repeated prefab-available event cannot rebuild the
            // piece.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            _hooked = false;
            if (_created) return;

            try
            {
                // The piece goes on the hammer's Misc tab and needs a workbench nearby. The fourth
                // RequirementConfig argument marks each material as recovered when the piece is
                // removed.
                var config = new PieceConfig
                {
                    Name = DisplayName,
                    Description = Loc.Token("piece_runesmith_desc"),
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = CraftingStations.Workbench,
                    Icon = LoadIcon(),
                    Requirements = new[]
                    {
                        new RequirementConfig("Stone", 30, 0, true),
                        new RequirementConfig("Wood", 20, 0, true),
                        new RequirementConfig("Flint", 10, 0, true),
                        new RequirementConfig("HardAntler", 2, 0, true)
                    }
                };

                var customPiece = new CustomPiece(PrefabName, BasePrefab, config);
                var prefab = customPiece.PiecePrefab;
                // A null prefab means the clone failed; _created stays false and the method exits
                // after logging.
                if (prefab == null)
                {
                    Plugin.Log.LogError("Impossibile creare il Runesmith's Anvil.");
                    return;
                }

                var piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    // Ground-only placement and clipping through other objects.
                    piece.m_groundOnly = true;
                    piece.m_clipEverything = true;
                }

                // A roomy authored footprint prevents terrain clutter spawning
                // inside the anvil and makes the 3D station readable on terrain.
                var deck = prefab.AddComponent<BoxCollider>();
                // Deck collider spans y 0 to 0.32 and covers the whole 3.4 by 2.9 footprint.
                deck.center = new Vector3(0f, 0.16f, 0f);
                deck.size = new Vector3(3.4f, 0.32f, 2.9f);

                var bench = prefab.AddComponent<BoxCollider>();
                // Bench collider spans y 0.1 to 2.0 and z -0.51 to 1.19, so it also covers the
                // slab standing at SlabBase z 0.98.
                bench.center = new Vector3(0f, 1.05f, 0.34f);
                bench.size = new Vector3(2.6f, 1.9f, 1.7f);

                // Subscribing before AddPiece ensures the confirmation callback cannot fire
                // unheard. On rejection it is removed again and _created stays false.
                PieceManager.OnPiecesRegistered += MarkRegistrationReady;
                if (!PieceManager.Instance.AddPiece(customPiece))
                {
                    PieceManager.OnPiecesRegistered -= MarkRegistrationReady;
                    Plugin.Log.LogError("Jotunn ha rifiutato il Runesmith's Anvil.");
                    return;
                }

                _created = true;
                Plugin.Log.LogInfo("Runesmith's Anvil accodato per la registrazione.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Registrazione del Runesmith's Anvil fallita: {ex}");
            }
        }

        /// <summary>
        /// Jotunn creates the hammer-menu button after reading the deferred
        /// piece queue. The prefab therefore cannot masquerade as a live station
        /// until this refresh callback confirms that its button actually exists.
        /// </summary>
        private static void MarkRegistrationReady()
        {
            // One-shot: the handler removes itself, so later piece refreshes do not re-evaluate
            // readiness.
            PieceManager.OnPiecesRegistered -= MarkRegistrationReady;
            // If the piece is not found, readiness stays false and no instance is ever decorated.
            _registrationReady = IsPresentInHammerTable();
            if (_registrationReady)
                Plugin.Log.LogInfo("Runesmith's Anvil verificato nella tabella del martello.");
            else
                Plugin.Log.LogError("Runesmith's Anvil assente dalla tabella del martello dopo la registrazione.");
        }

        private static bool IsPresentInHammerTable()
        {
            var table = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
            if (table == null || table.m_pieces == null) return false;
            foreach (var prefab in table.m_pieces)
            {
                if (prefab != null && prefab.name.StartsWith(PrefabName, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        internal static bool IsRuntimeInstance(GameObject gameObject)
        {
            // Requires confirmed registration, so pieces that wake before the hammer table lists
            // the anvil are left as plain floor pieces.
            return _registrationReady && gameObject != null &&
                   gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal);
        }

        internal static void DecorateInstance(GameObject gameObject)
        {
            // Runs for every Piece that wakes; any object that is not a confirmed station returns
            // here.
            if (!IsRuntimeInstance(gameObject)) return;

            // Inherited floor renderers are hidden only on a fresh instance;
            // live components are never destroyed by this path.
            if (gameObject.GetComponent<NornsRunesmithModel>() == null &&
                gameObject.GetComponent<NornsRunesmithInteractable>() == null &&
                gameObject.GetComponent<NornsRunesmithVisual>() == null)
            {
                HideInheritedVisuals(gameObject);
            }

            // Each component is added only when missing, so repeated calls never stack duplicates.
            if (gameObject.GetComponent<NornsRunesmithModel>() == null)
                gameObject.AddComponent<NornsRunesmithModel>();
            if (gameObject.GetComponent<NornsRunesmithInteractable>() == null)
                gameObject.AddComponent<NornsRunesmithInteractable>();
            if (gameObject.GetComponent<NornsRunesmithVisual>() == null)
                gameObject.AddComponent<NornsRunesmithVisual>();
        }

        private static void HideInheritedVisuals(GameObject gameObject)
        {
            // Includes inactive children, so every inherited renderer is disabled, including ones
            // that would only appear when activated later.
            foreach (var renderer in gameObject.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.transform.IsChildOf(gameObject.transform))
                    renderer.enabled = false;
            }
        }

        private static Sprite LoadIcon()
        {
            // The icon is read from art/pieces beside the mod assembly. A missing directory or
            // file yields null with at most a warning, rather than aborting registration.
            var modDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(modDirectory))
                return null;

            var iconPath = Path.Combine(modDirectory, "art", "pieces", IconFile);
            if (!File.Exists(iconPath))
            {
                Plugin.Log.LogWarning("Icona del Runesmith's Anvil non trovata: " + iconPath);
                return null;
            }

            return Jotunn.Utils.AssetUtils.LoadSpriteFromFile(iconPath);
        }

        internal static Vector3 SocketPoint(int slot)
        {
            // Slot 0 is the centre socket at (0, 1.05, 0). Slot 1 is at (-0.46, 1.05, -0.26), and
            // any other slot is at (0.46, 1.05, -0.26). BuildBench and UpdateSockets both use
            // this, so the socket glow rises from the stone sockets.
            var x = slot == 1 ? -0.46f : (slot == 0 ? 0f : 0.46f);
            var z = slot == 0 ? 0f : -0.26f;
            return new Vector3(x, 1.05f, z);
        }

        internal static void BuildModel(GameObject prefab)
        {
            // NornsRunesmithModel looks for this child name to avoid building twice. Renaming it
            // breaks that check.
            var model = new GameObject("norns_runesmith_model") { layer = prefab.layer };
            model.transform.SetParent(prefab.transform, false);

            // The deck reuses the base floor mesh, resized to 3.4 by 0.26 by 2.9 with its bottom
            // at y 0.02.
            AddFittedVisual(model.transform, BasePrefab, "runesmith_deck",
                new Vector3(0f, 0.02f, 0f), Quaternion.identity,
                new Vector3(3.4f, 0.26f, 2.9f), alignBottom: true);
            BuildBench(model.transform);
            BuildSlab(model.transform);
            BuildBrazier(model.transform);
            BuildDebris(model.transform);
        }

        private static void BuildBench(Transform root)
        {
            // The top is bottom-aligned at BenchTop - 0.22 = 0.80 and is 0.24 tall. The apron
            // below runs from 0.60 to 0.80, so the pieces stack without gaps.
            AddFittedVisual(root, "Stone", "bench_top",
                new Vector3(0f, RunesmithStation.BenchTop - 0.22f, RunesmithStation.BenchZ),
                Quaternion.Euler(0f, 9f, 0f),
                new Vector3(2.1f, 0.24f, 1.06f), alignBottom: true);
            AddFittedVisual(root, "Stone", "bench_apron",
                new Vector3(0f, RunesmithStation.BenchTop - 0.42f, RunesmithStation.BenchZ - 0.02f),
                Quaternion.Euler(0f, 4f, 0f), new Vector3(1.88f, 0.2f, 0.86f), alignBottom: true);

            for (var i = 0; i < 4; ++i)
            {
                // Legs alternate x between -0.86 and 0.86; the first two sit at z = BenchZ - 0.38
                // = -0.54 and the last two at 0.22. Each stands from DeckHeight 0.3 up to 0.6,
                // meeting the apron's underside.
                var side = (i % 2 == 0 ? -1f : 1f) * 0.86f;
                var depth = RunesmithStation.BenchZ + ((i < 2 ? -1f : 1f) * 0.38f);
                AddFittedVisual(root, "darkwood_pole4", $"bench_leg_{i}",
                    new Vector3(side, RunesmithStation.DeckHeight, depth),
                    Quaternion.Euler(0f, i * 23f, (i % 2 == 0 ? 1f : -1f) * 2.5f),
                    new Vector3(0.2f, 0.3f, 0.2f),
                    alignBottom: true);
            }

            for (var i = 0; i < 3; ++i)
            {
                var anchor = SocketPoint(i);
                // The centre socket reuses DeckHeight (0.3) as its width, so it is wider than the
                // two 0.22 side sockets. Sockets span y 0.97 to 1.05, matching SocketPoint's
                // height.
                var width = i == 0 ? RunesmithStation.DeckHeight : 0.22f;
                AddFittedVisual(root, "Stone", $"bench_socket_{i}",
                    new Vector3(anchor.x, RunesmithStation.BenchTop - 0.05f, anchor.z),
                    Quaternion.Euler(0f, i * 47f, 0f), new Vector3(width, 0.08f, width), alignBottom: true);
            }
        }

        private static void BuildSlab(Transform root)
        {
            AddFittedVisual(root, "BossStone_TheElder", "runesmith_slab", SlabBase,
                Quaternion.Euler(-8f, 186f, 3f), new Vector3(1.28f, SlabHeight, 0.42f), alignBottom: true);

            // Three anchored fragments read as a worked inscribed stone rather
            // than a floating transform, while avoiding another runtime mesh.
            for (var i = 0; i < 3; ++i)
            {
                // Shim angles are 30, 148 and 266 degrees on an ellipse of 0.46 by 0.34 around
                // SlabBase. Each shim's depth reuses DeckHeight 0.3.
                var angle = (i * 118f + 30f) * Mathf.Deg2Rad;
                AddFittedVisual(root, "Stone", $"slab_shim_{i}",
                    SlabBase + new Vector3(Mathf.Cos(angle) * 0.46f, -0.01f, Mathf.Sin(angle) * 0.34f),
                    Quaternion.Euler(i * 37f, i * 71f, i * 19f),
                    new Vector3(0.36f, 0.22f, RunesmithStation.DeckHeight), alignBottom: true);
            }
        }

        private static void BuildBrazier(Transform root)
        {
            // The ground torch prefab already contains the wooden holder,
            // cage, and flame mesh.
            AddFittedVisual(root, "piece_groundtorch_wood", "runesmith_brazier",
                BrazierBase, Quaternion.Euler(0f, 24f, 0f),
                new Vector3(0.3f, 1.06f, 0.3f), alignBottom: true);
            // The footing sits 0.01 below the torch base, so the two meshes do not share a bottom
            // plane.
            AddFittedVisual(root, "Stone", "brazier_footing", BrazierBase + new Vector3(0f, -0.01f, 0f),
                Quaternion.Euler(0f, 51f, 0f), new Vector3(0.62f, 0.16f, 0.62f), alignBottom: true);
        }

        private static void BuildDebris(Transform root)
        {
            AddFittedVisual(root, "Stone", "rough_block_a", new Vector3(-1.28f, 0.3f, 0.42f),
                Quaternion.Euler(3f, 27f, -2f), new Vector3(0.58f, 0.52f, 0.5f), alignBottom: true);
            AddFittedVisual(root, "Stone", "rough_block_b", new Vector3(-1.34f, 0.8f, 0.3f),
                Quaternion.Euler(6f, 63f, 4f), new Vector3(0.44f, 0.34f, 0.4f), alignBottom: true);
            for (var i = 0; i < 7; ++i)
            {
                // Chip angles run 12 + 51·i degrees, and the radius cycles 0.9, 1.24, 1.58. z is
                // squashed by 0.72 and shifted by -0.3. For example, i = 1 gives 63°, radius 1.24,
                // x ≈ 0.56, z ≈ 0.50.
                var angle = (i * 51f + 12f) * Mathf.Deg2Rad;
                var radius = 0.9f + (i % 3) * 0.34f;
                AddFittedVisual(root, "Stone", $"stone_chip_{i}",
                    new Vector3(Mathf.Cos(angle) * radius, 0.29f, Mathf.Sin(angle) * radius * 0.72f - 0.3f),
                    Quaternion.Euler(i * 29f, i * 83f, i * 41f),
                    new Vector3(0.15f, 0.07f, 0.13f), alignBottom: true);
            }
        }

        private static GameObject AddFittedVisual(Transform parent, string prefabName, string name,
            Vector3 position, Quaternion rotation, Vector3 targetSize, bool alignBottom)
        {
            // A missing source prefab only skips that one part; the rest of the model is still
            // built.
            var source = PrefabManager.Instance.GetPrefab(prefabName);
            if (source == null)
            {
                Plugin.Log.LogWarning("Mesh sorgente del Runesmith non trovata: " + prefabName);
                return null;
            }

            // Two levels are used. The named root carries the placement, and the "visual" child
            // carries the fit scale and centring offset, so the rotation is applied after
            // non-uniform scaling.
            var visualRoot = new GameObject(name) { layer = parent.gameObject.layer };
            visualRoot.transform.SetParent(parent, false);
            var clone = new GameObject("visual") { layer = visualRoot.layer };
            clone.transform.SetParent(visualRoot.transform, false);
            CopyVisualTree(source.transform, clone.transform, isRoot: true, layer: visualRoot.layer);

            // Bounds are measured before any scale is set, then each axis is scaled to the target.
            // For example, a source of size (2, 1, 4) fitted to (1, 0.5, 1) gets scale (0.5, 0.5,
            // 0.25). With bounds.min.y = -0.2 and alignBottom, the clone moves up by 0.1, so its
            // bottom sits at the root. The 0.001 floor avoids dividing by zero on flat meshes.
            // With no meshes, the clone keeps its native size.
            if (TryGetLocalBounds(clone.transform, out var bounds))
            {
                var size = bounds.size;
                var scale = new Vector3(
                    targetSize.x / Mathf.Max(size.x, 0.001f),
                    targetSize.y / Mathf.Max(size.y, 0.001f),
                    targetSize.z / Mathf.Max(size.z, 0.001f));
                clone.transform.localScale = scale;
                clone.transform.localPosition = new Vector3(
                    -bounds.center.x * scale.x,
                    -(alignBottom ? bounds.min.y : bounds.center.y) * scale.y,
                    -bounds.center.z * scale.z);
            }

            visualRoot.transform.localPosition = position;
            visualRoot.transform.localRotation = rotation;
            return visualRoot;
        }

        private static bool TryGetLocalBounds(Transform root, out Bounds result)
        {
            result = default;
            var initialized = false;
            // The eight corners of each mesh's bounds are carried through the child transforms
            // into root's space and merged. Starting from the first corner, rather than default,
            // keeps the origin out of the result. The method returns false when no mesh was found.
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var meshBounds = filter.sharedMesh.bounds;
                var min = meshBounds.min;
                var max = meshBounds.max;
                for (var ix = 0; ix < 2; ++ix)
                for (var iy = 0; iy < 2; ++iy)
                for (var iz = 0; iz < 2; ++iz)
                {
                    var world = filter.transform.TransformPoint(new Vector3(
                        ix == 0 ? min.x : max.x, iy == 0 ? min.y : max.y, iz == 0 ? min.z : max.z));
                    var local = root.InverseTransformPoint(world);
                    if (!initialized)
                    {
                        result = new Bounds(local, Vector3.zero);
                        initialized = true;
                    }
                    else result.Encapsulate(local);
                }
            }
            return initialized;
        }

        private static void CopyVisualTree(Transform source, Transform destination, bool isRoot, int layer)
        {
            // Inactive children are skipped together with their subtrees. The root is always
            // processed, but its own mesh goes onto destination without copying the source root's
            // transform.
            if (!isRoot && !source.gameObject.activeSelf) return;

            var copiedTransform = destination;
            if (!isRoot)
            {
                var child = new GameObject(source.name) { layer = layer };
                child.transform.SetParent(destination, false);
                child.transform.localPosition = source.localPosition;
                child.transform.localRotation = source.localRotation;
                child.transform.localScale = source.localScale;
                copiedTransform = child.transform;
            }

            var filter = source.GetComponent<MeshFilter>();
            var renderer = source.GetComponent<MeshRenderer>();
            // Only MeshFilter/MeshRenderer pairs that are enabled and have a mesh are copied;
            // colliders, scripts and other components are left behind. The mesh and materials are
            // shared by reference.
            if (filter != null && filter.sharedMesh != null && renderer != null && renderer.enabled)
            {
                var copiedFilter = copiedTransform.gameObject.AddComponent<MeshFilter>();
                copiedFilter.sharedMesh = filter.sharedMesh;
                var copiedRenderer = copiedTransform.gameObject.AddComponent<MeshRenderer>();
                copiedRenderer.sharedMaterials = renderer.sharedMaterials;
                copiedRenderer.shadowCastingMode = renderer.shadowCastingMode;
                copiedRenderer.receiveShadows = renderer.receiveShadows;
                copiedRenderer.lightProbeUsage = renderer.lightProbeUsage;
                copiedRenderer.reflectionProbeUsage = renderer.reflectionProbeUsage;
            }

            for (var i = 0; i < source.childCount; ++i)
                CopyVisualTree(source.GetChild(i), copiedTransform, false, layer);
        }

        /// <summary>
        /// Placement anchors in prefab local space, also used by NornsRunesmithVisual to place the
        /// brazier light and flames.
        /// </summary>
        internal static readonly Vector3 SlabBase = new Vector3(-0.18f, 0.3f, 0.98f);
        internal static readonly Vector3 BrazierBase = new Vector3(1.36f, 0.3f, -0.86f);
    }

    /// <summary>
    /// Applied to every instance of the prefab; missing station components are added.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class NornsRunesmithPieceAwakePatch
    {
        /// <summary>
        /// Runs after every Piece's Awake; DecorateInstance does the station filtering.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Piece __instance)
        {
            if (__instance != null)
                RunesmithStation.DecorateInstance(__instance.gameObject);
        }
    }

    /// <summary>Builds the visible station after Jotunn's prefab clone exists.</summary>
    public sealed class NornsRunesmithModel : MonoBehaviour
    {
        private bool _built;

        private void Start()
        {
            // The flag and the child lookup both prevent a second build. The flag is set before
            // the attempt, so a build that throws is logged and not retried.
            if (_built || transform.Find("norns_runesmith_model") != null)
                return;
            _built = true;
            try { RunesmithStation.BuildModel(gameObject); }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Costruzione visuale del Runesmith fallita: {ex}");
            }
        }
    }

    /// <summary>World interaction is kept separate from the local GUI/cache logic.</summary>
    public sealed class NornsRunesmithInteractable : MonoBehaviour, Interactable, Hoverable
    {
        public string GetHoverName() => Localize(RunesmithStation.DisplayName);

        /// <summary>
        /// Localization replaces $KEY_Use with the bound use key; without a Localization instance
        /// the raw text is shown.
        /// </summary>
        public string GetHoverText() => Localize(RunesmithStation.DisplayName + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
            Loc.Token("piece_runesmith_use"));

        private static string Localize(string text)
        {
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing. Only the local player with a class can open the
            // station; everyone else gets false.
            if (hold) return false;
            var player = user as Player;
            if (player == null || player != Player.m_localPlayer) return false;
            if (!ClassSystem.HasClass(player)) return false;

            var visual = GetComponent<NornsRunesmithVisual>();
            // The ember glow is started before the GUI opens; without a visual component the GUI
            // still opens.
            if (visual != null) visual.TriggerWork();
            RunesmithGui.Open();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Procedural, asset-free ember trails and rune-socket accents. They are
    /// ordinary line renderers/lights and disappear with the prefab.
    /// </summary>
    public sealed class NornsRunesmithVisual : MonoBehaviour
    {
        /// <summary>
        /// Only the RGB of these colours persists; alpha is recomputed every frame.
        /// </summary>
        private static readonly Color SeamColor = new Color(1f, 0.62f, 0.20f);
        private static readonly Color[] SocketColors =
        {
            new Color(1f, 0.80f, 0.34f),
            new Color(0.40f, 0.88f, 1f),
            new Color(0.74f, 0.46f, 1f)
        };
        private static readonly Color[] FlameColors =
        {
            new Color(1f, 0.28f, 0.06f, 0.86f),
            new Color(1f, 0.62f, 0.10f, 0.92f),
            new Color(1f, 0.91f, 0.42f, 0.96f)
        };

        /// <summary>
        /// Three sockets match SocketPoint slots 0 to 2 and SocketColors; three flames match
        /// FlameColors.
        /// </summary>
        private readonly LineRenderer[] _sockets = new LineRenderer[3];
        private readonly LineRenderer[] _flames = new LineRenderer[3];
        private LineRenderer _seam;
        private Light _brazierLight;
        private Material _glow;
        private float _workUntil;

        private void Awake()
        {
            // The material must exist before NewLine runs, because every line takes _glow. This
            // component owns it and destroys it in OnDestroy.
            _glow = SpellFx.CreateAdditiveMaterial();
            _seam = NewLine("runesmith_seam", 24, 0.028f, SeamColor);
            for (var i = 0; i < _sockets.Length; ++i)
                _sockets[i] = NewLine($"runesmith_socket_{i}", 2, 0.03f, SocketColors[i]);
            for (var i = 0; i < _flames.Length; ++i)
            {
                // Flame 0 is widest (0.14), then flame 1 (0.095) and flame 2 (0.058); all taper to
                // 0.007 at the tip.
                var width = i == 1 ? 0.095f : (i == 0 ? 0.14f : 0.058f);
                var flame = NewLine($"runesmith_flame_{i}", 6, width, FlameColors[i]);
                flame.endWidth = 0.007f;
                _flames[i] = flame;
            }

            var lightRoot = new GameObject("runesmith_brazier_light");
            lightRoot.transform.SetParent(transform, false);
            // Light sits 1.12 above BrazierBase. The 2.4 intensity is overwritten by the first
            // Update.
            lightRoot.transform.localPosition = RunesmithStation.BrazierBase + new Vector3(0f, 1.12f, 0f);
            _brazierLight = lightRoot.AddComponent<Light>();
            _brazierLight.type = LightType.Point;
            _brazierLight.color = new Color(1f, 0.50f, 0.20f);
            _brazierLight.range = 10f;
            _brazierLight.intensity = 2.4f;
            _brazierLight.shadows = LightShadows.None;
        }

        private void Update()
        {
            var time = Time.time;
            // work falls linearly from 1 right after TriggerWork to 0 over 1.4 s, for example 0.5
            // after 0.7 s. The clamp holds it at 0 afterwards.
            var work = Mathf.Clamp01((_workUntil - time) / 1.4f);
            UpdateSeam(time, work);
            UpdateSockets(time, work);
            UpdateBrazier(time);
        }

        private void UpdateSeam(float time, float work)
        {
            var half = RunesmithStation.BenchHalfWidth;
            for (var i = 0; i < _seam.positionCount; ++i)
            {
                // Spreads the 24 points across -0.92 to 0.92 with a ±0.055 sine wobble around
                // BenchZ. At y 1.025 the seam sits just above BenchTop 1.02.
                var t = (float)i / (_seam.positionCount - 1);
                var x = Mathf.Lerp(-half, half, t);
                var z = RunesmithStation.BenchZ + Mathf.Sin(t * Mathf.PI * 2.4f + 0.7f) * 0.055f;
                SetLocal(_seam, i, new Vector3(x, 1.025f, z));
            }
            // Alpha pulses between 0.30 and 0.46, plus up to 0.34 while working. The end fades to
            // 42% of the start, and width grows from 0.026 to 0.036.
            var pulse = 0.30f + Mathf.Abs(Mathf.Sin(time * 0.9f)) * 0.16f;
            var color = SeamColor;
            color.a = pulse + work * 0.34f;
            _seam.startColor = color;
            _seam.endColor = new Color(color.r, color.g, color.b, color.a * 0.42f);
            _seam.startWidth = _seam.endWidth = 0.026f + work * 0.010f;
        }

        private void UpdateSockets(float time, float work)
        {
            for (var i = 0; i < _sockets.Length; ++i)
            {
                var line = _sockets[i];
                var anchor = RunesmithStation.SocketPoint(i);
                // Each socket line rises 0.043 to 0.067 above its anchor. Alpha swings 0.32 to
                // 0.52 plus up to 0.32 of work, fading to transparent at the top.
                var lift = 0.055f + Mathf.Sin(time * 1.4f + i * 2.1f) * 0.012f;
                SetLocal(line, 0, anchor);
                SetLocal(line, 1, anchor + new Vector3(0f, lift, 0f));
                var color = SocketColors[i];
                color.a = 0.42f + Mathf.Sin(time * 1.9f + i * 1.7f) * 0.10f + work * 0.32f;
                line.startColor = color;
                line.endColor = new Color(color.r, color.g, color.b, 0f);
                var width = (i == 0 ? 0.036f : 0.026f) + work * 0.008f;
                line.startWidth = width;
                line.endWidth = width * 0.35f;
            }
        }

        private void UpdateBrazier(float time)
        {
            // Two summed sines give up to ±0.15, so intensity moves between about 2.11 and 2.59.
            var heatFlicker = Mathf.Sin(time * 8.3f) * 0.10f + Mathf.Sin(time * 12.7f) * 0.05f;
            if (_brazierLight != null) _brazierLight.intensity = 2.35f + heatFlicker * 1.6f;
            // Flames start 0.94 above BrazierBase with heights 0.36, 0.318 and 0.276. The lean
            // grows toward the tip, while curl shrinks the fast sway to zero there.
            var origin = RunesmithStation.BrazierBase + new Vector3(0f, 0.94f, 0f);
            for (var index = 0; index < _flames.Length; ++index)
            {
                var line = _flames[index];
                var phase = index * 2.15f;
                var height = 0.36f - index * 0.042f;
                var lean = Mathf.Sin(time * 4.4f + phase) * 0.048f;
                for (var point = 0; point < line.positionCount; ++point)
                {
                    var fraction = (float)point / (line.positionCount - 1);
                    var curl = 1f - fraction;
                    var local = new Vector3(
                        origin.x + lean * fraction + Mathf.Sin(time * 6.9f + phase + fraction * 4.2f) * 0.022f * curl,
                        origin.y + fraction * height,
                        origin.z + Mathf.Cos(time * 5.6f + phase + fraction * 3.5f) * 0.017f * curl);
                    SetLocal(line, point, local);
                }
            }
        }

        /// <summary>Temporarily strengthens the ember glow after confirmed work.</summary>
        public void TriggerWork()
        {
            // Each call restarts the 1.4 s window rather than extending it.
            _workUntil = Time.time + 1.4f;
        }

        private void SetLocal(LineRenderer line, int index, Vector3 localPosition)
        {
            // Lines use world space, so local points are converted through this transform each
            // frame; a moved piece is followed on the next Update.
            line.SetPosition(index, transform.TransformPoint(localPosition));
        }

        private LineRenderer NewLine(string name, int points, float width, Color color)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(transform, false);
            var line = gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = points;
            line.material = _glow;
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

        private void OnDestroy()
        {
            // Only the material needs explicit cleanup; the line and light objects are children
            // and go with the GameObject.
            if (_glow != null) Destroy(_glow);
        }
    }
}
