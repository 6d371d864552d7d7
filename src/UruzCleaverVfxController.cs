using UnityEngine;

namespace Norns
{
    /// <summary>
    /// Finishing pass for the Uruz Cleaver prefab. The ornament sways with a quiet two-part
    /// rhythm while the rune panels pulse their ember colour.
    /// </summary>
    public sealed class UruzCleaverVfxController : MonoBehaviour
    {
        public Transform CharmPivot;
        public MeshRenderer FrontRune;
        public MeshRenderer BackRune;

        private MaterialPropertyBlock _block;
        /// <summary>
        /// The sway is composed onto this rest rotation every frame, so the charm never drifts from
        /// its authored pose.
        /// </summary>
        private Quaternion _charmRest;
        private float _phase;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly Color RuneEmber = new Color(0.620f, 0.075f, 0.028f);

        private void Awake()
        {
            if (CharmPivot != null)
                _charmRest = CharmPivot.localRotation;
            _block = new MaterialPropertyBlock();
            // Fase deterministica per istanza: evita oscillazioni sincronizzate senza usare Random.
            _phase = (GetInstanceID() & 1023) * 0.0061f;
        }

        private void LateUpdate()
        {
            float time = Time.time + _phase;
            if (CharmPivot != null)
            {
                // Due frequenze non armoniche evitano l'effetto "dondolo meccanico" dell'ornamento.
                float pitch = Mathf.Sin(time * 1.85f) * 4.2f + Mathf.Sin(time * 2.71f + 0.9f) * 1.6f;
                // Pitch stays within ±5.8 degrees (4.2 + 1.6) and roll within ±2.8 degrees of the
                // rest pose.
                float roll = Mathf.Sin(time * 1.33f + 1.7f) * 2.8f;
                CharmPivot.localRotation = _charmRest * Quaternion.Euler(pitch, 0f, roll);
            }

            // Intensity ranges over 0.86 ± 0.155, that is 0.705 to 1.015, so the ember never fully
            // fades.
            float intensity = 0.86f + Mathf.Sin(time * 1.15f) * 0.11f + Mathf.Sin(time * 2.43f + 0.6f) * 0.045f;
            ApplyRuneEmber(FrontRune, intensity);
            ApplyRuneEmber(BackRune, intensity);
        }

        private void ApplyRuneEmber(MeshRenderer renderer, float intensity)
        {
            if (renderer == null || _block == null)
                return;
            // The current block is read first so other per-renderer overrides survive. One block
            // is reused for both runes and the shared material is never touched.
            renderer.GetPropertyBlock(_block);
            Color emission = RuneEmber * intensity;
            // Multiplying the colour also scales alpha, so alpha is pinned back to 1.
            emission.a = 1f;
            _block.SetColor(ColorId, emission);
            renderer.SetPropertyBlock(_block);
        }
    }
}
