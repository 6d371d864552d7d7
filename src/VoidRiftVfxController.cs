/*
 * Lays out a rift effect between two world points and animates its light. Initialize must be
 * called after spawning. It moves the root to start, places the children at local offsets taken
 * from the world-space span end - start, stretches the suction streams to that span and plays
 * every system. Those offsets line up with the world points only while the root is unrotated and
 * unscaled. Update drives the light from the age since Initialize.
 */
using UnityEngine;

namespace Norns
{
    public sealed class VoidRiftVfxController : MonoBehaviour
    {
        public ParticleSystem CosmicTear, EdgeCorona, RiftShards, OriginBurst, EndBurst, SuctionStreams;
        public Light RiftLight;
        private float _startedAt;

        public void Initialize(Vector3 start, Vector3 end)
        {
            transform.position = start;
            _startedAt = Time.time;
            Vector3 delta = end - start;
            // For example, with start at the origin and end at (10, 0, 0), the middle is (4.8,
            // 2.55, 0) and the end burst sits at (10, 4.6, 0).
            Vector3 destination = delta + Vector3.up * 4.6f;
            Vector3 middle = delta * 0.48f
                + Vector3.up * 2.55f;
            if (CosmicTear != null) CosmicTear.transform.localPosition = middle;
            if (EdgeCorona != null) EdgeCorona.transform.localPosition = middle;
            if (RiftShards != null) RiftShards.transform.localPosition = middle;
            if (EndBurst != null) EndBurst.transform.localPosition = destination;
            if (SuctionStreams != null)
            {
                // The stream length is at least 1. When start equals end, the streams get length 1
                // and no rotation.
                float length = Mathf.Max(1f, delta.magnitude);
                Transform streams = SuctionStreams.transform;
                streams.localPosition = middle;
                streams.localRotation = delta.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(delta.normalized, Vector3.up)
                    : Quaternion.identity;
                ParticleSystem.ShapeModule shape = SuctionStreams.shape;
                Vector3 scale = shape.scale;
                // Only the shape's z scale changes, and LookRotation has pointed z along the span.
                shape.scale = new Vector3(scale.x, scale.y, length);
            }
            CosmicTear?.Play(true);
            EdgeCorona?.Play(true);
            RiftShards?.Play(true);
            OriginBurst?.Play(true);
            EndBurst?.Play(true);
            SuctionStreams?.Play(true);
        }

        private void Update()
        {
            if (RiftLight == null) return;
            float age = Time.time - _startedAt;
            // The light fades in over the first 0.22 s and fades out between 5 s and 5.65 s. The
            // tremor term repeats every 1.7 s and peaks at 0.425 s, 2.125 s and so on, where
            // intensity reaches 2.6; it is 0 in each negative half-cycle.
            float appear = Mathf.Clamp01(age / 0.22f);
            float closing = 1f - Mathf.Clamp01((age - 5f) / 0.65f);
            float tremor = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(age / 0.85f * Mathf.PI)), 6f);
            RiftLight.intensity = appear * closing * (1.35f + tremor * 1.25f);
        }
    }
}
