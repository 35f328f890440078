// Stand-in for UnityEngine.Animator, RuntimeAnimatorController and AnimatorControllerParameter: no state
// machine runs, so an animator takes parameter values and keeps none; its controller is the one its
// serialized field was given, and it reports no parameters.
using System;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public AnimatorControllerParameterType type { get; }

        public int nameHash { get; }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController _runtimeAnimatorController;

        public RuntimeAnimatorController runtimeAnimatorController => _runtimeAnimatorController;

        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();

        public static int StringToHash(string name)
        {
            return Shader.PropertyToID(name);
        }

        public void SetBool(int id, bool value)
        {
        }

        public void SetFloat(int id, float value)
        {
        }

        public void SetTrigger(int id)
        {
        }

        public void ResetTrigger(int id)
        {
        }
    }
}
