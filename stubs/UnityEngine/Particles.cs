// Stand-in for the Unity engine: ParticleSystem and its modules as plain holders (a particle count, no simulation).
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public partial class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // Modules are views on the system, as in Unity: setting a property on a copy changes the system.
        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public Vector3 scale { get => _ps._shapeScale; set => _ps._shapeScale = value; }
        }

        private bool _playOnAwake = true, _emissionEnabled = true;
        private MinMaxCurve _startLifetime = 5f;
        private MinMaxGradient _startColor = Color.white;
        private Vector3 _shapeScale = Vector3.one;
        [NoClone] private bool _playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public int particleCount { get; private set; }
        public bool isPlaying => _playing;

        internal override void Activate()
        {
            base.Activate();
            if (_playOnAwake) _playing = true;
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        /// <summary>
        /// Play only sets the playing flag and spawns no particles over time, unlike Unity, where a
        /// playing system with emission enabled keeps emitting.
        /// </summary>
        public void Play(bool withChildren = true) { foreach (ParticleSystem ps in Systems(withChildren)) ps._playing = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particleCount = 0;
            }
        }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem ps in Systems(withChildren)) ps.particleCount = 0; }
        /// <summary>
        /// The count only grows here and falls only on Clear or a StopEmittingAndClear stop; in
        /// Unity particles die after their lifetime and the count drops.
        /// </summary>
        public void Emit(int count) => particleCount += count;
    }

    public partial class ParticleSystemRenderer : Renderer { }
}
