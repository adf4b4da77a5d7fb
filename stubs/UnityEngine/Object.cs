// Stand-in for the Unity engine: UnityEngine.Object (registry, null semantics, Instantiate, Destroy) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        // Every live Object, by instance id (creation order).
        internal static readonly Dictionary<int, Object> Registry = new Dictionary<int, Object>();
        private static int _nextId;
        private int _instanceId;
        internal bool _destroyed;
        private string _name = "";

        public Object() { Register(); }

        internal void Register()
        {
            _instanceId = ++_nextId;
            _destroyed = false;
            Registry[_instanceId] = this;
            OnRegistered();
        }

        // Hook for subclasses that keep their own lists (colliders, rigidbodies...).
        internal virtual void OnRegistered() { }
        internal virtual void OnUnregistered() { }

        internal void Unregister()
        {
            if (_destroyed) return;
            _destroyed = true;
            Registry.Remove(_instanceId);
            OnUnregistered();
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        /// <summary>
        /// The flags are only stored and change nothing in this stub, unlike Unity, where they hide
        /// objects from the hierarchy or Inspector and stop them from being saved or unloaded.
        /// </summary>
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;
        public override int GetHashCode() => _instanceId;
        public override bool Equals(object other) => other == null ? _destroyed : ReferenceEquals(this, other);
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool IsNull(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, false, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component comp)
            {
                var go = (GameObject)Clone(comp.gameObject, parent, worldStays, position, rotation);
                int index = comp.gameObject._components.IndexOf(comp);
                return index >= 0 && index < go._components.Count ? go._components[index] : go.GetComponent(comp.GetType());
            }
            if (original is GameObject src)
            {
                var map = new Dictionary<object, object>(RefComparer.Instance);
                var root = CloneHierarchy(src, map);
                root.name = src.name + "(Clone)";
                var t = root.transform;
                var st = src.transform;
                if (position.HasValue)
                {
                    t._parent = null;
                    if (parent != null) t.SetParentInternal(parent);
                    t.position = position.Value; t.rotation = rotation.Value;
                }
                else if (parent == null)
                {
                    if (st._parent != null) { t.position = st.position; t.rotation = st.rotation; t.localScale = st.lossyScale; }
                }
                else
                {
                    if (worldStays)
                    {
                        var p = st.position; var r = st.rotation;
                        t.SetParentInternal(parent); t.position = p; t.rotation = r;
                    }
                    else t.SetParentInternal(parent);
                }
                foreach (var pair in map) if (pair.Value is Component c) RemapFields(c, map);
                foreach (var pair in map) if (pair.Value is Component c) try { c.OnCloned((Component)pair.Key); } catch (Exception e) { EngineLoop.Report(e); }
                root.ActivateTree();
                return root;
            }
            var copy = (Object)original.MemberwiseClone();
            copy.Register();
            RemapFields(copy, new Dictionary<object, object>(RefComparer.Instance));
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            go.Register();
            map[src] = go;
            go._components = new List<Component>();
            foreach (var c in src._components)
            {
                if (IsNull(c)) continue;
                var cc = (Component)c.MemberwiseClone();
                cc.ResetLifecycle();
                cc._gameObject = go;
                cc.Register();
                map[c] = cc;
                go._components.Add(cc);
                if (cc is Transform tt) go._transform = tt;
            }
            var t = go._transform;
            t._parent = null;
            t._children = new List<Transform>();
            foreach (var child in src._transform._children)
            {
                if (IsNull(child)) continue;
                var cg = CloneHierarchy(child.gameObject, map);
                cg._transform._parent = t;
                t._children.Add(cg._transform);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral || f.IsInitOnly && f.FieldType.IsValueType) continue;
                    if (t == typeof(Component) || t == typeof(Transform) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)) continue;
                    list.Add(f);
                }
            return FieldCache[type] = list.ToArray();
        }

        // References to the original hierarchy become references to the clone, also inside arrays, lists and
        // serializable objects; collections and UnityEvents are copied so the clone does not share them with
        // the original, and C# delegates are left unset (Unity does not serialize them).
        // Collections of engine types keep their contents (Unity serializes all their state); those of
        // scripts start empty, as non-serialized fields do in Unity (Awake fills them again).
        private static void RemapFields(Object c, Dictionary<object, object> map)
        {
            foreach (var f in FieldsOf(c.GetType()))
            {
                var v = f.GetValue(c);
                if (v == null) continue;
                var n = CopyValue(v, map, 0, f.DeclaringType.Assembly == typeof(Object).Assembly);
                if (!ReferenceEquals(n, v)) f.SetValue(c, n);
            }
        }

        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static object CopyValue(object v, Dictionary<object, object> map, int depth, bool keepContents)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var n) ? n : o;
                case string _: return v;
                case Delegate _: return null;
                case Events.UnityEventBase ev: return ev.CloneFor(map);
            }
            var t = v.GetType();
            if (t.IsValueType || depth > 4) return v;
            if (t.IsArray)
            {
                var arr = (Array)((Array)v).Clone();
                if (!t.GetElementType().IsValueType)
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map, depth + 1, keepContents), i);
                return arr;
            }
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic")
            {
                if (t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(t);
                    foreach (var e in (IList)v) copy.Add(CopyValue(e, map, depth + 1, keepContents));
                    return copy;
                }
                if (keepContents)
                {
                    try { return Activator.CreateInstance(t, v); } catch (Exception) { return v; }
                }
                return t.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(t) : v;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"))
            {
                var copy = CloneMethod.Invoke(v, null);
                for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.FieldType.IsValueType) continue;
                        var fv = f.GetValue(copy);
                        var nv = CopyValue(fv, map, depth + 1, keepContents);
                        if (!ReferenceEquals(fv, nv)) f.SetValue(copy, nv);
                    }
                return copy;
            }
            return v;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored and the object is always destroyed, unlike Unity, which
        /// refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        /// <summary>
        /// The body is empty, so the target is not kept alive across scene loads here, unlike
        /// Unity, which moves the object's root into a scene that survives loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree(true);
            else if (obj is Transform tr) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c) c.DestroyComponent(true);
            else obj.Unregister();
        }

        // ---- Finding ----
        internal static IEnumerable<Object> Live() => Registry.Values.ToList();

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored, so asking for InstanceID order does not sort the results here,
        /// unlike Unity, which returns them sorted by instance id in that mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var o in Registry.Values)
            {
                if (!type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && (c._gameObject == null || !c._gameObject.activeInHierarchy || c is Behaviour b && !b.enabled)) continue;
                }
                result.Add(o);
            }
            return result.ToArray();
        }
    }

    internal sealed class RefComparer : IEqualityComparer<object>
    {
        public static readonly RefComparer Instance = new RefComparer();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            EngineLoop.CallMessage(so, "Awake");
            EngineLoop.CallMessage(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(t => t != null);
            return type == null ? null : CreateInstance(type);
        }
    }
}
