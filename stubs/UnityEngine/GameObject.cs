// Stand-in for the Unity engine: GameObject (components, activity, primitives, lookup by name and tag).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        private string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            foreach (var t in components) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => _transform;
        public int layer { get; set; }
        public string tag { get => _tag; set => _tag = value ?? "Untagged"; }
        public bool isStatic { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed) return false;
                for (var t = _transform; t != null; t = t._parent)
                    if (!t._gameObject._activeSelf) return false;
                return true;
            }
        }
        public bool CompareTag(string t) => _tag == t;

        public void SetActive(bool value)
        {
            if (_destroyed || _activeSelf == value) return;
            _activeSelf = value;
            if (value) ActivateTree(); else DeactivateTree();
        }

        // Delivers Awake/OnEnable to everything that is now active in the hierarchy below this object.
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            ActivateRec(this);
        }
        private static void ActivateRec(GameObject g)
        {
            if (g._destroyed || !g._activeSelf) return;
            foreach (var c in g._components.ToArray()) c.Activate();
            foreach (var ch in g._transform._children.ToArray()) ActivateRec(ch._gameObject);
        }
        internal void DeactivateTree() => DeactivateRec(this);
        private static void DeactivateRec(GameObject g)
        {
            foreach (var c in g._components.ToArray()) c.Deactivate();
            foreach (var ch in g._transform._children.ToArray()) DeactivateRec(ch._gameObject);
        }

        internal void DestroyTree(bool detach)
        {
            if (_destroyed) return;
            foreach (var ch in _transform._children.ToArray()) ch._gameObject.DestroyTree(false);
            foreach (var c in _components.ToArray()) if (!(c is Transform)) c.DestroyComponent(false);
            if (detach && _transform._parent != null) _transform._parent._children.Remove(_transform);
            _transform.Unregister();
            Unregister();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type == typeof(Transform)) return _transform;
            if (type.IsAbstract) throw new ArgumentException("Cannot add an abstract component " + type.Name);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null) return null;
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (!IsNull(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type) => _components.FirstOrDefault(c => !IsNull(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => _components.Where(c => !IsNull(c) && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            ComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => ComponentsInChildren(type, includeInactive).ToArray();

        internal IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            if (_destroyed || !includeInactive && !activeInHierarchy) yield break;
            foreach (var c in _components.ToArray()) if (!IsNull(c) && type.IsInstanceOfType(c)) yield return c;
            foreach (var ch in _transform._children.ToArray())
            {
                if (!includeInactive && !ch._gameObject._activeSelf) continue;
                foreach (var c in ch._gameObject.ComponentsInChildren(type, includeInactive)) yield return c;
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => ComponentsInParent(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => ComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => ComponentsInParent(type, includeInactive).ToArray();

        internal IEnumerable<Component> ComponentsInParent(Type type, bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                var g = t._gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (var c in g._components.ToArray()) if (!IsNull(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        /// <summary>
        /// The options argument is ignored in this stub, so a call that finds no method to call
        /// passes silently, while Unity reports an error when RequireReceiver is given and no
        /// component has that method.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour) EngineLoop.CallOn(c, methodName, value);
        }
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in ComponentsInChildren(typeof(MonoBehaviour), false).ToArray()) EngineLoop.CallOn(c, methodName, value);
        }

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                var path = name.TrimStart('/'); int slash = path.IndexOf('/');
                var rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (var g in Registry.Values.OfType<GameObject>().ToList())
                {
                    if (g._transform._parent != null || g.name != rootName || !g.activeInHierarchy) continue;
                    var t = slash < 0 ? g._transform : g._transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Registry.Values.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// Any string is matched here, so an undefined tag just gives an empty array, whereas Unity
        /// throws a UnityException for a tag that is not defined in the tag manager.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Registry.Values.OfType<GameObject>().Where(g => g._tag == tag && g.activeInHierarchy).ToArray();

        // ---- primitives ----
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity always gives a primitive a MeshFilter, a MeshRenderer and the default
            // material; here each of the two components is added only if that type exists in this
            // assembly, and the mesh is left to the PrimitiveCreated hook.
            var filterType = FindEngineType("UnityEngine.MeshFilter");
            var rendererType = FindEngineType("UnityEngine.MeshRenderer");
            if (filterType != null) go.AddComponent(filterType);
            if (rendererType != null) go.AddComponent(rendererType);
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: { var c = go.AddComponent<CapsuleCollider>(); c.height = 2f; c.radius = 0.5f; break; }
                // Unity gives Plane and Quad primitives a MeshCollider; this stub uses a
                // BoxCollider flattened to zero thickness on one axis instead.
                case PrimitiveType.Plane: { var b = go.AddComponent<BoxCollider>(); b.size = new Vector3(10f, 0f, 10f); break; }
                case PrimitiveType.Quad: { var b = go.AddComponent<BoxCollider>(); b.size = new Vector3(1f, 1f, 0f); break; }
                default: go.AddComponent<BoxCollider>(); break;
            }
            PrimitiveCreated?.Invoke(go, type);
            return go;
        }
        // Lets the renderer side give a primitive its mesh (called after the components are added).
        internal static Action<GameObject, PrimitiveType> PrimitiveCreated;

        internal static Type FindEngineType(string fullName) => typeof(GameObject).Assembly.GetType(fullName);
    }
}
