// Stand-in for the Unity engine's player loop (UnityEngine): wakes components, runs
// Start/FixedUpdate/Update/LateUpdate in [DefaultExecutionOrder], Invoke timers and deferred
// Destroy. Engine.Frame() advances the world by one frame; the host and the tests call it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Engine
    {
        internal partial class Invocation { public string method; public float at; public float repeat; }
        internal static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        /// <summary>Runs before each frame's physics step (the stand-in has no dynamics; hooks may move bodies).</summary>
        public static event Action BeforeFixedUpdate;

        internal static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).OfType<DefaultExecutionOrder>().FirstOrDefault()?.order ?? 0;
            return o;
        }

        internal static void Wake(Behaviour b)
        {
            if (b.destroyed || b.go == null || !b.go.activeInHierarchy) return;
            if (!b.awoken) { b.awoken = true; b.Call("Awake"); if (b.destroyed) return; }
            if (b.enabled && b.go.activeInHierarchy) b.Call("OnEnable");
        }

        /// <summary>The root and its descendants that are active in themselves, parents before children.</summary>
        static List<GameObject> Tree(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(GameObject g) { list.Add(g); foreach (Transform c in g.transform.children) if (c.gameObject.activeSelf) Walk(c.gameObject); }
            Walk(root);
            return list;
        }

        internal static void HierarchyChanged(GameObject root, bool nowActive)
        {
            if (nowActive) { WakeTree(root); return; }
            foreach (GameObject g in Tree(root)) foreach (Component c in g.components.ToArray()) if (c is Behaviour b && b.awoken && b.enabled) b.Call("OnDisable");
        }

        /// <summary>Wakes every component of a hierarchy that became active (a clone, a new tree, SetActive): Awake then OnEnable for each, parents before children.</summary>
        internal static void WakeTree(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (GameObject g in Tree(root)) foreach (Component c in g.components.ToArray())
            {
                if (!(c is Behaviour b) || b.destroyed || !g.activeInHierarchy) continue;
                if (!b.awoken) { b.awoken = true; b.Call("Awake"); }
                if (b.enabled && !b.destroyed && g.activeInHierarchy) b.Call("OnEnable");
            }
        }

        static IEnumerable<MonoBehaviour> Running() => Object.live.OfType<MonoBehaviour>()
            .Where(m => !m.destroyed && m.awoken && m.isActiveAndEnabled).OrderBy(m => Order(m.GetType())).ToList();

        static void Each(string method)
        {
            foreach (MonoBehaviour m in Running())
                if (!m.destroyed && m.isActiveAndEnabled && m.started && m.Has(method)) m.Call(method);
        }

        /// <summary>Advances the world by one frame of <paramref name="dt"/> seconds.</summary>
        public static void Frame(float dt = 0.02f)
        {
            // Both timesteps are set to the frame's dt and FixedUpdate runs exactly once per
            // frame. Unity keeps fixedDeltaTime as a separate setting and runs FixedUpdate zero or
            // more times per frame to catch up with it.
            Time.deltaTime = dt; Time.fixedDeltaTime = dt;
            Time.time += dt; Time.frameCount++;
            foreach (MonoBehaviour m in Running()) if (!m.started && !m.destroyed && m.isActiveAndEnabled) { m.started = true; m.Call("Start"); }
            BeforeFixedUpdate?.Invoke();
            Each("FixedUpdate");
            Physics.Step(dt);
            Each("Update");
            foreach (MonoBehaviour m in Running()) m.RunInvokes();
            Each("LateUpdate");
            FlushDestroyed();
        }

        /// <summary>Runs <paramref name="seconds"/> of frames.</summary>
        public static void Run(float seconds, float dt = 0.02f) { for (float t = 0; t < seconds - 1e-4f; t += dt) Frame(dt); }

        public static void FlushDestroyed()
        {
            foreach (var (obj, at) in destroyQueue.ToArray())
                if (at <= Time.time + 1e-5f) { destroyQueue.Remove((obj, at)); if (obj) obj.DestroyNow(); }
        }
    }

    static partial class Cloner
    {
        sealed class RefEq : IEqualityComparer<object> { public new bool Equals(object a, object b) => ReferenceEquals(a, b); public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return original.CloneAsset();
            var map = new Dictionary<object, object>(new RefEq());
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            // Without a parent the clone stands where the original stands in the world; under one, its local pose is kept unless asked for world space.
            if (parent != null) copy.transform.SetParentInternal(parent);
            if (parent == null || worldSpace) { copy.transform.position = source.transform.position; copy.transform.rotation = source.transform.rotation; }
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            object Map(object v)
            {
                if (v == null) return null;
                if (map.TryGetValue(v, out object m)) return m;
                if (v is Array a)
                {
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Map(arr.GetValue(i)), i);
                    return arr;
                }
                Type t = v.GetType();
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (System.Collections.IList)Activator.CreateInstance(t);
                    foreach (object e in (System.Collections.IList)v) list.Add(Map(e));
                    return list;
                }
                if (t.IsClass && !(v is Object) && !(v is string) && !(v is Delegate) && !(v is Type) && t.IsSerializable && t.Namespace != "System" && t.Namespace?.StartsWith("System.") != true)
                {
                    object o = Activator.CreateInstance(t, true);
                    map[v] = o;
                    foreach (FieldInfo f in AllFields(t)) f.SetValue(o, Map(f.GetValue(v)));
                    return o;
                }
                return v;
            }
            foreach (var pair in map.ToList())
                if (pair.Key is Component sc && !(sc is Transform)) ((Component)pair.Value).CopyStateFrom(sc, Map);
            Engine.WakeTree(copy);
            return original is Component oc ? (Object)map[oc] : copy;
        }

        static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var t = new Transform();
            var copy = new GameObject(t) { name = source.name, layer = source.layer, tag = source.tag };
            copy.SetActiveSilently(source.activeSelf);
            t.CopyPose(source.transform);
            map[source] = copy; map[source.transform] = t;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.go = copy; copy.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in source.transform.children)
            {
                if (child.destroyed) continue;
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.SetParentInternal(t);
            }
            return copy;
        }
    }

    public static partial class Debug
    {
        /// <summary>Where the engine's own log lines go; the host prints them.</summary>
        public static Action<string, string> Sink = (level, text) => Console.WriteLine("[" + level + ":Unity] " + text);
        public static void LogWarning(object message) => Sink("Warning", message?.ToString());
        public static void LogError(object message) => Sink("Error", message?.ToString());
        public static void LogException(Exception e) => Sink("Error", e?.ToString());
    }
}
