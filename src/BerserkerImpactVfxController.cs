/*
 * Runs one Berserker impact effect: on enable it passes the transform to BerserkerVfxSupport.Play
 * and enables the light at zero intensity. It then follows a short flash curve each frame and
 * destroys the object after Lifetime.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Norns
{
    public sealed class BerserkerImpactVfxController : MonoBehaviour
    {
        public Light ImpactLight;
        public float LightIntensity = 2.2f;
        public float Lifetime = 3.2f;
        private float _startedAt;

        private void OnEnable()
        {
            _startedAt = Time.time;
            BerserkerVfxSupport.Play(transform);
            if (ImpactLight != null)
            {
                ImpactLight.intensity = 0f;
                ImpactLight.enabled = true;
            }
        }

        private void LateUpdate()
        {
            float age = Time.time - _startedAt;
            if (ImpactLight != null && ImpactLight.enabled)
            {
                float burst = BerserkerVfxSupport.Flash(age, 0.025f, 0.28f);
                float lightIntensity = burst * LightIntensity;
                ImpactLight.intensity = lightIntensity;
                // Turns the light off once the flash has faded, but not within the first 0.5 s, so
                // a zero at the start does not disable it early.
                if (lightIntensity <= 0.001f && age > 0.5f)
                {
                    ImpactLight.enabled = false;
                }
            }
            if (age >= Lifetime)
            {
                Destroy(gameObject);
            }
        }
    }
}
