// Plain stand-in for UnityEngine's Animator and Input, written from this project's calls. The
// animator plays nothing: it holds its controller's parameters and the values set on them. Input
// reads only what a host or test put in its public stand-in fields.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
    }

    public class Animator : Behaviour
    {
        /// <summary>Stand-in state: the controller's parameters (a host fills this list).</summary>
        public List<AnimatorControllerParameter> m_parameters = new();
        [NonSerialized] Dictionary<string, object> m_values = new();
        public float speed = 1f;
        public bool applyRootMotion;
        public bool fireEvents = true;

        public AnimatorControllerParameter[] parameters => m_parameters.ToArray();
        public int parameterCount => m_parameters.Count;

        AnimatorControllerParameter Param(string name) => m_parameters.FirstOrDefault(p => p.name == name);
        T Get<T>(string name, Func<AnimatorControllerParameter, T> fallback)
        {
            m_values ??= new();
            if (m_values.TryGetValue(name, out var v) && v is T t) return t;
            var p = Param(name);
            return p != null ? fallback(p) : default;
        }
        void Set(string name, object value) { m_values ??= new(); m_values[name] = value; }

        public void SetBool(string name, bool value) => Set(name, value);
        public bool GetBool(string name) => Get(name, p => p.defaultBool);
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(string name) => Get(name, p => p.defaultFloat);
        public void SetInteger(string name, int value) => Set(name, value);
        public int GetInteger(string name) => Get(name, p => p.defaultInt);
        public void SetTrigger(string name) => Set(name, true);
        public void ResetTrigger(string name) => Set(name, false);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    /// <summary>No device: keys and axes read from the public stand-in fields, which a host or test sets.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> keysHeld = new();
        public static readonly HashSet<KeyCode> keysDown = new();
        public static readonly HashSet<KeyCode> keysUp = new();
        public static readonly Dictionary<string, float> axes = new();

        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetKeyUp(KeyCode key) => keysUp.Contains(key);
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
    }
}
