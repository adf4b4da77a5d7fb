// Stand-in for the Unity engine: UnityEvent with runtime and persistent (inspector-style) listeners.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }
    public enum PersistentListenerMode { EventDefined, Void, Object, Int, Float, String, Bool }

    [Serializable]
    public abstract class UnityEventBase
    {
        private sealed class Persistent
        {
            public Object Target; public Delegate Call; public UnityEventCallState State = UnityEventCallState.RuntimeOnly;
        }
        private readonly List<Persistent> _persistent = new List<Persistent>();
        private protected readonly List<Delegate> _listeners = new List<Delegate>();

        public int GetPersistentEventCount() => _persistent.Count;
        public Object GetPersistentTarget(int index) => _persistent[index].Target;
        public string GetPersistentMethodName(int index) => _persistent[index].Call?.Method.Name ?? "";
        public void SetPersistentListenerState(int index, UnityEventCallState state) => _persistent[index].State = state;
        public UnityEventCallState GetPersistentListenerState(int index) => _persistent[index].State;
        public void RemoveAllListeners() => _listeners.Clear();

        // Host-facing: a listener as if set up in the inspector (its target is the delegate's target object).
        public void AddPersistentListener(Delegate call) =>
            _persistent.Add(new Persistent { Target = call.Target as Object, Call = call });

        // Instantiate: persistent listeners are copied (targets remapped into the clone), runtime ones are not.
        internal UnityEventBase CloneFor(Dictionary<object, object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (var p in _persistent)
            {
                var target = p.Target != null && map.TryGetValue(p.Target, out var n) ? (Object)n : p.Target;
                var call = p.Call;
                if (call != null && !ReferenceEquals(target, p.Target) && !call.Method.IsStatic)
                    call = Delegate.CreateDelegate(call.GetType(), target, call.Method);
                copy._persistent.Add(new Persistent { Target = target, Call = call, State = p.State });
            }
            return copy;
        }

        private protected void InvokeAll(object[] args)
        {
            var calls = new List<Delegate>();
            foreach (var p in _persistent) if (p.State != UnityEventCallState.Off && p.Call != null) calls.Add(p.Call);
            calls.AddRange(_listeners);
            foreach (var d in calls)
            {
                // Each listener's exception is caught and reported, and the remaining listeners
                // still run. In Unity an exception thrown by a listener leaves Invoke and ends the
                // call.
                try { d.DynamicInvoke(d.Method.GetParameters().Length == 0 ? null : args); }
                catch (Exception e) { EngineLoop.Report(e); }
            }
        }

        public override string ToString() => base.ToString() + " " + GetType().FullName;
        public static MethodInfo GetValidMethodInfo(object obj, string functionName, Type[] argumentTypes) =>
            obj.GetType().GetMethod(functionName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, argumentTypes, null);
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => _listeners.Add(call);
        /// <summary>
        /// List.Remove drops only the first matching entry, so a listener added twice still runs
        /// once. Unity's RemoveListener removes every registration that matches the target and
        /// method.
        /// </summary>
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void AddPersistentListener(UnityAction call) => base.AddPersistentListener(call);
        public void Invoke() => InvokeAll(new object[0]);
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void AddPersistentListener(UnityAction<T0> call) => base.AddPersistentListener(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => _listeners.Remove(call);
        public void AddPersistentListener(UnityAction<T0, T1> call) => base.AddPersistentListener(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(new object[] { arg0, arg1 });
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => _listeners.Remove(call);
        public void AddPersistentListener(UnityAction<T0, T1, T2> call) => base.AddPersistentListener(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(new object[] { arg0, arg1, arg2 });
    }
}
