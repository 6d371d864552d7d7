/*
 * Places a blood cone effect at the cast origin, turns it horizontally toward the aim point and
 * starts its particles. Its light then decays exponentially from 2.1 at about 5.4 per second,
 * halving roughly every 0.13 s.
 */
using UnityEngine;

namespace Norns;

/// <summary>Ritual blood cone released from in front of the caster.</summary>
public sealed class HemorrhageVfxController : MonoBehaviour
{
    public Transform ConeGroup;
    public Light BurstLight;

    private float _startedAt;

    public void Initialize(Vector3 origin, Vector3 aim)
    {
        transform.position = origin;
        _startedAt = Time.time;
        var direction = aim - origin;
        direction.y = 0f;
        // If the aim is nearly straight above or below the origin, the flattened direction is too
        // short and the prefab keeps its existing rotation.
        if (direction.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        if (ConeGroup != null) ConeGroup.gameObject.SetActive(true);
        foreach (var particle in GetComponentsInChildren<ParticleSystem>(true)) particle.Play(true);
    }

    private void Update()
    {
        if (BurstLight == null) return;
        var age = Time.time - _startedAt;
        BurstLight.intensity = Mathf.Exp(-age * 5.4f) * 2.1f;
    }
}
