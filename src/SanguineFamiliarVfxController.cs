/*
 * Animates an assigned Body transform and HeartLight each frame with a vertical bob, a slow wobble
 * and a sharp periodic pulse that drives both scale and light intensity. A random phase picked on
 * enable keeps several instances out of step with one another.
 */
using UnityEngine;

namespace Norns;

public sealed class SanguineFamiliarVfxController : MonoBehaviour
{
    public Transform Body;
    public Light HeartLight;
    public float BobHeight = 0.12f;

    private Vector3 _bodyOrigin;
    private float _phase;

    private void OnEnable()
    {
        if (Body != null)
            _bodyOrigin = Body.localPosition;
        _phase = Random.value * Mathf.PI * 2f;
    }

    // The body goes back to rest, so the next OnEnable captures the true origin, not a bobbed one.
    private void OnDisable()
    {
        if (Body != null)
            Body.localPosition = _bodyOrigin;
    }

    private void Update()
    {
        float t = Time.time + _phase;
        // Raising the clipped sine to the 8th power leaves short spikes near 1 and values near
        // zero elsewhere: a sine of 0.9 gives about 0.43.
        float pulse = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 4.6f)), 8f);
        if (Body != null)
        {
            Body.localPosition = _bodyOrigin + Vector3.up * (Mathf.Sin(t * 2.1f) * BobHeight);
            Body.localRotation = Quaternion.Euler(
                Mathf.Sin(t * 1.7f) * 4f,
                Mathf.Sin(t * 1.15f) * 9f,
                Mathf.Cos(t * 1.9f) * 5f
            );
            Body.localScale = Vector3.one * (1f + pulse * 0.075f);
        }
        if (HeartLight != null)
            HeartLight.intensity = 0.52f + pulse * 1.35f + Mathf.Sin(t * 7.3f) * 0.06f;
    }
}
