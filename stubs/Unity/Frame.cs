// Stand-in for Unity's frame loop, Time and physics (UnityEngine): Frame.Step is the stand-in's
// own entry that steps one frame; Rigidbody, BoxCollider (the ground), Physics.Raycast and
// LayerMask with a fixed table of layer names.
using System;
using System.Collections.Generic;
using System.Linq;
using MagicaCloth2;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Frame
    {
        static float _fixedDue;

        /// <summary>
        /// One frame: FixedUpdate at each fixed step, each followed by the physics step; Update;
        /// coroutines waiting on null; the animators; the cloth step; LateUpdate; the objects
        /// destroyed in the frame go; coroutines waiting on the end of the frame.
        /// </summary>
        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.time += dt;
            _fixedDue += dt;
            while (_fixedDue >= Time.fixedDeltaTime - 1e-5f)
            {
                _fixedDue -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Send("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Time.deltaTime = dt;
            Send("Update");
            Coroutine.Run(false);
            foreach (var a in Running<Animator>()) a.Evaluate();
            MagicaManager.Step();
            Send("LateUpdate");
            Object.DestroyDoomed();
            Coroutine.Run(true);
        }

        internal static List<T> Running<T>() where T : Component =>
            GameObject.All.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<T>())
                .Where(c => c.Awoken && (!(c is Behaviour b) || b.enabled)).ToList();

        static void Send(string message)
        {
            foreach (var mb in Running<MonoBehaviour>())
                if (!mb.Destroyed && mb.enabled && mb.gameObject.activeInHierarchy) Messages.Send(mb, message);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
    }

    public static class LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "static_solid", "Default_small", "vehicle" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    /// <summary>An axis-aligned box in world space: centre and size, moved with its object.</summary>
    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Vector3 Min => transform.position + center - size / 2;
        internal Vector3 Max => transform.position + center + size / 2;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool useGravity = true;
        [NonSerialized] internal bool OnGround;
        [NonSerialized] Quaternion? _turnTo;

        public void MoveRotation(Quaternion rot) => _turnTo = rot;

        /// <summary>Moves the body there; it is on the ground again once a physics step finds it so.</summary>
        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; OnGround = false; }
        }

        internal void Step(float dt, List<BoxCollider> boxes)
        {
            if (_turnTo.HasValue) { transform.rotation = _turnTo.Value; _turnTo = null; }
            if (useGravity) linearVelocity += Vector3.down * (9.81f * dt);
            Vector3 from = transform.position, to = from + linearVelocity * dt;
            OnGround = false;
            foreach (var box in boxes)
            {
                Vector3 min = box.Min, max = box.Max;
                bool over = to.x >= min.x && to.x <= max.x && to.z >= min.z && to.z <= max.z;
                // Stops on the top of a box it comes down onto (or rests on).
                if (over && from.y >= max.y - 0.01f && to.y <= max.y + 0.001f && linearVelocity.y <= 0)
                {
                    to.y = max.y;
                    linearVelocity.y = 0;
                    OnGround = true;
                }
            }
            transform.position = to;
        }
    }

    public static class Physics
    {
        internal static void Step(float dt)
        {
            var boxes = Frame.Running<BoxCollider>();
            foreach (var rb in Frame.Running<Rigidbody>()) rb.Step(dt, boxes);
        }

        /// <summary>The nearest box on a layer in the mask that the ray meets within max.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            Vector3 d = direction.normalized;
            float best = float.MaxValue;
            foreach (var box in Frame.Running<BoxCollider>())
            {
                if ((layerMask & 1 << box.gameObject.layer) == 0) continue;
                float near = 0, far = maxDistance;
                Vector3 min = box.Min, max = box.Max;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                    float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                    if (Math.Abs(v) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (!miss && near < best) { best = near; hit = new RaycastHit { distance = near }; }
            }
            return best <= maxDistance;
        }
    }
}
