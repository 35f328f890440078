/*
 * Models one player as mutable state that advances once per fixed step, without moving anything
 * itself. The host supplies body observations and an optional anchor layout, then calls FixedTick
 * or FixedTickFrame, which returns a MotionIntent for the physics side to apply. Each live step
 * first advances the wrapped CreatureRuntime (health, effects, hit reactions, velocity overrides).
 * It then consumes any pending checkpoint respawn, refreshes aim, reads input, ticks the laser and
 * ranged weapon sims, and finally runs the dash, jump and movement calculators to compose the
 * intent. Blood is a stacked creature effect whose cap, gain and guard behaviour come from
 * optional meta-progression rules carried by the attack run-card rules.
 */
using System;
using System.Collections.Generic;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Motion;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Simulation;
using Raid.Gameplay.Space;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Gameplay.Weapons.PlayerRanged;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Изменяемая модель стандартного игрока.
    /// Не ссылается на Unity и не создаёт визуальные объекты.
    /// Тело читается через наблюдение, а движение возвращается как намерение.
    /// </summary>
    public sealed class PlayerEntity
    {
        /// <summary>
        /// Pressing down at least halfway while pressing jump asks to drop through a one-way
        /// platform: MoveY -0.6 qualifies, -0.4 does not, and exactly -0.5 does.
        /// </summary>
        private const float OneWayPlatformDropInputThreshold = -0.5f;
        /// <summary>
        /// Squared-distance floor for point aiming: an aim point closer than 1e-6 world units to
        /// the weapon mount (the square root of 1e-12) falls back to the stored aim direction, so a
        /// near-zero vector never becomes a direction.
        /// </summary>
        private const double MinimumAimDirectionSqrMagnitude = 1.0e-12;

        private readonly PlayerDefinition _definition;
        private readonly PlayerDashAttackSim _dashAttackSim;
        private readonly IPlayerInputSource _inputSource;
        private readonly IPlayerAimSource _aimSource;
        /// <summary>
        /// Latest aim-source observation, replaced on each live fixed step by UpdateAimState and
        /// read by ResolveRangedAimDirection for the world-space aim point; the constructor seeds
        /// it from the facing-based initial aim.
        /// </summary>
        private PlayerAimObservation _aimObservation;
        private readonly CreatureRuntime _creatureRuntime;
        /// <summary>
        /// Offsets used to find the weapon mount point from the body position; starts root-centered
        /// (zero offsets) until AcceptObservation supplies an initialized layout.
        /// </summary>
        private CreatureAnchorLayout2D _anchorLayout;
        private readonly PlayerRangedWeaponSim _rangedWeaponSim;
        private readonly PlayerLaserWeaponSim _laserWeaponSim;
        /// <summary>
        /// Shared recovery timer started by a ranged shot; while active it blocks both weapons from
        /// starting attacks, and it returns to Ready on death or checkpoint respawn.
        /// </summary>
        private PlayerWeaponRecoveryState _weaponRecoveryState;
        /// <summary>
        /// Null when no attack run-card rules are given, in which case Blood capacity, Blood gain
        /// and dash cooldown all use their base values unchanged.
        /// </summary>
        private readonly PlayerWeaponMetaProgressionRules _weaponMetaProgressionRules;
        private PlayerState _state;
        /// <summary>
        /// Set together with _hasPendingCheckpointRespawn by SubmitCheckpointRespawnObservation and
        /// cleared together at the next fixed step, so only the last submission before a step is
        /// used.
        /// </summary>
        private WorldPosition2D _pendingCheckpointPosition;
        private bool _hasPendingCheckpointRespawn;
        private readonly PlayerDashRunCardRules _dashRunCardRules;
        private readonly PlayerAttackRunCardRules _attackRunCardRules;

        /// <summary>
        /// Blood cap before meta progression; BloodMaximumStacks passes it through
        /// ResolveBloodCapacity when meta rules exist.
        /// </summary>
        private const int BaseBloodMaximumStacks = 100;

        /// <summary>
        /// Recomputed on every read rather than cached, so it always reflects the meta rules
        /// object; without rules it is exactly 100.
        /// </summary>
        internal int BloodMaximumStacks
        {
            get
            {
                if (_weaponMetaProgressionRules == null)
                {
                    return BaseBloodMaximumStacks;
                }

                return _weaponMetaProgressionRules.ResolveBloodCapacity(BaseBloodMaximumStacks);
            }
        }

        /// <summary>
        /// Scales a base Blood gain through the meta rules; with no rules the value comes back
        /// unchanged, e.g. a base gain of 3 stays 3.
        /// </summary>
        internal int ResolveBloodGain(int baseBloodGain)
        {
            if (_weaponMetaProgressionRules == null)
            {
                return baseBloodGain;
            }

            return _weaponMetaProgressionRules.ResolveBloodGain(baseBloodGain);
        }

        /// <summary>
        /// Trims current Blood stacks down to the effective cap and does nothing when the ranged
        /// weapon's blood crystal profile grants no effect; the constructor calls it once so
        /// restored persistent effects cannot start above the cap.
        /// </summary>
        internal void ClampBloodToEffectiveMaximum()
        {
            BloodCrystalEffectGrantDefinition bloodGrant = _definition.RangedWeapon.BloodCrystalProfile.EffectGrant;
            if (!bloodGrant.HasEffect)
            {
                return;
            }

            _creatureRuntime.ClampEffectStackCount(
                bloodGrant.EffectDefinition.Id,
                BloodMaximumStacks);
        }

        /// <summary>
        /// Simplest overload: PreservedPlayerAimSource.Instance as the aim source, empty
        /// progression modifiers, fresh health, no restored effects and no run-card rules.
        /// </summary>
        public PlayerEntity(
            EntityId id,
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource)
            : this(
                id,
                definition,
                initialBody,
                inputSource,
                PreservedPlayerAimSource.Instance,
                CreatureProgressionModifierSources.Empty)
        {
        }

        public PlayerEntity(
            EntityId id,
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            CreatureProgressionModifierSources progressionModifierSources)
            : this(
                id,
                definition,
                initialBody,
                inputSource,
                PreservedPlayerAimSource.Instance,
                progressionModifierSources)
        {
        }

        public PlayerEntity(
            EntityId id,
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource)
            : this(
                id,
                definition,
                initialBody,
                inputSource,
                aimSource,
                CreatureProgressionModifierSources.Empty)
        {
        }

        /// <summary>
        /// All public overloads end in the private constructor; null restored health builds a fresh
        /// runtime, null catalog and effect list restore nothing, and null run-card rules leave
        /// those features off.
        /// </summary>
        public PlayerEntity(
            EntityId id,
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources)
            : this(
                id,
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
                null)
        {
        }

        /// <summary>
        /// Restores current health only; the effect set starts empty.
        /// </summary>
        public PlayerEntity(
            EntityId id,
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth)
            : this(
                id,
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                (float?)currentHealth,
                null,
                null,
                null,
                null,
                null)
        {
        }

        /// <summary>
        /// Restores health together with persistent effects; here the catalog and effect list are
        /// required, and null throws ArgumentNullException while the arguments are evaluated,
        /// before the private constructor body runs.
        /// </summary>
        public PlayerEntity(
            EntityId id,
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth,
            CreatureEffectCatalog effectCatalog,
            IReadOnlyList<CreatureEffectInstanceSnapshot> persistentEffects)
            : this(
                id,
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                (float?)currentHealth,
                effectCatalog ?? throw new ArgumentNullException(nameof(effectCatalog)),
                persistentEffects ?? throw new ArgumentNullException(nameof(persistentEffects)),
                null,
                null,
                null)
        {
        }

        /// <summary>
        /// Run-card rules without restored health; the attack rules also supply the
        /// meta-progression rules that scale Blood, dash cooldown and hit resolution.
        /// </summary>
        public PlayerEntity(
            EntityId id,
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerDashRunCardRules dashRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules)
            : this(
                id,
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
                attackRunCardRules)
        {
        }

        public PlayerEntity(
            EntityId id,
            PlayerDefinition definition,
            BodyObservation initialBody,
            IPlayerInputSource inputSource,
            IPlayerAimSource aimSource,
            CreatureProgressionModifierSources progressionModifierSources,
            float currentHealth,
            PlayerRangedRunCardRules rangedRunCardRules,
            PlayerDashRunCardRules dashRunCardRules,
            PlayerAttackRunCardRules attackRunCardRules)
            : this(
                id,
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                (float?)currentHealth,
                null,
                null,
                rangedRunCardRules,
                dashRunCardRules,
                attackRunCardRules)
        {
        }

        public PlayerEntity(
            EntityId id,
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
            : this(
                id,
                definition,
                initialBody,
                inputSource,
                aimSource,
                progressionModifierSources,
                (float?)currentHealth,
                effectCatalog ?? throw new ArgumentNullException(nameof(effectCatalog)),
                persistentEffects ?? throw new ArgumentNullException(nameof(persistentEffects)),
                rangedRunCardRules,
                dashRunCardRules,
                attackRunCardRules)
        {
        }

        /// <summary>
        /// Order matters: the run-card and meta rules are stored first because BloodMaximumStacks,
        /// the guard rule and the weapon sims read them, and the creature runtime must exist before
        /// the Blood clamp, the attack commit resolver and the laser cost resolver, which all work
        /// on it.
        /// </summary>
        private PlayerEntity(
            EntityId id,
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
            // Checked first, so a null throws before any field is assigned.
            if (progressionModifierSources == null)
            {
                throw new ArgumentNullException(nameof(progressionModifierSources));
            }

            _dashRunCardRules = dashRunCardRules;
            _attackRunCardRules = attackRunCardRules;
            _weaponMetaProgressionRules = attackRunCardRules?.WeaponMetaProgressionRules;
            BloodCrystalEffectGrantDefinition bloodEffectGrant =
                definition.RangedWeapon.BloodCrystalProfile.EffectGrant;

            // _weaponMetaProgressionRules is assigned above, so BloodMaximumStacks here already
            // includes meta capacity.
            if (bloodEffectGrant.HasEffect
                && bloodEffectGrant.EffectDefinition.MaximumStacks < BloodMaximumStacks)
            {
                // The Blood effect definition's own stack limit must reach the effective cap; e.g.
                // a definition with MaximumStacks 100 fails once meta capacity raises the cap
                // above 100.
                throw new InvalidOperationException(
                    "Blood effect definition содержит MaximumStacks ниже effective Blood cap.");
            }

            _definition = definition;
            _inputSource = inputSource ?? throw new ArgumentNullException(nameof(inputSource));
            _aimSource = aimSource ?? throw new ArgumentNullException(nameof(aimSource));
            _anchorLayout = CreateRootCenteredAnchorLayout();
            // Three runtime shapes: restored health plus persistent effects (the public overloads
            // pass effects only together with a health value, so .Value is set), restored health
            // alone, or fresh from the definition stats.
            _creatureRuntime = restoredPersistentEffects != null
                ? new CreatureRuntime(
                    id,
                    CreatureFaction.Player,
                    definition.Stats,
                    progressionModifierSources,
                    restoredCurrentHealth.Value,
                    restoredEffectCatalog,
                    restoredPersistentEffects)
                : restoredCurrentHealth.HasValue
                    ? new CreatureRuntime(
                        id,
                        CreatureFaction.Player,
                        definition.Stats,
                        progressionModifierSources,
                        restoredCurrentHealth.Value)
                    : new CreatureRuntime(
                        id,
                        CreatureFaction.Player,
                        definition.Stats,
                        progressionModifierSources);
            // Uninitialized default id when the ranged weapon grants no Blood effect; the laser
            // cost resolver receives this id either way.
            CreatureEffectId bloodEffectId = ResolveLaserBloodEffectId(definition);
            // With meta rules, Blood must exist because the hit-resolution rule installed next is
            // built from its id; without meta rules no rule is installed and the runtime keeps its
            // own hit resolution.
            if (_weaponMetaProgressionRules != null)
            {
                if (!bloodEffectId.IsInitialized)
                {
                    throw new InvalidOperationException(
                        "Player Meta progression требует инициализированный Blood effect.");
                }

                _creatureRuntime.SetHitResolutionRule(
                    new PlayerBloodGuardHitResolutionRule(
                        _weaponMetaProgressionRules,
                        bloodEffectId));
            }
            // Runs after the runtime is built so restored Blood stacks above the effective cap are
            // cut back before the first step.
            ClampBloodToEffectiveMaximum();
            // The ranged sim resolves attack commits through this resolver against this player's
            // own runtime.
            IPlayerAttackCommitResolver attackCommitResolver = new PlayerAttackCommitResolver(_creatureRuntime);
            _rangedWeaponSim = new PlayerRangedWeaponSim(
                definition.RangedWeapon.AimCommitTiming,
                attackCommitResolver,
                rangedRunCardRules,
                attackRunCardRules);
            // Laser costs are resolved against the runtime using the Blood effect id found above.
            _laserWeaponSim = new PlayerLaserWeaponSim(
                definition.LaserWeapon,
                new PlayerLaserCostResolver(
                    _creatureRuntime,
                    bloodEffectId),
                attackRunCardRules);
            _dashAttackSim = new PlayerDashAttackSim(dashRunCardRules);
            _weaponRecoveryState = PlayerWeaponRecoveryState.Ready;

            // A new player faces right; the dash state and the initial aim are derived from this
            // facing.
            HorizontalFacing initialFacing = HorizontalFacing.Right;

            // Jump state starts from whether the first observation is grounded, dash starts with
            // the definition's raw air-dash count, and target horizontal speed starts at 0.
            _state = new PlayerState(
                id,
                CreateBodyState(initialBody),
                0.0f,
                initialFacing,
                PlayerJumpState.CreateInitial(initialBody.Contacts.IsGrounded),
                PlayerDashState.CreateInitial(
                    definition.Movement.Dash.AirDashCount,
                    initialFacing),
                AimState2D.FromFacing(initialFacing));
            // Gives _aimObservation a value built from the initial aim before the first fixed step
            // replaces it through the aim source.
            _aimObservation = new PlayerAimObservation(_state.Aim);
        }

        public PlayerDefinition Definition => _definition;

        public PlayerState State => _state;

        public CreatureAnchorLayout2D AnchorLayout => _anchorLayout;

        public CreatureFaction Faction => _creatureRuntime.Faction;

        public CreatureEffectiveStats EffectiveStats => _creatureRuntime.EffectiveStats;

        public CreatureCombatState CombatState => _creatureRuntime.CombatState;

        public PlayerLaserWeaponFrame LaserWeaponFrame => _laserWeaponSim.CurrentFrame;

        public PlayerRangedWeaponFrame RangedWeaponFrame => _rangedWeaponSim.CurrentFrame;

        public CreatureProgressionModifierSources ProgressionModifierSources
            => _creatureRuntime.ProgressionModifierSources;

        public int ActiveEffectCount => _creatureRuntime.ActiveEffectCount;

        public int ImpactEventCount => _creatureRuntime.ImpactEventCount;

        public CreatureImpactFrame ImpactFrame => _creatureRuntime.ImpactFrame;

        public bool ContainsEffect(CreatureEffectId id)
        {
            return _creatureRuntime.ContainsEffect(id);
        }

        public CreatureEffectInstance GetEffectAt(int index)
        {
            return _creatureRuntime.GetEffectAt(index);
        }

        public CreatureImpactEvent GetImpactEventAt(int index)
        {
            return _creatureRuntime.GetImpactEventAt(index);
        }

        /// <summary>
        /// Returns the raw dash definition without meta rules; otherwise copies it with only the
        /// cooldown passed through ResolveDashCooldown, keeping speed, duration and air-dash count.
        /// Recomputed on every call, so changes in the rules take effect immediately.
        /// </summary>
        private CreatureDashDefinition ResolveDashDefinition()
        {
            CreatureDashDefinition rawDefinition = _definition.Movement.Dash;
            if (_weaponMetaProgressionRules == null)
            {
                return rawDefinition;
            }

            float cooldown = _weaponMetaProgressionRules.ResolveDashCooldown(rawDefinition.Cooldown);
            return new CreatureDashDefinition(
                rawDefinition.Speed,
                rawDefinition.Duration,
                cooldown,
                rawDefinition.AirDashCount);
        }

        /// <summary>
        /// Replaces only the body part of the state; jump, dash, aim, facing and speed carry over.
        /// The next fixed step reads position, velocity and contacts from whatever body was
        /// accepted last.
        /// </summary>
        public void AcceptObservation(BodyObservation body)
        {
            _state = _state.WithBody(CreateBodyState(body));
        }

        /// <summary>
        /// Validation comes before any change, so an uninitialized layout throws and leaves both
        /// body and layout as they were; otherwise the body is applied first and then the layout.
        /// </summary>
        public void AcceptObservation(
            BodyObservation body,
            CreatureAnchorLayout2D anchorLayout)
        {
            if (!anchorLayout.IsInitialized)
            {
                throw new ArgumentException(
                    "Anchor layout игрока должен быть инициализирован.",
                    nameof(anchorLayout));
            }

            AcceptObservation(body);
            _anchorLayout = anchorLayout;
        }

        /// <summary>
        /// Queues a respawn for the next fixed step; uninitialized observations or ones for a
        /// different player id throw, and a second submission before that step overwrites the first
        /// position.
        /// </summary>
        internal void SubmitCheckpointRespawnObservation(
            PlayerCheckpointRespawnObservation observation)
        {
            if (!observation.IsInitialized)
            {
                throw new ArgumentException(
                    "Checkpoint observation должен быть инициализирован.",
                    nameof(observation));
            }

            if (observation.PlayerEntityId != _state.Id)
            {
                throw new InvalidOperationException(
                    "Checkpoint observation относится к другому игроку.");
            }

            _pendingCheckpointPosition = observation.CheckpointPosition;
            _hasPendingCheckpointRespawn = true;
        }

        /// <summary>
        /// The per-frame tick only validates its delta time; all simulation happens in the
        /// fixed-step methods.
        /// </summary>
        public void Tick(float deltaTime)
        {
            EnsureDeltaTime(deltaTime, nameof(deltaTime));
        }

        /// <summary>
        /// For callers that need no placement: any checkpoint placement request is discarded,
        /// although the respawn itself still resets movement state and returns a stopped intent.
        /// </summary>
        public MotionIntent FixedTick(float fixedDeltaTime)
        {
            BodyPlacementRequest ignoredPlacementRequest;
            return FixedTickCore(fixedDeltaTime, out ignoredPlacementRequest);
        }

        /// <summary>
        /// Runs one fixed step and packages its intent and placement request with the post-step
        /// runtime, weapon, combat and dash-attack frames, tagged with the caller's step id.
        /// </summary>
        internal CreatureSimulationFrame FixedTickFrame(
            float fixedDeltaTime,
            SimulationStepId simulationStepId)
        {
            MotionIntent motionIntent = FixedTickCore(
                fixedDeltaTime,
                out BodyPlacementRequest bodyPlacementRequest);
            return CreateSimulationFrame(simulationStepId, motionIntent, bodyPlacementRequest);
        }

        /// <summary>
        /// Snapshots the current state at call time; the combat frame is recomputed from current
        /// effective stats, and the placement request defaults to none.
        /// </summary>
        internal CreatureSimulationFrame CreateSimulationFrame(
            SimulationStepId simulationStepId,
            MotionIntent motionIntent,
            BodyPlacementRequest bodyPlacementRequest = default)
        {
            PlayerCombatFrame combatFrame = CreatePlayerCombatFrame();
            return new CreatureSimulationFrame(
                simulationStepId,
                _state.Id,
                _creatureRuntime.Faction,
                _creatureRuntime.LifecyclePhase,
                _state.Aim,
                motionIntent,
                _state.Body,
                _creatureRuntime.EffectiveStats,
                _creatureRuntime.CombatState,
                _creatureRuntime.HitReactionState,
                _creatureRuntime.ImpactFrame,
                _laserWeaponSim.CurrentFrame,
                _rangedWeaponSim.CurrentFrame,
                combatFrame,
                _dashAttackSim.CurrentFrame,
                bodyPlacementRequest);
        }

        /// <summary>
        /// One fixed step with four exits in priority order: not alive (weapons reset, stopped
        /// intent plus any velocity override), checkpoint respawn (weapons reset, stopped intent),
        /// velocity override or hit reaction (weapons tick but cannot start attacks), and the
        /// normal movement path.
        /// </summary>
        private MotionIntent FixedTickCore(
            float fixedDeltaTime,
            out BodyPlacementRequest bodyPlacementRequest)
        {
            EnsureDeltaTime(fixedDeltaTime, nameof(fixedDeltaTime));

            // The runtime advances first so the lifecycle phase, hit reaction, velocity override
            // and effective stats read below all reflect this step.
            _creatureRuntime.FixedTick(
                fixedDeltaTime,
                _state.Body.Contacts);
            // Resolved once, before the branches, from the runtime's just-updated stats.
            PlayerRangedWeaponEffectiveStats rangedWeaponStats = ResolveRangedWeaponStats();
            // Consumed even when the player is dead, so a respawn submitted while dead is dropped
            // rather than kept for later; the request is then left at default.
            bool respawnedAtCheckpoint = TryConsumeCheckpointRespawn(
                out bodyPlacementRequest);

            // Any phase other than Alive stops every weapon and clears recovery before building
            // the dead intent.
            if (_creatureRuntime.LifecyclePhase != CreatureLifecyclePhase.Alive)
            {
                _rangedWeaponSim.Reset();
                _dashAttackSim.Reset();
                _laserWeaponSim.Reset();
                _weaponRecoveryState = PlayerWeaponRecoveryState.Ready;
                return CreateDeadMotionIntent();
            }

            // The recovery timer only advances while alive, since the dead branch resets it to
            // Ready instead.
            _weaponRecoveryState = _weaponRecoveryState.Advance(fixedDeltaTime);
            // Aim refreshes before weapons tick so the mount point and aim direction use this
            // step's aim.
            UpdateAimState();
            // Read even on a respawn step, where the command then goes unused.
            PlayerInputCommand input = _inputSource.Read();
            // On the respawn step weapons reset and the target speed is 0; the placement request
            // set by TryConsumeCheckpointRespawn carries the new position to the caller.
            if (respawnedAtCheckpoint)
            {
                _rangedWeaponSim.Reset();
                _dashAttackSim.Reset();
                _laserWeaponSim.Reset();
                _weaponRecoveryState = PlayerWeaponRecoveryState.Ready;
                return CreateStoppedMotionIntent();
            }

            // Knockback path: the dash ends and the laser is interrupted, while both weapons still
            // tick so running states advance, but with canStartAttacks false no new attack begins.
            if (_creatureRuntime.HasVelocityOverride || _creatureRuntime.HitReactionState.IsActive)
            {
                _dashAttackSim.Reset();
                _laserWeaponSim.Interrupt();
                TickWeapons(
                    fixedDeltaTime,
                    new WeaponInputState(
                        input.PrimaryAttackPressed,
                        input.PrimaryAttackHeld,
                        input.PrimaryAttackReleased),
                    new WeaponInputState(
                        input.LaserAttackPressed,
                        input.LaserAttackHeld,
                        input.LaserAttackReleased),
                    canStartAttacks: false,
                    rangedWeaponStats);
                // Movement input is ignored here; the intent keeps the body's current horizontal
                // velocity and then takes any runtime velocity override.
                return CreateHitReactionMotionIntent(fixedDeltaTime);
            }

            // Normal path: both weapons may start attacks this step, each still subject to its own
            // gate inside TickWeapons.
            TickWeapons(
                fixedDeltaTime,
                new WeaponInputState(
                    input.PrimaryAttackPressed,
                    input.PrimaryAttackHeld,
                    input.PrimaryAttackReleased),
                new WeaponInputState(
                    input.LaserAttackPressed,
                    input.LaserAttackHeld,
                    input.LaserAttackReleased),
                canStartAttacks: true,
                rangedWeaponStats);
            // Read after the weapons ticked, so the laser's BlocksMobility reflects this step's
            // laser state for the dash and jump calculators.
            CreatureEffectiveStats effectiveStats = _creatureRuntime.EffectiveStats;
            PlayerLaserWeaponFrame laserWeaponFrame = _laserWeaponSim.CurrentFrame;
            CreatureDashDefinition dashDefinition = ResolveDashDefinition();
            // The dash is calculated first because its active flag suppresses both the platform
            // drop and the jump below; dash distance is scaled by the effective-stat multiplier.
            PlayerDashStep dashStep = PlayerDashCalculator.Calculate(
                _state,
                dashDefinition,
                input,
                fixedDeltaTime,
                effectiveStats.DashDistanceMultiplier,
                laserWeaponFrame.BlocksMobility);
            // The dash-attack sim sees the same step, so a dash that just became active can
            // produce dash-attack output this step.
            _dashAttackSim.FixedTick(
                _state.Id,
                dashStep,
                effectiveStats);

            // Decided before the jump so the same jump press that asks for a drop does not also
            // jump.
            bool oneWayPlatformDropRequested = IsOneWayPlatformDropRequested(
                _state,
                input,
                dashStep.IsActive);

            // Jumping is suppressed while dashing or dropping through a platform, and blocked when
            // the laser blocks mobility; air jumps come from the definition's AirJumpCount.
            PlayerJumpStep jumpStep = PlayerJumpCalculator.Calculate(
                _state,
                _definition.Movement,
                input,
                fixedDeltaTime,
                dashStep.IsActive || oneWayPlatformDropRequested,
                laserWeaponFrame.BlocksMobility,
                _definition.AirJumpCount);

            // Product of both weapons' multipliers, e.g. 0.5 from the ranged weapon and 0.8 from
            // the laser gives 0.4 of normal walking speed.
            float weaponMovementMultiplier = ResolveWeaponMovementMultiplier();

            MotionIntent preliminaryMovementIntent = PlayerMovementCalculator.Calculate(
                _state,
                _definition.Movement,
                input,
                weaponMovementMultiplier,
                effectiveStats.MovementSpeedMultiplier);

            // When a dash ends with an exit clamp, extra horizontal acceleration is applied so
            // leftover dash speed falls back toward the walking cap.
            if (dashStep.ExitSpeedClampRequested)
            {
                preliminaryMovementIntent = ApplyDashExitSpeedClamp(
                    preliminaryMovementIntent,
                    fixedDeltaTime,
                    effectiveStats.MovementSpeedMultiplier);
            }

            // While dashing, dash motion sets the horizontal motion and the jump, fall and
            // platform-drop layers are not applied; outside a dash those layers are added on top
            // of the walking intent.
            MotionIntent motionIntent = dashStep.IsActive
                ? preliminaryMovementIntent.WithDashMotion(
                    dashStep.HorizontalSpeed,
                    dashStep.Direction)
                : preliminaryMovementIntent
                    .WithVerticalMotion(
                        jumpStep.JumpRequested,
                        _definition.Movement.JumpSpeed,
                        jumpStep.JumpCutRequested,
                        _definition.Movement.JumpCutMultiplier,
                        jumpStep.AdditionalFallAcceleration,
                        jumpStep.MaximumFallSpeed)
                    .WithOneWayPlatformDrop(oneWayPlatformDropRequested);

            // State is committed only at the end, so every calculator above read the state from
            // the start of the step; target speed and facing are taken from the final intent.
            _state = _state
                .WithJump(jumpStep.State)
                .WithDash(dashStep.State)
                .WithMovement(
                    motionIntent.TargetHorizontalSpeed,
                    motionIntent.Facing);

            return motionIntent;
        }

        /// <summary>
        /// Worked example: MaximumHorizontalSpeed 8 with multiplier 1 gives a cap of 8; a body
        /// moving at -14 has speed 14 and overspeed 6; with dt 0.02 the acceleration is 300, used
        /// only if it exceeds the intent's own. A zero dt, which EnsureDeltaTime allows, returns
        /// early instead of dividing by zero, and a tiny dt that overflows to infinity is capped at
        /// float.MaxValue.
        /// </summary>
        private MotionIntent ApplyDashExitSpeedClamp(
            MotionIntent intent,
            float fixedDeltaTime,
            float movementSpeedMultiplier)
        {
            if (fixedDeltaTime <= 0.0f)
            {
                return intent;
            }

            float maximumSpeed = _definition.Movement.MaximumHorizontalSpeed * movementSpeedMultiplier;
            float currentSpeed = Math.Abs(_state.Body.LinearVelocity2D.X);
            float overspeed = currentSpeed - maximumSpeed;
            if (overspeed <= 0.0f)
            {
                return intent;
            }

            float acceleration = overspeed / fixedDeltaTime;
            if (float.IsPositiveInfinity(acceleration))
            {
                acceleration = float.MaxValue;
            }

            return intent.WithHorizontalAcceleration(Math.Max(
                intent.HorizontalAcceleration,
                acceleration));
        }

        /// <summary>
        /// The laser ticks first so the ranged gate can read the laser's updated
        /// BlocksPrimaryAttack; the laser gate reads the dash state from the previous step and the
        /// ranged frame from before this step's ranged tick.
        /// </summary>
        private void TickWeapons(
            float fixedDeltaTime,
            WeaponInputState primaryInput,
            WeaponInputState laserInput,
            bool canStartAttacks,
            PlayerRangedWeaponEffectiveStats rangedWeaponStats)
        {
            PlayerRangedWeaponFrame currentRangedFrame = _rangedWeaponSim.CurrentFrame;
            bool canStartLaserAttack = canStartAttacks
                && !_state.Dash.IsDashing
                && !_weaponRecoveryState.IsActive
                && currentRangedFrame.IsReady;
            TickLaserWeapon(
                fixedDeltaTime,
                laserInput,
                canStartLaserAttack);
            PlayerLaserWeaponFrame laserFrame = _laserWeaponSim.CurrentFrame;
            bool canStartRangedAttack = canStartAttacks
                && !_weaponRecoveryState.IsActive
                && !laserFrame.BlocksPrimaryAttack;
            TickRangedWeapon(
                fixedDeltaTime,
                primaryInput,
                canStartRangedAttack,
                rangedWeaponStats);
            PlayerRangedWeaponFrame rangedFrame = _rangedWeaponSim.CurrentFrame;
            // A shot this step with a positive recovery duration starts the shared recovery, which
            // blocks both weapons from starting attacks on the following steps.
            if (rangedFrame.HasShot)
            {
                TryStartWeaponRecovery(rangedFrame.RecoveryDuration);
            }
        }

        /// <summary>
        /// 0 when no dash run cards are present; otherwise the per-target Blood gain from those
        /// rules.
        /// </summary>
        internal int ResolveDashDirectBloodGain()
        {
            if (_dashRunCardRules == null)
            {
                return 0;
            }

            return _dashRunCardRules.ResolveDirectBloodGainPerTarget();
        }

        /// <summary>
        /// 0 without attack run cards; otherwise the Blood gained per kill from those rules.
        /// </summary>
        internal int ResolveKillDirectBloodGain()
        {
            if (_attackRunCardRules == null)
            {
                return 0;
            }

            return _attackRunCardRules.ResolveBloodGainOnKill();
        }

        /// <summary>
        /// Queues Blood as a runtime command instead of changing stacks directly; the cap is the
        /// smaller of the definition limit and the effective cap, e.g. 150 and 120 give 120.
        /// Non-positive counts, or a definition without a Blood effect, throw.
        /// </summary>
        internal void EnqueueDirectBloodGain(int stackCount)
        {
            if (stackCount <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(stackCount),
                    stackCount,
                    "Прямое получение Blood должно быть положительным.");
            }

            BloodCrystalEffectGrantDefinition bloodEffectGrant =
                _definition.RangedWeapon.BloodCrystalProfile.EffectGrant;
            if (!bloodEffectGrant.HasEffect)
            {
                throw new InvalidOperationException(
                    "Player definition не содержит Blood effect для direct gain.");
            }

            int effectiveMaximum = Math.Min(
                bloodEffectGrant.EffectDefinition.MaximumStacks,
                BloodMaximumStacks);
            EnqueueCreatureCommand(CreatureCommand.ApplyEffect(
                bloodEffectGrant.EffectDefinition,
                stackCount,
                effectiveMaximum));
        }

        /// <summary>
        /// A non-positive duration leaves the current recovery as it is; a positive one restarts
        /// recovery and replaces any time still remaining.
        /// </summary>
        private void TryStartWeaponRecovery(float recoveryDuration)
        {
            if (recoveryDuration <= 0.0f)
            {
                return;
            }

            _weaponRecoveryState = PlayerWeaponRecoveryState.Start(recoveryDuration);
        }

        internal void PrepareFixedTick()
        {
            _creatureRuntime.PrepareFixedTick();
        }

        internal void EnqueueCreatureCommand(CreatureCommand command)
        {
            _creatureRuntime.Enqueue(command);
        }

        internal void Heal(float amount)
        {
            _creatureRuntime.Heal(amount);
        }

        /// <summary>
        /// Combines the combat state, effective stats and the ranged weapon's maximum health damage
        /// multiplier into one multiplier, bundled with the current recovery state.
        /// </summary>
        private PlayerCombatFrame CreatePlayerCombatFrame()
        {
            PlayerRangedWeaponEffectiveStats rangedWeaponStats = ResolveRangedWeaponStats();
            float healthDamageMultiplier = PlayerHealthDamageMultiplierCalculator.Calculate(
                _creatureRuntime.CombatState,
                _creatureRuntime.EffectiveStats,
                rangedWeaponStats.MaximumHealthDamageMultiplier);
            return new PlayerCombatFrame(healthDamageMultiplier, _weaponRecoveryState);
        }

        /// <summary>
        /// Recomputed on every call from the runtime's current effective stats, so effects changed
        /// during the step show up in the next read.
        /// </summary>
        private PlayerRangedWeaponEffectiveStats ResolveRangedWeaponStats()
        {
            return PlayerRangedWeaponStatsResolver.Resolve(
                _definition.RangedWeapon,
                _creatureRuntime.EffectiveStats);
        }

        private float ResolveWeaponMovementMultiplier()
        {
            return _rangedWeaponSim.CurrentMovementMultiplier
                * _laserWeaponSim.CurrentMovementMultiplier;
        }

        private void TickRangedWeapon(
            float fixedDeltaTime,
            WeaponInputState input,
            bool canStartAttack,
            PlayerRangedWeaponEffectiveStats weaponStats)
        {
            // The mount point depends on body position and horizontal facing; with the initial
            // zero-offset layout it starts at the body root.
            WorldPosition2D weaponOrigin = _anchorLayout.ResolveWeaponMountPoint(
                _state.Body.Position2D,
                _state.Aim.HorizontalFacing);
            AimDirection2D aimDirection = ResolveRangedAimDirection(weaponOrigin);
            PlayerRangedWeaponTickContext context = new PlayerRangedWeaponTickContext(
                fixedDeltaTime,
                _state.Id,
                weaponOrigin,
                aimDirection,
                canStartAttack,
                input,
                weaponStats);
            _rangedWeaponSim.FixedTick(context);
        }

        private void TickLaserWeapon(
            float fixedDeltaTime,
            WeaponInputState input,
            bool canStartAttack)
        {
            WorldPosition2D weaponOrigin = _anchorLayout.ResolveWeaponMountPoint(
                _state.Body.Position2D,
                _state.Aim.HorizontalFacing);
            AimDirection2D aimDirection = ResolveRangedAimDirection(weaponOrigin);
            // Laser damage per tick is resolved fresh each step from the laser definition and
            // current effective stats.
            float damagePerTick = PlayerLaserWeaponStatsResolver.ResolveDamagePerTick(
                _definition.LaserWeapon,
                _creatureRuntime.EffectiveStats);
            PlayerLaserWeaponTickContext context = new PlayerLaserWeaponTickContext(
                fixedDeltaTime,
                _state.Id,
                weaponOrigin,
                aimDirection,
                canStartAttack,
                input,
                damagePerTick);
            _laserWeaponSim.FixedTick(context);
        }

        /// <summary>
        /// Aims from the weapon mount toward the observed world point, e.g. mount (2,1) and point
        /// (5,5) give delta (3,4). Falls back to the stored aim direction when there is no point,
        /// or when the point is within 1e-6 of the mount.
        /// </summary>
        private AimDirection2D ResolveRangedAimDirection(WorldPosition2D weaponOrigin)
        {
            if (!_aimObservation.IsInitialized || !_aimObservation.HasAimWorldPosition)
            {
                return _state.Aim.Direction;
            }

            WorldPosition2D aimWorldPosition = _aimObservation.AimWorldPosition;
            float deltaX = aimWorldPosition.X - weaponOrigin.X;
            float deltaY = aimWorldPosition.Y - weaponOrigin.Y;

            // Squared in double so large coordinate differences cannot overflow the way a float
            // product would.
            if ((double)deltaX * deltaX + (double)deltaY * deltaY <= MinimumAimDirectionSqrMagnitude)
            {
                return _state.Aim.Direction;
            }

            return new AimDirection2D(deltaX, deltaY);
        }

        /// <summary>
        /// The pending data is cleared before the life check, so one submission is consumed by
        /// exactly one step whether or not it results in a respawn.
        /// </summary>
        private bool TryConsumeCheckpointRespawn(out BodyPlacementRequest request)
        {
            request = default;
            if (!_hasPendingCheckpointRespawn)
            {
                return false;
            }

            WorldPosition2D checkpointPosition = _pendingCheckpointPosition;
            _pendingCheckpointPosition = default;
            _hasPendingCheckpointRespawn = false;

            if (!_creatureRuntime.CombatState.IsAlive)
            {
                return false;
            }

            ResetMovementAtCheckpoint(checkpointPosition);
            request = new BodyPlacementRequest(checkpointPosition);
            return true;
        }

        /// <summary>
        /// Places the body at the checkpoint with zero velocity and no contacts, target speed 0, a
        /// not-grounded jump state and a fresh dash state with the definition's raw air-dash count;
        /// facing and aim carry over.
        /// </summary>
        private void ResetMovementAtCheckpoint(WorldPosition2D checkpointPosition)
        {
            HorizontalFacing facing = _state.Facing;
            BodyState body = new BodyState(
                checkpointPosition,
                new LinearVelocity2D(0.0f, 0.0f),
                BodyContacts2D.None);
            _state = new PlayerState(
                _state.Id,
                body,
                0.0f,
                facing,
                PlayerJumpState.CreateInitial(false),
                PlayerDashState.CreateInitial(
                    _definition.Movement.Dash.AirDashCount,
                    facing),
                _state.Aim);
        }

        /// <summary>
        /// Stops dash and jump first; a runtime velocity override can then still move the body
        /// after death.
        /// </summary>
        private MotionIntent CreateDeadMotionIntent()
        {
            StopTransientActionsAfterDeath();
            MotionIntent intent = CreateStoppedMotionIntent();
            return ApplyCreatureVelocityOverride(intent);
        }

        /// <summary>
        /// The dash ends, but its cooldown and remaining air dashes are kept; the jump state resets
        /// from current grounding, and the target speed becomes 0.
        /// </summary>
        private void StopTransientActionsAfterDeath()
        {
            PlayerDashState currentDash = _state.Dash;
            PlayerDashState stoppedDash = new PlayerDashState(
                false,
                0.0f,
                currentDash.CooldownRemaining,
                currentDash.RemainingAirDashes,
                _state.Facing,
                false);
            _state = _state
                .WithJump(PlayerJumpState.CreateInitial(_state.Body.Contacts.IsGrounded))
                .WithDash(stoppedDash)
                .WithMovement(0.0f, _state.Facing);
        }

        /// <summary>
        /// Target horizontal speed 0 using the definition's horizontal acceleration, keeping the
        /// current facing.
        /// </summary>
        private MotionIntent CreateStoppedMotionIntent()
        {
            return new MotionIntent(
                _state.Id,
                0.0f,
                _definition.HorizontalAcceleration,
                false,
                0.0f,
                _state.Facing);
        }

        /// <summary>
        /// All four must hold: no active dash, jump pressed, MoveY at or below -0.5, and standing
        /// on a one-way platform.
        /// </summary>
        private static bool IsOneWayPlatformDropRequested(
            PlayerState state,
            PlayerInputCommand command,
            bool isDashActive)
        {
            return !isDashActive
                && command.JumpPressed
                && command.MoveY <= OneWayPlatformDropInputThreshold
                && state.Body.Contacts.IsGroundedOnOneWayPlatform;
        }

        private static BodyState CreateBodyState(BodyObservation observation)
        {
            return new BodyState(
                observation.Position2D,
                observation.LinearVelocity2D,
                observation.Contacts);
        }

        /// <summary>
        /// Zero is accepted; NaN, either infinity, or a negative value throws.
        /// </summary>
        private static void EnsureDeltaTime(float deltaTime, string parameterName)
        {
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime < 0.0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Delta time должен быть конечным и неотрицательным.");
            }
        }

        /// <summary>
        /// The aim source gets the body position and the previous aim; an uninitialized result
        /// throws, otherwise both the full observation and its aim state are stored.
        /// </summary>
        private void UpdateAimState()
        {
            PlayerAimObservation observation = _aimSource.Read(_state.Body.Position2D, _state.Aim);

            if (!observation.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Источник прицеливания вернул неинициализированное наблюдение.");
            }

            _aimObservation = observation;
            _state = _state.WithAim(observation.AimState);
        }

        /// <summary>
        /// Holds the body's current horizontal velocity as the target instead of input speed and
        /// passes the definition's maximum fall speed, then lets any runtime velocity override
        /// replace the motion.
        /// </summary>
        private MotionIntent CreateHitReactionMotionIntent(float fixedDeltaTime)
        {
            UpdateTransientActionsDuringHitReaction(fixedDeltaTime);

            LinearVelocity2D velocity = _state.Body.LinearVelocity2D;
            MotionIntent intent = new MotionIntent(
                _state.Id,
                velocity.X,
                0.0f,
                false,
                0.0f,
                false,
                1.0f,
                0.0f,
                _definition.Movement.MaximumFallSpeed,
                false,
                false,
                _state.Facing);

            return ApplyCreatureVelocityOverride(intent);
        }

        /// <summary>
        /// A dash cut short by the hit starts the full cooldown, after meta scaling; otherwise the
        /// remaining cooldown keeps counting down and stops at 0, e.g. 0.3 with dt 0.02 becomes
        /// 0.28, while 0.01 becomes 0.
        /// </summary>
        private void UpdateTransientActionsDuringHitReaction(float fixedDeltaTime)
        {
            PlayerDashState currentDash = _state.Dash;
            CreatureDashDefinition dashDefinition = ResolveDashDefinition();
            float cooldownRemaining = currentDash.IsDashing
                ? dashDefinition.Cooldown
                : Math.Max(0.0f, currentDash.CooldownRemaining - fixedDeltaTime);
            PlayerDashState stoppedDash = new PlayerDashState(
                false,
                0.0f,
                cooldownRemaining,
                currentDash.RemainingAirDashes,
                _state.Facing,
                false);
            _state = _state
                .WithJump(PlayerJumpState.CreateInitial(_state.Body.Contacts.IsGrounded))
                .WithDash(stoppedDash)
                .WithMovement(0.0f, _state.Facing);
        }

        /// <summary>
        /// Leaves the intent unchanged without an override; the trajectory flag is set only while
        /// an active hit reaction has a trajectory.
        /// </summary>
        private MotionIntent ApplyCreatureVelocityOverride(MotionIntent intent)
        {
            if (!_creatureRuntime.HasVelocityOverride)
            {
                return intent;
            }

            bool usesHitTrajectory = _creatureRuntime.HitReactionState.IsActive
                && _creatureRuntime.HitReactionState.HasTrajectory;
            return intent.WithVelocityOverride(
                _creatureRuntime.VelocityOverride,
                usesHitTrajectory);
        }

        /// <summary>
        /// Default id when the ranged weapon grants no Blood effect; the constructor checks
        /// IsInitialized on it before relying on it.
        /// </summary>
        private static CreatureEffectId ResolveLaserBloodEffectId(PlayerDefinition definition)
        {
            BloodCrystalEffectGrantDefinition effectGrant =
                definition.RangedWeapon.BloodCrystalProfile.EffectGrant;
            return effectGrant.HasEffect
                ? effectGrant.EffectDefinition.Id
                : default;
        }

        /// <summary>
        /// Fills a caller-owned buffer with the runtime's persistent effects, the same snapshot
        /// type the restoring constructors accept.
        /// </summary>
        public void FillPersistentEffectSnapshotBuffer(
            List<CreatureEffectInstanceSnapshot> buffer)
        {
            _creatureRuntime.FillPersistentEffectSnapshotBuffer(buffer);
        }

        /// <summary>
        /// Both offsets are zero, so the weapon mount resolves at the body root until an
        /// initialized layout arrives through AcceptObservation.
        /// </summary>
        private static CreatureAnchorLayout2D CreateRootCenteredAnchorLayout()
        {
            return new CreatureAnchorLayout2D(
                new WorldOffset2D(0.0f, 0.0f),
                new WorldOffset2D(0.0f, 0.0f));
        }
    }
}
