// Stand-in for the render pipeline's post-processing volumes (UnityEngine.Rendering.Volume,
// VolumeProfile, VolumeComponent, ClampedFloatParameter with its override state): settings kept, no
// image is processed.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        [SerializeField] private bool _isGlobal = true;
        [SerializeField] private float _priority;
        [SerializeField] private float _weight = 1f;
        [SerializeField] private VolumeProfile _sharedProfile;

        public bool isGlobal { get => _isGlobal; set => _isGlobal = value; }

        public float priority { get => _priority; set => _priority = value; }

        public float weight { get => _weight; set => _weight = value; }

        public VolumeProfile sharedProfile { get => _sharedProfile; set => _sharedProfile = value; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent candidate in components)
            {
                if (candidate is T match)
                {
                    component = match;
                    return true;
                }
            }

            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    /// <summary>
    /// Only the override flag is kept here; URP's ClampedFloatParameter also carries a value
    /// clamped between its min and max.
    /// </summary>
    public class ClampedFloatParameter
    {
        public bool overrideState { get; set; }
    }
}
