// Stand-in for the Unity engine's object model (UnityEngine): Object, GameObject, Component,
// Transform, Behaviour and MonoBehaviour with their lifecycle, Instantiate's hierarchy cloning,
// Resources, Time and the frame loop (Engine.Frame) that the host and the tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed partial class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }

    public partial class Object
    {
        static int nextId = 1;
        internal static readonly List<Object> live = new List<Object>();
        int id = nextId++;
        internal bool destroyed;
        string nameField = "";
        public virtual string name { get => nameField; set => nameField = value; }
        public Object() { live.Add(this); }
        public int GetInstanceID() => id;
        internal bool Alive => !destroyed;
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float delay)
        {
            if (IsNull(obj)) return;
            Engine.destroyQueue.Add((obj, Time.time + delay));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }
        /// <summary>
        /// Does nothing in this stub, which has no scenes to unload; Unity moves the object into a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);

        /// <summary>
        /// Only components are filtered by activeInHierarchy, so inactive GameObjects and assets
        /// such as meshes and materials are returned as well; Unity's FindObjectsOfType leaves out
        /// both inactive objects and assets.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Resources.FindObjectsOfTypeAll<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        // Assets such as meshes and materials copy their own state; components and game objects go through Cloner.
        internal virtual Object CloneAsset() { var copy = (Object)MemberwiseClone(); copy.Register(); return copy; }
        internal void Register() { id = nextId++; destroyed = false; live.Add(this); }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform component and reports an error instead.
            if (this is Transform) { go?.DestroyNow(); return; }
            if (this is Behaviour b && go != null && go.activeInHierarchy && b.enabled && b.awoken) b.Call("OnDisable");
            if (this is MonoBehaviour mb && mb.awoken) mb.Call("OnDestroy");
            go?.components.Remove(this);
            base.DestroyNow();
        }
        internal virtual void OnAdded() { }
        // Built-in components copy their whole state; MonoBehaviours override this with Unity's serialisation rules.
        internal virtual void CopyStateFrom(Component source, Func<object, object> map)
        {
            for (Type t = source.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, map(f.GetValue(source)));
        }
    }

    public partial class Behaviour : Component
    {
        bool enabledField = true;
        internal bool awoken;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (go == null || !go.activeInHierarchy || !awoken) { if (value && go != null && go.activeInHierarchy) Engine.Wake(this); return; }
                Call(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledField && go != null && go.activeInHierarchy;
        internal virtual void Call(string method) { }
        internal void SetEnabledSilently(bool v) => enabledField = v;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        readonly List<Engine.Invocation> invokes = new List<Engine.Invocation>();
        static readonly Dictionary<(Type, string, Type), MethodInfo> methods = new Dictionary<(Type, string, Type), MethodInfo>();
        /// <summary>The script's message method taking no argument, or one argument of type <paramref name="arg"/>.</summary>
        internal static MethodInfo Find(Type t, string name, Type arg = null)
        {
            if (methods.TryGetValue((t, name, arg), out MethodInfo m)) return m;
            Type[] args = arg == null ? Type.EmptyTypes : new[] { arg };
            for (Type c = t; c != null && c != typeof(MonoBehaviour) && m == null; c = c.BaseType)
                m = c.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            return methods[(t, name, arg)] = m;
        }
        internal bool Has(string method) => Find(GetType(), method) != null;
        internal override void Call(string method) => Call(Find(GetType(), method));
        internal void Call(MethodInfo m, params object[] args)
        {
            if (m == null) return;
            try { m.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add(new Engine.Invocation { method = methodName, at = Time.time + time, repeat = repeatRate });
        public void CancelInvoke() => invokes.Clear();
        internal void RunInvokes()
        {
            foreach (Engine.Invocation i in invokes.ToArray())
            {
                if (!invokes.Contains(i) || Time.time < i.at) continue;
                i.at += Math.Max(i.repeat, Time.fixedDeltaTime);
                if (!destroyed && isActiveAndEnabled) Call(i.method);
            }
        }
        internal override void CopyStateFrom(Component source, Func<object, object> map)
        {
            SetEnabledSilently(((Behaviour)source).enabled);
            for (Type t = source.GetType(); t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        f.SetValue(this, map(f.GetValue(source)));
        }
        /// <summary>
        /// Only delegate and Dictionary fields are excluded, so fields whose custom class lacks the
        /// [Serializable] attribute are still copied here; Unity's serialisation skips them.
        /// </summary>
        static bool Serializable(Type t) => !typeof(Delegate).IsAssignableFrom(t) && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>));
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf_ = true;
        public Transform transform { get; }
        /// <summary>
        /// Any int is stored; Unity accepts only layers 0 to 31 and reports an error for any other
        /// value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored; Unity throws when the tag is not defined in the project's tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            foreach (Type t in types) AddComponent(t);
        }
        internal GameObject(Transform t) { transform = t; t.go = this; components.Add(t); }
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            bool was = activeInHierarchy;
            activeSelf_ = value;
            if (was != activeInHierarchy) Engine.HierarchyChanged(this, !was);
        }
        internal void SetActiveSilently(bool v) => activeSelf_ = v;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            c.OnAdded();
            if (c is Behaviour b && activeInHierarchy) Engine.Wake(b);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => c.Alive).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => c.Alive && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c.Alive).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                result.AddRange(t.gameObject.GetComponents<T>());
                foreach (Transform child in t.children) Walk(child);
            }
            Walk(transform);
            return result.ToArray();
        }
        /// <summary>
        /// Passing true searches inactive parents too; Unity's GetComponentInParent without an
        /// argument skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(true).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParentInternal(null);
            base.DestroyNow();
            transform.destroyed = true; live.Remove(transform);
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos; Quaternion localRot = Quaternion.identity; Vector3 localScl = Vector3.one;
        public bool hasChanged { get; set; }
        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentField) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.Alive && c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool was = go != null && go.activeInHierarchy;
            SetParentInternal(p);
            if (worldPositionStays)
            {
                rotation = rot; position = pos;
                Vector3 ps = parentField == null ? Vector3.one : parentField.lossyScale;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (go != null && was != go.activeInHierarchy) Engine.HierarchyChanged(go, !was);
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;
        internal void SetParentInternal(Transform p)
        {
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
        }

        public Vector3 localPosition { get => localPos; set { localPos = value; hasChanged = true; } }
        public Quaternion localRotation { get => localRot; set { localRot = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => localScl; set { localScl = value; hasChanged = true; } }
        public Matrix4x4 localToWorldMatrix => parentField == null ? Matrix4x4.TRS(localPos, localRot, localScl) : parentField.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, localScl);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentField == null ? localPos : parentField.TransformPoint(localPos);
            set { localPosition = parentField == null ? value : parentField.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get => parentField == null ? localRot : parentField.rotation * localRot;
            set { localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value; }
        }
        public Vector3 lossyScale => parentField == null ? localScl : Vector3.Scale(parentField.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        internal void CopyPose(Transform s) { localPos = s.localPos; localRot = s.localRot; localScl = s.localScl; }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static double timeAsDouble => time;
    }
}
