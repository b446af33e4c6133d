// Stand-in for Unity's particle systems, animator, cloth, resources and scriptable objects
// (UnityEngine). Particle modules keep their values for reading; nothing is simulated or drawn.
// The Animator writes its rest pose each frame and tells its character's state by tag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only Awake, Play and Stop change a particle system, through isPlaying, while the Animator's
    /// Awake captures the character and rest pose that Evaluate and the state query then use.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }

        public class MainModule
        {
            public bool loop, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
        }

        public class EmissionModule { public MinMaxCurve rateOverTime = 10f; }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public Vector3 scale = Vector3.one;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public bool isPlaying { get; private set; }

        void Awake() { if (main.playOnAwake) isPlaying = true; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored and only the flag changes, unlike Unity, which also stops
        /// child systems when asked and clears live particles with StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f;
    }

    public struct AnimatorStateInfo
    {
        public int tagHash;
    }

    /// <summary>
    /// Holds the rest pose of the bones below it and writes it back every frame, as an animation
    /// would. Its state is tagged "falling" while its character is in the air, "emote" during an
    /// emote, else "idle".
    /// </summary>
    public class Animator : Behaviour
    {
        [NonSerialized] Dictionary<Transform, Quaternion> _rest;
        [NonSerialized] Character _character;

        void Awake()
        {
            _character = GetComponentInParent<Character>();
            _rest = GetComponentsInChildren<Transform>(true).Where(t => t != transform).ToDictionary(t => t, t => t.localRotation);
        }

        internal void Evaluate()
        {
            foreach (var bone in _rest) if (bone.Key != null) bone.Key.localRotation = bone.Value;
        }

        /// <summary>
        /// The layer argument is ignored, so every layer reports the same tag.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo
        {
            tagHash = StringToHash(_character == null || _character.IsOnGround() ? (_character?.CurrentEmote != null ? "emote" : "idle") : "falling")
        };

        public static int StringToHash(string name) => name.GetStableHashCode();
    }

    /// <summary>Unity's own cloth: its settings only (the example's capes use MagicaCloth).</summary>
    public class Cloth : Component
    {
        public bool enabled = true;
        public float stretchingStiffness = 1, bendingStiffness, damping, worldVelocityScale = 0.5f, worldAccelerationScale = 1;
        public Vector3 externalAcceleration, randomAcceleration;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake is sent to the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: in a scene or not, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
