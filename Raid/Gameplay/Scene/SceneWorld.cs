/*
 * Holds one scene's gameplay world: at most one player, a list of enemies, explosive barrels and
 * blood crystals, with ids handed out from counters and a stored simulation frame for each
 * creature. Callers create the player first, then feed body observations, hits, creature commands
 * and crystal pickup observations between steps. FixedTick advances the step id and barrels,
 * resolves crystal pickups, ages crystals, and steps the player before the enemies so enemies
 * target the player's new frame. It then turns player-caused enemy impacts into crystal drops,
 * blood gains, meta experience and a kill shield. Each step's requests go into reused lists that
 * are cleared and refilled, then published as SceneSimulationFrame.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Results;
using Raid.Core.Space;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Entities;
using Raid.Gameplay.ExplosiveBarrels;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Motion;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Player;
using Raid.Gameplay.Simulation;
using Raid.Gameplay.Space;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerRanged;

namespace Raid.Gameplay.Scene
{
    /// <summary>
    /// Authoritative scene-local gameplay-world and frame-scoped creature-simulation owner.
    /// </summary>
    public sealed class SceneWorld
    {
        /// <summary>
        /// Enemies in creation order, minus removed ones; Tick, FixedTick and reward processing
        /// walk this list in that order. It must hold the same enemies as _enemiesById and
        /// _enemySimulationFrames, and RemoveEnemy throws when the three disagree.
        /// </summary>
        private readonly List<EnemyEntity> _enemies = new List<EnemyEntity>();
        /// <summary>
        /// Id index over _enemies so lookups, observations and command routing need no linear scan.
        /// </summary>
        private readonly Dictionary<EntityId, EnemyEntity> _enemiesById = new Dictionary<EntityId, EnemyEntity>();
        /// <summary>
        /// Latest frame per enemy. CreateEnemy seeds it with a stopped intent, FixedTick overwrites
        /// it each step, and the impact, motion-intent and reward code read from it.
        /// </summary>
        private readonly Dictionary<EntityId, CreatureSimulationFrame> _enemySimulationFrames = new Dictionary<EntityId, CreatureSimulationFrame>();
        /// <summary>
        /// Barrels in creation order; AdvanceExplosiveBarrels ticks them in this order, so
        /// detonation requests come out in the same order.
        /// </summary>
        private readonly List<ExplosiveBarrelEntity> _explosiveBarrels = new List<ExplosiveBarrelEntity>();
        /// <summary>
        /// Id index over _explosiveBarrels; SubmitHitObservation looks here before the creatures,
        /// so a barrel id sends the hit to the barrel.
        /// </summary>
        private readonly Dictionary<EntityId, ExplosiveBarrelEntity> _explosiveBarrelsById = new Dictionary<EntityId, ExplosiveBarrelEntity>();
        /// <summary>
        /// Detonation requests of the current step only; cleared at the start of
        /// AdvanceExplosiveBarrels and passed into the scene frame snapshot.
        /// </summary>
        private readonly List<ExplosiveBarrelDetonationRequest> _explosiveBarrelDetonationRequests = new List<ExplosiveBarrelDetonationRequest>();

        /// <summary>
        /// Live crystals by id. An entry leaves only when it expires in AdvanceBloodCrystals or
        /// when ResolveBloodCrystalPickup accepts it.
        /// </summary>
        private readonly Dictionary<BloodCrystalId, BloodCrystalState> _bloodCrystals = new Dictionary<BloodCrystalId, BloodCrystalState>();
        /// <summary>
        /// Ids rebuilt and sorted each step so crystals are aged in id order rather than dictionary
        /// order, and so the dictionary can be written while looping.
        /// ProcessAutomaticBloodCrystalPickups reuses the same list later in that step.
        /// </summary>
        private readonly List<BloodCrystalId> _bloodCrystalTickIds = new List<BloodCrystalId>();
        /// <summary>
        /// Ids that expired during this step's aging pass, removed only after the pass so the
        /// dictionary is not changed while being walked.
        /// </summary>
        private readonly List<BloodCrystalId> _expiredBloodCrystalIds = new List<BloodCrystalId>();
        /// <summary>
        /// Meta experience rewards earned in the current step; FixedTick clears it first and
        /// ProcessEnemyImpactRewards appends to it.
        /// </summary>
        private readonly List<EnemyMetaExperienceRewardRequest> _metaExperienceRewardRequests = new List<EnemyMetaExperienceRewardRequest>();
        /// <summary>
        /// Crystal spawns of the current step. AdvanceBloodCrystals clears it before
        /// ProcessEnemyImpactRewards adds drops, so drops made this step appear in this step's
        /// snapshot.
        /// </summary>
        private readonly List<BloodCrystalSpawnRequest> _bloodCrystalSpawnRequests = new List<BloodCrystalSpawnRequest>();
        /// <summary>
        /// Crystal despawns caused by expiry in the current step, cleared and filled by
        /// AdvanceBloodCrystals.
        /// </summary>
        private readonly List<BloodCrystalDespawnRequest> _bloodCrystalDespawnRequests = new List<BloodCrystalDespawnRequest>();
        /// <summary>
        /// Contact pickup observations queued between steps; the next FixedTick resolves them all
        /// and then empties the list.
        /// </summary>
        private readonly List<BloodCrystalPickupObservation> _pendingBloodCrystalPickupObservations = new List<BloodCrystalPickupObservation>();
        /// <summary>
        /// Pickup results of the current step from both contact observations and automatic pickups,
        /// accepted and rejected alike.
        /// </summary>
        private readonly List<BloodCrystalPickupResolution> _bloodCrystalPickupResolutions = new List<BloodCrystalPickupResolution>();
        /// <summary>
        /// Crystal ids already handled by contact observations this step; a second observation for
        /// the same crystal is skipped and gets no resolution entry.
        /// </summary>
        private readonly HashSet<BloodCrystalId> _processedBloodCrystalPickupIds = new HashSet<BloodCrystalId>();

        /// <summary>
        /// Null until a CreatePlayer overload succeeds and again after RemovePlayer; Tick and
        /// FixedTick throw while it is null.
        /// </summary>
        private PlayerEntity _player;
        /// <summary>
        /// The player's latest frame; it is replaced on creation and on every FixedTick, and reset
        /// to its default by RemovePlayer.
        /// </summary>
        private CreatureSimulationFrame _playerSimulationFrame;
        /// <summary>
        /// Tells whether _playerSimulationFrame holds a real frame; RemovePlayer treats a mismatch
        /// between this flag and _player as a broken state and throws.
        /// </summary>
        private bool _hasPlayerSimulationFrame;
        /// <summary>
        /// Next entity id value, shared by the player, enemies and barrels so ids are unique across
        /// all three kinds. It starts at 1, and 0 marks the range as used up.
        /// </summary>
        private uint _nextEntityValue = 1u;
        /// <summary>
        /// Advanced once per FixedTick; frames made by CreatePlayer and CreateEnemy are stamped
        /// with its current value.
        /// </summary>
        private SimulationStepId _currentSimulationStep = SimulationStepId.Initial;
        /// <summary>
        /// Next crystal id value, using the same start-at-1 and 0-means-exhausted scheme as
        /// _nextBloodCrystalValue's entity counterpart.
        /// </summary>
        private ulong _nextBloodCrystalValue = 1UL;
        /// <summary>
        /// Empty until the first FixedTick, after which it describes the most recently completed
        /// step.
        /// </summary>
        private SceneWorldSimulationFrame _sceneSimulationFrame = SceneWorldSimulationFrame.Empty(SimulationStepId.Initial);

        public bool HasPlayer
        {
            get { return _player != null; }
        }

        public int EnemyCount
        {
            get { return _enemies.Count; }
        }

        public int ExplosiveBarrelCount
        {
            get { return _explosiveBarrels.Count; }
        }

        public int BloodCrystalCount
        {
            get { return _bloodCrystals.Count; }
        }

        /// <summary>
        /// Replaced as a whole at the end of each FixedTick, so reads between steps see the last
        /// completed step.
        /// </summary>
        public SceneWorldSimulationFrame SceneSimulationFrame
        {
            get { return _sceneSimulationFrame; }
        }

        /// <summary>
        /// Simplest overload; it adds empty progression modifier sources and continues down the
        /// overload chain.
        /// </summary>
        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource)
        {
            return CreatePlayer(definition, initialBody, inputSource, CreatureProgressionModifierSources.Empty);
        }

        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            CreatureProgressionModifierSources progressionModifierSources)
        {
            // When no aim source is given, the shared PreservedPlayerAimSource.Instance is used.
            return CreatePlayer(
                definition,
                initialBody,
                inputSource,
                PreservedPlayerAimSource.Instance,
                progressionModifierSources);
        }

        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource)
        {
            return CreatePlayer(
                definition,
                initialBody,
                inputSource,
                aimSource,
                CreatureProgressionModifierSources.Empty);
        }

        /// <summary>
        /// A fresh player: health, effect catalog, persistent effects and run-card rules are all
        /// passed as null, which makes CreatePlayerCore choose the constructor without restored
        /// state.
        /// </summary>
        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources)
        {
            return CreatePlayerCore(
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                null,
                null,
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// Restores only current health; because the effect arguments stay null, CreatePlayerCore
        /// chooses the health-only constructor.
        /// </summary>
        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth)
        {
            return CreatePlayerCore(
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                currentHealth,
                null,
                null,
                null,
                null,
                null);
        }

        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth,
            CreatureEffectCatalog effectCatalog,
            IReadOnlyList<CreatureEffectInstanceSnapshot> persistentEffects)
        {
            // Both effect arguments are checked here because CreatePlayerCore picks the
            // full-restore constructor whenever persistentEffects is non-null and passes the
            // catalog on without checking it.
            if (effectCatalog == null)
            {
                throw new ArgumentNullException("effectCatalog");
            }

            if (persistentEffects == null)
            {
                throw new ArgumentNullException("persistentEffects");
            }

            return CreatePlayerCore(
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                currentHealth,
                effectCatalog,
                persistentEffects,
                null,
                null,
                null);
        }

        /// <summary>
        /// Run-card rules without restored health or effects.
        /// </summary>
        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerDashRunCardRules dashRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules)
        {
            return CreatePlayerCore(
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                null,
                null,
                null,
                rangedRunCardRules,
                dashRunCardRules,
                attackRunCardRules);
        }

        /// <summary>
        /// Restored health together with run-card rules; the effect arguments stay null.
        /// </summary>
        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerDashRunCardRules dashRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules)
        {
            return CreatePlayerCore(
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                currentHealth,
                null,
                null,
                rangedRunCardRules,
                dashRunCardRules,
                attackRunCardRules);
        }

        /// <summary>
        /// Full restore: health, effects and run-card rules. The same null checks as the
        /// effects-only overload guard the constructor choice in CreatePlayerCore.
        /// </summary>
        public EntityId CreatePlayer(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth,
            CreatureEffectCatalog effectCatalog,
            IReadOnlyList<CreatureEffectInstanceSnapshot> persistentEffects,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerDashRunCardRules dashRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules)
        {
            if (effectCatalog == null)
            {
                throw new ArgumentNullException("effectCatalog");
            }

            if (persistentEffects == null)
            {
                throw new ArgumentNullException("persistentEffects");
            }

            return CreatePlayerCore(
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                currentHealth,
                effectCatalog,
                persistentEffects,
                rangedRunCardRules,
                dashRunCardRules,
                attackRunCardRules);
        }

        /// <summary>
        /// Shared body of every CreatePlayer overload. The nullable health and nullable effect list
        /// select one of three PlayerEntity constructors, and the new player gets a stopped initial
        /// frame.
        /// </summary>
        private EntityId CreatePlayerCore(
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            float? restoredCurrentHealth,
            CreatureEffectCatalog restoredEffectCatalog,
            IReadOnlyList<CreatureEffectInstanceSnapshot> restoredPersistentEffects,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerDashRunCardRules dashRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules)
        {
            if (inputSource == null)
            {
                throw new ArgumentNullException("inputSource");
            }

            if (aimSource == null)
            {
                throw new ArgumentNullException("aimSource");
            }

            if (progressionModifierSources == null)
            {
                throw new ArgumentNullException("progressionModifierSources");
            }

            // A scene allows one player; a second creation throws instead of replacing the first,
            // so RemovePlayer must run before creating another.
            if (_player != null)
            {
                throw new InvalidOperationException("Игрок текущей сцены уже создан.");
            }

            // The id is taken before the entity is built, so a throwing constructor still uses up
            // one id value.
            EntityId playerId = CreateEntityId();
            // A non-null effect list means a full restore and reads restoredCurrentHealth.Value.
            // Each public overload that passes effects also passes a health value, so Value is set
            // on this path.
            if (restoredPersistentEffects != null)
            {
                _player = new PlayerEntity(
                    playerId,
                    definition,
                    initialBody,
                    inputSource,
                    aimSource,
                    progressionModifierSources,
                    restoredCurrentHealth.Value,
                    restoredEffectCatalog,
                    restoredPersistentEffects,
                    rangedRunCardRules,
                    dashRunCardRules,
                    attackRunCardRules);
            }
            else if (restoredCurrentHealth.HasValue)
            {
                _player = new PlayerEntity(
                    playerId,
                    definition,
                    initialBody,
                    inputSource,
                    aimSource,
                    progressionModifierSources,
                    restoredCurrentHealth.Value,
                    rangedRunCardRules,
                    dashRunCardRules,
                    attackRunCardRules);
            }
            else
            {
                _player = new PlayerEntity(
                    playerId,
                    definition,
                    initialBody,
                    inputSource,
                    aimSource,
                    progressionModifierSources,
                    rangedRunCardRules,
                    dashRunCardRules,
                    attackRunCardRules);
            }

            // The stopped intent and default placement request give the player a frame at the
            // current step, so frame and motion-intent queries work before the first FixedTick.
            MotionIntent stoppedIntent = CreateStoppedMotionIntent(playerId, definition.HorizontalAcceleration);
            _playerSimulationFrame = _player.CreateSimulationFrame(
                _currentSimulationStep,
                stoppedIntent,
                default(BodyPlacementRequest));
            _hasPlayerSimulationFrame = true;
            return playerId;
        }

        /// <summary>
        /// Returns the removed player's last state, or EntityNotFound when no player exists or the
        /// id belongs to someone else.
        /// </summary>
        public Result<PlayerState, SceneWorldEntityFailure> RemovePlayer(EntityId playerId)
        {
            if (!playerId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор игрока должен быть инициализирован.",
                    "playerId");
            }

            // No player but a frame flag still set means the fields have drifted apart, which
            // throws rather than being reported as not found.
            if (_player == null)
            {
                if (_hasPlayerSimulationFrame)
                {
                    throw new InvalidOperationException(
                        "Состояние игрока и его simulation frame находятся в несогласованном состоянии.");
                }

                return Result<PlayerState, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            // A different id leaves the current player untouched.
            if (_player.State.Id != playerId)
            {
                return Result<PlayerState, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            // The stored frame must belong to this same player; otherwise the state is
            // inconsistent and nothing is removed.
            if (!_hasPlayerSimulationFrame ||
                _playerSimulationFrame.EntityId != playerId)
            {
                throw new InvalidOperationException(
                    "Состояние игрока и его simulation frame находятся в несогласованном состоянии.");
            }

            // The state is read before the fields are cleared, which is why the result can still
            // report it.
            PlayerState removedState = _player.State;
            _player = null;
            _playerSimulationFrame = default(CreatureSimulationFrame);
            _hasPlayerSimulationFrame = false;

            return Result<PlayerState, SceneWorldEntityFailure>.Success(removedState);
        }

        /// <summary>
        /// Overload with empty progression modifier sources.
        /// </summary>
        public EntityId CreateEnemy(
            EnemyEntityBuilder builder,
            BodyObservation initialBody)
        {
            return CreateEnemy(builder, initialBody, CreatureProgressionModifierSources.Empty);
        }

        /// <summary>
        /// Builds an enemy under a new id and registers it in the list, the id index and the frame
        /// table together.
        /// </summary>
        public EntityId CreateEnemy(
            EnemyEntityBuilder builder,
            BodyObservation initialBody,
            CreatureProgressionModifierSources progressionModifierSources)
        {
            if (builder == null)
            {
                throw new ArgumentNullException("builder");
            }

            if (progressionModifierSources == null)
            {
                throw new ArgumentNullException("progressionModifierSources");
            }

            EntityId entityId = CreateEntityId();
            // If the builder throws, no collection has been touched yet, though the id value is
            // already used up.
            EnemyEntity enemy = builder.Build(entityId, initialBody, progressionModifierSources);

            _enemies.Add(enemy);
            _enemiesById.Add(entityId, enemy);

            // Enemies use their ground acceleration for the stopped intent, where the player uses
            // HorizontalAcceleration.
            MotionIntent stoppedIntent = CreateStoppedMotionIntent(
                entityId,
                enemy.Definition.Movement.GroundAcceleration);
            _enemySimulationFrames.Add(
                entityId,
                enemy.CreateSimulationFrame(_currentSimulationStep, stoppedIntent));
            return entityId;
        }

        /// <summary>
        /// Removes an enemy from all three collections and returns its last state; an unknown id
        /// gives EntityNotFound.
        /// </summary>
        public Result<EnemyState, SceneWorldEntityFailure> RemoveEnemy(EntityId enemyId)
        {
            if (!enemyId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор врага должен быть инициализирован.",
                    "enemyId");
            }

            // Linear scan of _enemies; the index is needed for RemoveAt and also for the
            // consistency checks below.
            int indexedEnemyIndex = FindEnemyIndex(enemyId);
            EnemyEntity indexedEnemy;
            bool hasIndexedEnemy = _enemiesById.TryGetValue(enemyId, out indexedEnemy);
            bool hasSimulationFrame = _enemySimulationFrames.ContainsKey(enemyId);

            // Missing from the id index is a plain not-found only if the list and frame table also
            // lack the id; otherwise the collections disagree and it throws.
            if (!hasIndexedEnemy)
            {
                if (indexedEnemyIndex >= 0 || hasSimulationFrame)
                {
                    throw new InvalidOperationException(
                        "Коллекции врагов SceneWorld находятся в несогласованном состоянии.");
                }

                return Result<EnemyState, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            // The list entry at the found index must be the very object in the id index, and a
            // frame must exist, before anything is removed.
            if (indexedEnemyIndex < 0 ||
                !object.ReferenceEquals(_enemies[indexedEnemyIndex], indexedEnemy) ||
                !hasSimulationFrame)
            {
                throw new InvalidOperationException(
                    "Коллекции врагов SceneWorld находятся в несогласованном состоянии.");
            }

            EnemyState removedState = indexedEnemy.State;
            // RemoveAt shifts later enemies down, so the remaining enemies keep their creation
            // order.
            _enemies.RemoveAt(indexedEnemyIndex);
            _enemiesById.Remove(enemyId);
            _enemySimulationFrames.Remove(enemyId);

            return Result<EnemyState, SceneWorldEntityFailure>.Success(removedState);
        }

        /// <summary>
        /// Barrels get an id, a list slot and an index entry but no simulation frame.
        /// </summary>
        public EntityId CreateExplosiveBarrel(ExplosiveBarrelDefinition definition)
        {
            if (!definition.IsInitialized)
            {
                throw new ArgumentException(
                    "Definition бочки должна быть инициализирована.",
                    "definition");
            }

            EntityId barrelId = CreateEntityId();
            ExplosiveBarrelEntity barrel = new ExplosiveBarrelEntity(barrelId, definition);

            _explosiveBarrels.Add(barrel);
            _explosiveBarrelsById.Add(barrelId, barrel);
            return barrelId;
        }

        /// <summary>
        /// Same consistency rules as RemoveEnemy but without a frame table: the id index and the
        /// list must agree on the same object.
        /// </summary>
        public Result<ExplosiveBarrelState, SceneWorldEntityFailure> RemoveExplosiveBarrel(EntityId entityId)
        {
            if (!entityId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор бочки должен быть инициализирован.",
                    "entityId");
            }

            int indexedBarrelIndex = FindExplosiveBarrelIndex(entityId);
            ExplosiveBarrelEntity indexedBarrel;
            if (!_explosiveBarrelsById.TryGetValue(entityId, out indexedBarrel))
            {
                if (indexedBarrelIndex >= 0)
                {
                    throw new InvalidOperationException(
                        "Коллекции explosive barrels SceneWorld находятся в несогласованном состоянии.");
                }

                return Result<ExplosiveBarrelState, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            if (indexedBarrelIndex < 0 ||
                !object.ReferenceEquals(_explosiveBarrels[indexedBarrelIndex], indexedBarrel))
            {
                throw new InvalidOperationException(
                    "Коллекции explosive barrels SceneWorld находятся в несогласованном состоянии.");
            }

            ExplosiveBarrelState removedState = indexedBarrel.State;
            _explosiveBarrels.RemoveAt(indexedBarrelIndex);
            _explosiveBarrelsById.Remove(entityId);
            return Result<ExplosiveBarrelState, SceneWorldEntityFailure>.Success(removedState);
        }

        public bool TryGetExplosiveBarrelState(EntityId entityId, out ExplosiveBarrelState state)
        {
            // An uninitialized id returns false before any lookup.
            if (!entityId.IsInitialized)
            {
                state = default(ExplosiveBarrelState);
                return false;
            }

            ExplosiveBarrelEntity barrel;
            if (!_explosiveBarrelsById.TryGetValue(entityId, out barrel))
            {
                state = default(ExplosiveBarrelState);
                return false;
            }

            state = barrel.State;
            return true;
        }

        /// <summary>
        /// An uninitialized crystal id returns false without touching the dictionary.
        /// </summary>
        public bool TryGetBloodCrystalState(BloodCrystalId crystalId, out BloodCrystalState state)
        {
            if (!crystalId.IsInitialized)
            {
                state = default(BloodCrystalState);
                return false;
            }

            return _bloodCrystals.TryGetValue(crystalId, out state);
        }

        public bool TryGetPlayerState(out PlayerState state)
        {
            if (_player == null)
            {
                state = default(PlayerState);
                return false;
            }

            state = _player.State;
            return true;
        }

        public bool TryGetEnemyState(EntityId enemyId, out EnemyState state)
        {
            EnemyEntity enemy;
            if (!_enemiesById.TryGetValue(enemyId, out enemy))
            {
                state = default(EnemyState);
                return false;
            }

            state = enemy.State;
            return true;
        }

        /// <summary>
        /// The player is checked before the enemies. An unknown id reports Neutral together with
        /// false, so callers must check the return value, not the faction.
        /// </summary>
        public bool TryGetCreatureFaction(EntityId entityId, out CreatureFaction faction)
        {
            if (_player != null && _player.State.Id == entityId)
            {
                faction = _player.Faction;
                return true;
            }

            EnemyEntity enemy;
            if (_enemiesById.TryGetValue(entityId, out enemy))
            {
                faction = enemy.Faction;
                return true;
            }

            faction = CreatureFaction.Neutral;
            return false;
        }

        /// <summary>
        /// Reads from the stored frame, so the count reflects the last FixedTick, or the initial
        /// frame if no step has run yet, for the player or any enemy.
        /// </summary>
        public bool TryGetCreatureImpactEventCount(EntityId entityId, out int count)
        {
            CreatureSimulationFrame frame;
            if (!TryGetCreatureSimulationFrame(entityId, out frame))
            {
                count = 0;
                return false;
            }

            count = frame.ImpactFrame.Count;
            return true;
        }

        public bool TryGetCreatureImpactEvent(
            EntityId entityId,
            int index,
            out CreatureImpactEvent impactEvent)
        {
            CreatureSimulationFrame frame;
            if (!TryGetCreatureSimulationFrame(entityId, out frame))
            {
                impactEvent = default(CreatureImpactEvent);
                return false;
            }

            // An index out of range returns false instead of throwing.
            if (index < 0 || index >= frame.ImpactFrame.Count)
            {
                impactEvent = default(CreatureImpactEvent);
                return false;
            }

            impactEvent = frame.ImpactFrame.GetAt(index);
            return true;
        }

        /// <summary>
        /// The observation is only queued here; whether the crystal exists or can be taken is
        /// decided in the next FixedTick, where a missing crystal yields RejectedCrystalNotFound.
        /// </summary>
        public void SubmitBloodCrystalPickupObservation(BloodCrystalPickupObservation observation)
        {
            if (!observation.IsInitialized)
            {
                throw new ArgumentException(
                    "Наблюдение подбора кристалла должно быть инициализировано.",
                    "observation");
            }

            _pendingBloodCrystalPickupObservations.Add(observation);
        }

        /// <summary>
        /// Barrels take priority: a barrel id receives the hit directly and reports success. Any
        /// other id becomes a ResolveHit command, and an unknown target yields EntityNotFound.
        /// </summary>
        public Result<EntityId, SceneWorldEntityFailure> SubmitHitObservation(CreatureHitObservation observation)
        {
            if (!observation.IsInitialized)
            {
                throw new ArgumentException(
                    "Наблюдение попадания должно быть инициализировано.",
                    "observation");
            }

            EntityId targetId = observation.TargetEntityId;
            ExplosiveBarrelEntity barrel;
            if (_explosiveBarrelsById.TryGetValue(targetId, out barrel))
            {
                barrel.SubmitHitObservation(observation);
                return Result<EntityId, SceneWorldEntityFailure>.Success(targetId);
            }

            return EnqueueCreatureCommand(
                targetId,
                CreatureCommand.ResolveHit(observation));
        }

        /// <summary>
        /// Like the other creature queries, the player is matched first, then the enemy index.
        /// </summary>
        public bool TryGetCreatureEffectiveStats(EntityId entityId, out CreatureEffectiveStats stats)
        {
            if (_player != null && _player.State.Id == entityId)
            {
                stats = _player.EffectiveStats;
                return true;
            }

            EnemyEntity enemy;
            if (_enemiesById.TryGetValue(entityId, out enemy))
            {
                stats = enemy.EffectiveStats;
                return true;
            }

            stats = default(CreatureEffectiveStats);
            return false;
        }

        public bool TryGetCreatureCombatState(EntityId entityId, out CreatureCombatState state)
        {
            if (_player != null && _player.State.Id == entityId)
            {
                state = _player.CombatState;
                return true;
            }

            EnemyEntity enemy;
            if (_enemiesById.TryGetValue(entityId, out enemy))
            {
                state = enemy.CombatState;
                return true;
            }

            state = default(CreatureCombatState);
            return false;
        }

        public bool TryGetCreatureActiveEffectCount(EntityId entityId, out int count)
        {
            if (_player != null && _player.State.Id == entityId)
            {
                count = _player.ActiveEffectCount;
                return true;
            }

            EnemyEntity enemy;
            if (_enemiesById.TryGetValue(entityId, out enemy))
            {
                count = enemy.ActiveEffectCount;
                return true;
            }

            count = 0;
            return false;
        }

        /// <summary>
        /// Returns the intent stored in the last frame, not one freshly computed from input.
        /// </summary>
        public bool TryGetPlayerMotionIntent(out MotionIntent intent)
        {
            if (!_hasPlayerSimulationFrame)
            {
                intent = default(MotionIntent);
                return false;
            }

            intent = _playerSimulationFrame.MotionIntent;
            return true;
        }

        public bool TryGetEnemyMotionIntent(EntityId enemyId, out MotionIntent intent)
        {
            CreatureSimulationFrame frame;
            if (!_enemySimulationFrames.TryGetValue(enemyId, out frame))
            {
                intent = default(MotionIntent);
                return false;
            }

            intent = frame.MotionIntent;
            return true;
        }

        /// <summary>
        /// A wrong or missing player id returns EntityNotFound and leaves the player unchanged.
        /// </summary>
        public Result<PlayerState, SceneWorldEntityFailure> AcceptPlayerObservation(
            EntityId playerId,
            BodyObservation body)
        {
            if (_player == null || _player.State.Id != playerId)
            {
                return Result<PlayerState, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            _player.AcceptObservation(body);
            return Result<PlayerState, SceneWorldEntityFailure>.Success(_player.State);
        }

        public Result<PlayerState, SceneWorldEntityFailure> AcceptPlayerObservation(
            EntityId playerId,
            BodyObservation body,
            CreatureAnchorLayout2D anchorLayout)
        {
            // The layout is validated before the id check, so an uninitialized layout throws even
            // when the id would not match.
            if (!anchorLayout.IsInitialized)
            {
                throw new ArgumentException(
                    "Anchor layout игрока должен быть инициализирован.",
                    "anchorLayout");
            }

            if (_player == null || _player.State.Id != playerId)
            {
                return Result<PlayerState, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            _player.AcceptObservation(body, anchorLayout);
            return Result<PlayerState, SceneWorldEntityFailure>.Success(_player.State);
        }

        /// <summary>
        /// The observation is validated first; it is then handed to the player only if its
        /// PlayerEntityId matches the current player.
        /// </summary>
        public Result<EntityId, SceneWorldEntityFailure> SubmitCheckpointRespawnObservation(
            PlayerCheckpointRespawnObservation observation)
        {
            if (!observation.IsInitialized)
            {
                throw new ArgumentException(
                    "Checkpoint observation должен быть инициализирован.",
                    "observation");
            }

            if (_player == null || _player.State.Id != observation.PlayerEntityId)
            {
                return Result<EntityId, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            _player.SubmitCheckpointRespawnObservation(observation);
            return Result<EntityId, SceneWorldEntityFailure>.Success(observation.PlayerEntityId);
        }

        /// <summary>
        /// The body is passed to the enemy and its updated state is returned.
        /// </summary>
        public Result<EnemyState, SceneWorldEntityFailure> AcceptEnemyObservation(
            EntityId enemyId,
            BodyObservation body)
        {
            EnemyEntity enemy;
            if (!_enemiesById.TryGetValue(enemyId, out enemy))
            {
                return Result<EnemyState, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            enemy.AcceptObservation(body);
            return Result<EnemyState, SceneWorldEntityFailure>.Success(enemy.State);
        }

        public Result<EnemyState, SceneWorldEntityFailure> AcceptEnemyObservation(
            EntityId enemyId,
            EnemyRuntimeObservation observation)
        {
            // As with the anchor layout, the observation is validated before the enemy is looked
            // up.
            if (!observation.IsInitialized)
            {
                throw new ArgumentException(
                    "Runtime observation должен быть инициализирован.",
                    "observation");
            }

            EnemyEntity enemy;
            if (!_enemiesById.TryGetValue(enemyId, out enemy))
            {
                return Result<EnemyState, SceneWorldEntityFailure>.Failure(
                    SceneWorldEntityFailure.EntityNotFound);
            }

            enemy.AcceptObservation(observation);
            return Result<EnemyState, SceneWorldEntityFailure>.Success(enemy.State);
        }

        /// <summary>
        /// Per-frame update: the player first, then enemies in list order. Unlike FixedTick,
        /// deltaTime is not checked by EnsureDeltaTime, and the step counter, barrels and crystals
        /// are not touched.
        /// </summary>
        public void Tick(float deltaTime)
        {
            EnsurePlayerCreated();
            _player.Tick(deltaTime);

            for (int index = 0; index < _enemies.Count; index++)
            {
                _enemies[index].Tick(deltaTime);
            }
        }

        /// <summary>
        /// Routes a command to the player or an enemy by id; barrels are not targets here, so a
        /// barrel id yields EntityNotFound.
        /// </summary>
        public Result<EntityId, SceneWorldEntityFailure> EnqueueCreatureCommand(
            EntityId targetId,
            CreatureCommand command)
        {
            if (!targetId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор существа должен быть инициализирован.",
                    "targetId");
            }

            if (!command.IsInitialized)
            {
                throw new ArgumentException(
                    "Команда существа должна быть инициализирована.",
                    "command");
            }

            // The player is matched before enemies; ids are unique across kinds, so at most one
            // branch can match.
            if (_player != null && _player.State.Id == targetId)
            {
                _player.EnqueueCreatureCommand(command);
                return Result<EntityId, SceneWorldEntityFailure>.Success(targetId);
            }

            EnemyEntity enemy;
            if (_enemiesById.TryGetValue(targetId, out enemy))
            {
                enemy.EnqueueCreatureCommand(command);
                return Result<EntityId, SceneWorldEntityFailure>.Success(targetId);
            }

            return Result<EntityId, SceneWorldEntityFailure>.Failure(
                SceneWorldEntityFailure.EntityNotFound);
        }

        /// <summary>
        /// One simulation step. Its order matters: barrels, then crystal pickups and aging, then
        /// all creatures prepared, then the player frame, then enemy frames, then rewards, and
        /// finally the published snapshot.
        /// </summary>
        public void FixedTick(float fixedDeltaTime)
        {
            EnsurePlayerCreated();
            EnsureDeltaTime(fixedDeltaTime, "fixedDeltaTime");

            // The step id is advanced first so every frame and the snapshot of this step share the
            // same id.
            SimulationStepId simulationStep = _currentSimulationStep.Next();
            _currentSimulationStep = simulationStep;

            // Cleared here because ProcessEnemyImpactRewards only appends to it.
            _metaExperienceRewardRequests.Clear();
            AdvanceExplosiveBarrels(fixedDeltaTime);
            // Contact observations are resolved before crystals age, so a crystal that expires
            // this step can still be taken by an observation queued before the step.
            PrepareBloodCrystalPickupStep();
            ProcessBloodCrystalPickupObservations();
            // Must run before ProcessAutomaticBloodCrystalPickups, which walks the id list rebuilt
            // here, and before ProcessEnemyImpactRewards, whose spawns would otherwise be cleared.
            AdvanceBloodCrystals(fixedDeltaTime);
            ProcessAutomaticBloodCrystalPickups();

            // Every creature is prepared before any frame is computed.
            _player.PrepareFixedTick();
            for (int index = 0; index < _enemies.Count; index++)
            {
                _enemies[index].PrepareFixedTick();
            }

            // The player is stepped before enemies so the target snapshot below uses the player's
            // new frame.
            _playerSimulationFrame = _player.FixedTickFrame(fixedDeltaTime, simulationStep);
            _hasPlayerSimulationFrame = true;

            // Built once and shared by all enemies; it is None when the new player frame reports
            // the player as not alive.
            EnemyTargetSnapshot targetSnapshot = CreateEnemyTargetSnapshot();
            for (int index = 0; index < _enemies.Count; index++)
            {
                EnemyEntity enemy = _enemies[index];
                CreatureSimulationFrame frame = enemy.FixedTickFrame(
                    fixedDeltaTime,
                    simulationStep,
                    targetSnapshot);
                // The indexer overwrites the previous frame; every enemy already has an entry from
                // CreateEnemy.
                _enemySimulationFrames[enemy.State.Id] = frame;
            }

            // Runs only after all enemy frames exist, since it reads each enemy's new impact
            // frame.
            ProcessEnemyImpactRewards();

            // Built from the per-step lists that the next FixedTick clears and refills.
            _sceneSimulationFrame = SceneWorldSimulationFrame.CreateSnapshot(
                simulationStep,
                _bloodCrystalSpawnRequests,
                _bloodCrystalPickupResolutions,
                _bloodCrystalDespawnRequests,
                _explosiveBarrelDetonationRequests,
                _metaExperienceRewardRequests);
        }

        /// <summary>
        /// Ages every crystal by one step and removes those that expire, recording a despawn for
        /// each. Example: ids 3, 1, 2 are collected, sorted to 1, 2, 3 and advanced in that order.
        /// </summary>
        private void AdvanceBloodCrystals(float fixedDeltaTime)
        {
            _bloodCrystalSpawnRequests.Clear();
            _bloodCrystalDespawnRequests.Clear();
            _bloodCrystalTickIds.Clear();
            _expiredBloodCrystalIds.Clear();

            foreach (KeyValuePair<BloodCrystalId, BloodCrystalState> pair in _bloodCrystals)
            {
                _bloodCrystalTickIds.Add(pair.Key);
            }

            _bloodCrystalTickIds.Sort();

            for (int index = 0; index < _bloodCrystalTickIds.Count; index++)
            {
                BloodCrystalId crystalId = _bloodCrystalTickIds[index];
                BloodCrystalState currentState = _bloodCrystals[crystalId];
                // Advance returns the new state; it is stored back only for crystals that are
                // still alive.
                BloodCrystalState advancedState = currentState.Advance(fixedDeltaTime);

                if (advancedState.IsExpired)
                {
                    _expiredBloodCrystalIds.Add(crystalId);
                }
                else
                {
                    _bloodCrystals[crystalId] = advancedState;
                }
            }

            for (int index = 0; index < _expiredBloodCrystalIds.Count; index++)
            {
                BloodCrystalId crystalId = _expiredBloodCrystalIds[index];
                // The crystal was present a moment ago, so a failed Remove means the registry
                // changed during the pass, and it throws.
                if (!_bloodCrystals.Remove(crystalId))
                {
                    throw new InvalidOperationException(
                        "Истёкший кровяной кристалл отсутствует в scene registry.");
                }

                _bloodCrystalDespawnRequests.Add(
                    new BloodCrystalDespawnRequest(crystalId));
            }
        }

        /// <summary>
        /// Turns this step's impacts dealt by the player on each enemy into crystal drops, dash and
        /// kill blood gains, meta experience requests and at most one kill shield.
        /// </summary>
        private void ProcessEnemyImpactRewards()
        {
            // The player id, stats and both blood gains are resolved once per step, before any
            // enemy is examined.
            EntityId playerId = _player.State.Id;
            CreatureEffectiveStats playerStats = _player.EffectiveStats;
            int dashDirectBloodGain = _player.ResolveDashDirectBloodGain();
            int killDirectBloodGain = _player.ResolveKillDirectBloodGain();
            bool killShieldCandidate = false;

            for (int enemyIndex = 0; enemyIndex < _enemies.Count; enemyIndex++)
            {
                EnemyEntity enemy = _enemies[enemyIndex];
                EntityId enemyId = enemy.State.Id;

                CreatureSimulationFrame enemyFrame;
                if (!_enemySimulationFrames.TryGetValue(enemyId, out enemyFrame))
                {
                    throw new InvalidOperationException(
                        "Simulation frame врага отсутствует после завершённого fixed tick.");
                }

                CreatureImpactFrame impacts = enemyFrame.ImpactFrame;
                // A death from periodic damage counts as a player kill even with no player impact
                // event in this frame.
                bool enemyDefeatedByPlayer = impacts.DidDieFromPeriodicDamage;
                for (int impactIndex = 0; impactIndex < impacts.Count; impactIndex++)
                {
                    CreatureImpactEvent impact = impacts.GetAt(impactIndex);
                    // Only impacts whose source is the player and whose target is this enemy are
                    // counted.
                    if (impact.SourceEntityId != playerId || impact.TargetEntityId != enemyId)
                    {
                        continue;
                    }

                    // Each impact carrying a drop spawns its own crystal at the enemy's current
                    // position, so two such impacts give two crystals.
                    if (impact.HasBloodCrystalDrop)
                    {
                        CreateBloodCrystal(impact.BloodCrystalDrop, enemy.State.Body.Position2D);
                    }

                    CreatureAttackChannel attackChannel;
                    // Given per dash impact, not per enemy: two dash impacts on one enemy in a
                    // step enqueue the gain twice.
                    if (dashDirectBloodGain > 0 &&
                        impact.AttackId.TryGetChannel(out attackChannel) &&
                        attackChannel == CreatureAttackChannel.Dash)
                    {
                        _player.EnqueueDirectBloodGain(dashDirectBloodGain);
                    }

                    if (impact.DidDie)
                    {
                        enemyDefeatedByPlayer = true;
                    }
                }

                // Kill rewards are given once per defeated enemy, however many of its impacts
                // report a death. Example: an enemy killed by a dash gives the dash gain plus the
                // kill gain.
                if (!enemyDefeatedByPlayer)
                {
                    continue;
                }

                killShieldCandidate = true;

                if (killDirectBloodGain > 0)
                {
                    _player.EnqueueDirectBloodGain(killDirectBloodGain);
                }

                // Only a positive reward makes a request; a zero or negative value adds nothing.
                int metaExperienceReward = enemy.Definition.MetaExperienceReward;
                if (metaExperienceReward > 0)
                {
                    _metaExperienceRewardRequests.Add(
                        new EnemyMetaExperienceRewardRequest(
                            enemyId,
                            metaExperienceReward));
                }
            }

            // The shield is applied once per step no matter how many enemies died, only while the
            // player is alive and only when the duration is positive.
            if (!killShieldCandidate || !_player.CombatState.IsAlive ||
                playerStats.KillShieldDuration <= 0f)
            {
                return;
            }

            // A fixed effect id with RefreshDuration and a maximum of one stack means further
            // kills refresh the shield instead of stacking it; its modifier adds a flat 1 to
            // DodgeChance.
            CreatureEffectDefinition shieldDefinition =
                new CreatureEffectDefinition(
                    new CreatureEffectId(
                        new Guid("7c6f0d5c-9cb0-42fc-a1e7-06f11ba6171d")),
                    playerStats.KillShieldDuration,
                    CreatureEffectStackingPolicy.RefreshDuration,
                    1,
                    CreatureEffectPersistencePolicy.ResetOnSceneChange,
                    new CreatureStatModifier[]
                    {
                        new CreatureStatModifier(
                            CreatureStatId.DodgeChance,
                            CreatureStatModifierMode.Flat,
                            1f)
                    });

            // Queued through the normal routing. A failure here would mean the current player was
            // not found by its own id, which throws.
            Result<EntityId, SceneWorldEntityFailure> shieldResult =
                EnqueueCreatureCommand(
                    playerId,
                    CreatureCommand.ApplyEffect(shieldDefinition, 1));
            if (shieldResult.IsFailure)
            {
                throw new InvalidOperationException(
                    "Не удалось применить kill shield к текущему игроку.");
            }
        }

        /// <summary>
        /// Registers a new crystal and its spawn request. Because it runs after the aging pass, the
        /// crystal does not age, and is not in the tick id list, until the next step.
        /// </summary>
        private void CreateBloodCrystal(
            BloodCrystalDropSnapshot dropSnapshot,
            WorldPosition2D spawnPosition)
        {
            BloodCrystalId crystalId = CreateBloodCrystalId();
            BloodCrystalState state = BloodCrystalState.Create(
                crystalId,
                dropSnapshot);
            // The ejection velocity is computed from the new id and the drop snapshot.
            LinearVelocity2D ejectionVelocity = BloodCrystalEjectionCalculator.Calculate(
                crystalId,
                dropSnapshot);

            _bloodCrystals.Add(crystalId, state);
            _bloodCrystalSpawnRequests.Add(
                new BloodCrystalSpawnRequest(
                    crystalId,
                    dropSnapshot,
                    spawnPosition,
                    ejectionVelocity));
        }

        /// <summary>
        /// Example: once ulong.MaxValue has been issued the counter becomes 0 and the next call
        /// throws, so ids run from 1 to ulong.MaxValue once per scene.
        /// </summary>
        private BloodCrystalId CreateBloodCrystalId()
        {
            if (_nextBloodCrystalValue == 0UL)
            {
                throw new InvalidOperationException(
                    "Диапазон идентификаторов кровяных кристаллов SceneWorld исчерпан.");
            }

            BloodCrystalId crystalId = new BloodCrystalId(_nextBloodCrystalValue);
            _nextBloodCrystalValue = _nextBloodCrystalValue == ulong.MaxValue
                ? 0UL
                : _nextBloodCrystalValue + 1UL;
            return crystalId;
        }

        /// <summary>
        /// Zero is accepted; NaN, infinities and negative values throw.
        /// </summary>
        private static void EnsureDeltaTime(float deltaTime, string parameterName)
        {
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    deltaTime,
                    "Delta time должен быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// Returns -1 when the id is not in the list.
        /// </summary>
        private int FindEnemyIndex(EntityId enemyId)
        {
            for (int index = 0; index < _enemies.Count; index++)
            {
                if (_enemies[index].State.Id == enemyId)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Defaults the facing to Right.
        /// </summary>
        private static MotionIntent CreateStoppedMotionIntent(EntityId entityId, float horizontalAcceleration)
        {
            return CreateStoppedMotionIntent(
                entityId,
                horizontalAcceleration,
                HorizontalFacing.Right);
        }

        /// <summary>
        /// Builds an intent with zero in both float slots around the acceleration and false in the
        /// flag, keeping only the given acceleration and facing.
        /// </summary>
        private static MotionIntent CreateStoppedMotionIntent(
            EntityId entityId,
            float horizontalAcceleration,
            HorizontalFacing facing)
        {
            return new MotionIntent(
                entityId,
                0f,
                horizontalAcceleration,
                false,
                0f,
                facing);
        }

        /// <summary>
        /// Guard for the loop entry points, which dereference _player without further checks.
        /// </summary>
        private void EnsurePlayerCreated()
        {
            if (_player == null)
            {
                throw new InvalidOperationException(
                    "Игрок должен быть создан до запуска scene-local gameplay loop.");
            }
        }

        /// <summary>
        /// Example: after uint.MaxValue is issued the counter becomes 0 and the next call throws.
        /// Ids 1 through uint.MaxValue are shared by all entity kinds.
        /// </summary>
        private EntityId CreateEntityId()
        {
            if (_nextEntityValue == 0u)
            {
                throw new InvalidOperationException(
                    "Диапазон идентификаторов SceneWorld исчерпан.");
            }

            EntityId entityId = new EntityId(_nextEntityValue);
            _nextEntityValue = _nextEntityValue == uint.MaxValue ? 0u : _nextEntityValue + 1u;
            return entityId;
        }

        /// <summary>
        /// The frame is written even when the flag is false, in which case it holds the default
        /// value.
        /// </summary>
        public bool TryGetPlayerSimulationFrame(out CreatureSimulationFrame frame)
        {
            frame = _playerSimulationFrame;
            return _hasPlayerSimulationFrame;
        }

        public bool TryGetEnemySimulationFrame(EntityId enemyId, out CreatureSimulationFrame frame)
        {
            return _enemySimulationFrames.TryGetValue(enemyId, out frame);
        }

        /// <summary>
        /// The player is matched by the id stored in its frame, not by _player, and then the enemy
        /// frame table is searched.
        /// </summary>
        public bool TryGetCreatureSimulationFrame(EntityId entityId, out CreatureSimulationFrame frame)
        {
            if (_hasPlayerSimulationFrame && _playerSimulationFrame.EntityId == entityId)
            {
                frame = _playerSimulationFrame;
                return true;
            }

            return _enemySimulationFrames.TryGetValue(entityId, out frame);
        }

        /// <summary>
        /// Returns None when there is no player, no player frame, or the frame reports the player
        /// as dead. Otherwise it targets the point the player's anchor layout gives for its body
        /// position.
        /// </summary>
        private EnemyTargetSnapshot CreateEnemyTargetSnapshot()
        {
            if (_player == null || !_hasPlayerSimulationFrame || !_playerSimulationFrame.IsAlive)
            {
                return EnemyTargetSnapshot.None;
            }

            WorldPosition2D targetPoint = _player.AnchorLayout.ResolveTargetPoint(_player.State.Body.Position2D);
            return new EnemyTargetSnapshot(_player.State.Id, targetPoint);
        }

        /// <summary>
        /// Invalid grants throw, grants with no effect do nothing, and otherwise the player's
        /// ResolveBloodGain turns the grant's stack count into stacks to apply.
        /// </summary>
        private void ApplyBloodCrystalEffectGrant(BloodCrystalEffectGrantDefinition grant)
        {
            if (!grant.IsValid)
            {
                throw new InvalidOperationException(
                    "Blood crystal содержит некорректный effect grant.");
            }

            if (!grant.HasEffect)
            {
                return;
            }

            int resolvedBloodGain = _player.ResolveBloodGain(grant.StackCount);
            // A non-positive gain applies nothing.
            if (resolvedBloodGain <= 0)
            {
                return;
            }

            // The cap is the lower of the two maximums. Example: an effect allowing 10 stacks with
            // a player limit of 6 is capped at 6.
            int effectiveStackMaximum = Math.Min(
                grant.EffectDefinition.MaximumStacks,
                _player.BloodMaximumStacks);

            _player.EnqueueCreatureCommand(
                CreatureCommand.ApplyEffect(
                    grant.EffectDefinition,
                    resolvedBloodGain,
                    effectiveStackMaximum));
        }

        /// <summary>
        /// Public and throws when no player exists, unlike the Try methods, which return false.
        /// </summary>
        public void ClampPlayerBloodToEffectiveMaximum()
        {
            if (_player == null)
            {
                throw new InvalidOperationException(
                    "Игрок текущей сцены ещё не создан.");
            }

            _player.ClampBloodToEffectiveMaximum();
        }

        /// <summary>
        /// Runs before both pickup passes so the resolution list holds only this step's results and
        /// the duplicate filter starts empty.
        /// </summary>
        private void PrepareBloodCrystalPickupStep()
        {
            _bloodCrystalPickupResolutions.Clear();
            _processedBloodCrystalPickupIds.Clear();
        }

        /// <summary>
        /// Clears last step's requests, then collects a request from each barrel whose FixedTick
        /// reports one.
        /// </summary>
        private void AdvanceExplosiveBarrels(float fixedDeltaTime)
        {
            _explosiveBarrelDetonationRequests.Clear();

            for (int index = 0; index < _explosiveBarrels.Count; index++)
            {
                ExplosiveBarrelDetonationRequest request;
                if (_explosiveBarrels[index].FixedTick(fixedDeltaTime, out request))
                {
                    _explosiveBarrelDetonationRequests.Add(request);
                }
            }
        }

        /// <summary>
        /// Linear scan returning -1 when the barrel is absent.
        /// </summary>
        private int FindExplosiveBarrelIndex(EntityId entityId)
        {
            for (int index = 0; index < _explosiveBarrels.Count; index++)
            {
                if (_explosiveBarrels[index].State.Id == entityId)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Resolves queued contact observations in submission order. The first observation for a
        /// crystal decides it; rejected results are recorded as well.
        /// </summary>
        private void ProcessBloodCrystalPickupObservations()
        {
            for (int index = 0; index < _pendingBloodCrystalPickupObservations.Count; index++)
            {
                BloodCrystalPickupObservation observation =
                    _pendingBloodCrystalPickupObservations[index];

                if (!_processedBloodCrystalPickupIds.Add(observation.CrystalId))
                {
                    continue;
                }

                float appliedHealing;
                // Contact observations require the Contact policy, so a crystal meant for
                // automatic pickup is rejected with RejectedPickupPolicy here.
                BloodCrystalPickupResolutionKind resolutionKind =
                    ResolveBloodCrystalPickup(
                        observation.CrystalId,
                        observation.PickerEntityId,
                        BloodCrystalPickupPolicy.Contact,
                        out appliedHealing);

                _bloodCrystalPickupResolutions.Add(
                    new BloodCrystalPickupResolution(
                        observation.CrystalId,
                        observation.PickerEntityId,
                        resolutionKind,
                        appliedHealing));
            }

            // Cleared only after the loop, so every observation queued before the step is handled
            // exactly once.
            _pendingBloodCrystalPickupObservations.Clear();
        }

        /// <summary>
        /// Collects every crystal that has the AutomaticPlayer policy and is ready for pickup, for
        /// the living player, in sorted id order.
        /// </summary>
        private void ProcessAutomaticBloodCrystalPickups()
        {
            if (!_player.CombatState.IsAlive)
            {
                return;
            }

            EntityId playerId = _player.State.Id;
            for (int index = 0; index < _bloodCrystalTickIds.Count; index++)
            {
                BloodCrystalId crystalId = _bloodCrystalTickIds[index];
                BloodCrystalState crystalState;
                // Crystals that expired this step or were already taken by a contact observation
                // are no longer in the registry and are skipped.
                if (!_bloodCrystals.TryGetValue(crystalId, out crystalState))
                {
                    continue;
                }

                if (crystalState.DropSnapshot.PickupPolicy !=
                        BloodCrystalPickupPolicy.AutomaticPlayer ||
                    !crystalState.IsPickupAvailable)
                {
                    continue;
                }

                float appliedHealing;
                BloodCrystalPickupResolutionKind resolutionKind =
                    ResolveBloodCrystalPickup(
                        crystalId,
                        playerId,
                        BloodCrystalPickupPolicy.AutomaticPlayer,
                        out appliedHealing);

                // Expired crystals were removed earlier, and the policy, delay and player life are
                // checked above, so any result other than Accepted throws.
                if (resolutionKind != BloodCrystalPickupResolutionKind.Accepted)
                {
                    throw new InvalidOperationException(
                        "Доступный автоматический blood crystal не был подтверждён simulation.");
                }

                _bloodCrystalPickupResolutions.Add(
                    new BloodCrystalPickupResolution(
                        crystalId,
                        playerId,
                        resolutionKind,
                        appliedHealing));
            }
        }

        public bool TryGetPlayerDefinition(out PlayerDefinition definition)
        {
            if (_player == null)
            {
                definition = default(PlayerDefinition);
                return false;
            }

            definition = _player.Definition;
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned. Example: a crystal that
        /// is both expired and offered to an enemy id reports RejectedRecipient.
        /// </summary>
        private BloodCrystalPickupResolutionKind ResolveBloodCrystalPickup(
            BloodCrystalId crystalId,
            EntityId pickerEntityId,
            BloodCrystalPickupPolicy requiredPickupPolicy,
            out float appliedHealing)
        {
            appliedHealing = 0f;

            BloodCrystalState crystalState;
            if (!_bloodCrystals.TryGetValue(crystalId, out crystalState))
            {
                return BloodCrystalPickupResolutionKind.RejectedCrystalNotFound;
            }

            if (_player.State.Id != pickerEntityId)
            {
                return BloodCrystalPickupResolutionKind.RejectedRecipient;
            }

            if (!_player.CombatState.IsAlive)
            {
                return BloodCrystalPickupResolutionKind.RejectedRecipientDead;
            }

            if (crystalState.IsExpired)
            {
                return BloodCrystalPickupResolutionKind.RejectedExpired;
            }

            if (crystalState.DropSnapshot.PickupPolicy != requiredPickupPolicy)
            {
                return BloodCrystalPickupResolutionKind.RejectedPickupPolicy;
            }

            if (!crystalState.IsPickupAvailable)
            {
                return BloodCrystalPickupResolutionKind.RejectedPickupDelay;
            }

            // Healing is measured as the change in current health rather than taken from
            // HealAmount. Example: health going from 80 to 100 reports 20, whatever HealAmount
            // was.
            float healthBeforeHealing = _player.CombatState.CurrentHealth;
            _player.Heal(crystalState.DropSnapshot.HealAmount);
            float healthAfterHealing = _player.CombatState.CurrentHealth;

            appliedHealing = healthAfterHealing - healthBeforeHealing;
            // A NaN, infinite or negative change throws before the effect grant is applied or the
            // crystal removed.
            if (float.IsNaN(appliedHealing) ||
                float.IsInfinity(appliedHealing) ||
                appliedHealing < 0f)
            {
                throw new InvalidOperationException(
                    "Blood crystal heal сформировал некорректное фактически применённое значение лечения.");
            }

            // Applied after the heal and before removal, so a throwing grant leaves the crystal
            // registered.
            ApplyBloodCrystalEffectGrant(
                crystalState.DropSnapshot.EffectGrant);

            // The crystal is removed last, only after the heal and grant succeed.
            if (!_bloodCrystals.Remove(crystalId))
            {
                throw new InvalidOperationException(
                    "Принятый кровяной кристалл отсутствует в scene registry.");
            }

            return BloodCrystalPickupResolutionKind.Accepted;
        }

        /// <summary>
        /// Clears the buffer first, so it is empty when there is no player. Expired effects are
        /// left out of the snapshots.
        /// </summary>
        public bool TryFillPlayerActiveEffectSnapshotBuffer(
            List<CreatureEffectInstanceSnapshot> buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            buffer.Clear();

            if (_player == null)
            {
                return false;
            }

            for (int index = 0; index < _player.ActiveEffectCount; index++)
            {
                CreatureEffectInstance effect =
                    _player.GetEffectAt(index);

                if (effect.IsExpired)
                {
                    continue;
                }

                buffer.Add(effect.CaptureSnapshot());
            }

            return true;
        }

        /// <summary>
        /// Clears the buffer itself only when there is no player; otherwise the buffer is handed to
        /// the player's FillPersistentEffectSnapshotBuffer without being cleared here.
        /// </summary>
        public bool TryFillPlayerPersistentEffectSnapshotBuffer(
            List<CreatureEffectInstanceSnapshot> buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (_player == null)
            {
                buffer.Clear();
                return false;
            }

            _player.FillPersistentEffectSnapshotBuffer(buffer);
            return true;
        }

        /// <summary>
        /// Sets sources to null when there is no player.
        /// </summary>
        public bool TryGetPlayerProgressionModifierSources(
            out CreatureProgressionModifierSources sources)
        {
            if (_player == null)
            {
                sources = null;
                return false;
            }

            sources = _player.ProgressionModifierSources;
            return true;
        }
    }
}
