/*
 * Registers a hammer piece cloned from a stone floor prefab, then gives its instances a model
 * assembled from scaled copies of other vanilla meshes. Register waits for vanilla prefabs, Create
 * configures and adds the piece, and MarkRegistrationReady confirms that it reached the hammer
 * table. Only after that check does the Piece.Awake patch let DecorateInstance hide the floor's
 * renderers and attach the model, interaction and visual components. NornsShrineModel.Start calls
 * BuildModel, which places every part through AddFittedVisual: copy a prefab's active meshes,
 * measure their combined bounds and scale them to a target size.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Norns;

/// <summary>
/// Shrine of the Norns piece, built from standard Valheim meshes.
/// </summary>
public static class ShrineOfNorns
{
    public const string PrefabName = "piece_norns_shrine";
    private const string BasePrefab = "stone_floor_2x2";
    private const string IconFile = "shrine_of_norns.png";

    /// <summary>
    /// _hooked tracks whether Create is subscribed, _created survives Shutdown so a later prefab
    /// event re-verifies instead of adding the piece twice, and _registrationReady gates all
    /// instance decoration.
    /// </summary>
    private static bool _hooked;
    private static bool _created;
    private static bool _registrationReady;

    public static string DisplayName => Loc.Token("piece_shrine_name");

    public static void Register()
    {
        // Repeated calls while subscribed return early, so Create is attached at most once.
        if (_hooked)
            return;
        _hooked = true;
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    public static void Shutdown()
    {
        if (_hooked)
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
        PieceManager.OnPiecesRegistered -= MarkRegistrationReady;
        _hooked = false;
        // With readiness cleared, DecorateInstance ignores every new piece until the hammer table
        // has been checked again.
        _registrationReady = false;
    }

    private static void Create()
    {
        // Create unsubscribes itself, so each Register leads to at most one run.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        _hooked = false;
        if (_created)
        {
            // The piece stays registered, but Shutdown cleared the readiness: check it again.
            PieceManager.OnPiecesRegistered += MarkRegistrationReady;
            return;
        }

        try
        {
            PieceConfig config = new()
            {
                Name = DisplayName,
                Description = Loc.Token("piece_shrine_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Icon = LoadIcon(),
                Requirements = new[]
                {
                    new RequirementConfig("Stone", 60, 0, true),
                    new RequirementConfig("Wood", 30, 0, true)
                }
            };

            CustomPiece piece = new(PrefabName, BasePrefab, config);
            GameObject prefab = piece.PiecePrefab;
            if (prefab == null)
            {
                Plugin.Log.LogError("Impossibile creare lo Shrine of the Norns.");
                return;
            }

            Piece pieceComponent = prefab.GetComponent<Piece>();
            if (pieceComponent != null)
            {
                pieceComponent.m_groundOnly = true;
                pieceComponent.m_clipEverything = true;
            }

            // The base prefab's own colliders stay, and these two boxes are added to them: a
            // 0.4-high deck over the 5.6 by 5.2 footprint, and a 4.4 cube centred 2.2 up and 0.3
            // back.
            BoxCollider deck = prefab.AddComponent<BoxCollider>();
            deck.center = new Vector3(0f, 0.2f, 0f);
            deck.size = new Vector3(5.6f, 0.4f, 5.2f);
            BoxCollider body = prefab.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 2.2f, 0.3f);
            body.size = new Vector3(4.4f, 4.4f, 4.4f);

            // Subscribing before AddPiece makes the verification run at the next pieces-registered
            // event; on rejection the handler is removed, so readiness is never set.
            PieceManager.OnPiecesRegistered += MarkRegistrationReady;
            if (!PieceManager.Instance.AddPiece(piece))
            {
                PieceManager.OnPiecesRegistered -= MarkRegistrationReady;
                Plugin.Log.LogError("Jotunn ha rifiutato lo Shrine of the Norns.");
                return;
            }

            _created = true;
            Plugin.Log.LogInfo("Shrine of the Norns accodato per la registrazione.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Registrazione dello Shrine of the Norns fallita: {e}");
        }
    }

    private static void MarkRegistrationReady()
    {
        // The handler removes itself, so later registration events do not repeat the check.
        PieceManager.OnPiecesRegistered -= MarkRegistrationReady;
        _registrationReady = IsPresentInHammerTable();
        if (_registrationReady)
            Plugin.Log.LogInfo("Shrine of the Norns verificato nella tabella del martello.");
        else
            Plugin.Log.LogError("Shrine of the Norns assente dalla tabella del martello dopo la registrazione.");
    }

    private static bool IsPresentInHammerTable()
    {
        PieceTable table = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
        if (table == null || table.m_pieces == null)
            return false;
        foreach (GameObject piece in table.m_pieces)
        {
            // StartsWith also matches names that carry a suffix after the prefab name.
            if (piece != null && piece.name.StartsWith(PrefabName, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    internal static bool IsRuntimeInstance(GameObject gameObject)
    {
        // Until the hammer table check succeeds, every object is rejected, including real
        // instances of this piece.
        return _registrationReady
            && gameObject != null
            && gameObject.name.StartsWith(PrefabName, StringComparison.Ordinal);
    }

    internal static void DecorateInstance(GameObject gameObject)
    {
        if (!IsRuntimeInstance(gameObject))
            return;

        // Renderers are hidden only when none of the three components exists yet, so a repeat call
        // on a decorated object does not disable the model children that BuildModel added.
        if (gameObject.GetComponent<NornsShrineModel>() == null
            && gameObject.GetComponent<NornsShrineInteractable>() == null
            && gameObject.GetComponent<NornsShrineVisual>() == null)
        {
            HideInheritedVisuals(gameObject);
        }

        if (gameObject.GetComponent<NornsShrineModel>() == null)
            gameObject.AddComponent<NornsShrineModel>();
        if (gameObject.GetComponent<NornsShrineInteractable>() == null)
            gameObject.AddComponent<NornsShrineInteractable>();
        if (gameObject.GetComponent<NornsShrineVisual>() == null)
            gameObject.AddComponent<NornsShrineVisual>();
    }

    private static void HideInheritedVisuals(GameObject gameObject)
    {
        // Renderers are disabled rather than destroyed, so the floor's colliders and other
        // components keep working.
        foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.transform.IsChildOf(gameObject.transform))
                renderer.enabled = false;
        }
    }

    private static Sprite LoadIcon()
    {
        // The icon comes from an art/pieces folder beside the plugin assembly; when the file is
        // missing, the piece registers without an icon and only a warning is logged.
        string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrEmpty(directory))
            return null;

        string path = Path.Combine(directory, "art", "pieces", IconFile);
        if (!File.Exists(path))
        {
            Plugin.Log.LogWarning($"Icona dello Shrine non trovata: {path}");
            return null;
        }

        return AssetUtils.LoadSpriteFromFile(path);
    }

    /// <summary>
    /// Each entry holds a stone's name, its angle around the centre in degrees, its height above
    /// the deck and its tilt in degrees about the local x axis, all used by AddNornStone.
    /// </summary>
    internal static readonly (string Name, float Angle, float Height, float Lean)[] Norns =
    {
        ("verdandi", 90f, 3.35f, 0f),
        ("urdr", 210f, 2.05f, -11f),
        ("skuld", 330f, 2.68f, 13f)
    };

    internal const float DeckHeight = 0.62f;
    private const float NornRadius = 1.96f;
    internal const float CurbHeight = 0.56f;
    internal const float IdolHeight = 3.90f;

    /// <summary>
    /// AddFirstAvailable tries these in order, and the first prefab that exists supplies the idol
    /// mesh.
    /// </summary>
    private static readonly string[] IdolCandidates =
    {
        "StatueEvil",
        "StatueSeed",
        "BossStone_TheElder"
    };

    /// <summary>
    /// The angle runs from +x toward +z on a circle of NornRadius at deck height: verdandi at 90°
    /// sits at about (0, 0.62, 1.96).
    /// </summary>
    internal static Vector3 NornBase(int index)
    {
        float radians = Norns[index].Angle * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(radians) * NornRadius, DeckHeight, Mathf.Sin(radians) * NornRadius);
    }

    /// <summary>
    /// A stone's top is its base raised by its Height: verdandi gives (0, 3.97, 1.96).
    /// </summary>
    internal static Vector3 NornTop(int index)
    {
        Vector3 value = NornBase(index);
        value.y += Norns[index].Height;
        return value;
    }

    internal static void BuildModel(GameObject prefab)
    {
        // All parts hang under this one named child, and NornsShrineModel.Start looks for that
        // name to avoid building a second model.
        GameObject model = new("norns_shrine_model");
        model.layer = prefab.layer;
        model.transform.SetParent(prefab.transform, false);

        // Two stacked slabs cloned from the floor form the plinth, one 0.32 high from 0.04 and one
        // 0.28 high from 0.34, so the upper top sits at 0.62, equal to DeckHeight.
        AddFittedVisual(model.transform, BasePrefab, "stone_plinth", new Vector3(0f, 0.04f, 0f),
            Quaternion.identity, new Vector3(5.6f, 0.32f, 5.2f), true);
        AddFittedVisual(model.transform, BasePrefab, "upper_stone_plinth", new Vector3(0f, 0.34f, 0f),
            Quaternion.identity, new Vector3(4.7f, 0.28f, 4.35f), true);
        // 24 stones on a 2.62 by 2.44 ellipse ring the plinth at height 0.30.
        AddStoneRing(model.transform, 24, 2.62f, 2.44f, 0.30f, new Vector3(0.60f, 0.40f, 0.52f), "foundation_stone");
        BuildWell(model.transform);
        for (int i = 0; i < Norns.Length; ++i)
            AddNornStone(model.transform, i);
        BuildIdol(model.transform);
        AddFittedVisual(model.transform, "piece_groundtorch_wood", "left_shrine_torch", new Vector3(-1.44f, DeckHeight, -2.04f),
            Quaternion.identity, new Vector3(0.28f, 1.28f, 0.28f), true);
        AddFittedVisual(model.transform, "piece_groundtorch_wood", "right_shrine_torch", new Vector3(1.44f, DeckHeight, -2.04f),
            Quaternion.identity, new Vector3(0.28f, 1.28f, 0.28f), true);
    }

    private static void BuildWell(Transform root)
    {
        // There are two courses of 13 curb stones; the second sits 0.28 higher and is turned half
        // a step (2π/26), so its stones cover the joints below.
        for (int row = 0; row < 2; ++row)
        {
            float height = DeckHeight + row * 0.28f;
            float offset = row * (2f * Mathf.PI / 26f);
            for (int i = 0; i < 13; ++i)
            {
                float angle = i * Mathf.PI * 2f / 13f + offset;
                // The jitter scales each stone between 0.9 and 1.1 from its index alone, so every
                // instance is built identically.
                float jitter = 0.9f + Mathf.Abs(Mathf.Sin(i * 2.11f + row)) * 0.2f;
                AddFittedVisual(root, "Stone", $"well_curb_{row}_{i}",
                    new Vector3(Mathf.Cos(angle) * 1.06f, height, Mathf.Sin(angle) * 1.06f),
                    Quaternion.Euler(0f, angle * Mathf.Rad2Deg + 90f + i * 6f, 0f),
                    new Vector3(CurbHeight, 0.27f * 1.12f, 0.4f) * jitter, true);
            }
        }

        AddFittedVisual(root, "Stone", "well_water", new Vector3(0f, 1f, 0f),
            Quaternion.Euler(0f, 21f, 0f), new Vector3(1.72f, 0.10f, 1.72f), true);
    }

    private static void AddNornStone(Transform root, int index)
    {
        var stone = Norns[index];
        Vector3 basePosition = NornBase(index);
        // With yaw = 90 − angle, each stone's local forward points radially outward, so Lean tilts
        // it toward or away from the centre: urdr at 210° gets a yaw of −120.
        float yaw = -stone.Angle + 90f;
        Quaternion rotation = Quaternion.Euler(0f, yaw, 0f)
            * Quaternion.Euler(stone.Lean, 0f, Mathf.Sin(index * 2.3f) * 4f);

        AddFittedVisual(root, "BossStone_TheElder", $"norn_stone_{stone.Name}",
            basePosition, rotation, new Vector3(1.02f, stone.Height, 0.58f), true);

        // Three small shims sit 130° apart, starting 40° past the stone's angle, at radius 0.52
        // around its base and sunk 0.02.
        for (int i = 0; i < 3; ++i)
        {
            float offsetAngle = (stone.Angle + 40f + i * 130f) * Mathf.Deg2Rad;
            Vector3 offset = new(Mathf.Cos(offsetAngle) * 0.52f, -0.02f,
                Mathf.Sin(offsetAngle) * 0.52f);
            AddFittedVisual(root, "Stone", $"norn_shim_{stone.Name}_{i}", basePosition + offset,
                Quaternion.Euler(i * 41f, i * 77f, i * 23f),
                new Vector3(0.40f, 0.26f, 0.34f), true);
        }
    }

    internal static Vector3 IdolThreadOrigin()
    {
        // The origin sits at height 3.91, which is 1 for the footing top plus 2.91; the idol's top
        // reaches 1.12 + 3.90 = 5.02.
        return new Vector3(0f, 1f + 2.91f, 0f);
    }

    private static void BuildIdol(Transform root)
    {
        float footingTop = 1.0f;
        AddFittedVisual(root, "Stone", "idol_footing", new Vector3(0f, footingTop - 0.1f, 0f),
            Quaternion.Euler(0f, 33f, 0f), new Vector3(1.06f, 0.30f, 1.06f), true);

        // When no candidate exists, the idol is skipped with a warning and the rest of the model
        // is still built.
        AddFirstAvailable(root, IdolCandidates, "norn_idol",
            new Vector3(0f, footingTop + 0.12f, 0f), Quaternion.identity,
            new Vector3(1.12f, IdolHeight, 0.86f), true);
        for (int i = 0; i < 5; ++i)
        {
            // Five offerings are placed at 72° steps, offset by 18°, on a radius of 0.62 around
            // the idol.
            float angle = (i * 72f + 18f) * Mathf.Deg2Rad;
            AddFittedVisual(root, "Stone", $"idol_offering_{i}", new Vector3(
                Mathf.Cos(angle) * 0.62f, footingTop + 0.02f,
                Mathf.Sin(angle) * 0.62f), Quaternion.Euler(i * 29f, i * 63f, i * 17f),
                new Vector3(0.26f, 0.20f, 0.22f), true);
        }
    }

    private static GameObject AddFirstAvailable(Transform parent, string[] candidates, string name,
        Vector3 position, Quaternion rotation, Vector3 targetSize, bool alignBottom)
    {
        foreach (string candidate in candidates)
        {
            // Checking GetPrefab first avoids the warning that AddFittedVisual logs for each
            // missing source.
            if (PrefabManager.Instance.GetPrefab(candidate) == null)
                continue;
            Plugin.Log.LogInfo($"Shrine: '{name}' usa la mesh '{candidate}'.");
            return AddFittedVisual(parent, candidate, name,
                position, rotation, targetSize, alignBottom);
        }
        Plugin.Log.LogWarning($"Shrine: nessuna mesh disponibile per '{name}' fra {string.Join(", ", candidates)}.");
        return null;
    }

    private static void AddStoneRing(Transform root, int count, float xRadius, float zRadius, float height,
        Vector3 stoneSize, string prefix)
    {
        for (int i = 0; i < count; ++i)
        {
            // The stones are spread evenly by angle, and sine-based jitter moves the radius by up
            // to ±0.035, the height by ±0.015 and the size between 0.9 and 1.06; the whole ring is
            // also shifted 0.08 along z.
            float angle = i * Mathf.PI * 2f / count;
            float radialJitter = Mathf.Sin(i * 2.17f) * 0.035f;
            float tangentialJitter = 0.9f + Mathf.Abs(Mathf.Sin(i * 1.73f)) * 0.16f;
            AddFittedVisual(root, "Stone", $"{prefix}_{i}", new Vector3(
                Mathf.Cos(angle) * (xRadius + radialJitter),
                height + Mathf.Sin(i * 1.31f) * 0.015f,
                Mathf.Sin(angle) * (zRadius + radialJitter) + 0.08f),
                Quaternion.Euler(i * 17f, i * 61f, i * 29f),
                stoneSize * tangentialJitter, true);
        }
    }

    private static void AddLoomPost(Transform root, float side)
    {
        // The sign of side picks the left or right name and mirrors the x position and the tilt.
        AddFittedVisual(root, "darkwood_pole4", side < 0f ? "left_carved_post" : "right_carved_post",
            new Vector3(side * 2.05f, 0.58f, 0.12f), Quaternion.Euler(0f, 0f, side * 3.5f),
            new Vector3(0.46f, 4.72f, 0.46f), true);
        AddFittedVisual(root, "Stone", side < 0f ? "left_post_buttress" : "right_post_buttress",
            new Vector3(side * 2.05f, 0.50f, 0.18f), Quaternion.Euler(0f, side * 18f, side * 4f),
            new Vector3(0.9f, 0.82f, 1.05f), true);
    }

    private static GameObject AddFittedVisual(Transform parent, string prefabName, string name,
        Vector3 position, Quaternion rotation, Vector3 targetSize, bool alignBottom)
    {
        // A missing source yields null with a warning, so the caller gets no part instead of an
        // exception.
        GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
        if (source == null)
        {
            Plugin.Log.LogWarning($"Mesh sorgente dello Shrine non trovata: {prefabName}");
            return null;
        }

        GameObject fitted = new(name);
        fitted.layer = parent.gameObject.layer;
        fitted.transform.SetParent(parent, false);

        // The copied meshes live under an inner "visual" child, so scaling and centring happen
        // there while the outer object keeps the caller's position and rotation unscaled.
        GameObject visual = new("visual");
        visual.layer = fitted.layer;
        visual.transform.SetParent(fitted.transform, false);
        CopyVisualTree(source.transform, visual.transform, true, fitted.layer);

        // The scale on each axis maps the measured bounds onto targetSize: bounds of 2, 1, 4 and a
        // target of 1, 0.5, 1 give a scale of (0.5, 0.5, 0.25). The 0.001 floor keeps a flat mesh
        // from dividing by zero. When no mesh was copied, the visual stays unscaled.
        if (TryGetLocalBounds(visual.transform, out Bounds bounds))
        {
            Vector3 size = bounds.size;
            Vector3 scale = new(targetSize.x / Mathf.Max(size.x, 0.001f),
                targetSize.y / Mathf.Max(size.y, 0.001f),
                targetSize.z / Mathf.Max(size.z, 0.001f));
            visual.transform.localScale = scale;
            // The offset moves the scaled bounds so their centre, or with alignBottom their bottom
            // face, lands on the fitted origin, which makes the part rest on the given position.
            visual.transform.localPosition = new Vector3(-bounds.center.x * scale.x,
                -(alignBottom ? bounds.min.y : bounds.center.y) * scale.y,
                -bounds.center.z * scale.z);
        }

        fitted.transform.localPosition = position;
        fitted.transform.localRotation = rotation;
        return fitted;
    }

    private static bool TryGetLocalBounds(Transform root, out Bounds result)
    {
        result = default;
        bool hasBounds = false;
        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
        foreach (MeshFilter filter in filters)
        {
            if (filter.sharedMesh == null)
                continue;

            // All eight corners of each mesh's box pass through that mesh's transform into root
            // space, so rotated or scaled children still produce a box that encloses them.
            Bounds meshBounds = filter.sharedMesh.bounds;
            Vector3 min = meshBounds.min;
            Vector3 max = meshBounds.max;
            for (int x = 0; x < 2; ++x)
            for (int y = 0; y < 2; ++y)
            for (int z = 0; z < 2; ++z)
            {
                Vector3 corner = new(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y,
                    z == 0 ? min.z : max.z);
                Vector3 local = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                if (!hasBounds)
                {
                    // The first corner seeds a zero-size box, because starting from the default
                    // bounds would wrongly include the origin.
                    result = new Bounds(local, Vector3.zero);
                    hasBounds = true;
                }
                else
                {
                    result.Encapsulate(local);
                }
            }
        }

        return hasBounds;
    }

    private static void CopyVisualTree(Transform source, Transform destination, bool isRoot, int layer)
    {
        // Skip inactive children at any depth.
        if (!isRoot && !source.gameObject.activeSelf)
            return;

        // The root's meshes are copied onto destination itself, while every other node gets a new
        // child that repeats its local transform, which preserves the layout.
        Transform target = destination;
        if (!isRoot)
        {
            GameObject copy = new(source.name)
            {
                layer = layer
            };
            copy.transform.SetParent(destination, false);
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;
            target = copy.transform;
        }

        MeshFilter filter = source.GetComponent<MeshFilter>();
        MeshRenderer renderer = source.GetComponent<MeshRenderer>();
        // Only enabled mesh renderers are reproduced; colliders and scripts are left behind, and
        // the mesh and material references are shared rather than duplicated.
        if (filter != null && filter.sharedMesh != null && renderer != null && renderer.enabled)
        {
            MeshFilter newFilter = target.gameObject.AddComponent<MeshFilter>();
            newFilter.sharedMesh = filter.sharedMesh;
            MeshRenderer newRenderer = target.gameObject.AddComponent<MeshRenderer>();
            newRenderer.sharedMaterials = renderer.sharedMaterials;
            newRenderer.shadowCastingMode = renderer.shadowCastingMode;
            newRenderer.receiveShadows = renderer.receiveShadows;
            newRenderer.lightProbeUsage = renderer.lightProbeUsage;
            newRenderer.reflectionProbeUsage = renderer.reflectionProbeUsage;
        }

        for (int i = 0; i < source.childCount; ++i)
            CopyVisualTree(source.GetChild(i), target, false, layer);
    }
}

[HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
internal static class NornsShrinePieceAwakePatch
{
    [HarmonyPostfix]
    private static void Postfix(Piece __instance)
    {
        // The postfix runs for every piece, and DecorateInstance filters out everything except
        // this shrine.
        if (__instance != null)
            ShrineOfNorns.DecorateInstance(__instance.gameObject);
    }
}

/// <summary>
/// Builds the shrine model once the piece has started.
/// </summary>
public sealed class NornsShrineModel : MonoBehaviour
{
    private bool _built;

    private void Start()
    {
        // Checking for the child as well as the flag prevents a second model when the object
        // already contains one.
        if (_built || transform.Find("norns_shrine_model") != null)
            return;

        _built = true;
        try
        {
            ShrineOfNorns.BuildModel(gameObject);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Costruzione visuale dello Shrine fallita: {e}");
        }
    }

}

/// <summary>Interaction target for the Shrine.</summary>
public sealed class NornsShrineInteractable : MonoBehaviour, Hoverable, Interactable
{
    public string GetHoverName() => Localize(ShrineOfNorns.DisplayName);

    public string GetHoverText()
        => Localize(ShrineOfNorns.DisplayName + "\n[<color=yellow><b>$KEY_Use</b></color>] "
            + Loc.Token("piece_shrine_use"));

    /// <summary>
    /// Raw text is returned while no Localization instance exists.
    /// </summary>
    private static string Localize(string text)
        => Localization.instance == null ? text : Localization.instance.Localize(text);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Hold interactions return false, so only a press starts the ritual.
        if (hold)
            return false;

        Player player = user as Player;
        // Only the local player opens the codex and triggers the effect; for anyone else, false
        // reports the interaction as not handled.
        if (player == null || player != Player.m_localPlayer)
            return false;

        NornsShrineVisual visual = GetComponent<NornsShrineVisual>();
        if (visual != null)
            visual.TriggerRitual();
        ClassCodexGui.OpenFromShrine();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Items cannot be used on the shrine.
        return false;
    }
}
