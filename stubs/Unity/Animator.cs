// Stand-in for UnityEngine.Animator, RuntimeAnimatorController and AnimatorControllerParameter: an
// animator keeps the parameter values it is given (no state machine runs); its controller names the
// parameters.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }

        public AnimatorControllerParameterType type { get; set; }

        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>Part of the stand-in: a controller declaring these parameters.</summary>
        public RuntimeAnimatorController(params AnimatorControllerParameter[] parameters)
        {
            Parameters = parameters;
        }

        internal AnimatorControllerParameter[] Parameters { get; }
    }

    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController _runtimeAnimatorController;
        private readonly Dictionary<int, float> _values = new Dictionary<int, float>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _runtimeAnimatorController;
            set => _runtimeAnimatorController = value;
        }

        public AnimatorControllerParameter[] parameters =>
            _runtimeAnimatorController == null
                ? new AnimatorControllerParameter[0]
                : (AnimatorControllerParameter[])_runtimeAnimatorController.Parameters.Clone();

        public static int StringToHash(string name)
        {
            return Shader.PropertyToID(name);
        }

        public void SetBool(int id, bool value)
        {
            _values[id] = value ? 1f : 0f;
        }

        public void SetFloat(int id, float value)
        {
            _values[id] = value;
        }

        public void SetTrigger(int id)
        {
            _values[id] = 1f;
        }

        public void ResetTrigger(int id)
        {
            _values[id] = 0f;
        }
    }
}
