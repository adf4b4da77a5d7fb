// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour with the lifecycle, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken, _live, _started;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        internal override void OnRegistered() => EngineLoop.Components.Add(this);
        internal override void OnUnregistered() => EngineLoop.ComponentsDirty = true;

        // Whether the component counts as enabled for OnEnable/Update (Behaviour overrides).
        internal virtual bool EnabledForLifecycle => true;

        internal virtual void ResetLifecycle() { _awoken = _live = _started = false; }

        // Called on each cloned component after its fields were copied and remapped (source = the original).
        internal virtual void OnCloned(Component source) { }

        internal void Activate()
        {
            if (_destroyed || _gameObject == null) return;
            if (!_awoken)
            {
                _awoken = true;
                EngineLoop.Call(this, "Awake");
            }
            if (!_destroyed && !_live && EnabledForLifecycle && _gameObject.activeInHierarchy)
            {
                _live = true;
                EngineLoop.Call(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!_live) return;
            _live = false;
            EngineLoop.Call(this, "OnDisable");
            OnDeactivated();
        }
        internal virtual void OnDeactivated() { }

        internal void DestroyComponent(bool detach)
        {
            if (_destroyed) return;
            if (_live) { _live = false; EngineLoop.Call(this, "OnDisable"); OnDeactivated(); }
            if (_awoken) EngineLoop.Call(this, "OnDestroy");
            if (detach) _gameObject?._components.Remove(this);
            Unregister();
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => _gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => _gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            _gameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) =>
            _gameObject.BroadcastMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        internal override bool EnabledForLifecycle => _enabled;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_destroyed || _gameObject == null || !_awoken || !_gameObject.activeInHierarchy) return;
                if (value) Activate(); else Deactivate();
            }
        }
        public bool isActiveAndEnabled => _live && !_destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        internal override void OnDeactivated()
        {
            // Unity stops the coroutines when the game object goes inactive (not when only the behaviour is disabled).
            if (_gameObject == null || !_gameObject.activeInHierarchy || _destroyed) StopAllCoroutines();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_destroyed || _gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(co);
            EngineLoop.StepCoroutine(co);
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var r = EngineLoop.CallOn(this, methodName, value) as IEnumerator;
            return r == null ? null : StartCoroutine(r);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine._done = true; }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in EngineLoop.Coroutines) if (co._owner == this && co._root == routine) co._done = true;
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var co in EngineLoop.Coroutines) if (co._owner == this && co._methodName == methodName) co._done = true;
        }
        public void StopAllCoroutines()
        {
            foreach (var co in EngineLoop.Coroutines) if (co._owner == this) co._done = true;
        }

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        /// <summary>
        /// A repeat rate of zero or less is clamped to 0.0001 seconds here, so the method repeats
        /// every frame; Unity instead rejects such a rate with an exception.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, Math.Max(repeatRate, 0.0001f));
        public void CancelInvoke() => EngineLoop.Invokes.RemoveAll(i => i.Owner == this);
        public void CancelInvoke(string methodName) => EngineLoop.Invokes.RemoveAll(i => i.Owner == this && i.Method == methodName);
        public bool IsInvoking() => EngineLoop.Invokes.Exists(i => i.Owner == this);
        public bool IsInvoking(string methodName) => EngineLoop.Invokes.Exists(i => i.Owner == this && i.Method == methodName);

        public static void print(object message) => Debug.Log(message);
    }

    // ---- coroutines ----
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _root;
        internal readonly string _methodName;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done;
        internal int _waitFrame = -1;
        internal float _resumeAt = -1f;
        internal bool _realtime;
        internal CustomYieldInstruction _custom;
        internal Coroutine _child;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner; _root = routine; _stack.Push(routine);
            _methodName = routine.GetType().Name.StartsWith("<") ? routine.GetType().Name.Substring(1, Math.Max(0, routine.GetType().Name.IndexOf('>') - 1)) : null;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
}
