/*
 * Simulates a player laser as a fixed-step state machine cycling Ready, Preparing, Active,
 * Cooldown and back to Ready. Every `FixedTick` clears the per-tick damage snapshot and geometry,
 * runs the handler for the current phase, and returns a frame built from the resulting state.
 * Costs are paid through the cost resolver once when a burst starts and again on each damage tick.
 * A failed payment sends the weapon to Cooldown. Optional run-card rules, which may be null,
 * adjust costs, damage, applied effect, range and whether the burst length is capped.
 */
using System;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Weapons.EnemyMelee;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Непрерывное луч-оружие игрока: подготовка, активное наведение, damage ticks и остывание.
    /// Слой намеренно не знает о Unity.
    /// </summary>
    public sealed class PlayerLaserWeaponSim
    {
        /// <summary>
        /// Passed as the last argument of every `TrySpendBloodThenHealth` call.
        /// </summary>
        private const float MinimumRemainingHealth = 1f;
        /// <summary>
        /// A timer at or below this counts as expired, so float residue left by repeated
        /// subtraction does not add an extra tick.
        /// </summary>
        private const float ExpirationEpsilon = 0.0001f;

        private readonly PlayerLaserWeaponDefinition _definition;
        private readonly IPlayerLaserCostResolver _costResolver;
        private readonly PlayerAttackRunCardRules _runCardRules;
        private PlayerLaserWeaponPhase _phase;
        private PlayerLaserAimState _aimState;
        private float _preparationRemaining;
        private float _activeElapsed;
        /// <summary>
        /// Countdown to the next damage tick; setting it to 0 on entering Active makes the first
        /// Active tick emit damage immediately.
        /// </summary>
        private float _damageTickRemaining;
        private float _cooldownRemaining;
        /// <summary>
        /// Not cleared by `Reset`, so attack ids stay distinct across bursts; it starts at 0, which
        /// makes the first id use 1.
        /// </summary>
        private ulong _attackSequence;
        private PlayerLaserCapsuleGeometry _currentGeometry;
        /// <summary>
        /// Cleared at the start of each `FixedTick`, so a frame carries a damage tick only on the
        /// tick it was emitted.
        /// </summary>
        private PlayerLaserDamageTickSnapshot _currentDamageTick;

        /// <summary>
        /// Without run-card rules, every cost, damage and range value comes straight from the
        /// definition.
        /// </summary>
        internal PlayerLaserWeaponSim(PlayerLaserWeaponDefinition definition, IPlayerLaserCostResolver costResolver)
            : this(definition, costResolver, null)
        {
        }

        internal PlayerLaserWeaponSim(
            PlayerLaserWeaponDefinition definition,
            IPlayerLaserCostResolver costResolver,
            PlayerAttackRunCardRules runCardRules)
        {
            if (!definition.IsInitialized)
            {
                throw new ArgumentException("Laser definition должен быть инициализирован.", nameof(definition));
            }

            _definition = definition;
            _costResolver = costResolver ?? throw new ArgumentNullException(nameof(costResolver));
            _runCardRules = runCardRules;
            // Leaves the weapon in Ready, aimed right, with no geometry.
            Reset();
        }

        /// <summary>
        /// Builds a frame from the current state without advancing time; the damage snapshot is
        /// still the one from the last `FixedTick`.
        /// </summary>
        public PlayerLaserWeaponFrame CurrentFrame => CreateFrame();

        public float CurrentMovementMultiplier
        {
            get
            {
                return _phase == PlayerLaserWeaponPhase.Preparing
                    || _phase == PlayerLaserWeaponPhase.Active
                    ? _definition.ActiveMovementMultiplier
                    : 1f;
            }
        }

        public float CurrentGameplayTimeScaleMultiplier
        {
            get
            {
                return _phase == PlayerLaserWeaponPhase.Preparing
                    || _phase == PlayerLaserWeaponPhase.Active
                    ? _definition.ActiveTimeScaleMultiplier
                    : 1f;
            }
        }

        /// <summary>
        /// Uses the enter duration while Preparing or Active and the exit duration otherwise,
        /// matching the multiplier switch above.
        /// </summary>
        public float CurrentGameplayTimeScaleTransitionDuration
        {
            get
            {
                return _phase == PlayerLaserWeaponPhase.Preparing
                    || _phase == PlayerLaserWeaponPhase.Active
                    ? _definition.TimeScaleEnterDuration
                    : _definition.TimeScaleExitDuration;
            }
        }

        public PlayerLaserWeaponFrame FixedTick(PlayerLaserWeaponTickContext context)
        {
            // Clearing happens before the phase handlers, which set these again only when this
            // tick produces geometry or damage.
            _currentDamageTick = default;
            _currentGeometry = PlayerLaserCapsuleGeometry.None;

            switch (_phase)
            {
                case PlayerLaserWeaponPhase.Ready:
                    TickReady(context);
                    break;
                case PlayerLaserWeaponPhase.Preparing:
                    TickPreparing(context);
                    break;
                case PlayerLaserWeaponPhase.Active:
                    TickActive(context);
                    break;
                case PlayerLaserWeaponPhase.Cooldown:
                    TickCooldown(context.FixedDeltaTime);
                    break;
                default:
                    throw new InvalidOperationException(
                        "Фаза лазерного оружия не поддерживается.");
            }

            return CreateFrame();
        }

        /// <summary>
        /// Does not touch `_attackSequence`; only phase, aim, timers and snapshots return to their
        /// starting values.
        /// </summary>
        public void Reset()
        {
            _phase = PlayerLaserWeaponPhase.Ready;
            _aimState = PlayerLaserAimState.Snap(AimDirection2D.Right);
            _preparationRemaining = 0f;
            _activeElapsed = 0f;
            _damageTickRemaining = 0f;
            _cooldownRemaining = 0f;
            _currentGeometry = PlayerLaserCapsuleGeometry.None;
            _currentDamageTick = default;
        }

        /// <summary>
        /// Interrupting Preparing returns straight to Ready because no cost has been paid yet.
        /// Interrupting Active goes to Cooldown. Ready and Cooldown are left unchanged.
        /// </summary>
        public void Interrupt()
        {
            if (_phase == PlayerLaserWeaponPhase.Preparing)
            {
                EnterReady();
                return;
            }

            if (_phase == PlayerLaserWeaponPhase.Active)
            {
                EnterCooldown();
            }
        }

        private void TickReady(PlayerLaserWeaponTickContext context)
        {
            // Aim snaps on every Ready tick, so an attack starts facing the current target
            // direction.
            _aimState = PlayerLaserAimState.Snap(context.TargetAimDirection);
            if (!context.CanStartAttack || !context.Input.RequestsAttack)
            {
                return;
            }

            // A preparation time at or below the epsilon skips Preparing, and the burst tries to
            // start on this same tick.
            if (_definition.PreparationDuration > ExpirationEpsilon)
            {
                _phase = PlayerLaserWeaponPhase.Preparing;
                _preparationRemaining = _definition.PreparationDuration;
                UpdateGeometry(context.AttackOrigin);
                return;
            }

            TryBeginActive(context);
        }

        private void TickPreparing(PlayerLaserWeaponTickContext context)
        {
            _aimState = PlayerLaserAimState.Snap(context.TargetAimDirection);
            UpdateGeometry(context.AttackOrigin);

            // Releasing input during Preparing cancels to Ready with no cooldown and no cost.
            if (!context.Input.RequestsAttack)
            {
                EnterReady();
                return;
            }

            // With a preparation time of 0.3 and a delta of 0.02, the remaining time reaches about
            // 0 after roughly 15 ticks, and the burst starts on that tick.
            _preparationRemaining = Math.Max(
                0f,
                _preparationRemaining - context.FixedDeltaTime);
            if (_preparationRemaining > ExpirationEpsilon)
            {
                return;
            }

            TryBeginActive(context);
        }

        private void TryBeginActive(PlayerLaserWeaponTickContext context)
        {
            // Only the startup health cost goes through meta-progression; the startup blood cost
            // is `BloodStacksPerTick` unmodified.
            float startupHealthCost = _runCardRules != null
                ? _runCardRules.WeaponMetaProgressionRules.ResolveLaserHealthCost(_definition.StartupHealthCost)
                : _definition.StartupHealthCost;
            int startupBloodCost = _definition.BloodStacksPerTick;
            // Failing to pay goes to Cooldown rather than Ready, so a retry waits
            // `CooldownDuration`.
            if (!_costResolver.TrySpendBloodThenHealth(
                    startupHealthCost,
                    startupBloodCost,
                    MinimumRemainingHealth))
            {
                EnterCooldown();
                return;
            }

            _phase = PlayerLaserWeaponPhase.Active;
            _aimState = PlayerLaserAimState.Snap(context.TargetAimDirection);
            _activeElapsed = 0f;
            _damageTickRemaining = 0f;
            UpdateGeometry(context.AttackOrigin);
        }

        private void TickActive(PlayerLaserWeaponTickContext context)
        {
            // In Active the aim turns gradually under speed, acceleration and deceleration limits,
            // unlike the instant snap in the other phases.
            _aimState = PlayerLaserAimCalculator.Calculate(
                _aimState,
                context.TargetAimDirection,
                _definition.MaximumTurnSpeed,
                _definition.TurnAcceleration,
                _definition.TurnDeceleration,
                context.FixedDeltaTime);
            // Geometry is refreshed before any damage tick, so the snapshot uses this tick's aim.
            UpdateGeometry(context.AttackOrigin);

            _damageTickRemaining = Math.Max(0f, _damageTickRemaining - context.FixedDeltaTime);

            // If a tick is due and payment fails, `TryEmitDamageTick` has already entered
            // Cooldown; returning skips the elapsed-time accounting.
            if (_damageTickRemaining <= ExpirationEpsilon
                && !TryEmitDamageTick(context.OwnerEntityId, context.DamagePerTick))
            {
                return;
            }

            // With `MaximumBurstDuration` 1.0 and a delta of 0.02, Cooldown begins around the 50th
            // Active tick; float accumulation can shift this by one.
            _activeElapsed += context.FixedDeltaTime;
            if (!(_runCardRules != null && _runCardRules.IsLaserBurstUnlimited())
                && _activeElapsed >= _definition.MaximumBurstDuration)
            {
                EnterCooldown();
                return;
            }

            // Releasing input before `MinimumBurstDuration` does not stop the beam; it keeps
            // firing until the minimum has elapsed.
            if (_activeElapsed >= _definition.MinimumBurstDuration
                && !context.Input.RequestsAttack)
            {
                EnterCooldown();
            }
        }

        /// <summary>
        /// Pays the per-tick cost first, and emits a payload only if the payment succeeds. Returns
        /// false after switching to Cooldown.
        /// </summary>
        private bool TryEmitDamageTick(EntityId ownerEntityId, float damagePerTick)
        {
            float healthCost = _runCardRules != null
                ? _runCardRules.WeaponMetaProgressionRules.ResolveLaserHealthCost(_definition.HealthCostPerTick)
                : _definition.HealthCostPerTick;
            int bloodCost = _runCardRules != null
                ? _runCardRules.WeaponMetaProgressionRules.ResolveLaserBloodCost(_definition.BloodStacksPerTick)
                : _definition.BloodStacksPerTick;
            if (!_costResolver.TrySpendBloodThenHealth(
                    healthCost,
                    bloodCost,
                    MinimumRemainingHealth))
            {
                EnterCooldown();
                return false;
            }

            // Each damage tick gets a new id from the owner, the Laser channel and the next
            // sequence number.
            CreatureAttackId attackId = CreatureAttackId.FromSourceChannelSequence(
                ownerEntityId,
                CreatureAttackChannel.Laser,
                GetNextAttackSequence());
            // Damage passes through two resolvers in order: meta-progression first, then the
            // run-card per-tick rule.
            float baseDamage = _runCardRules != null
                ? _runCardRules.WeaponMetaProgressionRules.ResolveLaserDamage(damagePerTick)
                : damagePerTick;
            float appliedDamage = _runCardRules != null
                ? _runCardRules.ResolveLaserDamagePerTick(baseDamage)
                : baseDamage;
            Effects.CreatureEffectDefinition appliedEffect = _runCardRules != null
                ? _runCardRules.ResolveLaserAppliedEffect()
                : null;
            var payload = new CreatureAttackPayload(
                attackId,
                ownerEntityId,
                CreatureFaction.Player,
                appliedDamage,
                _definition.BaseKnockbackVelocity,
                hitStunDuration: 0f,
                bloodCrystalDrop: default,
                damagePolicy: CreatureDamagePolicy.Standard,
                appliedEffect: appliedEffect);
            // Pairs the payload with the geometry computed earlier this tick.
            _currentDamageTick = new PlayerLaserDamageTickSnapshot(
                payload,
                _currentGeometry);
            // With `TickInterval` 0.1 and a delta of 0.02, the next tick is emitted five fixed
            // steps later.
            _damageTickRemaining = _definition.TickInterval;
            return true;
        }

        /// <summary>
        /// Builds a capsule from the origin along the current aim; its length may be changed by
        /// run-card rules, and its thickness comes from the definition.
        /// </summary>
        private void UpdateGeometry(Core.Space.WorldPosition2D origin)
        {
            float maxDistance = _runCardRules != null
                ? _runCardRules.ResolveLaserMaxDistance(_definition.MaxDistance)
                : _definition.MaxDistance;
            _currentGeometry = new PlayerLaserCapsuleGeometry(
                origin,
                _aimState.Direction,
                maxDistance,
                _definition.CapsuleThickness);
        }

        private void TickCooldown(float fixedDeltaTime)
        {
            _cooldownRemaining = Math.Max(0f, _cooldownRemaining - fixedDeltaTime);
            if (_cooldownRemaining <= ExpirationEpsilon)
            {
                EnterReady();
            }
        }

        /// <summary>
        /// Leaves the aim state and the damage snapshot untouched.
        /// </summary>
        private void EnterReady()
        {
            _phase = PlayerLaserWeaponPhase.Ready;
            _preparationRemaining = 0f;
            _activeElapsed = 0f;
            _damageTickRemaining = 0f;
            _cooldownRemaining = 0f;
            _currentGeometry = PlayerLaserCapsuleGeometry.None;
        }

        /// <summary>
        /// A cooldown duration at or below the epsilon falls straight through to Ready within this
        /// call.
        /// </summary>
        private void EnterCooldown()
        {
            _phase = PlayerLaserWeaponPhase.Cooldown;
            _preparationRemaining = 0f;
            _activeElapsed = 0f;
            _damageTickRemaining = 0f;
            _cooldownRemaining = _definition.CooldownDuration;
            _currentGeometry = PlayerLaserCapsuleGeometry.None;

            if (_cooldownRemaining <= ExpirationEpsilon)
            {
                EnterReady();
            }
        }

        /// <summary>
        /// Increments before returning and throws at `ulong.MaxValue` instead of wrapping back to a
        /// reused id.
        /// </summary>
        private ulong GetNextAttackSequence()
        {
            if (_attackSequence == ulong.MaxValue)
            {
                throw new InvalidOperationException(
                    "Laser attack sequence исчерпан.");
            }

            _attackSequence++;
            return _attackSequence;
        }

        private PlayerLaserWeaponFrame CreateFrame()
        {
            ResolvePhaseTiming(
                out float phaseDuration,
                out float phaseRemaining);
            return new PlayerLaserWeaponFrame(
                _phase,
                _aimState.Direction,
                _currentGeometry,
                _currentDamageTick,
                _preparationRemaining,
                _activeElapsed,
                _cooldownRemaining,
                CurrentMovementMultiplier,
                CurrentGameplayTimeScaleMultiplier,
                CurrentGameplayTimeScaleTransitionDuration,
                phaseDuration,
                phaseRemaining);
        }

        /// <summary>
        /// An unlimited burst reports 0 for both values, since no end time exists; Ready also
        /// reports 0 for both.
        /// </summary>
        private void ResolvePhaseTiming(
            out float phaseDuration,
            out float phaseRemaining)
        {
            switch (_phase)
            {
                case PlayerLaserWeaponPhase.Preparing:
                    phaseDuration = _definition.PreparationDuration;
                    phaseRemaining = _preparationRemaining;
                    return;
                case PlayerLaserWeaponPhase.Active:
                    if (_runCardRules != null && _runCardRules.IsLaserBurstUnlimited())
                    {
                        phaseDuration = 0f;
                        phaseRemaining = 0f;
                        return;
                    }

                    phaseDuration = _definition.MaximumBurstDuration;
                    phaseRemaining = Math.Max(
                        0f,
                        _definition.MaximumBurstDuration - _activeElapsed);
                    return;
                case PlayerLaserWeaponPhase.Cooldown:
                    phaseDuration = _definition.CooldownDuration;
                    phaseRemaining = _cooldownRemaining;
                    return;
                default:
                    phaseDuration = 0f;
                    phaseRemaining = 0f;
                    return;
            }
        }
    }
}
