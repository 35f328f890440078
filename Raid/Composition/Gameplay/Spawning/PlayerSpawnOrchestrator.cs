/*
 * Creates the single player of a scene through the scene's PlayerSpawner and owns it until
 * Dispose. Initialize sets up the spawner, then combines meta-card modifiers with run-card
 * progression. The player is spawned with the saved health and persistent effects when the run
 * state has a snapshot, and from defaults otherwise. After spawning, the orchestrator listens for
 * changes to the active meta loadout. On each change it rebuilds the meta modifiers and queues
 * commands that swap them into the live player and restore its health. Dispose unsubscribes,
 * despawns and resets state.
 */
using System;
using System.Collections.Generic;
using Raid.Application.MetaProgression;
using Raid.Core.MetaProgression;
using Raid.Gameplay.Effects;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Player;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Spawning;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerRanged;
using Raid.Composition.Gameplay.MetaProgression;
using Raid.Composition.Scene;
using UnityEngine;

namespace Raid.Composition.Gameplay.Spawning
{
    /// <summary>
    /// Scene-local owner of the singleton player runtime lifecycle.
    /// </summary>
    public sealed class PlayerSpawnOrchestrator : IDisposable
    {
        /// <summary>
        /// Reused buffer, cleared and refilled from the run-state snapshot before each spawn that
        /// restores saved effects.
        /// </summary>
        private readonly List<CreatureEffectInstanceSnapshot> _persistentEffects = new List<CreatureEffectInstanceSnapshot>();
        /// <summary>
        /// Reused buffer of active meta card ids. It is rebuilt on every evaluation, so its
        /// contents reflect only the latest snapshot.
        /// </summary>
        private readonly List<MetaCardId> _activeMetaCardIds = new List<MetaCardId>();
        private readonly GameplaySpawnRefs _spawnRefs;
        private readonly PlayerDashRunCardRules _dashRunCardRules;
        private readonly ExplosiveProjectilePoolRuntime2D _explosives;
        private readonly ProjectilePoolRuntime2D _projectiles;
        private readonly PlayerRangedRunCardRules _rangedRunCardRules;
        private readonly HomingProjectilePoolRuntime2D _homingProjectiles;
        private readonly IPlayerInputSource _inputSource;
        private readonly SceneWorld _sceneWorld;
        private readonly GameplayRuntimeBindings _runtimeBindings;
        private readonly PlayerRunState _playerRunState;
        private readonly CreatureEffectCatalog _effectCatalog;
        private readonly IPlayerAimSource _aimSource;
        private readonly IGameplayRuntimeInputSink _runtimeInputSink;
        private readonly PlayerRunProgressionState _playerRunProgressionState;
        private readonly RunCardProgressionEvaluator _runCardProgressionEvaluator;
        private readonly MetaProgressionState _metaProgressionState;
        private readonly MetaCardProgressionEvaluator _metaCardProgressionEvaluator;
        private readonly MetaCardLoadoutService _metaCardLoadoutService;
        private readonly PlayerWeaponMetaProgressionRules _weaponMetaProgressionRules;
        private readonly PlayerAttackRunCardRules _attackRunCardRules;
        /// <summary>
        /// Set only after a successful Spawn, and cleared by Dispose.
        /// </summary>
        private PlayerRuntime _playerRuntime;
        private bool _isInitialized;
        private bool _isDisposed;

        /// <summary>
        /// Gets whether the player runtime has been spawned by this orchestrator.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Gets the active player runtime.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown when the player ownership lifecycle has not been initialized.</exception>
        public PlayerRuntime PlayerRuntime
        {
            get
            {
                // Throws before Initialize succeeds and after Dispose, so callers never receive a
                // null player.
                EnsureReady();
                return _playerRuntime;
            }
        }

