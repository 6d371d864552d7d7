/*
 * Draws a shrine's animated effects with child LineRenderers: three curving coloured threads from
 * the idol origin to each norn top, and two torches, each made of three flame strands and a
 * flickering point light. Awake builds the shared additive material first, then the threads and
 * torches. Every frame, Update recomputes each line point in shrine-local space and converts it to
 * world space. TriggerRitual starts a 1.6-second window in which the threads brighten and thicken,
 * fading back linearly.
 */
using UnityEngine;

namespace Norns;

public sealed class NornsShrineVisual : MonoBehaviour
{
    /// <summary>
    /// This length sets the thread count, and ThreadColors is indexed by the same loop variable, so
    /// both must keep three entries.
    /// </summary>
    private readonly LineRenderer[] _threads = new LineRenderer[3];
    private Material _glow;
    /// <summary>
    /// Starts at zero, so there is no ritual emphasis until TriggerRitual runs.
    /// </summary>
    private float _ritualUntil;
    private void Awake()
    {
        // Must come before NewLine, which assigns _glow to every line.
        _glow = BuildGlowMaterial();
        for (int i = 0; i < _threads.Length; i++) _threads[i] = NewLine("fate_thread_" + i, 81, 0.06f, ThreadColors[i]);
        CreateTorchLights();
    }
    private void Update()
    {
        float time = Time.time;
        // Example: triggered at time 10, this gives 1 at 10, 0.5 at 10.8 and a clamped 0 from 11.6
        // on.
        float ritual = Mathf.Clamp01((_ritualUntil - time) / 1.6f);
        for (int index = 0; index < _threads.Length; index++)
        {
            LineRenderer line = _threads[index];
            // Spaces the three threads a third of a cycle apart, so they wave out of step.
            float phase = index * Mathf.PI * 2f / _threads.Length;
            Vector3 start = ShrineOfNorns.IdolThreadOrigin(), end = ShrineOfNorns.NornTop(index), bend = new Vector3(0, 1.28f, 0);
            // Builds a quadratic Bezier through the bend point. It adds a sideways wave
            // perpendicular to the chord and a vertical ripple, both scaled by sin(πt), so the
            // endpoints stay pinned to the origin and the norn top.
            for (int point = 0; point < line.positionCount; point++) { float t = point / (float)(line.positionCount - 1), u = 1f - t; Vector3 p = u * u * start + 2f * u * t * bend + t * t * end; float wave = Mathf.Sin(t * Mathf.PI * 3f - time * 1.15f + phase), envelope = Mathf.Sin(t * Mathf.PI); p += Vector3.Cross(end - start, Vector3.up).normalized * wave * 0.085f * envelope; p.y += Mathf.Cos(t * Mathf.PI * 2f - time * .9f + phase) * .045f * envelope; SetLocal(line, point, p); }
            // The alpha pulses between 0.64 and 0.80, plus up to 0.2 at the ritual's peak. The
            // width goes from 0.06 up to 0.074.
            Color color = ThreadColors[index]; color.a = .72f + Mathf.Sin(time * 1.65f + phase) * .08f + ritual * .2f; line.startColor = line.endColor = color; line.startWidth = line.endWidth = .06f + ritual * .014f;
        }
        UpdateTorchLights(time);
    }

    /// <summary>
    /// Calling this again before the window ends restarts the full 1.6 seconds.
    /// </summary>
    public void TriggerRitual() => _ritualUntil = Time.time + 1.6f;

    private readonly LineRenderer[,] _torchFlames = new LineRenderer[2, 3];
    private readonly UnityEngine.Light[] _torchLights = new UnityEngine.Light[2];

    private static readonly Color[] FlameColors =
    {
        new(1.00f, .28f, .06f, .86f),
        new(1.00f, .62f, .10f, .92f),
        new(1.00f, .91f, .42f, .96f)
    };

