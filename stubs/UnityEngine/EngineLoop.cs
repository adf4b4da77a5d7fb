// Stand-in for the Unity engine: the frame driver the host calls (lifecycle messages, coroutines, Invoke, Destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static event Action<Exception> OnException;

        internal static readonly List<Component> Components = new List<Component>();
        internal static bool ComponentsDirty;
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<InvokeEntry> Invokes = new List<InvokeEntry>();
        private static readonly List<KeyValuePair<Object, float>> PendingDestroy = new List<KeyValuePair<Object, float>>();

        internal sealed class InvokeEntry
        {
            public MonoBehaviour Owner; public string Method; public float At; public float Rate; public int Frame;
        }

        public static void RunSeconds(float seconds, float deltaTime = 1f / 60f)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / deltaTime));
            for (int i = 0; i < frames; i++) RunFrame(deltaTime);
        }

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            float dt = deltaTime * Time.timeScale;
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // realtimeSinceStartup grows by the simulated deltaTime, not by wall-clock time as in
            // Unity, so WaitForSecondsRealtime ends after simulated frames, however fast the host
            // runs them.
            Time.realtimeSinceStartup += deltaTime;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.timeSinceLevelLoad += dt;

            RunStarts();
            if (dt > 0f)
            {
                // FixedUpdate and the physics step run exactly once per frame with the frame's
                // scaled delta, unlike Unity, which runs zero or more steps of a fixed interval to
                // catch up with elapsed time.
                Time.fixedDeltaTime = dt;
                Time.fixedTime += dt;
                Time.inFixedTimeStep = true;
                Dispatch("FixedUpdate");
                Physics.Simulate(dt);
                Time.inFixedTimeStep = false;
            }
            RunStarts();
            Dispatch("Update");
            RunCoroutines();
            RunInvokes();
            Dispatch("LateUpdate");
            RunDestroys();
            if (ComponentsDirty) { Components.RemoveAll(c => c._destroyed); ComponentsDirty = false; }
        }

        public static void Reset()
        {
            foreach (var o in Object.Registry.Values.ToList()) o.Unregister();
            Object.Registry.Clear();
            Components.Clear(); ComponentsDirty = false;
            Coroutines.Clear(); Invokes.Clear(); PendingDestroy.Clear();
            Physics.ResetWorld();
            AI.NavMesh.ClearSurfaces();
            Time.Reset();
        }

        // ---- messages ----
        private static readonly Dictionary<(Type, string, int), MethodInfo> MethodCache = new Dictionary<(Type, string, int), MethodInfo>();

        // Finds an instance method by name on the runtime type or its bases (most derived first), with the given parameter count.
        internal static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            var key = (type, name, paramCount);
            if (MethodCache.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == paramCount && !mi.IsGenericMethodDefinition) { m = mi; break; }
                if (m != null) break;
            }
            return MethodCache[key] = m;
        }

        internal static void Report(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Console.WriteLine("[Error  : Unity] " + e);
            OnException?.Invoke(e);
        }

        // Calls a parameterless lifecycle message if the component's type declares it.
        internal static void Call(Component c, string name)
        {
            var m = FindMethod(c.GetType(), name, 0);
            if (m == null) return;
            try
            {
                var r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb && !mb._destroyed) mb.StartCoroutine(e);
            }
            catch (Exception e) { Report(e); }
        }

        internal static void CallWith(Component c, string name, object arg)
        {
            var m = FindMethod(c.GetType(), name, 1);
            if (m == null) return;
            try { m.Invoke(c, new[] { arg }); } catch (Exception e) { Report(e); }
        }

        // Calls a method by name with no argument or one; returns its result (null if absent or thrown).
        internal static object CallOn(object target, string name, object arg = null)
        {
            var type = target.GetType();
            var m = arg != null ? FindMethod(type, name, 1) ?? FindMethod(type, name, 0) : FindMethod(type, name, 0) ?? FindMethod(type, name, 1);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(target, ps.Length == 0 ? null : new[] { arg ?? (ps[0].HasDefaultValue ? ps[0].DefaultValue : null) });
            }
            catch (Exception e) { Report(e); return null; }
        }

        private static readonly Dictionary<(Type, string), bool> HasCache = new Dictionary<(Type, string), bool>();
        private static bool Has(Type t, string name)
        {
            if (!HasCache.TryGetValue((t, name), out var has)) HasCache[(t, name)] = has = FindMethod(t, name, 0) != null;
            return has;
        }

        private static void RunStarts()
        {
            for (int i = 0; i < Components.Count; i++)
            {
                var c = Components[i];
                if (c._started || !c._live || c._destroyed) continue;
                c._started = true;
                if (Has(c.GetType(), "Start")) Call(c, "Start");
            }
        }

        private static void Dispatch(string name)
        {
            var snapshot = Components.ToArray();
            foreach (var c in snapshot)
            {
                if (!c._live || !c._started || c._destroyed || !Has(c.GetType(), name)) continue;
                Call(c, name);
            }
        }

        // ---- coroutines ----
        internal static void StepCoroutine(Coroutine co)
        {
            co._child = null; co._custom = null; co._resumeAt = -1f; co._realtime = false;
            co._waitFrame = Time.frameCount;
            while (!co._done)
            {
                if (co._stack.Count == 0) { co._done = true; return; }
                var top = co._stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Report(e); co._done = true; return; }
                if (!moved) { co._stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null: return;
                    case WaitForSeconds w: co._resumeAt = Time.time + w.Seconds; return;
                    case CustomYieldInstruction y: co._custom = y; return;
                    case Coroutine child: co._child = child; return;
                    case IEnumerator nested: co._stack.Push(nested); continue;
                    // WaitForFixedUpdate, WaitForEndOfFrame, AsyncOperation and any other value
                    // all land here and resume on the next frame after Update. Unity instead
                    // resumes WaitForEndOfFrame at the end of the same frame and
                    // WaitForFixedUpdate after the next physics step.
                    default: return;
                }
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (Time.frameCount <= co._waitFrame) return false;
            if (co._child != null) return co._child._done;
            if (co._custom != null)
            {
                try { return !co._custom.keepWaiting; }
                catch (Exception e) { Report(e); co._done = true; return false; }
            }
            if (co._resumeAt >= 0f) return Time.time >= co._resumeAt;
            return true;
        }

        private static void RunCoroutines()
        {
            foreach (var co in Coroutines.ToArray())
            {
                if (co._done) continue;
                var owner = co._owner;
                if (Object.IsNull(owner) || owner._gameObject == null || !owner._gameObject.activeInHierarchy) { co._done = true; continue; }
                if (Ready(co)) StepCoroutine(co);
            }
            Coroutines.RemoveAll(c => c._done);
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
        {
            Invokes.Add(new InvokeEntry { Owner = owner, Method = method, At = Time.time + Math.Max(0f, time), Rate = rate, Frame = Time.frameCount });
        }

        private static void RunInvokes()
        {
            foreach (var inv in Invokes.ToArray())
            {
                if (!Invokes.Contains(inv)) continue;
                if (Object.IsNull(inv.Owner)) { Invokes.Remove(inv); continue; }
                if (inv.Frame >= Time.frameCount || Time.time < inv.At || !inv.Owner._gameObject.activeInHierarchy) continue;
                if (inv.Rate < 0f) Invokes.Remove(inv);
                else inv.At = Math.Max(inv.At + inv.Rate, Time.time + 0.0001f);
                var m = FindMethod(inv.Owner.GetType(), inv.Method, 0);
                if (m == null) { Debug.LogError($"Trying to Invoke method: {inv.Owner.GetType().Name}.{inv.Method} couldn't be called."); continue; }
                try { m.Invoke(inv.Owner, null); } catch (Exception e) { Report(e); }
            }
        }

        // ---- Destroy ----
        internal static void QueueDestroy(Object obj, float delay) =>
            PendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));

        private static void RunDestroys()
        {
            if (PendingDestroy.Count == 0) return;
            var due = PendingDestroy.Where(p => p.Value <= Time.time).ToList();
            PendingDestroy.RemoveAll(p => p.Value <= Time.time || p.Key._destroyed);
            foreach (var p in due) Object.DestroyNow(p.Key);
        }

        // Calls an instance method by name on a non-component object (ScriptableObject messages).
        internal static void CallMessage(Object o, string name)
        {
            var m = FindMethod(o.GetType(), name, 0);
            if (m == null) return;
            try { m.Invoke(o, null); } catch (Exception e) { Report(e); }
        }
    }
}