        /// <summary>
        /// Creates an orchestrator for explicit scene refs and runtime collaborators.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when a required collaborator is null.</exception>
        public PlayerSpawnOrchestrator(
            GameplaySpawnRefs spawnRefs,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles,
            ExplosiveProjectilePoolRuntime2D explosives,
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            IGameplayRuntimeInputSink runtimeInputSink,
            PlayerRunState playerRunState,
            PlayerRunProgressionState playerRunProgressionState,
            RunCardProgressionEvaluator runCardProgressionEvaluator,
            MetaProgressionState metaProgressionState,
            MetaCardProgressionEvaluator metaCardProgressionEvaluator,
            MetaCardLoadoutService metaCardLoadoutService,
            PlayerWeaponMetaProgressionRules weaponMetaProgressionRules,
            CreatureEffectCatalog effectCatalog,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerDashRunCardRules dashRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules)
        {
            _spawnRefs = spawnRefs ?? throw new ArgumentNullException(nameof(spawnRefs));
            _sceneWorld = sceneWorld ?? throw new ArgumentNullException(nameof(sceneWorld));
            _runtimeBindings = runtimeBindings ?? throw new ArgumentNullException(nameof(runtimeBindings));
            _explosives = explosives ?? throw new ArgumentNullException(nameof(explosives));
            _aimSource = aimSource ?? throw new ArgumentNullException(nameof(aimSource));
            _inputSource = inputSource ?? throw new ArgumentNullException(nameof(inputSource));
            _projectiles = projectiles ?? throw new ArgumentNullException(nameof(projectiles));
            _homingProjectiles = homingProjectiles
                ?? throw new ArgumentNullException(nameof(homingProjectiles));
            _runtimeInputSink = runtimeInputSink ?? throw new ArgumentNullException(nameof(runtimeInputSink));
            _playerRunState = playerRunState ?? throw new ArgumentNullException(nameof(playerRunState));
            _playerRunProgressionState = playerRunProgressionState
                ?? throw new ArgumentNullException(nameof(playerRunProgressionState));
            _runCardProgressionEvaluator = runCardProgressionEvaluator
                ?? throw new ArgumentNullException(nameof(runCardProgressionEvaluator));
            _metaProgressionState = metaProgressionState
                ?? throw new ArgumentNullException(nameof(metaProgressionState));
            _metaCardProgressionEvaluator = metaCardProgressionEvaluator
                ?? throw new ArgumentNullException(nameof(metaCardProgressionEvaluator));
            _metaCardLoadoutService = metaCardLoadoutService
                ?? throw new ArgumentNullException(nameof(metaCardLoadoutService));
            _weaponMetaProgressionRules = weaponMetaProgressionRules
                ?? throw new ArgumentNullException(nameof(weaponMetaProgressionRules));
            _effectCatalog = effectCatalog ?? throw new ArgumentNullException(nameof(effectCatalog));
            _rangedRunCardRules = rangedRunCardRules
                ?? throw new ArgumentNullException(nameof(rangedRunCardRules));
            _attackRunCardRules = attackRunCardRules
                ?? throw new ArgumentNullException(nameof(attackRunCardRules));
            _dashRunCardRules = dashRunCardRules
                ?? throw new ArgumentNullException(nameof(dashRunCardRules));
        }

        /// <summary>
        /// Spawns the player runtime and applies meta, persistent, and current run progression.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// Thrown when initialization is repeated.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// Thrown when a required dependency is null.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// Thrown when the orchestrator has already been disposed.
        /// </exception>
        public PlayerRuntime Initialize(EntityPresentationDependencies presentationDependencies)
        {
            EnsureNotDisposed();
            if (_isInitialized)
                throw new InvalidOperationException("PlayerSpawnOrchestrator уже инициализирован.");
            if (presentationDependencies == null)
                throw new ArgumentNullException(nameof(presentationDependencies));

            // The spawner must be initialized before any Spawn call below.
            PlayerSpawner playerSpawner = _spawnRefs.PlayerSpawner;
            playerSpawner.Initialize(
                _sceneWorld,
                _runtimeBindings,
                _spawnRefs.RuntimeRoot,
                _inputSource,
                _aimSource,
                _runtimeInputSink,
                _projectiles,
                _homingProjectiles,
                _explosives,
                presentationDependencies,
                _effectCatalog,
                _rangedRunCardRules,
                _dashRunCardRules,
                _attackRunCardRules);

            // The snapshot is captured before evaluation and passed by ref to Evaluate, together
            // with the meta modifiers built just before.
            PlayerRunProgressionSnapshot playerRunProgressionSnapshot = _playerRunProgressionState.Capture();
            // Also replaces the weapon rules' meta modifiers as a side effect, before the player
            // exists.
            CreatureStatModifierSet metaModifiers = BuildAndApplyMetaProgression();
            CreatureProgressionModifierSources progressionModifiers = _runCardProgressionEvaluator.Evaluate(
                metaModifiers,
                ref playerRunProgressionSnapshot);

            PlayerRuntime spawnedPlayer;
            // A stored run snapshot means a returning player. Its health and persistent effects
            // carry over, and without it the spawner's default spawn is used.
            if (_playerRunState.TryCapture(out PlayerRunStateSnapshot snapshot))
            {
                FillPersistentEffectBuffer(in snapshot);
                spawnedPlayer = playerSpawner.Spawn(
                    progressionModifiers,
                    snapshot.CurrentHealth,
                    _effectCatalog,
                    _persistentEffects);
            }
            else
            {
                spawnedPlayer = playerSpawner.Spawn(progressionModifiers);
            }

            _playerRuntime = spawnedPlayer;
            // Set before subscribing, so the handler's guard accepts events from this point on.
            _isInitialized = true;
            // Subscribed only after a successful spawn, so a failed Initialize leaves no handler
            // behind.
            _metaCardLoadoutService.ActiveLoadoutChanged += OnActiveMetaLoadoutChanged;
            return spawnedPlayer;
        }