    private void CreateTorchLights()
    {
        for (int torch = 0; torch < _torchLights.Length; torch++)
        {
            for (int strand = 0; strand < 3; strand++)
            {
                // The outer strand is widest and the inner one narrowest, so the layers read as a
                // hot core inside a redder shell.
                float width = strand == 0 ? .16f : strand == 1 ? .105f : .065f;
                LineRenderer line = NewLine($"shrine_torch_{torch}_flame_{strand}", 6, width, FlameColors[strand]);
                line.endWidth = .008f;
                _torchFlames[torch, strand] = line;
            }
            float side = torch == 0 ? -1f : 1f;
            GameObject lightObject = new($"shrine_torch_{torch}_light");
            lightObject.transform.SetParent(transform, false);
            // Mirrored by side, just above the flame base at height 1.89.
            lightObject.transform.localPosition = new Vector3(side * 1.44f, 2.05f, -2.04f);
            UnityEngine.Light torchLight = lightObject.AddComponent<UnityEngine.Light>();
            torchLight.type = LightType.Point;
            torchLight.color = new Color(1f, .48f, .18f);
            torchLight.range = 12f;
            torchLight.intensity = 3.2f;
            torchLight.shadows = LightShadows.None;
            _torchLights[torch] = torchLight;
        }
    }

    private void UpdateTorchLights(float time)
    {
        for (int torch = 0; torch < _torchLights.Length; torch++)
        {
            float side = torch == 0 ? -1f : 1f;
            // Flicker lies within ±0.15, so the intensity moves between 2.835 and 3.465.
            float flicker = Mathf.Sin(time * 8.7f + torch * 1.7f) * .10f + Mathf.Sin(time * 13.1f + torch) * .05f;
            if (_torchLights[torch] != null) _torchLights[torch].intensity = 3.15f + flicker * 2.1f;
            for (int strand = 0; strand < 3; strand++)
            {
                LineRenderer line = _torchFlames[torch, strand];
                float phase = torch * 1.9f + strand * 2.15f;
                // Heights are 0.42, 0.375 and 0.33, making inner strands shorter.
                float height = .42f - strand * .045f;
                float lean = Mathf.Sin(time * 4.6f + phase) * .055f;
                for (int point = 0; point < line.positionCount; point++)
                {
                    // The lean grows toward the tip, while the taper fades the wobble from full at
                    // the base to zero at the tip.
                    float t = point / (float)(line.positionCount - 1), taper = 1f - t;
                    Vector3 local = new(
                        side * 1.44f + lean * t + Mathf.Sin(time * 7.1f + phase + t * 4.2f) * .024f * taper,
                        1.89f + t * height,
                        -2.04f + Mathf.Cos(time * 5.8f + phase + t * 3.5f) * .018f * taper);
                    SetLocal(line, point, local);
                }
            }
        }
    }

    /// <summary>
    /// Lines use world space, so local positions are transformed each frame to follow the shrine's
    /// transform.
    /// </summary>
    private void SetLocal(LineRenderer line, int index, Vector3 localPosition) => line.SetPosition(index, transform.TransformPoint(localPosition));

    private LineRenderer NewLine(string name, int points, float width, Color color)
    {
        GameObject go = new(name);
        go.transform.SetParent(transform, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true; line.positionCount = points; line.material = _glow; line.startWidth = line.endWidth = width; line.numCapVertices = 4; line.numCornerVertices = 2; line.startColor = line.endColor = color;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
        return line;
    }
    private static Material BuildGlowMaterial() => SpellFx.CreateAdditiveMaterial();
    /// <summary>
    /// Each instance owns its own material, so it is destroyed here along with the component.
    /// </summary>
    private void OnDestroy() { if (_glow != null) Object.Destroy(_glow); }
    private static readonly Color[] ThreadColors = { new(.34f, .92f, 1f), new(1f, .72f, .28f), new(.72f, .42f, 1f) };
}
