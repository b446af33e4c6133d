// Stand-in for MagicaCloth2: the cloth component with its serialized settings, the parameter
// change that hands them to the running cloth, and the cloth step that raises
// MagicaManager.OnPreSimulation. The "simulation" is plain: each driven mesh hangs from its top
// along the running gravity direction, further the stronger the gravity.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    public enum ClothType { MeshCloth, BoneCloth }
    public enum MeshWriteMode { Override, Original }

    [Serializable]
    public class WindParams
    {
        public float influence = 1, turbulence = 1, frequency = 1, movingWind;
    }

    [Serializable]
    public class CurveSerializeData
    {
        public float value;
    }

    [Serializable]
    public class ClothSerializeData
    {
        public ClothType clothType;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public MeshWriteMode meshWriteMode;
        public float gravity = 5;
        public float3 gravityDirection = new float3(0, -1, 0);
        public CurveSerializeData damping = new CurveSerializeData { value = 0.05f };
        public WindParams wind = new WindParams();
    }

    public class MagicaCloth : Behaviour
    {
        public ClothSerializeData SerializeData = new ClothSerializeData();
        [NonSerialized] float _gravity = 5;
        [NonSerialized] Vector3 _down = Vector3.down;
        [NonSerialized] readonly Dictionary<Renderer, Mesh> _meshes = new Dictionary<Renderer, Mesh>();

        /// <summary>Hands the serialized settings to the running cloth.</summary>
        public void SetParameterChange()
        {
            _gravity = SerializeData.gravity;
            var d = SerializeData.gravityDirection;
            _down = new Vector3(d.x, d.y, d.z).normalized;
        }

        void Awake() => SetParameterChange();

        public Mesh GetCustomMesh(Renderer renderer) => _meshes.TryGetValue(renderer, out var m) ? m : null;

        public List<Transform> GetCustomBones(Renderer renderer) =>
            renderer is SkinnedMeshRenderer sk && _meshes.ContainsKey(renderer) ? sk.bones.ToList() : null;

        internal void Simulate()
        {
            foreach (var r in SerializeData.sourceRenderers.OfType<SkinnedMeshRenderer>())
            {
                if (r == null || r.sharedMesh == null) continue;
                if (!_meshes.TryGetValue(r, out var m)) _meshes[r] = m = new Mesh { name = r.sharedMesh.name + "_cloth" };
                var rest = r.sharedMesh.vertices;
                float top = rest.Length > 0 ? rest.Max(v => v.y) : 0;
                var local = Quaternion.Inverse(r.transform.rotation) * _down;
                m.vertices = rest.Select(v => v + (local - Vector3.down) * ((top - v.y) * _gravity / 9.81f)).ToArray();
                m.uv = r.sharedMesh.uv;
                m.triangles = r.sharedMesh.triangles;
            }
        }
    }

    public static class MagicaManager
    {
        public static event Action OnPreSimulation;

        /// <summary>The cloth step of a frame.</summary>
        internal static void Step()
        {
            OnPreSimulation?.Invoke();
            foreach (var cloth in Frame.Running<MagicaCloth>()) cloth.Simulate();
        }
    }
}
