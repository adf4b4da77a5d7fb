// Stand-in for the Unity engine: the animator's parameters, animation curves and gradients.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object { }

    // Parameters are kept by hash; the table is replaced on each write, never changed in place,
    // so a clone that shares it is unaffected.
    public class Animator : Behaviour
    {
        Dictionary<int, object> _params = new Dictionary<int, object>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public static int StringToHash(string name) => Shader.PropertyToID("animator:" + name);

        void Set(int id, object value) => _params = new Dictionary<int, object>(_params) { [id] = value };
        T Get<T>(int id) => _params.TryGetValue(id, out object v) && v is T t ? t : default;

        public void SetBool(string name, bool value) => Set(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, value);
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetFloat(string name, float value) => Set(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, value);
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string name, int value) => Set(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, value);
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        /// <summary>
        /// Triggers stay set until ResetTrigger, since no state machine consumes them as Unity's
        /// transitions do.
        /// </summary>
        public void SetTrigger(string name) => Set(StringToHash(name), true);
        public void SetTrigger(int id) => Set(id, true);
        public void ResetTrigger(string name) => Set(StringToHash(name), false);
        public void ResetTrigger(int id) => Set(id, false);

        // Rebind returns every parameter to its default.
        public void Rebind() => _params = new Dictionary<int, object>();
        /// <summary>
        /// The empty body advances nothing, while Unity's Animator.Update steps the state machine
        /// by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    // Evaluates by straight lines between keys, held flat before the first and after the last.
    public class AnimationCurve
    {
        Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set { _keys = (Keyframe[])(value ?? new Keyframe[0]).Clone(); Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => _keys.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        /// <summary>
        /// EaseInOut returns the same straight line as Linear. Unity's version gives the curve flat
        /// tangents at both ends for a smooth start and stop.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => Linear(timeStart, valueStart, timeEnd, valueEnd);
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => Linear(timeStart, value, timeEnd, value);

        public int AddKey(float time, float value)
        {
            var list = new List<Keyframe>(_keys) { new Keyframe(time, value) };
            keys = list.ToArray();
            return Array.FindIndex(_keys, k => k.time == time);
        }

        /// <summary>
        /// The tangents stored in each key are ignored here. Unity interpolates between keys with a
        /// Hermite curve built from those tangents.
        /// </summary>
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
                if (time < _keys[i].time)
                {
                    Keyframe a = _keys[i - 1], b = _keys[i];
                    return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            return _keys[_keys.Length - 1].value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Evaluates colour and alpha by straight lines between keys.
    public class Gradient
    {
        GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set { _colorKeys = (GradientColorKey[])value.Clone(); Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time)); }
        }
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set { _alphaKeys = (GradientAlphaKey[])value.Clone(); Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (_colorKeys.Length > 0)
            {
                c = _colorKeys[_colorKeys.Length - 1].color;
                if (time <= _colorKeys[0].time) c = _colorKeys[0].color;
                else
                    for (int i = 1; i < _colorKeys.Length; i++)
                        if (time < _colorKeys[i].time)
                        {
                            GradientColorKey a = _colorKeys[i - 1], b = _colorKeys[i];
                            c = Color.Lerp(a.color, b.color, (time - a.time) / (b.time - a.time));
                            break;
                        }
            }
            float alpha = 1f;
            if (_alphaKeys.Length > 0)
            {
                alpha = _alphaKeys[_alphaKeys.Length - 1].alpha;
                if (time <= _alphaKeys[0].time) alpha = _alphaKeys[0].alpha;
                else
                    for (int i = 1; i < _alphaKeys.Length; i++)
                        if (time < _alphaKeys[i].time)
                        {
                            GradientAlphaKey a = _alphaKeys[i - 1], b = _alphaKeys[i];
                            alpha = a.alpha + (b.alpha - a.alpha) * (time - a.time) / (b.time - a.time);
                            break;
                        }
            }
            c.a = alpha;
            return c;
        }
    }
}
