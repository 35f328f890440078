// Stand-in for UnityEngine.ContactFilter2D: the filter a physics query is given.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        public void SetLayerMask(LayerMask layerMask)
        {
            this.layerMask = layerMask;
            useLayerMask = true;
        }
    }
}
