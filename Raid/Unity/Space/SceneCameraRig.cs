/*
 * Turns a scene's output objects (the Camera, AudioListener, CinemachineBrain and a listed set of
 * CinemachineCameras) on only while the rig's scene is Unity's active scene. On acquire it
 * restores each component's captured enabled state, and on release it disables them all. Initial
 * states are captured once, on the first EnsureInitialStateCaptured call, so later releases never
 * overwrite them. ValidateConfiguration runs the reference, hierarchy, scene-camera,
 * gameplay-camera and optional-confiner checks in that order and throws InvalidOperationException
 * on the first violation. BindGameplayTarget sets a runtime-spawned transform as the gameplay
 * camera's Follow target exactly once and prioritizes that camera.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Unity.Space
{
    /// <summary>
    /// Владеет output-объектами сцены: Camera отвечает за рендер, AudioListener держит слушателя уровня,
    /// CinemachineBrain выбирает и смешивает virtual cameras.
    /// Output и scene cameras включены, только пока сцена рига является активной.
    /// Gameplay-камера получает runtime-цель через BindGameplayTarget.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    [DisallowMultipleComponent]
    public sealed class SceneCameraRig : MonoBehaviour
    {
        /// <summary>
        /// This is the minimum dot product between the gameplay camera's forward vector and world
        /// +Z. Since arccos(0.9999) is about 0.81 degrees, any yaw or pitch beyond that fails
        /// validation.
        /// </summary>
        private const float ForwardAlignmentTolerance = 0.9999f;

        /// <summary>
        /// The camera and the brain must be on the rig's own GameObject; the listener may be on it
        /// or on any descendant.
        /// </summary>
        [Header("Output")]
        [SerializeField]
        private Camera _outputCamera;

        [SerializeField]
        private AudioListener _audioListener;

        [SerializeField]
        private CinemachineBrain _cinemachineBrain;

        /// <summary>
        /// These cameras are toggled as a group on acquire and release; the gameplay camera must be
        /// one of them.
        /// </summary>
        [Header("Scene Cameras")]
        [SerializeField]
        private CinemachineCamera[] _sceneCameras = Array.Empty<CinemachineCamera>();

        [SerializeField]
        private CinemachineCamera _gameplayCamera;

        /// <summary>
        /// Validation requires this component to sit on the gameplay camera and to serve as its
        /// Body stage.
        /// </summary>
        [SerializeField]
        private CinemachinePositionComposer _gameplayPositionComposer;

        /// <summary>
        /// The confiner and the bounds are optional, but they must be assigned together or not at
        /// all.
        /// </summary>
        [Header("Optional Gameplay Bounds")]
        [SerializeField]
        private CinemachineConfiner2D _gameplayConfiner;

        [SerializeField]
        private Collider2D _gameplayCameraBounds;

        private bool _isInitialStateCaptured;
        /// <summary>
        /// True only between an acquire and the next release; IsOutputEnabled additionally checks
        /// every component's live enabled state.
        /// </summary>
        private bool _ownsOutput;
        private bool _outputCameraInitialState;
        private bool _audioListenerInitialState;
        private bool _cinemachineBrainInitialState;
        /// <summary>
        /// This array matches _sceneCameras by index and is sized at capture time; indexes beyond
        /// its length are treated as initially disabled when states are restored.
        /// </summary>
        private bool[] _sceneCameraInitialStates = Array.Empty<bool>();

        /// <summary>
        /// Unity Camera output-компонента.
        /// </summary>
        public Camera OutputCamera => _outputCamera;

        /// <summary>
        /// Показывает, назначена ли gameplay-камере runtime-цель.
        /// </summary>
        public bool HasGameplayTarget =>
            _gameplayCamera != null && _gameplayCamera.Follow != null;

        /// <summary>
        /// Текущая tracking-цель gameplay-камеры.
        /// </summary>
        public Transform GameplayTrackingTarget => _gameplayCamera != null ? _gameplayCamera.Follow : null;

        /// <summary>
        /// Показывает, является ли этот rig текущим владельцем глобального output.
        /// </summary>
        public bool OwnsOutput => _ownsOutput;

        /// <summary>
        /// Показывает, что output активен именно в текущей активной Unity-сцене.
        /// </summary>
        public bool IsOutputEnabled =>
            _ownsOutput && _outputCamera != null && _outputCamera.enabled && _audioListener != null &&
            _audioListener.enabled && _cinemachineBrain != null &&
            _cinemachineBrain.enabled && HasEnabledSceneCamera();

        /// <summary>
        /// Проверяет структурные ссылки на Unity-объекты и их изначально включённое сценовое состояние.
        /// </summary>
        public void ValidateConfiguration()
        {
            // Required references are checked first because ValidateSharedOutputObject
            // dereferences them without null checks. ValidateSceneCameras runs before
            // ValidateGameplayCamera, which iterates _sceneCameras with no null guard.
            ValidateRequiredReferences();
            ValidateSharedOutputObject();
            ValidateSceneCameras();
            ValidateGameplayCamera();
            ValidateGameplayConfiner();
            // If Awake already captured the states, these flags reflect the authored setup even
            // after a release has disabled the components.
            EnsureInitialStateCaptured();
            if (!_outputCameraInitialState)
            {
                throw new InvalidOperationException("Output Camera должна быть включена в исходной конфигурации сцены.");
            }
            if (!_audioListenerInitialState)
            {
                throw new InvalidOperationException("AudioListener должен быть включён в исходной конфигурации сцены.");
            }
            if (!_cinemachineBrainInitialState)
            {
                throw new InvalidOperationException("CinemachineBrain должен быть включён в исходной конфигурации сцены.");
            }
            // Without an initially enabled scene camera, acquiring output would restore none, and
            // IsOutputEnabled could never become true.
            if (!HasInitiallyEnabledSceneCamera())
            {
                throw new InvalidOperationException("SceneCameraRig должен содержать хотя бы одну изначально включённую CinemachineCamera.");
            }
            if (!enabled)
            {
                throw new InvalidOperationException("SceneCameraRig должен быть включён.");
            }
        }

        /// <summary>
        /// Назначает gameplay-камере tracking-цель и делает её приоритетной.
        /// Отклоняет cross-scene ссылки и повторное назначение.
        /// </summary>
        /// <param name="target">Runtime-созданный gameplay transform.</param>
        public void BindGameplayTarget(Transform target)
        {
            // The checks run in this order: target null, gameplay camera missing, cross-scene
            // target, existing target. A second bind throws instead of replacing the first target.
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (_gameplayCamera == null)
            {
                throw new InvalidOperationException("SceneCameraRig не содержит gameplay-камеру.");
            }

            // The target must be in the rig's own scene, so a transform spawned into another
            // loaded scene is rejected.
            if (target.gameObject.scene != gameObject.scene)
            {
                throw new InvalidOperationException("Цель gameplay-камеры должна находиться в той же Unity-сцене.");
            }

            if (_gameplayCamera.Follow != null)
            {
                throw new InvalidOperationException("Gameplay-камера уже содержит tracking target.");
            }

            _gameplayCamera.Follow = target;
            // Prioritize raises this camera above the other virtual cameras so the brain switches
            // to the gameplay view once a target exists.
            _gameplayCamera.Prioritize();
        }

        private void Awake()
        {
            EnsureInitialStateCaptured();
        }

        private void OnEnable()
        {
            EnsureInitialStateCaptured();
            // Removing the handler before adding it ensures repeated OnEnable calls never leave a
            // duplicate activeSceneChanged subscription.
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
            SceneManager.activeSceneChanged += HandleActiveSceneChanged;
            // Syncing immediately covers a rig whose scene is already active when it is enabled.
            SynchronizeOutputOwnership();
        }

        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
            ReleaseOutputOwnership();
        }

        private void HandleActiveSceneChanged(Scene previousScene, Scene currentScene)
        {
            // Ownership requires the new active scene to be valid, loaded and identical to the
            // rig's scene; activating any other scene releases output.
            SetOutputOwnership(currentScene.IsValid() && currentScene.isLoaded && currentScene == gameObject.scene);
        }

        private void SynchronizeOutputOwnership()
        {
            Scene activeScene = SceneManager.GetActiveScene();
            SetOutputOwnership(activeScene.IsValid() && activeScene.isLoaded && activeScene == gameObject.scene);
        }

        private void SetOutputOwnership(bool shouldOwnOutput)
        {
            if (shouldOwnOutput)
            {
                AcquireOutputOwnership();
                return;
            }

            ReleaseOutputOwnership();
        }

        private void AcquireOutputOwnership()
        {
            EnsureInitialStateCaptured();
            // Each component returns to its captured state rather than to true, so a scene camera
            // that was authored disabled stays disabled after acquire.
            SetSceneCameraStates(_sceneCameraInitialStates);
            if (_cinemachineBrain != null)
            {
                _cinemachineBrain.enabled = _cinemachineBrainInitialState;
            }

            if (_outputCamera != null)
            {
                _outputCamera.enabled = _outputCameraInitialState;
            }

            if (_audioListener != null)
            {
                _audioListener.enabled = _audioListenerInitialState;
            }

            _ownsOutput = true;
        }

        private void ReleaseOutputOwnership()
        {
            _ownsOutput = false;
            // Release disables every listed camera regardless of initial state; the captured array
            // is what allows acquire to restore them later.
            DisableSceneCameras();
            if (_cinemachineBrain != null)
            {
                _cinemachineBrain.enabled = false;
            }

            if (_outputCamera != null)
            {
                _outputCamera.enabled = false;
            }

            if (_audioListener != null)
            {
                _audioListener.enabled = false;
            }
        }

        /// <summary>
        /// States are read from live components only once. A null component or a null array slot
        /// records false, and a null _sceneCameras array produces an empty state array.
        /// </summary>
        private void EnsureInitialStateCaptured()
        {
            if (_isInitialStateCaptured)
            {
                return;
            }

            _outputCameraInitialState = _outputCamera != null && _outputCamera.enabled;
            _audioListenerInitialState = _audioListener != null && _audioListener.enabled;
            _cinemachineBrainInitialState = _cinemachineBrain != null && _cinemachineBrain.enabled;
            int cameraCount = _sceneCameras != null ? _sceneCameras.Length : 0;
            _sceneCameraInitialStates = new bool[cameraCount];
            for (int index = 0; index < cameraCount; index++)
            {
                CinemachineCamera camera = _sceneCameras[index];
                _sceneCameraInitialStates[index] = camera != null && camera.enabled;
            }

            _isInitialStateCaptured = true;
        }

        private void SetSceneCameraStates(bool[] states)
        {
            if (_sceneCameras == null)
            {
                return;
            }

            for (int index = 0; index < _sceneCameras.Length; index++)
            {
                CinemachineCamera camera = _sceneCameras[index];
                if (camera == null)
                {
                    continue;
                }

                // A missing state means disabled. For example, if three cameras were captured and
                // a fourth was added later, acquire sets the fourth to disabled.
                camera.enabled = states != null && index < states.Length && states[index];
            }
        }

        private void DisableSceneCameras()
        {
            if (_sceneCameras == null)
            {
                return;
            }

            for (int index = 0; index < _sceneCameras.Length; index++)
            {
                CinemachineCamera camera = _sceneCameras[index];
                if (camera != null)
                {
                    camera.enabled = false;
                }
            }
        }

        /// <summary>
        /// Uses isActiveAndEnabled, so an enabled camera on an inactive GameObject does not count,
        /// unlike the capture step, which reads only enabled.
        /// </summary>
        private bool HasEnabledSceneCamera()
        {
            if (_sceneCameras == null)
            {
                return false;
            }

            for (int index = 0; index < _sceneCameras.Length; index++)
            {
                CinemachineCamera camera = _sceneCameras[index];
                if (camera != null && camera.isActiveAndEnabled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Answers from the captured snapshot, not the live components, so it stays correct after a
        /// release has disabled everything.
        /// </summary>
        private bool HasInitiallyEnabledSceneCamera()
        {
            if (_sceneCameraInitialStates == null)
            {
                return false;
            }

            for (int index = 0; index < _sceneCameraInitialStates.Length; index++)
            {
                if (_sceneCameraInitialStates[index])
                {
                    return true;
                }
            }

            return false;
        }

        private void ValidateRequiredReferences()
        {
            if (_outputCamera == null)
            {
                throw new InvalidOperationException("SceneCameraRig не содержит ссылку на output Camera.");
            }

            if (_audioListener == null)
            {
                throw new InvalidOperationException("SceneCameraRig не содержит ссылку на AudioListener.");
            }

            if (_cinemachineBrain == null)
            {
                throw new InvalidOperationException("SceneCameraRig не содержит ссылку на CinemachineBrain.");
            }
        }

        private void ValidateSharedOutputObject()
        {
            // Validation requires the camera and brain on this GameObject, and the listener on
            // this transform or a descendant of it and in the same scene.
            if (_outputCamera.gameObject != gameObject)
            {
                throw new InvalidOperationException("SceneCameraRig должен находиться на том же GameObject, что и output Camera.");
            }

            Transform listenerTransform = _audioListener.transform;
            if (listenerTransform != transform && !listenerTransform.IsChildOf(transform))
            {
                throw new InvalidOperationException("AudioListener должен находиться на output Camera или в её дочерней иерархии.");
            }

            if (_audioListener.gameObject.scene != gameObject.scene)
            {
                throw new InvalidOperationException("AudioListener должен принадлежать той же Unity-сцене, что и output Camera.");
            }

            if (_cinemachineBrain.gameObject != gameObject)
            {
                throw new InvalidOperationException("CinemachineBrain должен находиться на том же GameObject, что и output Camera.");
            }
        }

        private void ValidateSceneCameras()
        {
            // A null or empty list fails here, before the per-element checks for null slots,
            // cross-scene references and duplicates.
            if (_sceneCameras == null || _sceneCameras.Length == 0)
            {
                throw new InvalidOperationException("SceneCameraRig не содержит ни одной CinemachineCamera.");
            }

            Scene sceneCameraRigScene = gameObject.scene;
            for (int index = 0; index < _sceneCameras.Length; index++)
            {
                CinemachineCamera camera = _sceneCameras[index];
                if (camera == null)
                {
                    throw new InvalidOperationException(
                        "SceneCameraRig содержит пустую ссылку CinemachineCamera " +
                        $"с индексом {index}.");
                }

                if (camera.gameObject.scene != sceneCameraRigScene)
                {
                    throw new InvalidOperationException(
                        "CinemachineCamera " +
                        $"с индексом {index} должна " +
                        "принадлежать той же Unity-сцене, что и SceneCameraRig.");
                }

                // Each camera is compared against all earlier entries; for [A, B, A], the check
                // throws at index 2 when it matches index 0.
                for (int duplicateIndex = 0; duplicateIndex < index; duplicateIndex++)
                {
                    if (_sceneCameras[duplicateIndex] == camera)
                    {
                        throw new InvalidOperationException(
                            "SceneCameraRig содержит повторную ссылку на CinemachineCamera.");
                    }
                }
            }
        }

        private void ValidateGameplayCamera()
        {
            if (_gameplayCamera == null)
            {
                throw new InvalidOperationException("SceneCameraRig не содержит ссылку на gameplay-камеру.");
            }

            if (_gameplayCamera.gameObject.scene != gameObject.scene)
            {
                throw new InvalidOperationException("Gameplay-камера должна принадлежать той же Unity-сцене.");
            }

            // The gameplay camera must be in the shared list so that acquire and release toggle it
            // along with the others.
            bool containsGameplayCamera = false;
            for (int index = 0; index < _sceneCameras.Length; index++)
            {
                if (_sceneCameras[index] == _gameplayCamera)
                {
                    containsGameplayCamera = true;
                    break;
                }
            }

            if (!containsGameplayCamera)
            {
                throw new InvalidOperationException("Gameplay-камера должна входить в общий список scene cameras.");
            }

            // Follow must be empty in the authored scene because BindGameplayTarget refuses to
            // overwrite an existing target.
            if (_gameplayCamera.Follow != null)
            {
                throw new InvalidOperationException("Tracking target gameplay-камеры должен назначаться runtime spawn pipeline.");
            }

            // Both vectors are unit length, so the dot product is the cosine of the angle between
            // them; a camera turned 2 degrees gives about 0.99939 and is rejected.
            if (Vector3.Dot(_gameplayCamera.transform.forward, Vector3.forward) < ForwardAlignmentTolerance)
            {
                throw new InvalidOperationException("Gameplay-камера должна смотреть вдоль положительной оси Z без наклона.");
            }

            LensSettings lens = _gameplayCamera.Lens;
            // IsFinite is needed because NaN compares false with <= 0 and would otherwise pass;
            // infinity is also rejected.
            if (!IsFinite(lens.OrthographicSize) || lens.OrthographicSize <= 0f)
            {
                throw new InvalidOperationException("Orthographic Size gameplay-камеры должен быть положительным конечным числом.");
            }

            if (_gameplayPositionComposer == null)
            {
                throw new InvalidOperationException("Gameplay-камера не содержит ссылку на CinemachinePositionComposer.");
            }

            if (_gameplayPositionComposer.gameObject != _gameplayCamera.gameObject)
            {
                throw new InvalidOperationException("CinemachinePositionComposer должен находиться на gameplay-камере.");
            }

            if (!_gameplayPositionComposer.enabled)
            {
                throw new InvalidOperationException("CinemachinePositionComposer должен быть включён.");
            }

            // Being present on the GameObject is not enough; Cinemachine must report this exact
            // component as the Body stage.
            if (_gameplayCamera.GetCinemachineComponent(CinemachineCore.Stage.Body) != _gameplayPositionComposer)
            {
                throw new InvalidOperationException("Position Control gameplay-камеры должен использовать CinemachinePositionComposer.");
            }

            // The impulse listener is mandatory on the gameplay camera and must be enabled in the
            // authored scene.
            CinemachineImpulseListener impulseListener =
                _gameplayCamera.GetComponent<CinemachineImpulseListener>();
            if (impulseListener == null)
            {
                throw new InvalidOperationException("Gameplay-камера не содержит CinemachineImpulseListener.");
            }

            if (!impulseListener.enabled)
            {
                throw new InvalidOperationException("CinemachineImpulseListener gameplay-камеры должен быть включён.");
            }
        }

        private void ValidateGameplayConfiner()
        {
            // With neither the confiner nor the bounds assigned, the confiner checks are skipped;
            // assigning only one of them throws.
            bool hasConfiner = _gameplayConfiner != null;
            bool hasBounds = _gameplayCameraBounds != null;
            if (!hasConfiner && !hasBounds)
            {
                return;
            }

            if (!hasConfiner || !hasBounds)
            {
                throw new InvalidOperationException("Gameplay confiner и camera bounds должны назначаться одновременно.");
            }

            if (_gameplayConfiner.gameObject != _gameplayCamera.gameObject)
            {
                throw new InvalidOperationException("CinemachineConfiner2D должен находиться на gameplay-камере.");
            }

            if (!_gameplayConfiner.enabled)
            {
                throw new InvalidOperationException("CinemachineConfiner2D должен быть включён.");
            }

            if (_gameplayCameraBounds.gameObject.scene != gameObject.scene)
            {
                throw new InvalidOperationException("Camera bounds должна принадлежать той же Unity-сцене.");
            }

            if (!_gameplayCameraBounds.enabled || !_gameplayCameraBounds.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Camera bounds должна быть включена и находиться в активной иерархии.");
            }

            // The confiner's BoundingShape2D must be the same collider assigned here, not merely
            // any shape.
            if (_gameplayConfiner.BoundingShape2D != _gameplayCameraBounds)
            {
                throw new InvalidOperationException("Cinemachine Confiner 2D должен использовать назначенную camera bounds.");
            }

            Bounds worldBounds = _gameplayCameraBounds.bounds;
            // Size must be finite, with positive X and Y; Z is only checked for being finite, so a
            // size of (10, 6, 0) passes.
            if (!IsFinite(worldBounds.size) || worldBounds.size.x <= 0f || worldBounds.size.y <= 0f)
            {
                throw new InvalidOperationException("Camera bounds должна иметь ненулевой конечный размер XY.");
            }
        }

        private static bool IsFinite(Vector3 value)
        {
            // A vector is finite only when all three components are neither NaN nor infinite.
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Editor Reset takes the camera and brain from this GameObject and the listener from
        /// itself or any child, including inactive children. It clears the camera list and gameplay
        /// references so they must be assigned by hand.
        /// </summary>
        private void Reset()
        {
            _outputCamera = GetComponent<Camera>();
            _audioListener = GetComponentInChildren<AudioListener>(true);
            _cinemachineBrain = GetComponent<CinemachineBrain>();
            _sceneCameras = Array.Empty<CinemachineCamera>();
            _gameplayCamera = null;
            _gameplayPositionComposer = null;
            _gameplayConfiner = null;
            _gameplayCameraBounds = null;
        }
    }
}
