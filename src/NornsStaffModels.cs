/*
 * Replaces the visible geometry of a weapon prefab with a new model in one of four styles. It
 * hides the prefab's existing renderers, particle systems and lights, then measures the hidden
 * meshes into an anchor-local frame: a long axis, two side axes, a base point and a length. A new
 * root object is parented under the anchor. The code first tries to instantiate a prebuilt prefab
 * scaled to that frame, and otherwise builds the model procedurally from tubes, crystals, tori,
 * helices and hand-made blade meshes. Every builder positions its parts as fractions of the
 * measured length along the frame's axes, so the frame must be measured before any geometry is
 * added.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Norns
{
    /// <summary>
    /// Keeps no state between calls. Each call creates new GameObjects, meshes and materials, so
    /// replacing the same prefab twice adds a second model root under the anchor.
    /// </summary>
    public static class NornsStaffModels
    {
        /// <summary>
        /// The style picks both the prebuilt asset path and the procedural builder. UruzCleaver is
        /// the one style with a different source length and a flipped facing.
        /// </summary>
        public enum Style
        {
            Apprentice,
            Runic,
            Seidr,
            UruzCleaver
        }

        /// <summary>
        /// Anchor-local measurement of the hidden weapon. Long is a unit world-axis direction
        /// pointing toward the wider end. Right and Forward are unit vectors perpendicular to Long
        /// and to each other. Base sits half the clamped Length below the bounds centre along Long.
        /// </summary>
        private sealed class Frame
        {
            public Transform Anchor;
            public Vector3 Long;
            public Vector3 Right;
            public Vector3 Forward;
            public Vector3 Base;
            public float Length;
        }

        /// <summary>
        /// A null prefab returns without changes. The renderer array is captured once, before the
        /// new root exists, so the meshes built later are not in it and are not disabled by the
        /// loop below.
        /// </summary>
        public static void ReplaceVanillaVisual(GameObject prefab, Style style)
        {
            if (prefab == null) return;
            // Passing true includes renderers on inactive children, so their meshes also count
            // toward the measured bounds and are hidden as well.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            Transform anchor = FindVisualAnchor(prefab, renderers);
            Frame frame = MeasureFrame(anchor, renderers);
            Material template = FindTemplate(renderers);

            // Renderers are disabled, not destroyed, so the original objects and components stay
            // on the prefab.
            foreach (Renderer renderer in renderers) renderer.enabled = false;
            DisableInheritedFx(prefab);

            // The root name is the lowercased style wrapped in fixed text, for example Style.Seidr
            // gives "norns_seidr_model".
            GameObject root = new GameObject("norns_" + style.ToString().ToLowerInvariant() + "_model");
            root.layer = prefab.layer;
            // Passing worldPositionStays false puts the root at the anchor's local origin with
            // identity rotation. Frame values, which are anchor-local, can then be used directly
            // as root-local positions.
            root.transform.SetParent(anchor, false);
            bool attachedAuthored = TryAttachAuthoredStaff(root.transform, frame, style);
            // The procedural path runs only when the prebuilt prefab could not be attached. The
            // switch has no default case, so a style not listed would leave the root empty.
            if (!attachedAuthored)
            {
                switch (style)
                {
                    case Style.Apprentice: BuildApprentice(root.transform, frame, template); break;
                    case Style.Runic: BuildRunic(root.transform, frame, template); break;
                    case Style.Seidr: BuildSeidr(root.transform, frame, template); break;
                    case Style.UruzCleaver: BuildUruzCleaver(root.transform, frame, template); break;
                }
            }
            // Logs which path was taken, the anchor name, and the measured length to two decimals.
            Plugin.Log.LogInfo("Modello originale " + style + " " + (attachedAuthored ? "authorato" : "fallback procedurale") + " su " + anchor.name + " " +
                               string.Format("(lunghezza {0:0.00} m). Mesh vanilla disattivate.", frame.Length));
        }

        /// <summary>
        /// Maps the style to an asset path and to that model's native length, then loads it through
        /// VfxAssets.GetPrefab. Returns false if the prefab is null or if any exception is thrown
        /// while instantiating, so the caller falls back to procedural geometry.
        /// </summary>
        private static bool TryAttachAuthoredStaff(Transform root, Frame frame, Style style)
        {
            string path;
            // Source length is the divisor for uniform scaling. For example, a frame length of
            // 2.42 with the staff source length of 2.2 gives a scale of 1.1.
            float sourceLength = 2.2f;
            switch (style)
            {
                case Style.Apprentice: path = "assets/mod/vfx/equipment/magestaves/norns_staff_apprentice.prefab"; break;
                case Style.Runic: path = "assets/mod/vfx/equipment/magestaves/norns_staff_runic.prefab"; break;
                case Style.Seidr: path = "assets/mod/vfx/equipment/magestaves/norns_staff_seidr.prefab"; break;
                case Style.UruzCleaver: path = "assets/mod/vfx/equipment/berserkerweapons/norns_weapon_uruzcleaver.prefab"; sourceLength = 2.05f; break;
                default: return false;
            }
            GameObject prefab = VfxAssets.GetPrefab(path);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Prefab staff authorato non disponibile per " + style + "; uso il fallback procedurale.");
                return false;
            }
            // The previous value of ZNetView.m_forceDisableInit is saved here, forced to true only
            // around Instantiate, and restored in the finally block on both success and failure.
            bool oldInit = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                GameObject instance = Object.Instantiate(prefab);
                instance.name = "norns_" + style.ToString().ToLowerInvariant() + "_authored";
                instance.transform.SetParent(root, false);
                // For the cleaver, only the component of Base along Long is kept. For example,
                // Base (0.1, -1.05, 0) with Long = up gives (0, -1.05, 0). Staves use Base
                // unchanged.
                instance.transform.localPosition = style == Style.UruzCleaver ? Vector3.Project(frame.Base, frame.Long) : frame.Base;
                // LookRotation sends the instance's local +Z to Forward (to -Forward for the
                // cleaver) and its local +Y exactly onto Long, because Forward is already
                // perpendicular to Long.
                instance.transform.localRotation = style == Style.UruzCleaver
                    ? Quaternion.LookRotation(-frame.Forward, frame.Long)
                    : Quaternion.LookRotation(frame.Forward, frame.Long);
                instance.transform.localScale = Vector3.one * (frame.Length / sourceLength);
                // Copies the weapon prefab's layer, held by the root, onto every object in the
                // instantiated hierarchy.
                SetLayerRecursively(instance.transform, root.gameObject.layer);
                // Activates the instance explicitly, whatever active state the loaded prefab asset
                // had.
                instance.SetActive(true);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Aggancio prefab staff " + style + " fallito: " + ex);
                return false;
            }
            finally { ZNetView.m_forceDisableInit = oldInit; }
        }

        /// <summary>
        /// Depth-first recursion; the recursion depth equals the hierarchy depth below root.
        /// </summary>
        private static void SetLayerRecursively(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++) SetLayerRecursively(root.GetChild(i), layer);
        }

        #region Asset misurato
        /// <summary>
        /// Scans every transform, including inactive ones, for one named "attach", ignoring case.
        /// It returns the first such transform that has a renderer beneath it. Otherwise it returns
        /// the last "attach" found, or the prefab root if there is none.
        /// </summary>
        private static Transform FindVisualAnchor(GameObject prefab, Renderer[] renderers)
        {
            Transform fallback = prefab.transform;
            foreach (Transform candidate in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (!candidate.name.Equals("attach", System.StringComparison.OrdinalIgnoreCase)) continue;
                foreach (Renderer renderer in renderers)
                {
                    if (renderer != null && renderer.transform.IsChildOf(candidate)) return candidate;
                }
                fallback = candidate;
            }
            return fallback;
        }

        /// <summary>
        /// Corners of each mesh's local bounds are carried into anchor space, so the result is a
        /// box in anchor space. Readable meshes also contribute vertex samples, which decide which
        /// end of the long axis is the head.
        /// </summary>
        private static Frame MeasureFrame(Transform anchor, Renderer[] renderers)
        {
            bool found = false;
            Bounds bounds = new Bounds();
            List<Vector3> samples = new List<Vector3>();
            foreach (Renderer renderer in renderers)
            {
                // Only renderers under the anchor are measured. Renderers elsewhere on the prefab
                // are still hidden by the caller but do not shape the frame.
                if (renderer == null || !renderer.transform.IsChildOf(anchor)) continue;
                Mesh mesh = MeshOf(renderer);
                if (mesh == null) continue;
                Bounds local = mesh.bounds;
                // x, y and z each take -1 and +1, giving the eight bounds corners. Each corner
                // goes mesh-local to world through the renderer's transform, then back into anchor
                // space, so intermediate rotations and scales are included.
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3(x, y, z));
                            Vector3 transformed = anchor.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                            // The first corner seeds a zero-size box. A default Bounds would
                            // otherwise force the anchor origin into the result.
                            if (!found) { bounds = new Bounds(transformed, Vector3.zero); found = true; }
                            else bounds.Encapsulate(transformed);
                        }
                if (mesh.isReadable)
                {
                    Vector3[] vertices = mesh.vertices;
                    // Integer stride keeps all vertices below 800 and roughly 400 to 800 above
                    // that. For example, 1000 vertices give stride 2 and 500 samples.
                    int stride = Mathf.Max(1, vertices.Length / 400);
                    for (int i = 0; i < vertices.Length; i += stride)
                        samples.Add(anchor.InverseTransformPoint(renderer.transform.TransformPoint(vertices[i])));
                }
            }
            // If nothing was measured, or the box diagonal is under 0.25, the code substitutes a
            // 0.30 × 2.10 × 0.30 box centred on the anchor origin, which makes Y the long axis.
            if (!found || bounds.size.magnitude < 0.25f)
                bounds = new Bounds(Vector3.zero, new Vector3(0.30f, 2.10f, 0.30f));
            int axis = LongestAxis(bounds.size);
            Vector3 initialLong = Axis(axis);
            float min = Component(bounds.min, axis), max = Component(bounds.max, axis);
            // The length is clamped whatever the measured span: 1.6 becomes 2.05 and 3.0 becomes
            // 2.65. Because Base is derived from this clamped value, it can lie outside the
            // measured box.
            float length = Mathf.Clamp(max - min, 2.05f, 2.65f);
            // Each end's widest radius is taken from samples in the outer 28% of the span. Long
            // points toward the wider end. For example, lowEnd 0.04 and highEnd 0.12 keep the
            // positive axis. Ties, including the no-sample case where both are 0, also keep it.
            float lowEnd = EndRadius(samples, bounds, axis, false), highEnd = EndRadius(samples, bounds, axis, true);
            float sign = highEnd >= lowEnd ? 1f : -1f;
            Vector3 longDir = initialLong * sign;
            // Long is always ±X, ±Y or ±Z, so the reference is world right unless Long lies along
            // X, in which case up is used.
            Vector3 reference = Mathf.Abs(Vector3.Dot(longDir, Vector3.right)) < 0.8f ? Vector3.right : Vector3.up;
            Vector3 right = Vector3.ProjectOnPlane(reference, longDir).normalized;
            // For Long = up and Right = right, the cross product gives Forward = (0, 0, -1).
            Vector3 forward = Vector3.Cross(longDir, right).normalized;
            // Example: bounds centre (0, 0.3, 0), Long = up and length 2.2 give Base (0, -0.8, 0).
            Vector3 basePoint = bounds.center - longDir * (length * 0.5f);
            return new Frame { Anchor = anchor, Long = longDir, Right = right, Forward = forward, Base = basePoint, Length = length };
        }
        #endregion

        #region Builders
        /// <summary>
        /// Builds a crooked wooden staff. A wobbling 19-point shaft runs from 3.5% to 79.5% of the
        /// length, three claws curl toward an amber crystal at 90%, there are two bronze rings, and
        /// a rune sits partway up. Every size is a fraction of f.Length, so the model scales with
        /// the measured weapon.
        /// </summary>
        private static void BuildApprentice(Transform root, Frame f, Material template)
        {
            Material wood = MaterialFrom(template, "apprentice_wood", new Color(0.30f, 0.12f, 0.045f), 0.02f, 0.20f);
            Material bronze = MaterialFrom(template, "apprentice_bronze", new Color(0.34f, 0.15f, 0.045f), 0.72f, 0.42f);
            Material amber = MaterialFrom(template, "apprentice_amber", new Color(1f, 0.22f, 0.015f), 0.05f, 0.62f, new Color(2f, 0.28f, 0.02f));
            float length = f.Length;
            // Path feeds t from 0 to 1. The sideways sine wobble on Right shrinks toward the top
            // through the (1 - 0.35t) factor, down to 65% of its amplitude at t = 1.
            Vector3[] shaft = Path(19, t => f.Base + f.Long * (length * (0.035f + 0.76f * t)) +
                                           f.Right * (Mathf.Sin(t * 5.2f) * length * 0.018f * (1f - t * .35f)) +
                                           f.Forward * (Mathf.Sin(t * 8.1f + 0.8f) * length * 0.010f));
            // The radius tapers linearly from 0.024L to 0.017L. For L = 2.2 that is about 0.053
            // down to 0.037.
            AddTube(root, "crooked_pine_shaft", shaft, Radii(shaft.Length, length * 0.024f, length * 0.017f), 9, wood);
            Vector3 top = shaft[shaft.Length - 1];
            Vector3 crossTop = f.Base + f.Long * (length * 0.90f);
            for (int i = 0; i < 3; i++)
            {
                // Claws are spaced 120° apart and offset by 0.35 rad. The outward vector is a unit
                // direction in the Right–Forward plane.
                float angle = i * Mathf.PI * 2f / 3f + 0.35f;
                Vector3 outward = f.Right * Mathf.Cos(angle) + f.Forward * Mathf.Sin(angle);
                // Each claw starts just below the shaft top, flares outward above it, and ends
                // beside the crystal centre slightly higher up.
                Vector3[] claw = {top - f.Long * (length*.015f), top + f.Long * (length*.055f) + outward * (length*.043f),
                                  crossTop + outward * (length*.032f) + f.Long * (length*.04f)};
                AddTube(root, "amber_claw_" + i, claw, Radii(3, length*.011f, length*.006f), 7, wood);
            }
            AddCrystal(root, "raw_amber_core", crossTop, f.Long, f.Right, f.Forward, length*.12f, length*.044f, 6, amber);
            AddTorus(root, "bronze_head_binding", top+f.Long*(length*.022f), f.Long, f.Right, f.Forward, length*.029f, length*.005f, bronze);
            AddTorus(root, "bronze_grip_binding", shaft[4], f.Long, f.Right, f.Forward, length*.026f, length*.0045f, bronze);
            // shaft[12] is at t = 12/18, about 0.54L from Base. The offset along Forward lifts the
            // rune off the bark.
            Vector3 core = shaft[12] + f.Forward * (length * 0.02f);
            AddRune(root, "first_spark_rune", core, f.Long, f.Right, length*.062f, length*.022f, length*.0028f, amber);
        }

        /// <summary>
        /// Runic staff. A 20-point shaft runs from 2.5% to 77.5% of the length. Two iron forks
        /// mirror each other across Right, a frost crystal sits at 88.5%, there are two iron rings,
        /// and three runes are placed on shaft points 10, 12 and 14.
        /// </summary>
        private static void BuildRunic(Transform root, Frame f, Material template)
        {
            Material bark = MaterialFrom(template, "runic_ancient_bark", new Color(0.12f, 0.15f, 0.14f), 0.04f, 0.18f);
            Material iron = MaterialFrom(template, "runic_dark_iron", new Color(0.10f, 0.14f, 0.16f), 0.82f, 0.48f);
            Material frost = MaterialFrom(template, "runic_frost_crystal", new Color(0.02f, 0.70f, 1.00f), 0.08f, 0.72f, new Color(0.04f,1.25f,2.3f));
            float length = f.Length;
            Vector3[] shaft = Path(20, t => f.Base + f.Long * (length*(0.025f+0.75f*t)) + f.Right * (Mathf.Sin(t*3.5f+0.4f)*length*0.010f) + f.Forward * (Mathf.Sin(t*6.2f)*length*0.007f));
            AddTube(root, "ancient_bark_shaft", shaft, Radii(shaft.Length, length*.022f, length*.015f), 10, bark);
            Vector3 top = shaft[shaft.Length-1];
            Vector3 cap = f.Base + f.Long * (length*0.885f);
            for (int side=-1; side<=1; side+=2)
            {
                // The fork passes through four points: the shaft top, a flare, its widest point at
                // 0.078L beside the crystal, and a narrower tip above it. The side value, -1 or
                // +1, mirrors it along Right.
                Vector3[] fork={top,top+f.Long*(length*.07f)+f.Right*(side*length*.05f),cap+f.Long*(length*.09f)+f.Right*(side*length*.078f),cap+f.Long*(length*.135f)+f.Right*(side*length*.05f)};
                AddTube(root, side<0?"left_runic_fork":"right_runic_fork", fork, Radii(4, length*.012f, length*.006f), 8, iron);
            }
            AddCrystal(root, "mountain_crystal", cap, f.Long, f.Right, f.Forward, length*.15f, length*.044f, 6, frost);
            AddTorus(root, "iron_grip", shaft[5], f.Long, f.Right, f.Forward, length*.024f, length*.005f, iron);
            AddTorus(root, "iron_neck", top, f.Long, f.Right, f.Forward, length*.025f, length*.005f, iron);
            for (int i=0;i<3;i++)
            {
                Vector3 center=shaft[10+i*2]+f.Forward*(length*.018f);
                AddRune(root, "frost_rune_"+i, center, f.Long, f.Right, length*.045f, length*.017f, length*.0022f, frost);
            }
        }

        /// <summary>
        /// Seidr staff. A gently curved metal spine carries six crown arms at 60° intervals, a
        /// 7-sided violet crystal, two gold rings, and three helical threads wound around the head.
        /// </summary>
        private static void BuildSeidr(Transform root, Frame f, Material template)
        {
            Material black = MaterialFrom(template, "seidr_black_metal", new Color(0.075f,0.05f,0.11f), 0.92f, 0.58f);
            Material gold = MaterialFrom(template, "seidr_old_gold", new Color(0.52f,0.27f,0.055f), 0.88f, 0.58f, new Color(0.24f,0.09f,0.01f));
            Material violet = MaterialFrom(template, "seidr_violet_core", new Color(0.53f,0.035f,0.92f), 0.08f, 0.78f, new Color(1.1f,.06f,2.45f));
            Material goldThread = MaterialFrom(template, "seidr_gold_thread", new Color(1.0f,.58f,.08f), 0.15f,.75f,new Color(2.8f,1.25f,.08f));
            Material cyanThread = MaterialFrom(template, "seidr_cyan_thread", new Color(.08f,.8f,1f), 0.1f,.75f,new Color(.1f,2f,3.2f));
            float length=f.Length;
            Vector3[] shaft=Path(21,t=>f.Base+f.Long*(length*(.02f+.76f*t))+f.Right*(Mathf.Sin(t*2.4f)*length*.006f));
            AddTube(root, "black_metal_spine",shaft,Radii(shaft.Length,length*.020f,length*.014f),10,black);
            Vector3 top=shaft[shaft.Length-1], cap=f.Base+f.Long*(length*.89f);
            for(int i=0;i<6;i++)
            {
                float a=i*Mathf.PI*2f/6f; Vector3 outward=f.Right*Mathf.Cos(a)+f.Forward*Mathf.Sin(a);
                // Each arm passes through the shaft top, an outward flare, its widest point beside
                // the crystal, and a tip closing in above it.
                Vector3[] arm={top,top+f.Long*(length*.072f)+outward*(length*.047f),cap+f.Long*(length*.072f)+outward*(length*.078f),cap+f.Long*(length*.135f)+outward*(length*.048f)};
                AddTube(root,"seidr_crown_"+i,arm,Radii(4,length*.009f,length*.0045f),7,black);
            }
            AddCrystal(root, "seidr_heart", cap, f.Long, f.Right, f.Forward, length*.14f, length*.046f, 7, violet);
            AddTorus(root, "gold_grip", shaft[5], f.Long, f.Right, f.Forward, length*.022f, length*.0045f, gold);
            AddTorus(root, "gold_neck", top, f.Long, f.Right, f.Forward, length*.024f, length*.0048f, gold);
            // The three helices share a span of 0.62L to 0.98L, a radius and 2.2 turns. Their
            // phases are 0 and the values of 2π/3 and 4π/3 to seven digits, so the threads are
            // evenly interleaved.
            AddHelix(root, "violet_fate_thread", f, length*.62f, length*.98f, length*.039f, 2.2f, 0f, length*.0027f, violet);
            AddHelix(root, "gold_fate_thread", f, length*.62f, length*.98f, length*.039f, 2.2f, 2.0943952f, length*.0027f, goldThread);
            AddHelix(root, "cyan_fate_thread", f, length*.62f, length*.98f, length*.039f, 2.2f, 4.1887903f, length*.0027f, cyanThread);
        }

        /// <summary>
        /// Moving the root by minus the sideways part of Base cancels that offset. The shaft then
        /// runs along the anchor's long axis line, matching the placement the prebuilt cleaver gets
        /// from projecting Base onto Long.
        /// </summary>
        private static void BuildUruzCleaver(Transform root, Frame f, Material template)
        {
            root.localPosition = -Vector3.ProjectOnPlane(f.Base, f.Long);
            // Each material gets its own seed, so its generated texture pattern comes out the same
            // on every build. The grain flag selects stripe texturing for wood, leather and bone.
            Material wood = WeaponMaterial(template, "uruz_dark_wood", new Color(0.30f, 0.115f, 0.038f), 0.01f, 0.18f, 1193, true);
            Material leather = WeaponMaterial(template, "uruz_worn_leather", new Color(0.34f, 0.115f, 0.035f), 0.01f, 0.20f, 3011, true);
            Material flint = WeaponMaterial(template, "uruz_chipped_flint", new Color(0.30f, 0.315f, 0.33f), 0.04f, 0.22f, 4789, false);
            Material edge = WeaponMaterial(template, "uruz_flint_edges", new Color(0.58f, 0.54f, 0.46f), 0.08f, 0.28f, 5521, false);
            Material facet = WeaponMaterial(template, "uruz_flint_facets", new Color(0.305f, 0.285f, 0.25f), 0.04f, 0.26f, 6791, false);
            Material shadow = WeaponMaterial(template, "uruz_flint_shadow", new Color(0.145f, 0.155f, 0.17f), 0.03f, 0.18f, 7331, false);
            Material bone = WeaponMaterial(template, "uruz_bone_wedges", new Color(0.72f, 0.59f, 0.38f), 0.01f, 0.20f, 8101, true);
            Material mark = WeaponMaterial(template, "uruz_crimson_rune", new Color(0.82f, 0.035f, 0.012f), 0.06f, 0.62f, 9011, false, new Color(1.25f, 0.025f, 0.008f));

            float length = f.Length;
            // The shaft starts 2.5% below Base and ends at -0.025 + 0.88 = 0.855 of the length,
            // exactly at the head centre used below.
            Vector3[] shaft = Path(24, t => f.Base + f.Long * (length * (-0.025f + 0.88f * t)) +
                                             f.Right * (Mathf.Sin(t * 4.1f) * length * 0.0035f) +
                                             f.Forward * (Mathf.Sin(t * 7.4f + 0.5f) * length * 0.0025f));
            AddTube(root, "uruz_hewn_shaft", shaft, Radii(shaft.Length, length * 0.0105f, length * 0.0082f), 10, wood);
            // Two leather wraps form tight helices: 8.5 turns over 4%–23.5% and 5.5 turns over
            // 65.5%–79%. The second is phase-shifted by 0.8 rad.
            AddHelix(root, "lower_leather_grip", f, length * 0.040f, length * 0.235f, length * 0.012f, 8.5f, 0f, length * 0.0025f, leather);
            AddHelix(root, "upper_leather_grip", f, length * 0.655f, length * 0.790f, length * 0.010f, 5.5f, 0.8f, length * 0.0022f, leather);
            AddTorus(root, "lower_grip_stop", f.Base + f.Long * (length * 0.035f), f.Long, f.Right, f.Forward, length * 0.0125f, length * 0.0025f, leather);
            AddTorus(root, "head_grip_stop", f.Base + f.Long * (length * 0.800f), f.Long, f.Right, f.Forward, length * 0.011f, length * 0.0023f, leather);

            Vector3 head = f.Base + f.Long * (length * 0.855f);
            // Side 1 puts the blade on the +Right side of the head. Passing -1 would mirror it.
            AddAxeBlade(root, "uruz_broad_blade", head, f.Long, f.Right, f.Forward, 1f, length, flint, edge, shadow);
            // The crystal's long axis is Right, so this double pyramid spans about -0.1075L to
            // +0.0175L along Right and mostly protrudes opposite the blade.
            AddCrystal(root, "uruz_rear_counterspike", head - f.Right * (length * 0.055f), f.Right, f.Long, f.Forward, length * 0.125f, length * 0.027f, 6, shadow);

            Vector3[] socket = {head - f.Long * (length * 0.072f), head + f.Long * (length * 0.072f)};
            AddTube(root, "flint_socket", socket, Radii(socket.Length, length * 0.036f, length * 0.032f), 10, shadow);
            AddTorus(root, "lower_socket_rim", head - f.Long * (length * 0.060f), f.Long, f.Right, f.Forward, length * 0.036f, length * 0.0045f, facet);
            AddTorus(root, "upper_socket_rim", head + f.Long * (length * 0.060f), f.Long, f.Right, f.Forward, length * 0.033f, length * 0.0040f, facet);
            // Two lacing bands sit 0.032L above and below the head centre. Each bows out of the
            // head toward Forward at both ends. The names get suffixes 0 and 2 from side + 1.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 rimCenter = head + f.Long * (side * length * 0.032f);
                Vector3[] lacing = {rimCenter - f.Right*(length*.078f)+f.Forward*(length*.024f), rimCenter, rimCenter + f.Right*(length*.078f)+f.Forward*(length*.024f)};
                AddTube(root, "cross_head_binding_" + (side + 1), lacing, Radii(3, length*.004f,length*.003f), 7, leather);
            }
            // These crystals use Forward as their long axis, so the bone pins pass front to back
            // through the socket, placed at ±0.042L along Long.
            for (int side = -1; side <= 1; side += 2)
                AddCrystal(root, "bone_socket_pin_" + (side + 1), head + f.Long * (side * length * 0.042f) - f.Right * (length * 0.020f), f.Forward, f.Right, f.Long, length * 0.052f, length * 0.009f, 5, bone);
            Vector3 markOrigin = head + f.Right * (length * 0.145f);
            // The front and back marks are offset by ±0.0215L along Forward, placing the same rune
            // on both faces of the blade.
            AddUruzRune(root, "uruz_mark_front", markOrigin + f.Forward * (length*.0215f), f.Long, f.Right, length*.07f, length*.038f, length*.0021f, mark);
            AddUruzRune(root, "uruz_mark_back", markOrigin - f.Forward * (length*.0215f), f.Long, f.Right, length*.07f, length*.038f, length*.0021f, mark);
        }

        /// <summary>
        /// The blade outline is 14 points in the Long–Right plane, with side scaling Right. Each
        /// point gets a half thickness: 0.026L near the socket at indices 0 and 13, and 0.0038L at
        /// index 7 on the cutting edge. The outline is then split into front and back copies along
        /// ±forward.
        /// </summary>
        private static void AddAxeBlade(Transform root, string name, Vector3 center, Vector3 longitudinal,
            Vector3 horizontal, Vector3 forward, float side, float length, Material material, Material edgeMaterial,
            Material shadowMaterial)
        {
            Vector3[] lateral = {
                center - longitudinal * (length * 0.034f) + horizontal * (side * length * 0.012f),
                center - longitudinal * (length * 0.026f) + horizontal * (side * length * 0.070f),
                center - longitudinal * (length * 0.040f) + horizontal * (side * length * 0.122f),
                center - longitudinal * (length * 0.086f) + horizontal * (side * length * 0.184f),
                center - longitudinal * (length * 0.108f) + horizontal * (side * length * 0.226f),
                center - longitudinal * (length * 0.076f) + horizontal * (side * length * 0.247f),
                center - longitudinal * (length * 0.022f) + horizontal * (side * length * 0.259f),
                center + longitudinal * (length * 0.034f) + horizontal * (side * length * 0.260f),
                center + longitudinal * (length * 0.084f) + horizontal * (side * length * 0.246f),
                center + longitudinal * (length * 0.114f) + horizontal * (side * length * 0.218f),
                center + longitudinal * (length * 0.099f) + horizontal * (side * length * 0.176f),
                center + longitudinal * (length * 0.066f) + horizontal * (side * length * 0.108f),
                center + longitudinal * (length * 0.042f) + horizontal * (side * length * 0.060f),
                center + longitudinal * (length * 0.033f) + horizontal * (side * length * 0.012f)
            };
            int vertexCount = lateral.Length;
            float[] halfThickness = {
                length * .026f, length * .025f, length * .022f, length * .014f,
                length * .007f, length * .005f, length * .0042f, length * .0038f,
                length * .0042f, length * .005f, length * .008f, length * .016f,
                length * .023f, length * .026f
            };
            Vector3[] front = new Vector3[vertexCount], back = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                front[i] = lateral[i] + forward * halfThickness[i];
                back[i] = lateral[i] - forward * halfThickness[i];
            }

            Vector3 butt = center + horizontal * (side * length * 0.132f);
            // Vertex layout: 0..n-1 front, n..2n-1 back, 2n front centre, 2n+1 back centre. With n
            // = 14 that gives 30 vertices.
            Vector3[] faces = new Vector3[vertexCount * 2 + 2];
            for (int i = 0; i < vertexCount; i++) { faces[i] = front[i]; faces[vertexCount + i] = back[i]; }
            int frontButt = vertexCount * 2, backButt = frontButt + 1;
            faces[frontButt] = butt + forward * (length * .022f);
            faces[backButt] = butt - forward * (length * .022f);

            List<int> triangles = new List<int>();
            // Each outline segment is fanned to the centre point. The modulo closes the outline
            // from point 13 back to point 0. The back fan lists next before i and checks against
            // -forward, so it faces the other way.
            for (int i = 0; i < vertexCount; i++)
            {
                int next = (i + 1) % vertexCount;
                AddTriangleFacing(triangles, faces, frontButt, i, next, forward);
                AddTriangleFacing(triangles, faces, backButt, vertexCount + next, vertexCount + i, -forward);
            }
            // All UVs are left at (0,0), so the surface texture is sampled at a single spot on
            // these faces.
            AddMesh(root, name + "_continuous_faces", faces, new Vector2[faces.Length], triangles.ToArray(), material);

            // Closed tapered side wall for each lateral silhouette segment.
            for (int i = 0; i < vertexCount; i++)
            {
                int next = (i + 1) % vertexCount;
                // The wall's outward direction is the segment midpoint minus the fan centre,
                // flattened into the blade plane. It only decides winding.
                Vector3 outward = Vector3.ProjectOnPlane((lateral[i] + lateral[next]) * .5f - butt, forward).normalized;
                // Segments 3 through 9 join outline points 3→4 up to 9→10, the thin cutting edge,
                // and get the edge material. The rest use the shadow material.
                Material wall = (i >= 3 && i <= 9) ? edgeMaterial : shadowMaterial;
                AddBladeWall(root, name + "_edge_wall_" + i, front[i], back[i], front[next], back[next], wall, outward);
            }

            // Continuously filleted cutting edge: one face band per front segment.
            AddBladeBevelStrip(root, name + "_sharpened_bevel", front, back, faces[frontButt], faces[backButt], 4, 10, forward, length, edgeMaterial);

            Vector3[] chips = new Vector3[7], chipShadow = new Vector3[7];
            // Points 4..10 give seven chip points per side, each pushed 0.001L out from its face.
            for (int i = 4; i <= 10; i++) { chips[i-4] = front[i] + forward * (length*.001f); chipShadow[i-4] = back[i] - forward*(length*.001f); }
            AddTube(root, name + "_chipped_edge_front", chips, Radii(chips.Length,length*.0015f,length*.001f),6,edgeMaterial);
            AddTube(root, name + "_chipped_edge_back", chipShadow, Radii(chipShadow.Length,length*.0015f,length*.001f),6,edgeMaterial);
            // Each crack is a two-point tube from 38% to 68% of the way from the front centre
            // toward outline point 4, raised 0.0012L off the face. The second crack uses 35%–64%
            // toward point 9.
            Vector3[] crack = {Vector3.Lerp(faces[frontButt],front[4],.38f)+forward*(length*.0012f),Vector3.Lerp(faces[frontButt],front[4],.68f)+forward*(length*.0012f)};
            AddTube(root, name+"_crack_a", crack, Radii(2,length*.0028f,length*.0014f),5,shadowMaterial);
            Vector3[] crack2 = {Vector3.Lerp(faces[frontButt],front[9],.35f)+forward*(length*.0012f),Vector3.Lerp(faces[frontButt],front[9],.64f)+forward*(length*.0012f)};
            AddTube(root, name+"_crack_b", crack2, Radii(2,length*.0026f,length*.0013f),5,shadowMaterial);
        }

        /// <summary>
        /// Builds one quad across the blade thickness between two outline points. If the first
        /// triangle's cross product opposes expectedNormal, both triangles are reversed together,
        /// keeping the quad consistent.
        /// </summary>
        private static void AddBladeWall(Transform root, string name, Vector3 frontA, Vector3 backA,
            Vector3 frontB, Vector3 backB, Material material, Vector3 expectedNormal)
        {
            Vector3[] vertices = { frontA, backA, frontB, backB };
            int[] triangles = { 0, 1, 2, 2, 1, 3 };
            if (Vector3.Dot(Vector3.Cross(vertices[1] - vertices[0], vertices[2] - vertices[0]), expectedNormal) < 0f)
                triangles = new[] { 0, 2, 1, 2, 3, 1 };
            AddMesh(root, name, vertices, new Vector2[4], triangles, material);
        }

        /// <summary>
        /// For each segment i in [start, end), builds a strip from the outline edge inward to the
        /// point 76% of the way from the centre, on the front and back separately. This reads
        /// front[i+1], so end must be at most front.Length - 1.
        /// </summary>
        private static void AddBladeBevelStrip(Transform root, string name, Vector3[] front, Vector3[] back,
            Vector3 frontCenter, Vector3 backCenter, int start, int end, Vector3 forward, float length,
            Material material)
        {
            for (int i = start; i < end; i++)
            {
                // The offset of 0.0011L lifts each strip just off the face beneath it.
                float offset = length * .0011f;
                Vector3 f1 = front[i] + forward*offset, f2 = front[i+1] + forward*offset;
                Vector3 f3 = Vector3.Lerp(frontCenter,front[i],.76f) + forward*offset;
                Vector3 f4 = Vector3.Lerp(frontCenter,front[i+1],.76f) + forward*offset;
                Vector3[] outer = {f1,f2,f3,f4};
                List<int> outCandidate = new List<int>{0,1,2,1,3,2}; List<int> outerRevised=new List<int>();
                // Walks the candidate indices in threes, letting AddTriangleFacing correct each
                // triangle toward forward.
                for(int t=0;t+2<outCandidate.Count;t+=3) AddTriangleFacing(outerRevised,outer,outCandidate[t],outCandidate[t+1],outCandidate[t+2],forward);
                AddMesh(root,name+"_front_"+i,outer,new Vector2[4],outerRevised.ToArray(),material);

                Vector3 b1 = back[i] - forward*offset, b2 = back[i+1] - forward*offset;
                Vector3 b3 = Vector3.Lerp(backCenter,back[i],.76f) - forward*offset;
                Vector3 b4 = Vector3.Lerp(backCenter,back[i+1],.76f) - forward*offset;
                Vector3[] inner = {b1,b2,b3,b4};
                List<int> inCandidate = new List<int>{0,2,1,1,2,3}; List<int> innerRevised=new List<int>();
                // Same correction for the back strip, checked against -forward.
                for(int t=0;t+2<inCandidate.Count;t+=3) AddTriangleFacing(innerRevised,inner,inCandidate[t],inCandidate[t+1],inCandidate[t+2],-forward);
                AddMesh(root,name+"_back_"+i,inner,new Vector2[4],innerRevised.ToArray(),material);
            }
        }

        /// <summary>
        /// Computes (b-a)×(c-a). If it points against expectedNormal, b and c are swapped. A
        /// degenerate triangle has a zero dot product and keeps its order.
        /// </summary>
        private static void AddTriangleFacing(List<int> triangles, Vector3[] vertices, int a, int b, int c,
            Vector3 expectedNormal)
        {
            if (Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]), expectedNormal) < 0f)
            { int swap=c; c=b; b=swap; }
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
        }

        /// <summary>
        /// Draws one four-point polyline of constant radius. It starts at -h/2 along longitudinal
        /// on the -width side, runs to +h/2 on the same side, crosses to +0.2h on the +width side,
        /// and ends at -h/2 on that side.
        /// </summary>
        private static void AddUruzRune(Transform root, string name, Vector3 origin, Vector3 longitudinal,
            Vector3 horizontal, float height, float width, float radius, Material material)
        {
            Vector3 topLeft = origin - longitudinal * (height*.5f) - horizontal * (width*.5f);
            Vector3 bottom = origin + longitudinal * (height*.5f) - horizontal * (width*.5f);
            Vector3 middle = origin + longitudinal * (height*.2f) + horizontal * (width*.5f);
            Vector3 topRight = origin - longitudinal * (height*.5f) + horizontal * (width*.5f);
            Vector3[] stave = {topLeft,bottom,middle,topRight};
            AddTube(root,name,stave,Radii(stave.Length,radius,radius),6,material);
        }

        /// <summary>
        /// Two tubes: a spine bent at origin, with both ends shifted half a width to one side, and
        /// an arm from origin reaching 0.6 of the width to the other side.
        /// </summary>
        private static void AddRune(Transform root, string name, Vector3 origin, Vector3 longitudinal,
            Vector3 horizontal, float height, float width, float radius, Material material)
        {
            Vector3[] spine={origin-longitudinal*(height*.5f)-horizontal*(width*.5f),origin,origin+longitudinal*(height*.5f)-horizontal*(width*.5f)};
            Vector3[] arm={origin,origin+horizontal*(width*.6f)};
            AddTube(root,name+"_spine",spine,Radii(spine.Length,radius,radius),6,material);
            AddTube(root,name+"_arm",arm,Radii(arm.Length,radius,radius),6,material);
        }

        /// <summary>
        /// from and to are absolute distances from f.Base along Long; callers pass fractions of the
        /// length. Thirty samples spread turns × 360° of rotation evenly across that span.
        /// </summary>
        private static void AddHelix(Transform root, string name, Frame f, float from, float to,
            float helixRadius, float turns, float phase, float tubeRadius, Material material)
        {
            Vector3[] points = Path(30, t =>
            {
                float angle = phase + t*turns*Mathf.PI*2f;
                return f.Base + f.Long*Mathf.Lerp(from,to,t) + f.Right*(Mathf.Cos(angle)*helixRadius) + f.Forward*(Mathf.Sin(angle)*helixRadius);
            });
            AddTube(root,name,points,Radii(points.Length,tubeRadius,tubeRadius),6,material);
        }

        /// <summary>
        /// Fewer than two points draws nothing, and sides is raised to at least 5. radii needs at
        /// least one entry per point. Each point gets a ring of vertices around its tangent: a
        /// central difference inside the path, one-sided at the ends. The tube's ends are left
        /// open.
        /// </summary>
        private static void AddTube(Transform root, string name, Vector3[] points, float[] radii, int sides, Material material)
        {
            if (points == null || points.Length < 2) return;
            sides = Mathf.Max(5, sides);
            int count=points.Length;
            Vector3[] vertices=new Vector3[count*sides];
            Vector2[] uv=new Vector2[vertices.Length];
            // Two triangles per quad. For example, 19 points with 9 sides give 18 × 9 × 6 = 972
            // indices.
            int[] triangles=new int[(count-1)*sides*6];
            Vector3 reference=Vector3.up;
            for(int i=0;i<count;i++)
            {
                Vector3 tangent=i==0?points[1]-points[0]:i==count-1?points[i]-points[i-1]:points[i+1]-points[i-1];
                tangent.Normalize();
                // The reference switches from world up to world right once a tangent comes within
                // about 28° of up, and it stays on right for the remaining rings.
                if(Mathf.Abs(Vector3.Dot(reference,tangent))>.88f) reference=Vector3.right;
                Vector3 normal=Vector3.Cross(tangent,reference).normalized;
                Vector3 binormal=Vector3.Cross(tangent,normal).normalized;
                for(int side=0;side<sides;side++)
                {
                    float angle=side*Mathf.PI*2f/sides;
                    int index=i*sides+side;
                    vertices[index]=points[i]+(normal*Mathf.Cos(angle)+binormal*Mathf.Sin(angle))*radii[i];
                    // U runs around the ring and V along the path, both from 0 to 1.
                    uv[index]=new Vector2(side/(float)sides,i/(float)(count-1));
                }
            }
            int cursor=0;
            for(int segment=0;segment<count-1;segment++)
                for(int side=0;side<sides;side++)
                {
                    int next=(side+1)%sides;
                    int a=segment*sides+side,b=segment*sides+next,c=(segment+1)*sides+side,d=(segment+1)*sides+next;
                    // The winding a,c,b / b,c,d is identical for every quad, so all faces of the
                    // tube are oriented the same way.
                    triangles[cursor++]=a; triangles[cursor++]=c; triangles[cursor++]=b;
                    triangles[cursor++]=b; triangles[cursor++]=c; triangles[cursor++]=d;
                }
            AddMesh(root,name,vertices,uv,triangles,material);
        }

        /// <summary>
        /// Builds a double pyramid. The apex is at +0.58 of the height along longitudinal, the
        /// lower apex at -0.42, and a ring of the given number of sides surrounds center. Every
        /// facet has its own three vertices, so recalculated normals stay flat per face.
        /// </summary>
        private static void AddCrystal(Transform root, string name, Vector3 center, Vector3 longitudinal,
            Vector3 right, Vector3 forward, float height, float radius, int sides, Material material)
        {
            List<Vector3> vertices=new List<Vector3>();
            List<int> triangles=new List<int>();
            Vector3 tip = center + longitudinal * (height * .58f);
            Vector3 bottom = center - longitudinal * (height * .42f);
            for(int i=0;i<sides;i++)
            {
                float a=i*Mathf.PI*2f/sides, next=(i+1)*Mathf.PI*2f/sides;
                Vector3 p0=center+right*(Mathf.Cos(a)*radius)+forward*(Mathf.Sin(a)*radius);
                Vector3 p1=center+right*(Mathf.Cos(next)*radius)+forward*(Mathf.Sin(next)*radius);
                AddFacet(vertices,triangles,tip,p0,p1);
                // p1 and p0 are swapped for the lower facets so their winding opposes the upper
                // ones, turning both halves outward.
                AddFacet(vertices,triangles,bottom,p1,p0);
            }
            AddMesh(root,name,vertices.ToArray(),new Vector2[vertices.Count],triangles.ToArray(),material);
        }

        /// <summary>
        /// longitudinal is the torus axis, radius is the ring radius and thickness is the tube
        /// radius. There are 18 × 6 vertices, and the modulo wrap joins the last column and row
        /// back to the first, closing the surface.
        /// </summary>
        private static void AddTorus(Transform root, string name, Vector3 center, Vector3 longitudinal,
            Vector3 right, Vector3 forward, float radius, float thickness, Material material)
        {
            int major=18,minor=6;
            Vector3[] vertices=new Vector3[major*minor];
            Vector2[] uv=new Vector2[vertices.Length];
            int[] triangles=new int[major*minor*6];
            for(int i=0;i<major;i++)
            {
                float a=i*Mathf.PI*2f/major;
                Vector3 around=right*Mathf.Cos(a)+forward*Mathf.Sin(a);
                for(int j=0;j<minor;j++)
                {
                    float b=j*Mathf.PI*2f/minor;
                    vertices[i*minor+j]=center+around*(radius+Mathf.Cos(b)*thickness)+longitudinal*(Mathf.Sin(b)*thickness);
                    uv[i*minor+j]=new Vector2(i/(float)major,j/(float)minor);
                }
            }
            int cursor=0;
            for(int i=0;i<major;i++)
                for(int j=0;j<minor;j++)
                {
                    int n=(i+1)%major, m=(j+1)%minor;
                    int a=i*minor+j,b=n*minor+j,c=i*minor+m,d=n*minor+m;
                    triangles[cursor++]=a; triangles[cursor++]=b; triangles[cursor++]=c;
                    triangles[cursor++]=c; triangles[cursor++]=b; triangles[cursor++]=d;
                }
            AddMesh(root,name,vertices,uv,triangles,material);
        }

        /// <summary>
        /// Each part becomes its own child object with its own mesh, marked HideAndDontSave. The
        /// initializer sets vertices before triangles, so the indices refer to an existing vertex
        /// array. Meshes here stay well under the default 16-bit index limit; the largest tube has
        /// 240 vertices.
        /// </summary>
        private static void AddMesh(Transform root, string name, Vector3[] vertices, Vector2[] uv, int[] triangles, Material material)
        {
            GameObject instance=new GameObject(name){layer=root.gameObject.layer};
            instance.transform.SetParent(root,false);
            Mesh mesh=new Mesh{name=name+"_mesh",hideFlags=HideFlags.HideAndDontSave,vertices=vertices,uv=uv,triangles=triangles};
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            instance.AddComponent<MeshFilter>().sharedMesh=mesh;
            instance.AddComponent<MeshRenderer>().sharedMaterial=material;
        }
        #endregion

        #region Materiali
        private static Material WeaponMaterial(Material fallback, string name, Color color, float metallic, float gloss, int seed, bool grain, Color? emission = null)
        {
            // Prefers the Standard shader. If it is not found, copies the fallback material, or
            // else uses Sprites/Default.
            Shader shader=Shader.Find("Standard"); Material material=shader!=null?new Material(shader):(fallback!=null?new Material(fallback):new Material(Shader.Find("Sprites/Default")));
            material.name=name; material.hideFlags=HideFlags.HideAndDontSave;
            Texture2D surface=SurfaceTexture(name+"_surface",color,seed,grain);
            // Grain textures tile 2 × 4 to stretch stripes along the part, and other textures tile
            // 2 × 2.
            if(material.HasProperty("_MainTex")) { material.SetTexture("_MainTex",surface); material.SetTextureScale("_MainTex",grain?new Vector2(2f,4f):new Vector2(2f,2f)); }
            // The colour is already baked into the texture, so the tint properties are set to
            // white and leave it unchanged.
            if(material.HasProperty("_Color")) material.SetColor("_Color",Color.white); if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",Color.white);
            if(material.HasProperty("_Metallic")) material.SetFloat("_Metallic",metallic);
            if(material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness",gloss); if(material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness",gloss);
            if(material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap",null);
            if(material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap",null);
            // Emission is switched on only when a colour is passed; otherwise the emission colour
            // is set to black.
            if(emission!=null && material.HasProperty("_EmissionColor")) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor",emission.Value); }
            else if(material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor",Color.black);
            return material;
        }

        /// <summary>
        /// Builds a 64 × 64 texture from a seeded generator drawn in row-major order, so the same
        /// seed yields the same pixels. Grain gives wavy stripes with ±0.055 noise; otherwise two
        /// crossed diagonal sines with ±0.085 noise. The brightness ranges are 0.645–0.995 and
        /// 0.585–1.075, inside the clamp. Apply builds no mipmaps and drops the CPU-side copy.
        /// </summary>
        private static Texture2D SurfaceTexture(string name, Color color, int seed, bool grain)
        {
            Texture2D result=new Texture2D(64,64,TextureFormat.RGBA32,false){name=name,hideFlags=HideFlags.HideAndDontSave,wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Bilinear};
            Color[] pixels=new Color[64*64];
            System.Random random=new System.Random(seed);
            float phase=(float)random.NextDouble()*Mathf.PI*2f,phase2=(float)random.NextDouble()*Mathf.PI*2f;
            for(int y=0;y<64;y++)
                for(int x=0;x<64;x++)
                {
                    float u=x/64f,v=y/64f;
                    float wood=grain?Mathf.Sin(u*Mathf.PI*10f+Mathf.Sin(v*Mathf.PI*3f)*.8f+phase):Mathf.Sin((u*5.2f+v*3.1f)*Mathf.PI+phase)*Mathf.Sin((u*2.4f-v*4.7f)*Mathf.PI+phase2);
                    float noise=(float)random.NextDouble()*2f-1f;
                    float value=grain?0.82f+wood*.12f+noise*.055f:.83f+wood*.16f+noise*.085f;
                    Color pixel=color*Mathf.Clamp(value,.55f,1.12f); pixel.a=1f; pixels[y*64+x]=pixel;
                }
            result.SetPixels(pixels); result.Apply(false,true); return result;
        }

        /// <summary>
        /// A template copy keeps its shader and other settings. The main texture is then replaced
        /// with white so _Color alone sets the hue. Metallic, gloss and emission are written only
        /// where the shader exposes them.
        /// </summary>
        private static Material MaterialFrom(Material template, string name, Color color, float metallic, float gloss, Color? emission = null)
        {
            Material material;
            if(template!=null) material=new Material(template); else material=new Material(Shader.Find("Standard"));
            material.name=name; material.hideFlags=HideFlags.HideAndDontSave;
            if(material.HasProperty("_MainTex")) material.SetTexture("_MainTex",Texture2D.whiteTexture);
            if(material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap",null);
            if(material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap",null);
            if(material.HasProperty("_Color")) material.SetColor("_Color",color);
            if(material.HasProperty("_Metallic")) material.SetFloat("_Metallic",metallic);
            if(material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness",gloss);
            if(emission!=null && material.HasProperty("_EmissionColor")) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor",emission.Value); }
            else if(material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor",Color.black);
            return material;
        }

        /// <summary>
        /// Returns the first non-null shared material on the first renderer that has a mesh. It
        /// returns null if there is none, in which case MaterialFrom uses the Standard shader.
        /// </summary>
        private static Material FindTemplate(Renderer[] renderers)
        {
            foreach(Renderer renderer in renderers)
            {
                if(renderer==null || MeshOf(renderer)==null) continue;
                Material[] materials=renderer.sharedMaterials;
                for(int i=0;i<materials.Length;i++) if(materials[i]!=null) return materials[i];
            }
            return null;
        }

        /// <summary>
        /// Stops new particle emission and hides each system's renderer, inactive ones included, so
        /// particles already emitted are hidden too. All lights under the prefab are switched off.
        /// </summary>
        private static void DisableInheritedFx(GameObject prefab)
        {
            foreach(ParticleSystem system in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission=system.emission; emission.enabled=false;
                ParticleSystemRenderer renderer=system.GetComponent<ParticleSystemRenderer>();
                if(renderer!=null) renderer.enabled=false;
            }
            foreach(Light light in prefab.GetComponentsInChildren<Light>(true)) light.enabled=false;
        }

        /// <summary>
        /// Only MeshRenderer, through its MeshFilter, and SkinnedMeshRenderer yield a mesh. Any
        /// other renderer type gives null and is skipped by measurement and template search.
        /// </summary>
        private static Mesh MeshOf(Renderer renderer)
        {
            MeshRenderer mr=renderer as MeshRenderer;
            if(mr!=null) { MeshFilter filter=mr.GetComponent<MeshFilter>(); return filter==null?null:filter.sharedMesh; }
            SkinnedMeshRenderer sr=renderer as SkinnedMeshRenderer;
            return sr==null?null:sr.sharedMesh;
        }

        /// <summary>
        /// Returns 0 with no samples. The cut sits at 28% or 72% of the span; for example, a span
        /// of -1..1 puts the high cut at 0.44. Each sample's distance from the axis line through
        /// the bounds centre is measured, and the largest is returned.
        /// </summary>
        private static float EndRadius(List<Vector3> samples, Bounds bounds, int axis, bool high)
        {
            if(samples.Count==0) return 0f;
            float min=Component(bounds.min,axis), max=Component(bounds.max,axis); float cut=Mathf.Lerp(min,max,high?.72f:.28f); float largest=0f;
            foreach(Vector3 point in samples)
            {
                float p=Component(point,axis);
                if((high && p<cut) || (!high && p>cut)) continue;
                // Subtracting the centre and the along-axis part leaves only the sideways offset
                // from the axis line.
                Vector3 radial=point-bounds.center-Axis(axis)*(p-Component(bounds.center,axis));
                largest=Mathf.Max(largest,radial.magnitude);
            }
            return largest;
        }

        private static void AddFacet(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c)
        {
            int start=vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
            triangles.Add(start); triangles.Add(start+1); triangles.Add(start+2);
        }
        /// <summary>
        /// t runs from 0 to 1 in count - 1 equal steps, so the first and last points are exactly at
        /// t = 0 and t = 1. Callers here pass between 19 and 30 points.
        /// </summary>
        private static Vector3[] Path(int count, System.Func<float,Vector3> point)
        {
            Vector3[] result=new Vector3[count];
            for(int i=0;i<count;i++) result[i]=point(i/(float)(count-1));
            return result;
        }
        /// <summary>
        /// Linear taper. For example, count 3 from 0.011 to 0.006 gives 0.011, 0.0085 and 0.006.
        /// </summary>
        private static float[] Radii(int count, float from, float to)
        {
            float[] result=new float[count];
            for(int i=0;i<count;i++) result[i]=Mathf.Lerp(from,to,i/(float)(count-1));
            return result;
        }
        /// <summary>
        /// Ties favour x, then y.
        /// </summary>
        private static int LongestAxis(Vector3 size)
        {
            if(size.x>=size.y && size.x>=size.z) return 0;
            return size.y>=size.z?1:2;
        }
        /// <summary>
        /// 0 maps to X, 1 to Y, and any other value to Z. Component uses the same mapping.
        /// </summary>
        private static Vector3 Axis(int axis)
        {
            return axis==1?Vector3.up:(axis==0?Vector3.right:Vector3.forward);
        }
        private static float Component(Vector3 value,int axis)
        {
            return axis==1?value.y:(axis==0?value.x:value.z);
        }
        #endregion
    }
}
