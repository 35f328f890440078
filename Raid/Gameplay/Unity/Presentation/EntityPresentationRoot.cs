/*
 * Validates and drives the presentation components of one pooled entity from a single root placed
 * inside its runtime prefab. A caller finds the root with GetRequired, which demands exactly one
 * root in the prefab hierarchy and checks its structure, then calls Initialize once with the
 * dependencies. After that, Tick, LateTick, ApplySimulationFrame and PresentHealing forward to the
 * components and throw unless initialization succeeded. ResetForReuse returns the components to a
 * reusable state and clears the initialized flag so Initialize can run again. Five components are
 * mandatory; the rest are optional and skipped when unassigned, and some are allowed only for
 * player or only for non-player runtimes.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Корень конкретного визуального представления сущности.
    ///
    /// Размещается внутри runtime-prefab, получает ссылки на конкретные runtime-компоненты
    /// через явную инициализацию и дальнейшие обновления получает только через Presentation Coordinator.
    /// Знания о Unity Inspector не потребляются доменом.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EntityPresentationRoot : MonoBehaviour
    {
        /// <summary>
        /// Mandatory, and it must sit on the root or below it. It is the one emitter shared by the
        /// creature and ambient sound components, which receive it on every simulation frame rather
        /// than holding their own reference.
        /// </summary>
        [SerializeField]
        private EntitySoundEmitter _soundEmitter;

        /// <summary>
        /// Mandatory, and it must sit on the root or below it. It is never initialized here; it
        /// only receives frames and resets.
        /// </summary>
        [SerializeField]
        private CreatureSoundPresentation2D _creatureSounds;

        /// <summary>
        /// Optional, and it must sit on the root or below it. Its presence on a PlayerRuntime is
        /// rejected by ValidateStructure.
        /// </summary>
        [SerializeField]
        private CreatureAmbientSoundPresentation2D _ambientSounds;

        /// <summary>
        /// Mandatory, and it must sit strictly below the root; being placed on the root object
        /// itself fails validation.
        /// </summary>
        [SerializeField]
        private CreatureWorldHealthPresentation2D _worldHealth;

        /// <summary>
        /// Mandatory, and it must sit strictly below the root. It is the only component with a
        /// late-frame step.
        /// </summary>
        [SerializeField]
        private CreatureFloatingValuePresentation2D _floatingValues;

        /// <summary>
        /// Optional, with no placement rule beyond its own ValidateConfiguration.
        /// </summary>
        [SerializeField]
        private CreatureHitBloodParticles2D _hitBloodParticles;

        /// <summary>
        /// Mandatory, and it must be on the root object itself, not on a child.
        /// </summary>
        [SerializeField]
        private CreatureTweenVisualPresentation2D _tweenVisual;

        /// <summary>
        /// Optional. When assigned, it must be on the root object itself.
        /// </summary>
        [SerializeField]
        private PlayerDashAfterimagePresentation2D _dashAfterimages;
        
        /// <summary>
        /// Optional. When assigned, it must sit strictly below the root and the runtime must be a
        /// PlayerRuntime.
        /// </summary>
        [SerializeField]
        private PlayerMovementParticlesPresentation2D _playerMovementParticles;

        /// <summary>
        /// Must be on the root object itself. It is required when the runtime is a PlayerRuntime
        /// and rejected for any other runtime.
        /// </summary>
        [SerializeField]
        private PlayerCameraShakePresentation2D _playerCameraShake;

        /// <summary>
        /// Optional. When assigned, it must be on the root object itself.
        /// </summary>
        [SerializeField]
        private PlayerAnimatorPresentation2D _playerAnimator;

        /// <summary>
        /// Optional. When assigned, it must be on the root object itself.
        /// </summary>
        [SerializeField]
        private EnemyAnimatorPresentation2D _enemyAnimator;

        /// <summary>
        /// Set only at the end of a fully successful Initialize and cleared by ResetForReuse. Every
        /// per-frame entry point checks it through EnsureInitialized.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Null for non-player entities, so callers must check it before use.
        /// </summary>
        public PlayerMovementParticlesPresentation2D PlayerMovementParticles => _playerMovementParticles;
        
        /// <summary>
        /// Доменные tween-задачи, получаемые только после применения
        /// CreatureSimulationFrame координатором.
        /// </summary>
        public CreatureTweenVisualPresentation2D TweenVisual => _tweenVisual;

        public bool IsInitialized => _isInitialized;

        public EntitySoundEmitter SoundEmitter => _soundEmitter;

        public CreatureWorldHealthPresentation2D WorldHealth => _worldHealth;

        public CreatureFloatingValuePresentation2D FloatingValues => _floatingValues;

        public PlayerDashAfterimagePresentation2D DashAfterimages => _dashAfterimages;

        public PlayerCameraShakePresentation2D PlayerCameraShake => _playerCameraShake;

        public PlayerAnimatorPresentation2D PlayerAnimator => _playerAnimator;

        public EnemyAnimatorPresentation2D EnemyAnimator => _enemyAnimator;

        /// <summary>
        /// Получает единственный presentation-root внутри runtime-prefab конкретной сущности.
        /// </summary>
        /// <param name="entityRuntime">Runtime-prefab, в чьей иерархии происходит поиск.</param>
        /// <returns>Найденный и структурно проверенный root.</returns>
        public static EntityPresentationRoot GetRequired(PhysicsEntityRuntime entityRuntime)
        {
            if (entityRuntime == null)
                throw new ArgumentNullException(nameof(entityRuntime));

            // Passing true includes inactive children, so a disabled duplicate root still counts
            // and cannot hide behind an active one.
            var roots = entityRuntime.GetComponentsInChildren<EntityPresentationRoot>(true);

            // Both zero roots and two or more roots fail; for example, a prefab with a nested
            // second root reports "Найдено: 2".
            if (roots.Length != 1)
            {
                throw new InvalidOperationException(
                    $"Runtime-prefab '{entityRuntime.name}' должен содержать ровно один " +
                    $"{nameof(EntityPresentationRoot)}. " +
                    $"Найдено: {roots.Length}.");
            }

            EntityPresentationRoot root = roots[0];

            // Only hierarchy and placement are checked here. Scene membership and active state are
            // checked later by ValidateConfiguration.
            root.ValidateStructure(entityRuntime);

            return root;
        }

        /// <summary>
        /// Проверяет, что presentation-root принадлежит ожидаемой сцене
        /// и содержит все обязательные presentation-компоненты.
        /// </summary>
        /// <param name="expectedScene">Сцена, в которой ожидается использование.</param>
        /// <param name="entityRuntime">
        /// Runtime-prefab сущности, которой принадлежит presentation-root.
        /// </param>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene, PhysicsEntityRuntime entityRuntime)
        {
            // A default-constructed Scene value is invalid, so an unset scene is rejected before
            // any comparison.
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (entityRuntime == null)
                throw new ArgumentNullException(nameof(entityRuntime));

            // Structure is checked first so that every mandatory field is known to be non-null
            // before the component calls below dereference it.
            ValidateStructure(entityRuntime);

            if (entityRuntime.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "Runtime сущности должен принадлежать ожидаемой Unity-сцене.");
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} должен принадлежать ожидаемой Unity-сцене.");
            }

            // Both checks are needed: the component itself must be enabled, and its GameObject
            // must be active including all of its parents.
            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} должен быть активен.");
            }

            // The sound emitter is checked against the scene and the entity's own transform. Every
            // other component receives the entity runtime and this root's transform.
            _soundEmitter.ValidateConfiguration(expectedScene, entityRuntime.transform);
            _creatureSounds.ValidateConfiguration(entityRuntime, transform);
            // A null-conditional call means optional components that are unassigned are skipped
            // instead of failing.
            _ambientSounds?.ValidateConfiguration(entityRuntime, transform);
            _worldHealth.ValidateConfiguration(entityRuntime, transform);
            _floatingValues.ValidateConfiguration(entityRuntime, transform);
            _hitBloodParticles?.ValidateConfiguration(entityRuntime, transform);
            _tweenVisual.ValidateConfiguration(entityRuntime, transform);
            _dashAfterimages?.ValidateConfiguration(entityRuntime, transform);
            _playerMovementParticles?.ValidateConfiguration(entityRuntime, transform);
            _playerCameraShake?.ValidateConfiguration(entityRuntime, transform);
            _playerAnimator?.ValidateConfiguration(entityRuntime, transform);
            _enemyAnimator?.ValidateConfiguration(entityRuntime, transform);
        }

        /// <summary>
        /// Завершает presentation-кадр вне Provider.Work и применяет запланированные
        /// floating value задачи к фактическим transform объектов.
        /// </summary>
        public void LateTick()
        {
            EnsureInitialized();

            // Floating values are the only component with late-frame work, so no other component
            // is touched here.
            _floatingValues.LateTick();
        }

        /// <summary>
        /// Инициализирует конкретные presentation-компоненты сущности.
        /// Метод также пригоден для инициализации вручную размещённого root в тестах.
        /// </summary>
        /// <param name="dependencies">Явные presentation-зависимости.</param>
        /// <param name="entityRuntime">Runtime-prefab сущности, которой соответствует root.</param>
        public void Initialize(
            EntityPresentationDependencies dependencies,
            PhysicsEntityRuntime entityRuntime)
        {
            // A second call throws until ResetForReuse clears the flag, so each successful
            // initialization must be paired with one reset.
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} уже инициализирован.");
            }

            if (dependencies == null)
                throw new ArgumentNullException(nameof(dependencies));

            if (entityRuntime == null)
                throw new ArgumentNullException(nameof(entityRuntime));

            // Validation uses the root's own scene, so in effect the entity runtime must be in the
            // same scene as the root, and the root must be active.
            ValidateConfiguration(gameObject.scene, entityRuntime);

            try
            {
                // The sound emitter receives the sound service from the dependencies. Nothing else
                // in this method reads the dependencies.
                _soundEmitter.Initialize(
                    dependencies.SoundService,
                    entityRuntime.transform);

                _tweenVisual.Initialize(entityRuntime, transform);
                _dashAfterimages?.Initialize(entityRuntime, transform);
                _playerMovementParticles?.Initialize(entityRuntime, transform);
                _playerCameraShake?.Initialize(entityRuntime, transform);
                _playerAnimator?.Initialize(entityRuntime, transform);
                _enemyAnimator?.Initialize(entityRuntime, transform);
                _worldHealth.Initialize(entityRuntime, transform);
                _floatingValues.Initialize(entityRuntime, transform);
                _hitBloodParticles?.Initialize(entityRuntime, transform);

                // This is reached only when every call above returned normally. If any call
                // throws, the flag stays false and the per-frame methods keep throwing.
                _isInitialized = true;
            }
            catch (Exception exception)
            {
                // The original exception is placed first, so it stays first inside any
                // AggregateException built below.
                var failures = new List<Exception>
                {
                    exception
                };

                // Rollback resets only components that report IsInitialized, so components that
                // were never reached are left untouched.
                if (_floatingValues.IsInitialized)
                {
                    TryReset(_floatingValues.ResetForReuse, failures);
                }

                if (_tweenVisual.IsInitialized)
                {
                    TryReset(_tweenVisual.ResetForReuse, failures);
                }

                if (_worldHealth.IsInitialized)
                {
                    TryReset(_worldHealth.ResetForReuse, failures);
                }

                if (_dashAfterimages != null &&
                    _dashAfterimages.IsInitialized)
                {
                    TryReset(_dashAfterimages.ResetForReuse, failures);
                }
                if (_playerMovementParticles != null &&
                    _playerMovementParticles.IsInitialized)
                {
                    TryReset(_playerMovementParticles.ResetForReuse, failures);
                }

                if (_playerCameraShake != null &&
                    _playerCameraShake.IsInitialized)
                {
                    TryReset(_playerCameraShake.ResetForReuse, failures);
                }

                if (_soundEmitter.IsInitialized)
                {
                    TryReset(_soundEmitter.ResetForReuse, failures);
                }
                if (_enemyAnimator != null &&
                    _enemyAnimator.IsInitialized)
                {
                    TryReset(_enemyAnimator.ResetForReuse, failures);
                }
                
                if (_playerAnimator != null &&
                    _playerAnimator.IsInitialized)
                {
                    TryReset(_playerAnimator.ResetForReuse, failures);
                }
                
                // When every rollback succeeded, a bare throw rethrows the original exception with
                // its stack trace intact.
                if (failures.Count == 1)
                    throw;
                
                // When any rollback also failed, the original failure and every rollback failure
                // are reported together; for example, one init failure plus two reset failures
                // gives three inner exceptions.
                throw new AggregateException(
                    "Инициализация Entity Presentation завершилась с ошибкой, " +
                    "а rollback также завершился с ошибками.",
                    failures);
            }
        }

        /// <summary>
        /// Применяет одновременно сформированный серверный кадр к presentation-компонентам сущности.
        /// </summary>
        /// <param name="frame">Кадр физики, анимации и боевого состояния существа.</param>
        public void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureInitialized();

            // The same frame goes to every assigned component in this fixed order: the tween
            // visual first, then sounds, player and enemy effects, then health, floating values
            // and blood.
            _tweenVisual.ApplySimulationFrame(frame);
            // Both sound components play through the root's shared emitter rather than through one
            // of their own.
            _creatureSounds.ApplySimulationFrame(frame, _soundEmitter);
            _ambientSounds?.ApplySimulationFrame(frame, _soundEmitter);
            _dashAfterimages?.ApplySimulationFrame(frame);
            _playerMovementParticles?.ApplySimulationFrame(frame);
            _playerCameraShake?.ApplySimulationFrame(frame);
            _playerAnimator?.ApplySimulationFrame(frame);
            _enemyAnimator?.ApplySimulationFrame(frame);
            
            _worldHealth.ApplySimulationFrame(frame);
            _floatingValues.ApplySimulationFrame(frame);
            _hitBloodParticles?.ApplySimulationFrame(frame);
        }

        /// <summary>
        /// Планирует presentation-реакцию на положительное серверное событие HP.
        /// Текст появляется внутри shared floating pool в следующем LateTick.
        /// </summary>
        /// <param name="amount">Положительный размер прыжка HP, подтверждённый сервером.</param>
        public void PresentHealing(float amount)
        {
            EnsureInitialized();

            // The call is only forwarded; the floating value component queues the text.
            _floatingValues.PresentHealing(amount);
        }

        /// <summary>
        /// Продвигает покадровые presentation-компоненты, требующие lifetime-step.
        /// </summary>
        /// <param name="deltaTime">Прошедшее время регионного кадра.</param>
        public void Tick(float deltaTime)
        {
            EnsureInitialized();

            // Only these three components take a per-frame lifetime step; the others change only
            // when frames or resets arrive.
            _worldHealth.Tick(deltaTime);
            _floatingValues.Tick(deltaTime);
            _dashAfterimages?.Tick(deltaTime);
        }

        /// <summary>
        /// Возвращает presentation-компоненты сущности в состояние первого создания
        /// перед перемещением runtime-prefab в pool.
        /// </summary>
        public void ResetForReuse()
        {
            // This throws on a root whose Initialize failed. That is intended, because the
            // rollback inside Initialize has already reset whatever had started.
            EnsureInitialized();

            var failures = new List<Exception>();

            // Optional components are reset only when assigned and initialized, so a component
            // that skipped initialization is never reset.
            if (_dashAfterimages != null &&
                _dashAfterimages.IsInitialized)
            {
                TryReset(_dashAfterimages.ResetForReuse, failures);
            }
            if (_playerMovementParticles != null &&
                _playerMovementParticles.IsInitialized)
            {
                TryReset(_playerMovementParticles.ResetForReuse, failures);
            }

            if (_playerCameraShake != null &&
                _playerCameraShake.IsInitialized)
            {
                TryReset(_playerCameraShake.ResetForReuse, failures);
            }

            if (_playerAnimator != null &&
                _playerAnimator.IsInitialized)
            {
                TryReset(_playerAnimator.ResetForReuse, failures);
            }
            if (_enemyAnimator != null &&
                _enemyAnimator.IsInitialized)
            {
                TryReset(_enemyAnimator.ResetForReuse, failures);
            }
            if (_hitBloodParticles != null &&
                _hitBloodParticles.IsInitialized)
            {
                TryReset(_hitBloodParticles.ResetForReuse, failures);
            }

            // Ambient sounds have no IsInitialized check, because they are never initialized here;
            // a reset is attempted whenever they are assigned.
            if (_ambientSounds != null)
            {
                TryReset(_ambientSounds.ResetForReuse, failures);
            }
            
            // Mandatory components are reset without an IsInitialized check, because a true flag
            // means all of them were initialized.
            TryReset(_creatureSounds.ResetForReuse, failures);
            TryReset(_tweenVisual.ResetForReuse, failures);
            TryReset(_floatingValues.ResetForReuse, failures);
            TryReset(_worldHealth.ResetForReuse, failures);
            TryReset(_soundEmitter.ResetForReuse, failures);

            // The flag is cleared even when some resets failed, so the root can be initialized
            // again and frame calls are refused until then.
            _isInitialized = false;

            if (failures.Count == 0)
                return;

            // A single failure is thrown on its own. Two or more failures are wrapped in an
            // AggregateException below.
            if (failures.Count == 1)
                throw failures[0];

            throw new AggregateException(
                "Сброс Entity Presentation завершился с ошибками.",
                failures);
        }

        /// <summary>
        /// Called by GetRequired and again by ValidateConfiguration. It checks null mandatory
        /// fields, allowed placements and the player or non-player restrictions, then runs the
        /// nested structure checks of several components.
        /// </summary>
        private void ValidateStructure(PhysicsEntityRuntime entityRuntime)
        {
            Transform runtimeTransform = entityRuntime.transform;

            // Transform.IsChildOf returns true for the transform itself, so the equality test is
            // what forces the root to be a strict descendant of the runtime.
            if (transform == runtimeTransform || !transform.IsChildOf(runtimeTransform))
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} должен находиться в дочерней иерархии сущности.");
            }

            if (_soundEmitter == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} не содержит {nameof(EntitySoundEmitter)}.");
            }

            if (_creatureSounds == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} не содержит " +
                    $"{nameof(CreatureSoundPresentation2D)}.");
            }
            // The equality test excludes the root itself, so movement particles must live on a
            // child object.
            if (_playerMovementParticles != null)
            {
                Transform playerMovementParticlesTransform = _playerMovementParticles.transform;

                if (playerMovementParticlesTransform == transform ||
                    !playerMovementParticlesTransform.IsChildOf(transform))
                {
                    throw new InvalidOperationException(
                        $"{nameof(PlayerMovementParticlesPresentation2D)} должен находиться " +
                        "внутри Entity Presentation root.");
                }

                if (entityRuntime is not PlayerRuntime)
                {
                    throw new InvalidOperationException(
                        $"{nameof(PlayerMovementParticlesPresentation2D)} может находиться " +
                        "только в Player presentation.");
                }
            }
            if (_ambientSounds != null)
            {
                Transform ambientSoundsTransform =
                    _ambientSounds.transform;

                // Unlike the strict checks, this allows ambient sounds on the root object itself
                // as well as on any descendant.
                if (ambientSoundsTransform != transform &&
                    !ambientSoundsTransform.IsChildOf(transform))
                {
                    throw new InvalidOperationException(
                        $"{nameof(CreatureAmbientSoundPresentation2D)} должен находиться на Entity " +
                        "Presentation root или в его дочерней " +
                        "иерархии.");
                }

                if (entityRuntime is PlayerRuntime)
                {
                    throw new InvalidOperationException(
                        $"{nameof(CreatureAmbientSoundPresentation2D)} сейчас не должен находиться " +
                        "в Player presentation.");
                }
            }

            if (_worldHealth == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} не содержит world health presentation.");
            }

            if (_floatingValues == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} не содержит floating value presentation.");
            }

            if (_tweenVisual == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} не содержит tween visual presentation.");
            }
            
            Transform soundPresentationTransform = _creatureSounds.transform;

            if (soundPresentationTransform != transform &&
                !soundPresentationTransform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    $"{nameof(CreatureSoundPresentation2D)} должен находиться на Entity " +
                    "Presentation root или в его дочерней иерархии.");
            }

            // The tween visual must share the root's transform exactly, so a child placement fails
            // even though it is inside the root.
            if (_tweenVisual.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(CreatureTweenVisualPresentation2D)} должен находиться непосредственно " +
                    "на Entity Presentation root.");
            }

            if (_dashAfterimages != null &&
                _dashAfterimages.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(PlayerDashAfterimagePresentation2D)} должен находиться непосредственно " +
                    "на Entity Presentation root.");
            }
            
            if (_playerCameraShake != null &&
                _playerCameraShake.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(PlayerCameraShakePresentation2D)} должен находиться непосредственно " +
                    "на Entity Presentation root.");
            }

            // The camera shake rule works both ways: a PlayerRuntime without it fails, and any
            // other runtime that has it fails.
            if (entityRuntime is PlayerRuntime)
            {
                if (_playerCameraShake == null)
                {
                    throw new InvalidOperationException(
                        $"Player Entity Presentation не содержит " +
                        $"{nameof(PlayerCameraShakePresentation2D)}.");
                }
            }
            else if (_playerCameraShake != null)
            {
                throw new InvalidOperationException(
                    $"{nameof(PlayerCameraShakePresentation2D)} может находиться только " +
                    "в Player presentation.");
            }

            if (_playerAnimator != null &&
                _playerAnimator.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(PlayerAnimatorPresentation2D)} должен находиться непосредственно " +
                    "на Entity Presentation root.");
            }
            if (_enemyAnimator != null &&
                _enemyAnimator.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(EnemyAnimatorPresentation2D)} должен находиться непосредственно " +
                    "на Entity Presentation root.");
            }

            Transform soundEmitterTransform = _soundEmitter.transform;

            // The emitter may sit on the root itself or below it, matching the rule for creature
            // sounds.
            if (soundEmitterTransform != transform &&
                !soundEmitterTransform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    $"{nameof(EntitySoundEmitter)} должен находиться внутри presentation root.");
            }

            // World health and floating values use the strict form: the root object itself is not
            // accepted.
            if (_worldHealth.transform == transform ||
                !_worldHealth.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "World health должен находиться внутри presentation root.");
            }

            if (_floatingValues.transform == transform ||
                !_floatingValues.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "Floating values должны находиться внутри presentation root.");
            }

            // These nested checks also run when only GetRequired has been called.
            // ValidateConfiguration runs the world health, floating value and blood checks a
            // second time.
            _soundEmitter.ValidateStructure(entityRuntime.transform);
            _worldHealth.ValidateConfiguration(entityRuntime, transform);
            _floatingValues.ValidateConfiguration(entityRuntime, transform);
            _hitBloodParticles?.ValidateConfiguration(entityRuntime, transform);
        }

        /// <summary>
        /// Collects each exception instead of letting it escape, so one failing reset does not stop
        /// the resets after it.
        /// </summary>
        private static void TryReset(
            Action resetAction,
            ICollection<Exception> failures)
        {
            try
            {
                resetAction();
            }
            catch (Exception exception)
            {
                failures.Add(exception);
            }
        }

        /// <summary>
        /// Guards every entry point that needs initialized components, turning a missing Initialize
        /// into one clear exception.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    $"{nameof(EntityPresentationRoot)} не был инициализирован.");
            }
        }
    }
}