        private CreatureStatModifierSet BuildAndApplyMetaProgression()
        {
            MetaProgressionModifierSet metaModifiers = BuildMetaModifiers();
            // The weapon rules take the raw meta set, while the creature stats take the converted
            // set returned below.
            _weaponMetaProgressionRules.ReplaceModifiers(metaModifiers);
            return MetaCreatureStatModifierAdapter.Convert(metaModifiers);
        }

        private MetaProgressionModifierSet BuildMetaModifiers()
        {
            MetaProgressionSnapshot metaSnapshot = _metaProgressionState.CaptureSnapshot();
            _activeMetaCardIds.Clear();
            // Copies the snapshot's active cards in index order into the reused buffer before
            // evaluation.
            for (int index = 0; index < metaSnapshot.ActiveCardCount; index++)
                _activeMetaCardIds.Add(metaSnapshot.GetActiveCardAt(index));

            return _metaCardProgressionEvaluator.Evaluate(_activeMetaCardIds);
        }

        private void ApplyCurrentMetaProgression()
        {
            EnsureReady();
            MetaProgressionModifierSet metaModifiers = BuildMetaModifiers();
            CreatureStatModifierSet converted = MetaCreatureStatModifierAdapter.Convert(metaModifiers);
            _weaponMetaProgressionRules.ReplaceModifiers(metaModifiers);
            // Called before the current progression sources are read and the replacement commands
            // are queued.
            _sceneWorld.ClampPlayerBloodToEffectiveMaximum();
            if (!_sceneWorld.TryGetPlayerProgressionModifierSources(
                    out CreatureProgressionModifierSources sources))
            {
                throw new InvalidOperationException("Progression sources текущего игрока недоступны.");
            }

            // Keeps the player's current run modifiers and swaps only the meta part. Run-card
            // progress therefore survives a loadout change.
            var updated = new CreatureProgressionModifierSources(converted, sources.Run);
            // Changes reach the creature through the world's command queue, not by direct
            // mutation. A failed enqueue result is turned into an exception.
            var result = _sceneWorld.EnqueueCreatureCommand(
                _playerRuntime.EntityId,
                Raid.Gameplay.Creatures.CreatureCommand
                    .ReplaceProgressionModifierSources(updated));
            if (result.IsFailure)
                throw new InvalidOperationException(
                    "Не удалось поставить live-обновление Meta progression игрока.");
            // Queued after the modifier replacement, so the restore to maximum is queued behind
            // the swap of the new modifiers.
            var heal = _sceneWorld.EnqueueCreatureCommand(
                _playerRuntime.EntityId,
                Raid.Gameplay.Creatures.CreatureCommand.RestoreHealthToMaximum());
            if (heal.IsFailure)
            {
                throw new InvalidOperationException(
                    "Не удалось поставить полное восстановление здоровья после live-обновления Meta progression.");
            }
        }

        private void OnActiveMetaLoadoutChanged()
        {
            // Events that arrive after disposal, or before a player exists, are ignored.
            if (_isDisposed || !_isInitialized || _playerRuntime == null)
                return;

            try
            {
                ApplyCurrentMetaProgression();
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so a failed live update does not
                // propagate to the code that raised the loadout event.
                Debug.LogException(exception);
            }
        }

        private void FillPersistentEffectBuffer(in PlayerRunStateSnapshot snapshot)
        {
            // Cleared first, so effects from an earlier snapshot never mix with the current one.
            _persistentEffects.Clear();
            for (int index = 0; index < snapshot.PersistentEffectCount; index++)
                _persistentEffects.Add(snapshot.GetPersistentEffectAt(index));
        }

        /// <summary>
        /// Disposes the owned player runtime even when initialization failed after spawn.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            // Set before any cleanup. A second call returns at once, and a late loadout event hits
            // the handler's guard.
            _isDisposed = true;
            _metaCardLoadoutService.ActiveLoadoutChanged -= OnActiveMetaLoadoutChanged;

            try
            {
                // Asks the spawner rather than checking _playerRuntime, so a player spawned during
                // a failed Initialize is still despawned.
                if (_spawnRefs.PlayerSpawner.HasSpawnedPlayer)
                    _spawnRefs.PlayerSpawner.Despawn();
            }
            finally
            {
                // The fields are reset even when Despawn throws, and that exception then
                // propagates to the caller.
                _playerRuntime = null;
                _activeMetaCardIds.Clear();
                _isInitialized = false;
            }
        }

        private void EnsureReady()
        {
            EnsureNotDisposed();
            // Both checks are needed because Dispose clears the runtime and the flag together.
            if (!_isInitialized || _playerRuntime == null)
                throw new InvalidOperationException("PlayerSpawnOrchestrator ещё не создал Player Runtime.");
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(PlayerSpawnOrchestrator));
        }
    }
}
