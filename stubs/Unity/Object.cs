// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Transform,
// Behaviour and MonoBehaviour with coroutines. A real hierarchy; Awake runs once an object is
// active in the hierarchy; a destroyed object == null; Instantiate copies a hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps Unity's life cycle in memory: Destroy queues objects until DestroyDoomed removes them,
    /// activation and AddComponent send Awake through Messages by reflection, and Coroutine.Run
    /// resumes the coroutines that StartCoroutine started.
    /// </summary>
    public class Object
    {
        /// <summary>Every live object, assets too, oldest first (Resources.FindObjectsOfTypeAll).</summary>
        internal static readonly List<Object> Live = new List<Object>();
        [NonSerialized] internal bool Destroyed;
        [NonSerialized] string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get { Check(); return _name; } set => _name = value ?? ""; }

        /// <summary>A destroyed object throws when it is used, as in Unity.</summary>
        internal void Check() { if (Destroyed) throw new MissingReferenceException("The " + GetType().Name + " has been destroyed but you are still trying to access it."); }

        static bool Alive(Object o) => (object)o != null && !o.Destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) && Alive(a) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public static void DontDestroyOnLoad(Object o) { } // the stand-in never unloads a scene

        /// <summary>As in Unity, the object goes at the end of the frame (Frame.Step).</summary>
        public static void Destroy(Object o)
        {
            if (Alive(o)) Doomed.Add(o);
        }

        static readonly List<Object> Doomed = new List<Object>();

        internal static void DestroyDoomed()
        {
            foreach (var o in Doomed.ToArray())
            {
                if (!Alive(o)) continue;
                if (o is GameObject go) go.DestroyAll();
                else if (o is Component c) c.DestroyComponent();
                else { o.Destroyed = true; Live.Remove(o); }
            }
            Doomed.Clear();
        }

        /// <summary>Copies the object with its children and components: see Cloner.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // An original that is neither a GameObject nor a Component throws InvalidCastException
            // here, unlike Unity, which can copy any Object, such as a ScriptableObject.
            GameObject src = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloner.CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            Cloner.CopyFields(map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.AwakeTree();
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
            All.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activating only sends Awake to components not yet awake, and no OnEnable or OnDisable is
        /// ever sent, unlike Unity, which sends them whenever an object's active state in the
        /// hierarchy changes.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) AwakeTree();
        }

        /// <summary>Runs Awake on every component not yet awake that is now active in the hierarchy.</summary>
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in Components.ToArray()) c.Wake();
            foreach (var t in transform.Children.ToArray()) t.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var t in transform.Children)
                foreach (var g in t.gameObject.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void DestroyAll()
        {
            foreach (var t in transform.Children.ToArray()) t.gameObject.DestroyAll();
            foreach (var c in Components.ToArray()) if (!(c is Transform)) c.DestroyComponent();
            transform.SetParent(null, false);
            transform.Destroyed = true;
            Live.Remove(transform);
            Destroyed = true;
            Live.Remove(this);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] GameObject _go;
        [NonSerialized] internal bool Awoken;

        internal void Attach(GameObject go) => _go = go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get { Check(); return _go.name; } set => _go.name = value; }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();

        internal void Wake()
        {
            if (Awoken || Destroyed) return;
            Awoken = true;
            Messages.Send(this, "Awake");
        }

        internal void DestroyComponent()
        {
            if (Awoken) Messages.Send(this, "OnDestroy");
            Destroyed = true;
            Live.Remove(this);
            _go.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: changing it sends no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this, Routine = routine, Frame = Time.frameCount };
            co.Resume();
            return co;
        }
    }

    public class Coroutine
    {
        internal static readonly List<Coroutine> Waiting = new List<Coroutine>();
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal int Frame;
        internal bool EndOfFrame;

        internal void Resume()
        {
            Waiting.Remove(this);
            if (Owner == null || !Owner.gameObject.activeInHierarchy) return;
            // As in Unity, an exception is logged and ends the coroutine.
            try { if (!Routine.MoveNext()) return; }
            catch (Exception e) { Console.WriteLine("[Error  :   Unity] coroutine of " + Owner.GetType().Name + ": " + e); return; }
            // Any yielded value other than WaitForEndOfFrame, a Coroutine included, counts as a
            // one-frame wait, unlike Unity, which waits for a yielded Coroutine to finish.
            EndOfFrame = Routine.Current is WaitForEndOfFrame;
            Frame = Time.frameCount;
            Waiting.Add(this);
        }

        /// <summary>Resumes those waiting on null (from a past frame), or on the end of this frame.</summary>
        internal static void Run(bool endOfFrame)
        {
            foreach (var co in Waiting.ToArray())
                if (co.EndOfFrame == endOfFrame && (endOfFrame || co.Frame < Time.frameCount))
                    co.Resume();
        }
    }

    public sealed class WaitForEndOfFrame { }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform Parent;
        [NonSerialized] internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { Check(); return Parent; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Parent?.Children.Remove(this);
            Parent = p;
            p?.Children.Add(this);
            // Only world position and rotation are kept and localScale stays as it was, unlike
            // Unity, which also adjusts the local scale so the world scale holds where it can.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = Parent == null ? value : Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => Parent == null ? localRotation : Parent.rotation * localRotation;
            set => localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return Parent == null ? local : Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    /// <summary>Finds and calls Unity's messages (Awake, Update, ...) by name, private ones too.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, message)] = m;
        }

        internal static void Send(Component c, string message)
        {
            var m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :   Unity] " + message + " of " + c.GetType().Name + ": " + e.InnerException); }
        }
    }

    /// <summary>
    /// Instantiate's copy: plain fields copied, fields of [Serializable] classes and their arrays
    /// and lists copied deeply, references to Unity objects inside the copied hierarchy pointed at
    /// their copies and other Unity objects shared. [NonSerialized] fields keep their defaults.
    /// </summary>
    internal static class Cloner
    {
        internal static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go.SetActive(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                go.Components.Add(copy);
                map[c] = copy;
            }
            foreach (var t in src.transform.Children)
                CopyTree(t.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && !(c is Transform))
                    for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (var f in Fields(t))
                            f.SetValue(pair.Value, Copy(f.GetValue(c), map));
        }

        static IEnumerable<FieldInfo> Fields(Type t) =>
            t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
             .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly);

        static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Copy(a.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(Copy(e, map));
                    return list;
            }
            var type = v.GetType();
            if (type.IsValueType || type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false)) return v;
            var copy = Activator.CreateInstance(type, true);
            for (var t = type; t != typeof(object); t = t.BaseType)
                foreach (var f in Fields(t))
                    f.SetValue(copy, Copy(f.GetValue(v), map));
            return copy;
        }
    }
}
