/*
 * Holds the Inspector-assigned references to a scene's camera, screen effect, audio, lighting,
 * spawn, gameplay-object, pool, room, reward, altar, dialogue and tutorial objects, and exposes
 * them as read-only properties. ValidateConfiguration first requires this component to be enabled,
 * active, in the same Unity scene as the given scope root and below it. It then checks each
 * reference and calls that object's own ValidateConfiguration with the owning scene. Missing or
 * misplaced required references throw InvalidOperationException. The reward trigger, meta altar
 * and tutorial are optional and are skipped when unassigned.
 */
using System;
using System.Collections.Generic;
using Raid.Composition.Gameplay.MetaProgression;
using Raid.Composition.Gameplay.Narrative;
using Raid.Composition.Gameplay.Tutorial;
using Raid.Gameplay.Rooms;
using Raid.Gameplay.Unity.BloodCrystals;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Lighting;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.RunProgression;
using Raid.Unity.Audio;
using Raid.Unity.Space;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Composition.Scene
{
    /// <summary>
    /// Централизованные ссылки на сценовые объекты.
    /// Находится в той же Unity-сцене, что и Scene Scope.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SceneRefs : MonoBehaviour
    {
        [Header("Camera")]
        [SerializeField]
        private SceneCameraRig _cameraRig;

        [SerializeField]
        private PlayerCameraAimBiasRuntime2D _cameraAimBias;

        [SerializeField]
        private PlayerCameraThreatBiasRuntime2D _cameraThreatBias;

        [SerializeField]
        private PlayerCameraDynamicZoomRuntime2D _cameraDynamicZoom;

        [Header("Screen FX")]
        [SerializeField]
        private PlayerLaserSlowScreenFxRuntime2D _laserSlowScreenFx;

        /// <summary>
        /// The serializable reference groups are created inline, so a newly added component starts
        /// with non-null groups; validation still throws if one is null.
        /// </summary>
        [Header("Audio")]
        [SerializeField]
        private SceneAudioRefs _sceneAudio = new SceneAudioRefs();

        [Header("Lighting")]
        [SerializeField]
        private SceneLightingRefs _sceneLighting = new SceneLightingRefs();

        [Header("Gameplay Spawn")]
        [SerializeField]
        private GameplaySpawnRefs _gameplaySpawn = new GameplaySpawnRefs();

        [Header("Scene Gameplay Objects")]
        [SerializeField]
        private SceneGameplayObjectRefs _sceneGameplayObjects = new SceneGameplayObjectRefs();

        /// <summary>
        /// Each pool reference, like the room, is required and checked for scene membership before
        /// its own validation runs.
        /// </summary>
        [Header("Homing Projectiles")]
        [SerializeField]
        private HomingProjectilePoolRuntime2D _homingProjectiles;

        [Header("Projectiles")]
        [SerializeField]
        private ProjectilePoolRuntime2D _projectiles;

        [Header("Explosives")]
        [SerializeField]
        private ExplosiveProjectilePoolRuntime2D _explosives;

        [Header("Blood Crystals")]
        [SerializeField]
        private BloodCrystalPoolRuntime2D _bloodCrystals;

        [Header("Room")]
        [SerializeField]
        private RoomAuthoring _room;

        /// <summary>
        /// Optional: validated only when assigned.
        /// </summary>
        [Header("Run Progression")]
        [SerializeField]
        private RunCardRewardTrigger2D _runCardRewardTrigger;

        [Header("Meta Progression")]
        [SerializeField]
        private MetaAltarInteractable2D _metaAltar;

        /// <summary>
        /// Every entry must be assigned and listed only once; an empty array is allowed.
        /// </summary>
        [Header("Narrative")]
        [SerializeField]
        private DialogueInteractable2D[] _dialogueInteractables = Array.Empty<DialogueInteractable2D>();

        /// <summary>
        /// Optional, but when assigned it must belong to the owner scene.
        /// </summary>
        [Header("Tutorial")]
        [SerializeField]
        private TutorialSceneController _tutorial;

        public TutorialSceneController Tutorial => _tutorial;

        public SceneCameraRig CameraRig => _cameraRig;

        public PlayerCameraAimBiasRuntime2D CameraAimBias => _cameraAimBias;

        public PlayerCameraThreatBiasRuntime2D CameraThreatBias => _cameraThreatBias;

        public PlayerCameraDynamicZoomRuntime2D CameraDynamicZoom => _cameraDynamicZoom;

        public PlayerLaserSlowScreenFxRuntime2D LaserSlowScreenFx => _laserSlowScreenFx;

        public SceneAudioRefs SceneAudio => _sceneAudio;

        public SceneLightingRefs SceneLighting => _sceneLighting;

        public GameplaySpawnRefs GameplaySpawn => _gameplaySpawn;

        public SceneGameplayObjectRefs SceneGameplayObjects => _sceneGameplayObjects;

        public ProjectilePoolRuntime2D Projectiles => _projectiles;

        public BloodCrystalPoolRuntime2D BloodCrystals => _bloodCrystals;

        public HomingProjectilePoolRuntime2D HomingProjectiles => _homingProjectiles;

        public RoomAuthoring Room => _room;

        public ExplosiveProjectilePoolRuntime2D Explosives => _explosives;

        public RunCardRewardTrigger2D RunCardRewardTrigger => _runCardRewardTrigger;

        public MetaAltarInteractable2D MetaAltar => _metaAltar;

        /// <summary>
        /// Falls back to an empty list when the serialized array is null, so callers can iterate
        /// without a null check.
        /// </summary>
        public IReadOnlyList<DialogueInteractable2D> DialogueInteractables
            => _dialogueInteractables ?? Array.Empty<DialogueInteractable2D>();

        /// <summary>
        /// Throws on the first problem it finds, so a scene with several misconfigurations reports
        /// only one per call.
        /// </summary>
        public void ValidateConfiguration(Transform scopeRoot)
        {
            if (scopeRoot == null)
            {
                throw new ArgumentNullException(nameof(scopeRoot));
            }

            // A disabled component, or one under an inactive parent, is rejected even when all its
            // references are set.
            if (!enabled)
            {
                throw new InvalidOperationException("SceneRefs должен быть включён.");
            }

            if (!gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "SceneRefs должен находиться в активной иерархии.");
            }

            // This owner scene is passed to every nested check, so all references must resolve to
            // this one scene.
            UnityEngine.SceneManagement.Scene ownerScene = gameObject.scene;
            if (ownerScene != scopeRoot.gameObject.scene)
            {
                throw new InvalidOperationException(
                    "SceneRefs должен принадлежать той же Unity-сцене, что и Scene Scope.");
            }

            // Must be a strict descendant. Transform.IsChildOf returns true for the transform
            // itself, so the equality test is what rejects placing SceneRefs on the scope root;
            // any transform outside the root's subtree also fails.
            if (transform == scopeRoot || !transform.IsChildOf(scopeRoot))
            {
                throw new InvalidOperationException(
                    "SceneRefs должен находиться в дочерней иерархии Scene Scope.");
            }

            ValidateSceneComponent(_cameraRig, nameof(_cameraRig), ownerScene);
            _cameraRig.ValidateConfiguration();

            ValidateSceneComponent(
                _cameraAimBias,
                nameof(_cameraAimBias),
                ownerScene);
            // The camera rig is validated first because the aim bias check takes its OutputCamera
            // as an argument.
            _cameraAimBias.ValidateConfiguration(
                ownerScene,
                _cameraRig.OutputCamera);
            ValidateSceneComponent(
                _cameraThreatBias,
                nameof(_cameraThreatBias),
                ownerScene);
            _cameraThreatBias.ValidateConfiguration(ownerScene);
            ValidateSceneComponent(
                _cameraDynamicZoom,
                nameof(_cameraDynamicZoom),
                ownerScene);
            _cameraDynamicZoom.ValidateConfiguration(ownerScene);
            ValidateSceneComponent(
                _laserSlowScreenFx,
                nameof(_laserSlowScreenFx),
                ownerScene);
            _laserSlowScreenFx.ValidateConfiguration(ownerScene);

            // Plain serializable groups are null-checked here rather than through
            // ValidateSceneComponent, which accepts only Component types; each group then checks
            // its own contents against the scene.
            if (_sceneAudio == null)
            {
                throw new InvalidOperationException(
                    "SceneRefs не содержит SceneAudioRefs.");
            }

            _sceneAudio.ValidateConfiguration(ownerScene);

            if (_sceneLighting == null)
            {
                throw new InvalidOperationException(
                    "SceneRefs не содержит SceneLightingRefs.");
            }

            _sceneLighting.ValidateConfiguration(ownerScene);

            if (_gameplaySpawn == null)
            {
                throw new InvalidOperationException(
                    "SceneRefs не содержит GameplaySpawnRefs.");
            }

            _gameplaySpawn.ValidateConfiguration(ownerScene);

            // Only the null check happens here; this group's own validation runs after the
            // optional references and the dialogues.
            if (_sceneGameplayObjects == null)
            {
                throw new InvalidOperationException(
                    "SceneRefs не содержит SceneGameplayObjectRefs.");
            }

            // Optional references are skipped when null, unlike the room and the pools, which
            // throw.
            if (_runCardRewardTrigger != null)
            {
                _runCardRewardTrigger.ValidateConfiguration(ownerScene);
            }

            if (_metaAltar != null)
            {
                _metaAltar.ValidateConfiguration(ownerScene);
            }

            ValidateDialogueInteractables(ownerScene);

            // Runs after the dialogue check, so a dialogue fault is reported before a
            // gameplay-object fault.
            _sceneGameplayObjects.ValidateConfiguration(ownerScene);

            ValidateSceneComponent(_room, nameof(_room), ownerScene);
            _room.ValidateConfiguration(ownerScene);

            ValidateSceneComponent(
                _projectiles,
                nameof(_projectiles),
                ownerScene);
            _projectiles.ValidateConfiguration(ownerScene);

            ValidateSceneComponent(
                _explosives,
                nameof(_explosives),
                ownerScene);
            _explosives.ValidateConfiguration(ownerScene);

            ValidateSceneComponent(
                _homingProjectiles,
                nameof(_homingProjectiles),
                ownerScene);
            _homingProjectiles.ValidateConfiguration(ownerScene);

            ValidateSceneComponent(
                _bloodCrystals,
                nameof(_bloodCrystals),
                ownerScene);
            _bloodCrystals.ValidateConfiguration(ownerScene);

            if (_tutorial != null)
            {
                ValidateSceneComponent(
                    _tutorial,
                    nameof(_tutorial),
                    ownerScene);
                _tutorial.ValidateConfiguration(ownerScene);
            }
        }

        /// <summary>
        /// Treats a null array as empty. An unassigned entry or a repeated interactable throws: for
        /// [A, B, A], A and B are validated at indices 0 and 1, then the duplicate A throws at
        /// index 2.
        /// </summary>
        private void ValidateDialogueInteractables(UnityEngine.SceneManagement.Scene ownerScene)
        {
            DialogueInteractable2D[] dialogues = _dialogueInteractables
                ?? Array.Empty<DialogueInteractable2D>();
            var unique = new HashSet<DialogueInteractable2D>();
            for (int index = 0; index < dialogues.Length; index++)
            {
                DialogueInteractable2D dialogue = dialogues[index];

                if (dialogue == null)
                {
                    throw new InvalidOperationException(
                        $"Dialogue Interactable с индексом {index} не назначен.");
                }

                if (!unique.Add(dialogue))
                {
                    throw new InvalidOperationException(
                        $"Dialogue Interactable '{dialogue.name}' указан в SceneRefs повторно.");
                }

                dialogue.ValidateConfiguration(ownerScene);
            }
        }

        /// <summary>
        /// Shared check for required components: a null component throws with the field name, and a
        /// component from another scene throws with both its type name and the field name.
        /// </summary>
        private static void ValidateSceneComponent<TComponent>(
            TComponent component,
            string fieldName,
            UnityEngine.SceneManagement.Scene expectedScene)
            where TComponent : Component
        {
            if (component == null)
            {
                throw new InvalidOperationException(
                    $"SceneRefs не содержит обязательную ссылку {fieldName}.");
            }

            // Compared per component, so an object that belongs to another loaded scene, or to no
            // scene, is rejected.
            if (component.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Компонент {component.GetType().Name} из поля {fieldName} " +
                    "должен принадлежать той же Unity-сцене, что и SceneRefs.");
            }
        }
    }
}
