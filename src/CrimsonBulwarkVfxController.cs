using UnityEngine;

namespace Norns;

/// <summary>World-follow barrier anchored to the caster's torso.</summary>
public sealed class CrimsonBulwarkVfxController : MonoBehaviour
{
    public Transform BodyOrigin;
    public Light BarrierLight;

    private Transform _anchor;
    private float _startedAt;

    public void Initialize(Vector3 center)
    {
        transform.position = center;
        _startedAt = Time.time;
        _anchor = FindTorso(center);
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true)) particle.Play(true);
    }

    private void Update()
    {
        if (_anchor != null)
        {
            // unlike short VFX that spend their lives at a casting site, the
            // barrier must remain bound to the mage while they move across the map.
            var desired = _anchor.position;
            // The factor 1 - e^(-20·dt) makes the follow speed frame-rate independent; at 60 fps
            // it covers about 28% of the gap per frame.
            transform.position = Vector3.Lerp(transform.position, desired, 1f - Mathf.Exp(-Time.deltaTime * 20f));
        }
        if (BarrierLight == null) return;
        var age = Time.time - _startedAt;
        var grow = Mathf.Clamp01(age / 0.35f);
        // 20 s is BulwarkDuration; the light ignores an early shield break.
        var fade = 1f - Mathf.Clamp01((age - BloodMageClass.BulwarkDuration) / 0.8f);
        var pulse = Mathf.Sin(age * 2.4f) * 0.14f;
        BarrierLight.intensity = grow * fade * (0.85f + pulse);
    }

    private static Transform FindTorso(Vector3 position)
    {
        Player root = null;
        var distance = 4f;
        foreach (var candidate in Player.GetAllPlayers())
        {
            if (candidate == null) continue;
            var candidateDistance = Vector3.Distance(position, candidate.transform.position);
            if (candidateDistance >= distance) continue;
            distance = candidateDistance;
            root = candidate;
        }
        if (root == null) return null;
        var animator = root.GetComponentInChildren<Animator>();
        // Non-humanoid rigs fall back to the root transform, so the barrier still follows the
        // player.
        return animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Spine) : root.transform;
    }
}
