// Stand-in for Unity.Cinemachine.CinemachineCamera and LensSettings: a virtual camera with a lens, a
// tracking target and its pipeline components. The live camera is the enabled one activated or
// prioritized last; it follows its target in X and Y (no damping, no composition).
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    [System.Serializable]
    public struct LensSettings
    {
        public float OrthographicSize;
    }

    public class CinemachineCamera : MonoBehaviour
    {
        private static readonly List<CinemachineCamera> ActiveCameras = new List<CinemachineCamera>();

        public LensSettings Lens = new LensSettings { OrthographicSize = 5f };

        [SerializeField]
        private Transform _follow;

        public Transform Follow
        {
            get => _follow;
            set => _follow = value;
        }

        internal static CinemachineCamera Live =>
            ActiveCameras.Count > 0 ? ActiveCameras[ActiveCameras.Count - 1] : null;

        public void Prioritize()
        {
            if (ActiveCameras.Remove(this))
            {
                ActiveCameras.Add(this);
            }
        }

        public CinemachineComponentBase GetCinemachineComponent(CinemachineCore.Stage stage)
        {
            foreach (CinemachineComponentBase component in GetComponents<CinemachineComponentBase>())
            {
                if (component.Stage == stage)
                {
                    return component;
                }
            }

            return null;
        }

        internal void UpdateState()
        {
            if (_follow != null)
            {
                Vector3 target = _follow.position;
                transform.position = new Vector3(target.x, target.y, transform.position.z);
            }
        }

        private void OnEnable()
        {
            ActiveCameras.Remove(this);
            ActiveCameras.Add(this);
        }

        private void OnDisable()
        {
            ActiveCameras.Remove(this);
        }
    }
}
