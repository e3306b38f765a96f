// Engine stand-in: particle systems. They hold the settings that the scripts set through the
// modules and play on the game clock; no particles are simulated or drawn.
using System;

namespace UnityEngine {
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationRowMode { Custom, Random, MeshIndex }

    /// <summary>The settings live in the system's fields (the names a prefab file sets); the modules
    /// are views on them, as the engine's are.</summary>
    public sealed class ParticleSystem : Component {
        internal bool playOnAwake = true, loop = true;
        internal float duration = 5f;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
        internal ParticleSystemCullingMode cullingMode;
        internal MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
        internal Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
        internal bool sheetEnabled;
        internal ParticleSystemAnimationType sheetAnimation;
        internal ParticleSystemAnimationRowMode sheetRowMode;
        internal int numTilesX = 1, numTilesY = 1;
        internal MinMaxCurve frameOverTime = 0f, startFrame = 0f;
        [NonSerialized] bool m_Playing;
        [NonSerialized] float m_Start;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        /// <summary>Playing until stopped when looping, else for its duration and the last particles' lifetime.</summary>
        public bool isPlaying => m_Playing && (loop || Time.time - m_Start < duration + startLifetime.constantMax);
        /// <summary>With its active child systems, as the engine does; one already playing goes on.</summary>
        public void Play() {
            foreach (ParticleSystem p in m_GameObject.GetComponentsInChildren<ParticleSystem>())
                if (!p.isPlaying) { p.m_Playing = true; p.m_Start = Time.time; }
        }
        public void Stop() { foreach (ParticleSystem p in m_GameObject.GetComponentsInChildren<ParticleSystem>(true)) p.m_Playing = false; }
        /// <summary>Removes the live particles (there are none to remove here).</summary>
        public void Clear() { }

        internal override void OnEngineActivate() { if (playOnAwake) { m_Playing = true; m_Start = Time.time; } }
        internal override void OnEngineDeactivate() => m_Playing = false;

        /// <summary>
        /// In this stub the struct has no fields, unlike the engine's Particle, which carries
        /// position, velocity, lifetime, size and colour.
        /// </summary>
        public struct Particle { }

        public struct MinMaxCurve {
            ParticleSystemCurveMode m_Mode;
            float m_Min, m_Max;
            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_Min = 0; m_Max = constant; }
            public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_Min = min; m_Max = max; }
            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            /// <summary>The same value as constantMax.</summary>
            public float constant { get => m_Max; set => m_Max = value; }
            public float constantMin { get => m_Min; set => m_Min = value; }
            public float constantMax { get => m_Max; set => m_Max = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.cullingMode; set => ps.cullingMode = value; }
        }

        public struct EmissionModule {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => ps.rateOverDistance; set => ps.rateOverDistance = value; }
        }

        public struct ShapeModule {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public Vector3 position { get => ps.shapePosition; set => ps.shapePosition = value; }
            public Vector3 rotation { get => ps.shapeRotation; set => ps.shapeRotation = value; }
            public Vector3 scale { get => ps.shapeScale; set => ps.shapeScale = value; }
        }

        public struct TextureSheetAnimationModule {
            readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sheetEnabled; set => ps.sheetEnabled = value; }
            public ParticleSystemAnimationType animation { get => ps.sheetAnimation; set => ps.sheetAnimation = value; }
            public ParticleSystemAnimationRowMode rowMode { get => ps.sheetRowMode; set => ps.sheetRowMode = value; }
            public int numTilesX { get => ps.numTilesX; set => ps.numTilesX = value; }
            public int numTilesY { get => ps.numTilesY; set => ps.numTilesY = value; }
            public MinMaxCurve frameOverTime { get => ps.frameOverTime; set => ps.frameOverTime = value; }
            public MinMaxCurve startFrame { get => ps.startFrame; set => ps.startFrame = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer {
        public float minParticleSize;
        public float maxParticleSize = 0.5f;
    }
}
