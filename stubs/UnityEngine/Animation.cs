// Plain stand-in for UnityEngine's Animator, written from this project's calls. The animator plays
// nothing: it holds its controller's parameters and the bools set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
    }

    public class Animator : Behaviour
    {
        /// <summary>Stand-in state: the controller's parameters (a host fills this list).</summary>
        public List<AnimatorControllerParameter> m_parameters = new();
        [NonSerialized] Dictionary<string, bool> m_bools = new();
        public float speed = 1f;
        public bool applyRootMotion;
        public bool fireEvents = true;

        public AnimatorControllerParameter[] parameters => m_parameters.ToArray();

        public void SetBool(string name, bool value) => m_bools[name] = value;
        public bool GetBool(string name) => m_bools.TryGetValue(name, out var v) && v;
    }
}
