/*
 * Animates a staff's visual parts around the rest pose captured in Awake. The primary transform
 * bobs and turns, the secondary transform turns, and the accent light pulses. Two sine waves drive
 * all three, with a per-instance phase offset.
 */
namespace Norns;

using UnityEngine;

public sealed class MageStaffVfxController : MonoBehaviour
{
    public Transform PrimaryMotion;
    public Transform SecondaryMotion;
    public Light AccentLight;
    public float Period = 5f;
    public float BobAmplitude = 0.018f;
    public float PrimaryTurnDegrees = 22f;
    public float SecondaryTurnDegrees = -38f;

    Vector3 _primaryPosition;
    Quaternion _primaryRotation;
    Quaternion _secondaryRotation;
    float _baseIntensity;
    float _phase;

    void Awake()
    {
        if (PrimaryMotion != null)
        {
            _primaryPosition = PrimaryMotion.localPosition;
            _primaryRotation = PrimaryMotion.localRotation;
        }
        if (SecondaryMotion != null) _secondaryRotation = SecondaryMotion.localRotation;
        if (AccentLight != null) _baseIntensity = AccentLight.intensity;
        // Spreads instance IDs over 97 phase steps across 2π; Abs handles negative IDs.
        _phase = Mathf.Abs(GetInstanceID() % 97) / 97f * Mathf.PI * 2f;
    }

    void Update()
    {
        // Period is floored at 0.25 s. The counterpoint runs at 0.73× frequency, so it drifts
        // against the main wave.
        float angle = Time.time / Mathf.Max(0.25f, Period) * Mathf.PI * 2f + _phase;
        float oscillation = Mathf.Sin(angle);
        float counterpoint = Mathf.Sin(angle * 0.73f + 1.15f);

        if (PrimaryMotion != null)
        {
            PrimaryMotion.localPosition = _primaryPosition + Vector3.up * (oscillation * BobAmplitude);
            PrimaryMotion.localRotation = _primaryRotation * Quaternion.Euler(
                counterpoint * 2.2f, oscillation * PrimaryTurnDegrees, oscillation * 1.3f);
        }

        if (SecondaryMotion != null)
            SecondaryMotion.localRotation = _secondaryRotation * Quaternion.Euler(
                oscillation * 1.8f, counterpoint * SecondaryTurnDegrees, -oscillation * 2.4f);

        if (AccentLight != null)
            AccentLight.intensity = _baseIntensity * Mathf.Lerp(0.78f, 1.16f, oscillation * 0.5f + 0.5f);
    }
}
