/*
 * Draws the Sanguine Chains visuals. Initialize picks the nearest player within 6 m as caster,
 * swaps the line material for an additive runtime one, and binds up to one enemy per LineRenderer
 * from those within 11 m. Update pulses the light every frame and, at most every 0.032 s, Redraw
 * rebuilds each chain as a sagging, swaying rope from the caster to its bound enemy. Chains and
 * impact emitters are hidden when their enemy is dead, gone or beyond ChainBreakRange. Chains[i],
 * ChainImpacts[i] and _bound[i] are paired by index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns;

/// <summary>Runtime rope spans and blood impacts for Sanguine Chains.</summary>
public sealed class SanguineChainsVfxController : MonoBehaviour
{
    public LineRenderer[] Chains;
    public ParticleSystem[] ChainImpacts;
    public Light ChainLight;

    private const float RedrawInterval = 0.032f;
    private const int SegmentsPerChain = 9;
    private Player _caster;
    /// <summary>
    /// This material is created here and owned by this component. Because it uses HideAndDontSave,
    /// it is destroyed explicitly in OnDestroy.
    /// </summary>
    private Material _runtimeChainMaterial;
    private float _startedAt;
    private float _nextRedraw;
    private readonly List<Character> _bound = new();

    public void Initialize(Vector3 origin, Vector3 casterPosition)
    {
        transform.position = origin;
        _startedAt = Time.time;
        _caster = NearestPlayer(casterPosition);
        EnsureRuntimeChainMaterial();
        Bind(casterPosition);
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true)) particle.Play(true);
    }

    /// <summary>
    /// Sostituisce il materiale delle catene con uno Sprites/Default additivo creato a runtime,
    /// riusando la texture del materiale authorato.
    /// </summary>
    private void EnsureRuntimeChainMaterial()
    {
        if (Chains == null || Chains.Length == 0) return;
        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            Plugin.Log.LogWarning("Sanguine Chains: shader runtime Sprites/Default non disponibile; resta il materiale authorato.");
            return;
        }
        Texture sourceTexture = null;
        foreach (var line in Chains)
        {
            if (line != null && line.sharedMaterial != null && line.sharedMaterial.mainTexture != null)
            {
                sourceTexture = line.sharedMaterial.mainTexture;
                break;
            }
        }
        // Queue 3000 places the chains in the transparent range. The authored texture is reused
        // when any line has one, otherwise the white default stays.
        _runtimeChainMaterial = new Material(shader)
        {
            name = "norns_sanguine_chain",
            color = Color.white,
            hideFlags = HideFlags.HideAndDontSave,
            renderQueue = 3000,
        };
        if (sourceTexture != null) _runtimeChainMaterial.mainTexture = sourceTexture;
        // SrcAlpha/One gives additive blending, and ZWrite 0 keeps the ropes from hiding what is
        // behind them. Each property is set only if the shader exposes it.
        if (_runtimeChainMaterial.HasProperty("_SrcBlend")) _runtimeChainMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (_runtimeChainMaterial.HasProperty("_DstBlend")) _runtimeChainMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        if (_runtimeChainMaterial.HasProperty("_ZWrite")) _runtimeChainMaterial.SetInt("_ZWrite", 0);
        foreach (var line in Chains)
        {
            if (line == null) continue;
            line.sharedMaterial = _runtimeChainMaterial;
            // le posizioni calcolate in Redraw sono in world space.
            line.useWorldSpace = true;
            line.textureMode = LineTextureMode.Tile;
            line.textureScale = new Vector2(2.6f, 1f);
            line.numCapVertices = 0;
        }
    }

    private void OnDestroy()
    {
        if (_runtimeChainMaterial != null) Destroy(_runtimeChainMaterial);
    }

    private void Bind(Vector3 casterPosition)
    {
        _bound.Clear();
        if (Chains == null) return;
        // Targets are chosen here from the same 11 m radius as ChainRange rather than received
        // from the cast. Binding stops once every LineRenderer has an enemy.
        foreach (var enemy in Effects.EnemiesInRange(casterPosition, 11f, null))
        {
            _bound.Add(enemy);
            if (_bound.Count >= Chains.Length) return;
        }
    }

    private void Update()
    {
        var elapsed = Time.time - _startedAt;
        if (ChainLight != null)
        {
            // The sine has a 1.5 s period, and raising its positive half to the fifth power makes
            // a sharp spike. It peaks at 0.375 s, 1.875 s and so on, lifting intensity from 0.7 to
            // 1.8.
            var strain = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(elapsed / BloodMageClass.ChainInterval * Mathf.PI)), 5f);
            // The light fades linearly to zero between 4.5 s and 5.0 s.
            var fade = 1f - Mathf.Clamp01((elapsed - BloodMageClass.ChainDuration) / 0.5f);
            ChainLight.intensity = fade * (0.7f + strain * 1.1f);
        }
        if (Chains == null || Time.time < _nextRedraw) return;
        _nextRedraw = Time.time + RedrawInterval;
        Redraw(elapsed);
    }

    private void Redraw(float elapsed)
    {
        var casterPoint = _caster != null ? Effects.CastOrigin(_caster) : transform.position;
        for (var i = 0; i < Chains.Length; i++)
        {
            var chain = Chains[i];
            if (chain == null) continue;
            // Chains beyond the number of bound enemies get a null target and stay disabled.
            var target = i < _bound.Count ? _bound[i] : null;
            var active = target != null && !target.IsDead() &&
                         Vector3.Distance(casterPoint, target.transform.position) <= BloodMageClass.ChainBreakRange;
            chain.enabled = active;
            if (ChainImpacts != null && i < ChainImpacts.Length && ChainImpacts[i] != null)
            {
                // An inactive impact is parked at the caster point with emission off, rather than
                // left at a stale target.
                ChainImpacts[i].transform.position = active ? target.GetCenterPoint() : casterPoint;
                var emission = ChainImpacts[i].emission;
                emission.enabled = active;
            }
            if (!active) continue;
            var targetPoint = target.GetCenterPoint();
            chain.positionCount = SegmentsPerChain;
            for (var j = 0; j < SegmentsPerChain; j++)
            {
                // With 9 points, t steps by 1/8. The sag is 0 at both ends and 0.42 m at the
                // midpoint.
                var t = j / (float)(SegmentsPerChain - 1);
                var point = Vector3.Lerp(casterPoint, targetPoint, t);
                var sag = Mathf.Sin(t * Mathf.PI) * 0.42f;
                var sway = Mathf.Sin(elapsed * 11f + t * 9f + i * 2.1f) * 0.075f;
                point.y -= sag;
                // The sway is applied horizontally, perpendicular to the caster-to-target line.
                // The i * 2.1 phase offset keeps the chains from swaying in unison.
                point += Vector3.Cross(Vector3.up, (targetPoint - casterPoint).normalized) * sway;
                chain.SetPosition(j, point);
            }
        }
    }

    private static Player NearestPlayer(Vector3 position)
    {
        Player nearest = null;
        // The 6 m limit and strict comparison mean only a player closer than 6 m to the given
        // position is chosen, otherwise null is returned and Redraw anchors at the effect's own
        // position.
        var distance = 6f;
        foreach (var candidate in Player.GetAllPlayers())
        {
            if (candidate == null) continue;
            var candidateDistance = Vector3.Distance(position, candidate.transform.position);
            if (candidateDistance >= distance) continue;
            distance = candidateDistance;
            nearest = candidate;
        }
        return nearest;
    }
}
