/*
 * Runs a tutorial scene as a fixed sequence of steps, limits what the player can do at each step
 * and shows the matching instruction. The first four steps advance when checkpoint triggers raise
 * PlayerReached. The Blood steps and the final fight advance when Tick polls the scene world each
 * frame. After the final enemy dies, an async save of the tutorial's completion opens the exit,
 * and any error from it is passed back to Tick through a shared field. Callers must call
 * Initialize once before Tick, and Dispose undoes the subscriptions and lifts the restrictions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Tutorial;
using Raid.Application.Lifetime;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Spawning;
using UnityEngine;
using UnityEngine.SceneManagement;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Composition.Gameplay.Tutorial
{
    /// <summary>
    /// Scene-owned Tutorial script.
    ///
    /// Управляет Tutorial-сценой: подсказками, препятствиями
    /// и ограничениями игрока.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TutorialSceneController : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// Shows the instruction for each step up to BloodFlow and is hidden from FinalCombat
        /// onward.
        /// </summary>
        [Header("Presentation")]
        [SerializeField] private TutorialSceneView _view;

        [Header("Checkpoints")]
        [SerializeField] private TutorialCheckpointTrigger2D _movementEndTrigger;
        [SerializeField] private TutorialCheckpointTrigger2D _jumpEndTrigger;
        [SerializeField] private TutorialCheckpointTrigger2D _platformDropEndTrigger;
        [SerializeField] private TutorialCheckpointTrigger2D _dashEndTrigger;

        [Header("Dash")]
        [SerializeField] private TutorialDashShooter2D _dashShooter;

        [Header("Blood Weapons")]
        [SerializeField]
        [Min(1)]
        private int _requiredBloodForFlow = 20;

        [Header("Final Combat")]
        [SerializeField] private EnemySpawner _finalCombatSpawner;
        /// <summary>
        /// Active from Initialize through FinalCombat. Only the Exit step turns it off, and Dispose
        /// turns it back on.
        /// </summary>
        [SerializeField] private GameObject _finalCombatExitBlocker;

        /// <summary>
        /// Compared against the effect id of each active player effect snapshot to find the Blood
        /// stack.
        /// </summary>
        private static readonly Raid.Gameplay.Effects.CreatureEffectId BloodEffectId =
            new Raid.Gameplay.Effects.CreatureEffectId(
                new Guid("7e7060ac-a7c8-47f6-8da2-455b37516b42"));

        /// <summary>
        /// Listed in the order the tutorial moves through them. None holds only before Initialize
        /// and after Dispose, and EnterStep refuses to move into it.
        /// </summary>
        private enum TutorialStep
        {
            None,
            Movement,
            Jump,
            PlatformDrop,
            DashProjectile,
            BloodClot,
            BloodFlow,
            FinalCombat,
            Exit,
            Completed
        }

        private TutorialStep _currentStep;
        private TutorialSceneContext _context;

        /// <summary>
        /// Reused on every Blood poll instead of creating a new list each tick.
        /// </summary>
        private readonly List<Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot>
            _activeEffectBuffer = new List<Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot>();

        /// <summary>
        /// Captured once in Initialize. IsFinalCombatEnemyDefeated throws while it is still the
        /// default value.
        /// </summary>
        private EntityId _finalCombatEnemyId;
        /// <summary>
        /// Holds an exception from the async completion until the next Tick rethrows it on the main
        /// loop.
        /// </summary>
        private Exception _pendingOperationFailure;
        /// <summary>
        /// Stops BeginExitUnlock from starting a second completion while one is still awaiting.
        /// </summary>
        private bool _isCompletionRunning;

        private bool _isInitialized;
        private bool _isDisposed;
        /// <summary>
        /// Reads false after Dispose. The event handlers check it so that late checkpoint or
        /// language events are ignored.
        /// </summary>
        public bool IsInitialized => _isInitialized && !_isDisposed;

        /// <summary>
        /// Throws on the first problem found, in field order, and then asks the view, shooter and
        /// spawner to check their own setup. When Initialize calls it with the controller's own
        /// scene, the scene match always passes, but the enabled and active checks still apply.
        /// </summary>
        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException("Ожидаемая Tutorial-сцена должна быть валидной.", nameof(expectedScene));
            }
            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{nameof(TutorialSceneController)} должен принадлежать текущей сцене.");
            }
            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"{nameof(TutorialSceneController)} должен быть включён и активен.");
            }

            ValidateSceneComponent(_view, nameof(_view), expectedScene);
            ValidateCheckpoint(
                _movementEndTrigger,
                TutorialCheckpointId.MovementEnd,
                nameof(_movementEndTrigger),
                expectedScene);
            ValidateCheckpoint(
                _jumpEndTrigger,
                TutorialCheckpointId.JumpEnd,
                nameof(_jumpEndTrigger),
                expectedScene);
            ValidateCheckpoint(
                _platformDropEndTrigger,
                TutorialCheckpointId.PlatformDropEnd,
                nameof(_platformDropEndTrigger),
                expectedScene);
            ValidateCheckpoint(
                _dashEndTrigger,
                TutorialCheckpointId.DashEnd,
                nameof(_dashEndTrigger),
                expectedScene);
            ValidateSceneComponent(_dashShooter, nameof(_dashShooter), expectedScene);
            ValidateSceneComponent(
                _finalCombatSpawner,
                nameof(_finalCombatSpawner),
                expectedScene);
            ValidateSceneObject(_finalCombatExitBlocker, nameof(_finalCombatExitBlocker), expectedScene);

            if (_requiredBloodForFlow < 1)
            {
                throw new InvalidOperationException(
                    "Требуемое количество Blood для разблокировки Потока должно быть положительным.");
            }

            _view.ValidateConfiguration(expectedScene);
            _dashShooter.ValidateConfiguration(expectedScene);
            _finalCombatSpawner.ValidateConfiguration(expectedScene);
        }

        /// <summary>
        /// Order matters: everything that can throw runs before any event is subscribed, so a
        /// failed call leaves no handlers bound. Entering Movement last applies the first
        /// restrictions and instruction.
        /// </summary>
        public void Initialize(TutorialSceneContext context)
        {
            EnsureNotDisposed();
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    $"{nameof(TutorialSceneController)} уже инициализирован.");
            }

            ValidateConfiguration(gameObject.scene);
            _context = context ?? throw new ArgumentNullException(nameof(context));

            // Checkpoint triggers get the same runtime bindings, so the player and the tutorial
            // must live in the same scene.
            if (_context.PlayerRuntime.gameObject.scene != gameObject.scene)
            {
                throw new InvalidOperationException(
                    "Tutorial и Player Runtime должны принадлежать одной сцене.");
            }

            if (!_finalCombatSpawner.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Final Combat EnemySpawner не был инициализирован обычным enemy spawn pipeline. " +
                    "Проверьте SceneRefs и повторите 'Связать сцену'.");
            }

            // Because this runs here, the final enemy must already be spawned when the tutorial
            // starts, not when the final fight begins.
            _finalCombatEnemyId = ResolveFinalCombatEnemyId();

            _view.Initialize();
            // Blocks the exit from the start, so the player cannot leave before the final fight is
            // won.
            _finalCombatExitBlocker.SetActive(true);

            BindCheckpoint(_movementEndTrigger);
            BindCheckpoint(_jumpEndTrigger);
            BindCheckpoint(_platformDropEndTrigger);
            BindCheckpoint(_dashEndTrigger);
            // Re-renders the current instruction whenever the language changes.
            _context.Localization.LanguageChanged += OnLanguageChanged;

            // Set before the first step so that callbacks arriving from now on pass their
            // IsInitialized check.
            _isInitialized = true;
            EnterStep(TutorialStep.Movement);
        }

        /// <summary>
        /// Polls only BloodClot, BloodFlow and FinalCombat; the other steps do nothing here. Throws
        /// before Initialize and after Dispose.
        /// </summary>
        public void Tick()
        {
            EnsureReady();

            // The stored failure is cleared before it is thrown, so it surfaces once and later
            // ticks run normally.
            if (_pendingOperationFailure != null)
            {
                var failure = _pendingOperationFailure;
                _pendingOperationFailure = null;
                throw new InvalidOperationException(
                    "Tutorial operation завершилась необработанной ошибкой.",
                    failure);
            }

            switch (_currentStep)
            {
                case TutorialStep.BloodClot:
                    // With a threshold of 20, a stack of 19 stays on BloodClot and a stack of 20
                    // moves to BloodFlow. A missing Blood effect counts as 0.
                    if (GetCurrentBloodStackCount() >= _requiredBloodForFlow)
                    {
                        EnterStep(TutorialStep.BloodFlow);
                    }
                    break;

                case TutorialStep.BloodFlow:
                    // Advances on the first frame in which the player's laser weapon reports a
                    // damage tick.
                    if (HasLaserDamageTick())
                    {
                        EnterStep(TutorialStep.FinalCombat);
                    }
                    break;

                case TutorialStep.FinalCombat:
                    if (IsFinalCombatEnemyDefeated())
                    {
                        // Tick keeps calling this every frame while the enemy stays dead, so the
                        // guards inside keep it from acting twice.
                        BeginExitUnlock();
                    }
                    break;
            }
        }

        /// <summary>
        /// When completion cannot be recorded, it moves straight to Exit. Otherwise it starts one
        /// async save and leaves the step at FinalCombat until the save returns. If the save fails,
        /// the flag is cleared and Tick rethrows the error, and a later Tick with the enemy still
        /// dead starts the save again.
        /// </summary>
        private void BeginExitUnlock()
        {
            if (_currentStep != TutorialStep.FinalCombat)
            {
                return;
            }

            if (_isCompletionRunning)
            {
                return;
            }

            if (!_context.CanCompleteRunTutorial)
            {
                EnterStep(TutorialStep.Exit);
                return;
            }

            _isCompletionRunning = true;
            // The task is discarded on purpose because CompleteTutorialAndOpenExitAsync catches
            // its own exceptions.
            _ = CompleteTutorialAndOpenExitAsync();
        }

        /// <summary>
        /// Safe to call more than once, and safe after a partial or missing Initialize, because
        /// every reference is null-checked. Setting _isDisposed first lets an in-flight completion
        /// see the disposal and skip EnterStep.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            _dashShooter?.StopLoop();
            if (_finalCombatExitBlocker != null)
            {
                // Leaves the exit blocked after teardown, the same as before the tutorial starts.
                _finalCombatExitBlocker.SetActive(true);
            }
            UnbindCheckpoint(_movementEndTrigger);
            UnbindCheckpoint(_jumpEndTrigger);
            UnbindCheckpoint(_platformDropEndTrigger);
            UnbindCheckpoint(_dashEndTrigger);
            _view?.Hide();
            if (_context != null)
            {
                _context.Localization.LanguageChanged -= OnLanguageChanged;
                // Lifts every restriction, so the player is not left limited after the tutorial
                // ends.
                _context.PlayerRestrictions.AllowAll();
            }
            _activeEffectBuffer.Clear();
            _finalCombatEnemyId = default;
            _currentStep = TutorialStep.None;
            _context = null;
            _pendingOperationFailure = null;
            // Reset here because the async finally block skips this reset once disposal has
            // started.
            _isCompletionRunning = false;

            _isInitialized = false;
        }

        /// <summary>
        /// Stops the dash loop when leaving DashProjectile, applies the step's restriction flags
        /// and then shows or hides the instruction. Moving into DashProjectile again while already
        /// in it does not stop the loop and calls StartLoop again.
        /// </summary>
        private void EnterStep(TutorialStep step)
        {
            if (step == TutorialStep.None)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(step),
                    step,
                    "Tutorial не может перейти в пустой этап.");
            }

            if (_currentStep == TutorialStep.DashProjectile &&
                step != TutorialStep.DashProjectile)
            {
                _dashShooter.StopLoop();
            }

            _currentStep = step;

            switch (step)
            {
                case TutorialStep.Movement:
                case TutorialStep.Jump:
                case TutorialStep.PlatformDrop:
                    // The three flags are all false for the first three steps. The first turns on
                    // at DashProjectile and stays on, the second is on only for BloodClot and the
                    // third only for BloodFlow.
                    _context.PlayerRestrictions.Apply(false, false, false);
                    RefreshCurrentInstruction();
                    break;

                case TutorialStep.DashProjectile:
                    _context.PlayerRestrictions.Apply(true, false, false);
                    RefreshCurrentInstruction();
                    _dashShooter.StartLoop();
                    break;

                case TutorialStep.BloodClot:
                    _context.PlayerRestrictions.Apply(true, true, false);
                    RefreshCurrentInstruction();
                    break;

                case TutorialStep.BloodFlow:
                    _context.PlayerRestrictions.Apply(true, false, true);
                    RefreshCurrentInstruction();
                    break;

                case TutorialStep.FinalCombat:
                    _context.PlayerRestrictions.AllowAll();
                    _view.Hide();
                    // Turns the blocker on again so the exit stays closed for the whole fight.
                    _finalCombatExitBlocker.SetActive(true);
                    break;

                case TutorialStep.Exit:
                    _context.PlayerRestrictions.AllowAll();
                    _view.Hide();
                    // The only place the exit blocker is turned off.
                    _finalCombatExitBlocker.SetActive(false);
                    break;

                case TutorialStep.Completed:
                    _context.PlayerRestrictions.AllowAll();
                    _view.Hide();
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(step),
                        step,
                        "Tutorial содержит неизвестный этап.");
            }
        }

        /// <summary>
        /// A checkpoint advances the tutorial only when it ends the current step. For example,
        /// reaching JumpEnd during Movement, or reaching MovementEnd again during Jump, changes
        /// nothing, so steps cannot be skipped or repeated.
        /// </summary>
        private void OnCheckpointReached(TutorialCheckpointId checkpointId)
        {
            if (!IsInitialized)
            {
                return;
            }

            switch (_currentStep)
            {
                case TutorialStep.Movement:
                    if (checkpointId == TutorialCheckpointId.MovementEnd)
                    {
                        EnterStep(TutorialStep.Jump);
                    }
                    break;

                case TutorialStep.Jump:
                    if (checkpointId == TutorialCheckpointId.JumpEnd)
                    {
                        EnterStep(TutorialStep.PlatformDrop);
                    }
                    break;

                case TutorialStep.PlatformDrop:
                    if (checkpointId == TutorialCheckpointId.PlatformDropEnd)
                    {
                        EnterStep(TutorialStep.DashProjectile);
                    }
                    break;

                case TutorialStep.DashProjectile:
                    if (checkpointId == TutorialCheckpointId.DashEnd)
                    {
                        EnterStep(TutorialStep.BloodClot);
                    }
                    break;
            }
        }

        /// <summary>
        /// Scans every bound enemy and counts the ones the final spawner owns. A count of 0 or 2
        /// throws, and so does a destroyed entry, so a mis-set scene fails in Initialize instead of
        /// during the fight.
        /// </summary>
        private EntityId ResolveFinalCombatEnemyId()
        {
            var result = default(EntityId);
            var count = 0;
            var enemies = _context.RuntimeBindings.Enemies;
            for (var i = 0; i < enemies.Count; i++)
            {
                var enemy = enemies[i];
                if (enemy == null)
                {
                    throw new InvalidOperationException(
                        "Runtime bindings содержит уничтоженный Enemy Runtime.");
                }

                if (_finalCombatSpawner.Owns(enemy.EntityId))
                {
                    result = enemy.EntityId;
                    count++;
                }
            }

            if (count != 1)
            {
                throw new InvalidOperationException(
                    "Final Combat должен содержать ровно одного активного врага из указанного EnemySpawner, " +
                    $"найдено: {count}.");
            }

            return result;
        }

        private bool IsFinalCombatEnemyDefeated()
        {
            if (!_finalCombatEnemyId.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Final Combat enemy ещё не был захвачен Tutorial controller.");
            }

            // An enemy with no simulation frame is treated as defeated, which covers an enemy that
            // has already been removed from the world.
            if (!_context.SceneWorld.TryGetEnemySimulationFrame(_finalCombatEnemyId, out var frame))
            {
                return true;
            }

            return !frame.IsAlive;
        }

        /// <summary>
        /// Returns the stack count of the first Blood effect found. It returns 0 when the buffer
        /// cannot be filled or the Blood effect is not present.
        /// </summary>
        private int GetCurrentBloodStackCount()
        {
            if (!_context.SceneWorld.TryFillPlayerActiveEffectSnapshotBuffer(_activeEffectBuffer))
            {
                return 0;
            }

            for (var i = 0; i < _activeEffectBuffer.Count; i++)
            {
                var effect = _activeEffectBuffer[i];
                if (effect.EffectId == BloodEffectId)
                {
                    return effect.StackCount;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns false when the player or the laser frame is missing, so the step simply waits.
        /// </summary>
        private bool HasLaserDamageTick()
        {
            if (!_context.SceneWorld.TryGetPlayerSimulationFrame(out var playerFrame))
            {
                return false;
            }
            if (!playerFrame.HasPlayerLaserWeaponFrame)
            {
                return false;
            }
            return playerFrame.PlayerLaserWeaponFrame.HasDamageTick;
        }

        private void BindCheckpoint(TutorialCheckpointTrigger2D trigger)
        {
            // Subscribes before binding the runtime, so a reach raised during or right after
            // binding is not lost.
            trigger.PlayerReached += OnCheckpointReached;
            trigger.BindRuntime(_context.RuntimeBindings);
        }

        private void UnbindCheckpoint(TutorialCheckpointTrigger2D trigger)
        {
            // Dispose may run without Initialize, so a missing trigger is skipped here.
            if (trigger == null)
            {
                return;
            }

            trigger.PlayerReached -= OnCheckpointReached;
            trigger.UnbindRuntime();
        }

        private void OnLanguageChanged()
        {
            if (!IsInitialized)
            {
                return;
            }
            RefreshCurrentInstruction();
        }

        /// <summary>
        /// Steps from FinalCombat on, and None, fall to default and hide the view.
        /// </summary>
        private void RefreshCurrentInstruction()
        {
            switch (_currentStep)
            {
                case TutorialStep.Movement:
                    _view.ShowMovement(T(
                        "tutorial.movement",
                        "A / D — движение"));
                    break;

                case TutorialStep.Jump:
                    _view.ShowJump(T(
                        "tutorial.jump",
                        "Space — прыжок\nНажмите ещё раз в воздухе для двойного прыжка."));
                    break;

                case TutorialStep.PlatformDrop:
                    _view.ShowPlatformDrop(T(
                        "tutorial.platform_drop",
                        "S + Space — спуск через платформу\nЗажмите S и нажмите Space, чтобы пройти вниз."));
                    break;

                case TutorialStep.DashProjectile:
                    _view.ShowDash(T(
                        "tutorial.dash",
                        "Shift — рывок\nВо время рывка можно проходить сквозь вражеские снаряды."));
                    break;

                case TutorialStep.BloodClot:
                    var bloodClotTemplate = T(
                        "tutorial.blood_clot",
                        "ЛКМ — Сгусток крови\nВыстрел расходует здоровье. Попадания восстанавливают здоровье и дают Blood.\nНакопите {0} Blood.");
                    // The localized template receives the threshold as argument {0}. With a
                    // threshold of 20, the last line reads "Накопите 20 Blood." A template that
                    // uses any index above {0} makes string.Format throw.
                    _view.ShowBloodClot(string.Format(bloodClotTemplate, _requiredBloodForFlow));
                    break;

                case TutorialStep.BloodFlow:
                    _view.ShowBloodFlow(T(
                        "tutorial.blood_flow",
                        "ПКМ — Поток крови\nУдерживайте кнопку для непрерывной атаки. Сначала расходуется Blood. Если Blood не хватает, расходуется здоровье."));
                    break;

                default:
                    _view.Hide();
                    break;
            }
        }

        /// <summary>
        /// Looks the key up in the "UI" table and passes along the built-in Russian text as the
        /// fallback.
        /// </summary>
        private string T(string key, string fallback)
        {
            return _context.Localization.Get(
                "UI",
                key,
                fallback);
        }

        /// <summary>
        /// Saves the tutorial's permanent completion and then opens the exit. Errors caught during
        /// shutdown are only logged or dropped; others are stored for Tick to rethrow.
        /// </summary>
        private async Task CompleteTutorialAndOpenExitAsync()
        {
            // Captured before the await because Dispose sets _context to null while the save is
            // still running.
            var context = _context;
            try
            {
                var result =
                    await context.MetaProgressionCoordinator
                        .CompleteNarrativeInteractionAsync(
                            context.CompletionInteractionId.Value,
                            context.SceneLifetime.Token);

                // A failed save result becomes an exception here, so it follows the same path as a
                // thrown error.
                if (result.IsFailure)
                {
                    throw new InvalidOperationException(
                        "Не удалось сохранить permanent completion Tutorial: " +
                        $"{result.Error}.");
                }

                // If disposal or scene shutdown happened during the await, the step is not
                // changed.
                if (_isDisposed || context.SceneLifetime.IsCancellationRequested)
                {
                    return;
                }

                EnterStep(TutorialStep.Exit);
            }
            catch (OperationCanceledException)
                when (_isDisposed || context.SceneLifetime.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // During shutdown nobody will call Tick again, so the error is only logged.
                if (_isDisposed || context.SceneLifetime.IsCancellationRequested)
                {
                    Debug.LogException(exception);
                }
                else
                {
                    _pendingOperationFailure = exception;
                }
            }
            finally
            {
                if (!_isDisposed)
                {
                    // After Dispose the flag has already been reset, so it is left as it is.
                    _isCompletionRunning = false;
                }
            }
        }

        /// <summary>
        /// Checks that the trigger is set and in the right scene, lets the trigger check itself,
        /// and then compares its id with the expected one.
        /// </summary>
        private static void ValidateCheckpoint(
            TutorialCheckpointTrigger2D trigger,
            TutorialCheckpointId expectedId,
            string fieldName,
            UnityEngine.SceneManagement.Scene expectedScene)
        {
            ValidateSceneComponent(trigger, fieldName, expectedScene);
            trigger.ValidateConfiguration(expectedScene);
            if (trigger.CheckpointId != expectedId)
            {
                throw new InvalidOperationException(
                    $"Checkpoint '{trigger.name}' должен " +
                    $"иметь id '{expectedId}', но настроен " +
                    $"как '{trigger.CheckpointId}'.");
            }
        }

        /// <summary>
        /// Rejects a missing object or one from another scene. The message names the serialized
        /// field.
        /// </summary>
        private static void ValidateSceneObject(
            GameObject sceneObject,
            string fieldName,
            UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (sceneObject == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(TutorialSceneController)} не содержит '{fieldName}'.");
            }

            if (sceneObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{nameof(TutorialSceneController)} использует '{fieldName}' из другой сцены.");
            }
        }

        /// <summary>
        /// Same check as ValidateSceneObject, but for a component, using the scene of its
        /// GameObject.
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
                    $"{nameof(TutorialSceneController)} не содержит '{fieldName}'.");
            }

            if (component.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{nameof(TutorialSceneController)} использует '{fieldName}' из другой сцены.");
            }
        }

        /// <summary>
        /// Used by Tick. It checks disposal before initialization, so a disposed controller throws
        /// ObjectDisposedException.
        /// </summary>
        private void EnsureReady()
        {
            EnsureNotDisposed();
            if (!_isInitialized || _context == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(TutorialSceneController)} ещё не инициализирован.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(TutorialSceneController));
            }
        }
    }
}
