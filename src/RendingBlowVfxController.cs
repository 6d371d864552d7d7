/*
 * Drives a timed visual effect around the nearest player's weapon. On enable it binds to the
 * player within 4.5 m, starts the skyfall and aura particles and sets up an additive beam
 * material. Each LateUpdate follows that player and locates the weapon from its renderer bounds,
 * falling back to the hand or body. It then moves the particle groups, animates three
 * line-renderer beams dropping from 9.6 m above, and pulses a light. Reaching Lifetime, or a call
 * through Consume, ConsumeNearest or SupersedeNearest, starts the end phase: emission stops, a
 * burst plays, the aura shrinks and the object destroys itself 0.78 s later. The static Active
 * list lets those static calls find the instance nearest a world position.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    public sealed class RendingBlowVfxController : MonoBehaviour
    {
        public Transform SkyfallGroup;
        public Transform WeaponAuraGroup;
        public Transform SustainGroup;
        public Transform DissipationGroup;
        public LineRenderer OuterBeam;
        public LineRenderer CrimsonBeam;
        public LineRenderer HotCore;
        public ParticleSystem ContactBurst;
        public ParticleSystem ConsumedBurst;
        public ParticleSystem ExpiredAsh;
        public Light WeaponLight;

        private Player _player;
        private VisEquipment _equipment;
        private Transform _rightHand;
        private GameObject _weapon;
        private Renderer[] _weaponRenderers;
        private float _startedAt;
        private bool _contactEmitted;
        private bool _ending;
        private float _endStartedAt;
        private Material _runtimeBeamMaterial;

        /// <summary>
        /// Instances join on enable and leave on disable; FindNearest also prunes destroyed
        /// entries.
        /// </summary>
        private static readonly List<RendingBlowVfxController> Active = new List<RendingBlowVfxController>();

        /// <summary>
        /// Seconds after enable before the effect ends by itself.
        /// </summary>
        public float Lifetime = 8f;

        /// <summary>
        /// Resets all timing state, so re-enabling the same object replays the effect from the
        /// start. Beams and light begin at zero and fade in through the materialize ramps.
        /// </summary>
        private void OnEnable()
        {
            _player = FindNearestPlayer(transform.position);
            BindPlayerVisuals();
            _startedAt = Time.time;
            _contactEmitted = false;
            _ending = false;
            _endStartedAt = 0f;
            Active.Add(this);
            EnsureRuntimeBeamMaterial();

            PlayUnder(SkyfallGroup);
            PlayUnder(WeaponAuraGroup);
            StopAndClear(DissipationGroup);
            SetBeamIntensity(0f);
            if (WeaponLight != null) WeaponLight.intensity = 0f;
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void OnDestroy()
        {
            if (_runtimeBeamMaterial != null) Object.Destroy(_runtimeBeamMaterial);
        }

        /// <summary>
        /// LateUpdate runs after animation, so the weapon bounds reflect this frame's pose.
        /// </summary>
        private void LateUpdate()
        {
            float elapsed = Time.time - _startedAt;
            // Retries binding every frame until a player comes within 4.5 m.
            if (_player == null)
            {
                _player = FindNearestPlayer(transform.position);
                BindPlayerVisuals();
            }

            ResolveWeaponFrame(out Vector3 center, out Quaternion rotation, out float length);
            transform.position = _player != null ? _player.transform.position : transform.position;
            if (SkyfallGroup != null)
            {
                SkyfallGroup.position = center;
            }

            if (WeaponAuraGroup != null)
            {
                WeaponAuraGroup.position = center;
                WeaponAuraGroup.rotation = rotation;
                // Example: a 2.15 m weapon gives scale 1; a 1 m weapon gives 0.465, clamped to
                // 0.72.
                float scale = Mathf.Clamp(length / 2.15f, 0.72f, 1.35f);
                WeaponAuraGroup.localScale = new Vector3(0.9f, scale, 0.9f);
            }

            UpdateBeam(elapsed, center);
            // Materialize rises from 0 to 1 over 0.08–0.42 s, and the mask falls from 1 to 0 over
            // 0.92–1.26 s. After that the light shows only the pulse.
            float materialize = Smooth01((elapsed - 0.08f) / 0.34f);
            float dissipationMask = 1f - Smooth01((elapsed - 0.92f) / 0.34f);
            // Emitted once, at 0.43 s, after the beam's own 0.04–0.32 s materialize ramp has
            // finished.
            if (!_contactEmitted && elapsed >= 0.43f)
            {
                _contactEmitted = true;
                ContactBurst?.Emit(24);
            }

            if (WeaponLight != null)
            {
                WeaponLight.transform.position = center;
                float weaponLight = materialize * dissipationMask;
                // The pulse swings between 0.075 and 0.125 until Lifetime and is 0 after.
                float pulse = elapsed < Lifetime ? 0.1f + Mathf.Sin(elapsed * 3.2f) * 0.025f : 0f;
                WeaponLight.intensity = _ending ? 0f : weaponLight * 1.15f + pulse;
            }

            if (!_ending && elapsed >= Lifetime) BeginEnd(false);
            if (_ending)
            {
                float endElapsed = Time.time - _endStartedAt;
                float dissipation = 1f - Smooth01(endElapsed / 0.42f);
                // This scales the localScale set earlier in the same frame, so the shrink does not
                // compound across frames. The 0.001 floor avoids a zero scale, and destruction
                // waits until 0.78 s so the end burst can play out.
                if (WeaponAuraGroup != null) WeaponAuraGroup.localScale *= Mathf.Max(0.001f, dissipation);
                if (endElapsed >= 0.78f) Object.Destroy(gameObject);
            }
        }

        public void Consume()
        {
            BeginEnd(true);
        }

        /// <summary>
        /// Does nothing when no instance lies within 2.25 m. SupersedeNearest differs only in
        /// playing the expired ash instead of the consumed burst.
        /// </summary>
        public static void ConsumeNearest(Vector3 position)
        {
            FindNearest(position)?.Consume();
        }

        public static void SupersedeNearest(Vector3 position)
        {
            FindNearest(position)?.BeginEnd(false);
        }

        /// <summary>
        /// Distance must be strictly under 2.25 m. Iterating backwards lets destroyed entries be
        /// removed in place.
        /// </summary>
        private static RendingBlowVfxController FindNearest(Vector3 position)
        {
            RendingBlowVfxController nearest = null;
            float best = 2.25f;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                RendingBlowVfxController controller = Active[i];
                if (controller == null)
                {
                    Active.RemoveAt(i);
                    continue;
                }
                float distance = Vector3.Distance(controller.transform.position, position);
                if (distance < best)
                {
                    best = distance;
                    nearest = controller;
                }
            }
            return nearest;
        }

        private void BeginEnd(bool consumed)
        {
            // Guarded, so repeated Consume or supersede calls play only one burst.
            if (_ending) return;
            _ending = true;
            _endStartedAt = Time.time;
            StopEmitting(SkyfallGroup);
            StopEmitting(WeaponAuraGroup);
            StopEmitting(SustainGroup);
            SetBeamIntensity(0f);
            if (consumed) ConsumedBurst?.Emit(22);
            else ExpiredAsh?.Emit(15);
        }

        /// <summary>
        /// Each beam runs from 9.6 m above the weapon down to a launch point that slides from the
        /// top to the weapon as materialize goes from 0 to 1. Fade drops over 0.88–1.30 s, so the
        /// beams show for about the first 1.3 s. The wave keeps intensity near 0.9 ± 0.08.
        /// </summary>
        private void UpdateBeam(float elapsed, Vector3 target)
        {
            float materialize = Smooth01((elapsed - 0.04f) / 0.28f);
            float fade = 1f - Smooth01((elapsed - 0.88f) / 0.42f);
            float wave = 0.9f + Mathf.Sin(elapsed * 15.7f) * 0.055f + Mathf.Sin(elapsed * 27.3f + 0.8f) * 0.025f;
            float intensity = _ending ? 0f : materialize * fade * wave;

            Vector3 top = target + Vector3.up * 9.6f;
            Vector3 launch = Vector3.Lerp(top, target, materialize);
            SetBeamPath(OuterBeam, top, launch, elapsed, 0.155f, 0.2f);
            SetBeamPath(CrimsonBeam, top, launch, elapsed, 0.092f, 2.35f);
            SetBeamPath(HotCore, top, launch, elapsed, 0.034f, 4.6f);
            // Scrolls the tiled texture down the beam over time.
            if (_runtimeBeamMaterial != null)
                _runtimeBeamMaterial.mainTextureOffset = new Vector2(-elapsed * 1.35f, 0f);

            SetBeamIntensity(intensity);
        }

        /// <summary>
        /// Reuses the line's existing positionCount, with a minimum of 2. The sine taper is 0 at
        /// both ends, so the endpoints stay exactly on from and to, and sway is largest mid-beam.
        /// </summary>
        private static void SetBeamPath(LineRenderer line, Vector3 from, Vector3 to, float elapsed, float sway,
            float phase)
        {
            if (line == null) return;
            int count = Mathf.Max(2, line.positionCount);
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / (count - 1);
                float taper = Mathf.Sin(t * Mathf.PI);
                float angle = elapsed * 3.9f + i * 1.37f + phase;
                float lift = Mathf.Sin(elapsed * 2.1f + t * 8.3f + phase) * 0.35f;
                Vector3 offset = new Vector3(Mathf.Sin(angle) + lift, 0f, Mathf.Cos(angle * 0.79f + phase * 0.4f)) *
                                 sway * taper;
                line.SetPosition(i, Vector3.Lerp(from, to, t) + offset);
            }
        }

        /// <summary>
        /// Layers a wide dark outer beam, a mid crimson beam and a thin bright core, each at its
        /// own share of the intensity.
        /// </summary>
        private void SetBeamIntensity(float intensity)
        {
            SetLine(OuterBeam, 0.4f, new Color(0.42f, 0.004f, 0.010f), intensity * 0.20f);
            SetLine(CrimsonBeam, 0.18f, new Color(0.88f, 0.018f, 0.012f), intensity * 0.56f);
            SetLine(HotCore, 0.04f, new Color(1f, 0.46f, 0.12f), intensity * 0.82f);
        }

        /// <summary>
        /// The line is disabled near zero alpha. The start (top) end is darker at 42% of the alpha,
        /// and the end at the weapon gets the full colour.
        /// </summary>
        private static void SetLine(LineRenderer line, float width, Color color, float alpha)
        {
            if (line == null) return;
            line.enabled = alpha > 0.001f;
            line.widthMultiplier = width;
            color.a = Mathf.Clamp01(alpha);
            line.startColor = new Color(color.r * 0.68f, color.g * 0.62f, color.b * 0.72f, color.a * 0.42f);
            line.endColor = color;
        }

        /// <summary>
        /// Configures the material for additive blending (SrcAlpha, One) with no depth writes in
        /// the transparent queue. If the shader is missing it logs a warning and the beams keep
        /// their authored materials.
        /// </summary>
        private void EnsureRuntimeBeamMaterial()
        {
            // Made once per controller; OnDestroy frees it, so a later enable reuses it.
            if (_runtimeBeamMaterial != null) return;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogWarning("Rending Blow: shader runtime Sprites/Default non disponibile; mantengo il materiale authorato del fascio.");
                return;
            }

            // Read before ApplyRuntimeBeamMaterial replaces OuterBeam's material, so it picks up
            // the authored texture.
            Texture texture = OuterBeam != null && OuterBeam.sharedMaterial != null ? OuterBeam.sharedMaterial.mainTexture : null;
            _runtimeBeamMaterial = new Material(shader)
            {
                name = "norns_rending_runtime_beam",
                color = Color.white,
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent
            };
            if (texture != null)
            {
                _runtimeBeamMaterial.mainTexture = texture;
                _runtimeBeamMaterial.mainTextureScale = Vector2.one;
            }
            // Each blend property is set only when the shader exposes it.
            if (_runtimeBeamMaterial.HasProperty("_SrcBlend"))
                _runtimeBeamMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (_runtimeBeamMaterial.HasProperty("_DstBlend"))
                _runtimeBeamMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (_runtimeBeamMaterial.HasProperty("_ZWrite"))
                _runtimeBeamMaterial.SetInt("_ZWrite", 0);

            ApplyRuntimeBeamMaterial(OuterBeam);
            ApplyRuntimeBeamMaterial(CrimsonBeam);
            ApplyRuntimeBeamMaterial(HotCore);
        }

        /// <summary>
        /// World space is required because SetBeamPath writes world positions.
        /// </summary>
        private void ApplyRuntimeBeamMaterial(LineRenderer line)
        {
            if (line == null || _runtimeBeamMaterial == null) return;
            line.sharedMaterial = _runtimeBeamMaterial;
            line.useWorldSpace = true;
            line.textureMode = LineTextureMode.Tile;
            line.textureScale = new Vector2(3.2f, 1f);
            line.numCapVertices = 0;
            line.widthCurve = BeamWidthCurve(line);
            line.enabled = true;
        }

        /// <summary>
        /// Each curve peaks at 1 near the middle and narrows toward the weapon end; the core ends
        /// thinnest at 0.04.
        /// </summary>
        private AnimationCurve BeamWidthCurve(LineRenderer line)
        {
            if (line == OuterBeam)
                return new AnimationCurve(
                    new Keyframe(0f, 0.62f),
                    new Keyframe(0.32f, 1f),
                    new Keyframe(0.78f, 0.58f),
                    new Keyframe(1f, 0.16f));
            if (line == CrimsonBeam)
                return new AnimationCurve(
                    new Keyframe(0f, 0.52f),
                    new Keyframe(0.38f, 1f),
                    new Keyframe(0.82f, 0.46f),
                    new Keyframe(1f, 0.1f));
            return new AnimationCurve(
                new Keyframe(0f, 0.36f),
                new Keyframe(0.48f, 1f),
                new Keyframe(0.88f, 0.3f),
                new Keyframe(1f, 0.04f));
        }

        /// <summary>
        /// The hand bone is found only for humanoid rigs; otherwise ResolveWeaponFrame uses a point
        /// 1.45 m above the body.
        /// </summary>
        private void BindPlayerVisuals()
        {
            _equipment = _player != null ? _player.GetComponentInChildren<VisEquipment>() : null;
            Animator animator = _player != null ? _player.GetComponentInChildren<Animator>() : null;
            _rightHand = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            RefreshWeapon();
        }

        /// <summary>
        /// Prefers the right-hand item. Renderers are re-gathered only when the instance reference
        /// changes.
        /// </summary>
        private void RefreshWeapon()
        {
            GameObject weapon = null;
            if (_equipment != null)
                weapon = _equipment.m_rightItemInstance != null ? _equipment.m_rightItemInstance : _equipment.m_leftItemInstance;
            if (ReferenceEquals(weapon, _weapon)) return;

            _weapon = weapon;
            _weaponRenderers = _weapon != null ? _weapon.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        }

        /// <summary>
        /// Unions the bounds of every enabled, active mesh or skinned renderer on the weapon. Its
        /// length is the largest bounds axis, with 1.8 m used when nothing qualifies.
        /// </summary>
        private void ResolveWeaponFrame(out Vector3 center, out Quaternion rotation, out float length)
        {
            RefreshWeapon();
            bool initialized = false;
            Bounds bounds = default;
            if (_weaponRenderers != null)
            {
                foreach (Renderer renderer in _weaponRenderers)
                {
                    // Inactive children are gathered too, but their empty bounds sit at the
                    // world origin, so only active ones count.
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                    if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                    if (!initialized)
                    {
                        bounds = renderer.bounds;
                        initialized = true;
                    }
                    else bounds.Encapsulate(renderer.bounds);
                }
            }

            if (initialized)
            {
                // Lifts the centre by a quarter of the half-height, capped at 0.18 m. For example,
                // extents.y 0.4 gives 0.1, and extents.y 1 gives 0.18.
                center = bounds.center + Vector3.up * Mathf.Min(0.18f, bounds.extents.y * 0.25f);
                Vector3 size = bounds.size;
                length = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                rotation = _weapon != null ? _weapon.transform.rotation : Quaternion.identity;
                return;
            }

            center = _rightHand != null ? _rightHand.position : _player != null
                ? _player.transform.position + Vector3.up * 1.45f
                : transform.position + Vector3.up * 1.45f;
            rotation = _rightHand != null ? _rightHand.rotation : _player != null ? _player.transform.rotation : Quaternion.identity;
            length = 1.8f;
        }

        /// <summary>
        /// Picks the player strictly within 4.5 m and closest to the position, or returns null.
        /// </summary>
        private static Player FindNearestPlayer(Vector3 position)
        {
            Player nearest = null;
            float best = 4.5f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                float distance = Vector3.Distance(position, player.transform.position);
                if (distance >= best) continue;
                best = distance;
                nearest = player;
            }
            return nearest;
        }

        /// <summary>
        /// Passing true includes inactive children, and Play(true) also starts nested systems.
        /// </summary>
        private static void PlayUnder(Transform group)
        {
            if (group == null) return;
            foreach (ParticleSystem system in group.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (system != null) system.Play(true);
            }
        }

        /// <summary>
        /// Removes live particles at once, so a replay starts without leftover dissipation
        /// particles.
        /// </summary>
        private static void StopAndClear(Transform group)
        {
            if (group == null) return;
            foreach (ParticleSystem system in group.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Lets particles already alive finish their lifetime while no new ones are emitted.
        /// </summary>
        private static void StopEmitting(Transform group)
        {
            if (group == null) return;
            foreach (ParticleSystem system in group.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// Smoothstep on the clamped input. Example: 0.25 maps to 0.0625 × 2.5 = 0.15625, and 0.5
        /// maps to 0.5.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }
    }
}
