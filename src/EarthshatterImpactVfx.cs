/*
 * Two components drive purely visual Earthshatter effects. The dive controller follows the nearest
 * player toward a landing point, aiming its dive group along that path and pulsing a light, then
 * stops emitting and destroys itself when the player arrives or after 2.6 seconds. The impact
 * controller scales its groups from Radius, plays them, flashes a light and destroys itself after
 * 4.2 seconds. OnEnable places the ground warning from _landing, so Initialize has to run before
 * the component is enabled.
 */
using UnityEngine;

namespace Norns
{
    // Sustained, non-shaking ground effects. The combat calculation stays in
    // BerserkerClass; these scripts never affect gameplay or physics.
    public sealed class EarthshatterDiveVfxController : MonoBehaviour
    {
        public Transform DiveGroup;
        public Transform GroundWarningGroup;
        public Light DiveLight;
        private const float MaximumLifetime = 2.6f;
        private Player _player;
        private Vector3 _landing;
        private float _startedAt;

        public void Initialize(Vector3 landing)
        {
            _landing = landing;
        }

        private void OnEnable()
        {
            // With no player within 8 units, the source falls back to this object and the distance
            // below reads as 0, so the effect ends just after 0.10 s.
            _player = BerserkerVfxSupport.FindNearestPlayer(transform.position, 8f);
            _startedAt = Time.time;
            if (GroundWarningGroup != null)
                GroundWarningGroup.position = _landing + Vector3.up * 0.06f;
            BerserkerVfxSupport.Play(DiveGroup);
            BerserkerVfxSupport.Play(GroundWarningGroup);
            if (DiveLight != null) DiveLight.intensity = 0f;
        }

        private void LateUpdate()
        {
            float age = Time.time - _startedAt;
            Vector3 source = _player != null ? _player.transform.position + Vector3.up * 0.95f : transform.position;
            if (DiveGroup != null)
            {
                DiveGroup.position = source;
                Vector3 direction = _landing - source;
                // 0.04 is 0.2 squared, so rotation is skipped within 0.2 units of the landing,
                // where the direction is too short to aim by.
                if (direction.sqrMagnitude > 0.04f)
                    DiveGroup.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            }
            if (DiveLight != null)
            {
                DiveLight.transform.position = source;
                float ramp = BerserkerVfxSupport.Smooth01(age / 0.14f);
                // The flicker term swings between 0.95 and 1.35 and is scaled by the ramp.
                DiveLight.intensity = ramp * (1.15f + Mathf.Sin(age * 19f) * 0.2f);
            }
            float playerDistance = _player != null ? Vector3.Distance(_player.transform.position, _landing) : 0f;
            // The 0.10 s grace stops the effect from ending on its first frames.
            if (age >= MaximumLifetime || (age > 0.10f && playerDistance < 1.1f))
            {
                BerserkerVfxSupport.StopEmitting(DiveGroup);
                BerserkerVfxSupport.StopEmitting(GroundWarningGroup);
                if (DiveLight != null) DiveLight.intensity = 0f;
                // The delayed destroy lets emitted particles fade, and disabling stops this check
                // from running again.
                Destroy(gameObject, 0.55f);
                enabled = false;
            }
        }
    }

    public sealed class EarthshatterImpactVfxController : MonoBehaviour
    {
        public Transform ImpactGroup;
        public Transform FractureGroup;
        public Transform ResidualGroup;
        public Light ImpactLight;
        public float Radius = 10f;
        private const float TotalLifetime = 4.2f;
        private float _startedAt;

        private void OnEnable()
        {
            _startedAt = Time.time;
            // Radius 10 gives scale 1 and Radius 5 gives 0.5, with 0.35 as the floor. Impact
            // height moves 55% of the way toward that scale, so Radius 5 gives 0.725.
            float uniform = Mathf.Max(0.35f, Radius / 10f);
            if (ImpactGroup != null)
                ImpactGroup.localScale = new Vector3(uniform, Mathf.Lerp(1f, uniform, 0.55f), uniform);
            if (FractureGroup != null)
                FractureGroup.localScale = new Vector3(uniform, 1f, uniform);
            if (ResidualGroup != null)
                ResidualGroup.localScale = new Vector3(uniform, 1f, uniform);
            BerserkerVfxSupport.Play(ImpactGroup);
            BerserkerVfxSupport.Play(FractureGroup);
            BerserkerVfxSupport.Play(ResidualGroup);
            if (ImpactLight != null) ImpactLight.intensity = 0f;
        }

        private void LateUpdate()
        {
            float age = Time.time - _startedAt;
            if (ImpactLight != null)
            {
                float flash = BerserkerVfxSupport.Flash(age, 0.05f, 0.62f) * 2.1f;
                ImpactLight.intensity = flash;
                // The light is switched off once the flash has died to nearly zero.
                if (flash <= 0.001f && ImpactLight.enabled)
                    ImpactLight.enabled = false;
            }
            if (age >= TotalLifetime)
                Destroy(gameObject);
        }
    }
}
