// Stand-in for Unity.Cinemachine.CinemachineBrain: sits on the output Camera; after the frame's
// LateUpdate work it moves the camera to the live virtual camera and raises CameraUpdatedEvent.
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        public Camera OutputCamera => GetComponent<Camera>();

        private void LateUpdate()
        {
            CinemachineCamera live = CinemachineCamera.Live;
            if (live != null)
            {
                live.UpdateState();
                transform.position = live.transform.position;
            }

            CinemachineCore.CameraUpdatedEvent.Invoke(this);
        }
    }
}
