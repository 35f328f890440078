using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies;
using Raid.Gameplay.Enemies.Controllers;
using Raid.Gameplay.Enemies.Movement;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Space;
using Raid.Gameplay.Weapons.EnemyRanged;

namespace Raid.Gameplay.Enemies.Ranged
{
    /// <summary>
    /// Базовый контроллер наземного enemy, который использует дальнюю атаку в детерминированной
    /// фиксированной симуляции.
    /// </summary>
    public class RangedEnemySimulationController : IEnemySimulationController
    {
        /// <summary>
        /// Below this magnitude of X the aim counts as vertical and facing falls back, so a
        /// near-vertical shot does not flip the body.
        /// </summary>
        private const float AimHorizontalDeadZone = 0.0001f;
        /// <summary>
        /// Distances at or under this give no usable direction; TryCreateAimDirection then reports
        /// no aim rather than build a zero vector.
        /// </summary>
        private const float MinimumAimDistance = 0.000001f;

        private readonly EntityId _ownerId;
        private readonly CreatureMovementDefinition _movementDefinition;
        private readonly EnemyRangedAiDefinition _aiDefinition;
        private readonly EnemyRangedWeaponDefinition _weaponDefinition;
        private readonly IEnemyRangedWeaponCycle _weaponSim;

        /// <summary>
        /// Replaced wholesale each step from the AI result; never mutated in place.
        /// </summary>
        private EnemyRangedAiState _aiState;

        /// <summary>
        /// Разрешает AI сопровождать цель без прямой видимости.
        /// </summary>
        protected virtual bool CanTrackTargetWithoutLineOfSight => false;

        /// <summary>
        /// Создаёт контроллер дальнего enemy из внутренних definitions владельца.
        ///
        /// <para><b>Зачем:</b> конкретному enemy достаточно передать свои данные; он не должен
        /// знать, как собирается таймер патронов, разброс и состояние оружия.</para>
        /// </summary>
        public RangedEnemySimulationController(
            EntityId ownerId,
            WorldPosition2D initialPosition,
            CreatureMovementDefinition movementDefinition,
            EnemyRangedAiDefinition aiDefinition,
            EnemyRangedWeaponDefinition weaponDefinition)
            : this(
                ownerId,
                initialPosition,
                movementDefinition,
                aiDefinition,
                weaponDefinition,
                CreateWeaponSim(weaponDefinition))
        {
        }

        /// <summary>
        /// Создаёт контроллер с явным внутренним weapon cycle.
        ///
        /// <para><b>Зачем:</b> reload/магазин/разброс/cadence можно заменить отдельно от движения,
        /// таргетинга и создания domain-команд.</para>
        /// </summary>
        protected RangedEnemySimulationController(
            EntityId ownerId,
            WorldPosition2D initialPosition,
            CreatureMovementDefinition movementDefinition,
            EnemyRangedAiDefinition aiDefinition,
            EnemyRangedWeaponDefinition weaponDefinition,
            IEnemyRangedWeaponCycle weaponSim)
        {
            // Checks repeat here because derived controllers may pass their own weapon cycle and
            // skip CreateWeaponSim.
            if (!ownerId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор владельца должен быть инициализирован.",
                    nameof(ownerId));
            }

            if (!movementDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Movement definition должен быть инициализирован.",
                    nameof(movementDefinition));
            }

            if (!aiDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "AI definition должен быть инициализирован.",
                    nameof(aiDefinition));
            }

            if (!weaponDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Weapon definition должен быть инициализирован.",
                    nameof(weaponDefinition));
            }

            _ownerId = ownerId;
            _movementDefinition = movementDefinition;
            _aiDefinition = aiDefinition;
            _weaponDefinition = weaponDefinition;
            _weaponSim = weaponSim ?? throw new ArgumentNullException(nameof(weaponSim));

            // Внутреннее состояние AI создаётся контроллером, чтобы внешнему коду не передавали
            // полу-инициализированные боевые решения.
            _aiState = EnemyRangedAi.CreateInitialState(
                aiDefinition,
                initialPosition,
                ownerId.Value);
        }

        /// <summary>
        /// Обновляет AI и оружие и возвращает желаемое движение.
        /// </summary>
        public virtual MotionIntent FixedTick(
            EnemySimulationControllerContext context)
        {
            // Must run before anything reads context, so a mismatched entity throws before the
            // weapon or AI state changes.
            EnsureOwner(context.State.Id);
            var stats = EnemyRangedWeaponStatsResolver.Resolve(_weaponDefinition, context.EffectiveStats);

            // Both observations are resolved before the lifecycle check so every branch below sees
            // the same fallback values.
            var targetingObservation = ResolveTargetingObservation(context);
            var lineOfFireObservation = ResolveLineOfFireObservation(context);

            // A creature that is not alive drops any pending reload, magazine or burst progress
            // and gets no AI decision this step.
            if (context.LifecyclePhase != CreatureLifecyclePhase.Alive)
            {
                _weaponSim.Reset();
                return CreateUncontrolledMotionIntent(context, context.State.Facing);
            }

            // The AI state is not advanced here, so its timers pause for the length of the hit
            // reaction.
            if (context.HasHitReaction)
            {
                // Во время реакции на попадание AI не принимает решений, а оружие тикает
                // без начала новой атаки.
                TickWeapon(context, targetingObservation, lineOfFireObservation, canStartAttack: false, attackRequested: false, stats);
                // Facing is read after the tick so a shot released during the reaction still turns
                // the body.
                var reactionFacing = ResolveWeaponFacing(_weaponSim.CurrentFrame, context.State.Facing);
                return CreateUncontrolledMotionIntent(context, reactionFacing);
            }

            // Snapshot taken before TickWeapon; the AI and the attack gate both judge readiness
            // from the state at step start, not after this step's shot.
            var initialWeaponFrame = _weaponSim.CurrentFrame;

            // Оружие должно быть обновлено однажды в шаге. Его сначала читают только затем,
            // чтобы AI видел фактическую готовность, но запись в состояние оружия происходит ниже.
            var aiStep = EnemyRangedAi.FixedTick(
                _aiDefinition,
                _aiState,
                CreateAiContext(context, targetingObservation, stats, initialWeaponFrame.IsReloading));

            // Stored before the weapon tick so a throw there cannot leave the AI a step behind.
            _aiState = aiStep.State;

            // Uses the pre-tick frame on purpose: deciding from the post-tick frame would let one
            // step both fire and see itself as ready again.
            var canStartAttack =
                CanStartAttack(context, lineOfFireObservation, initialWeaponFrame, stats);

            TickWeapon(
                context,
                targetingObservation,
                lineOfFireObservation,
                canStartAttack,
                aiStep.ControlIntent.AttackRequested,
                stats);

            // Созданный в этом же тике патрон должен отразиться на взгляде и визуале, чтобы
            // CurrentFrame и только что прочитанный кадр не расходились внутри одного Step.
            var weaponFacing = ResolveWeaponFacing(_weaponSim.CurrentFrame, aiStep.ControlIntent.Facing);

            // The weapon's movement multiplier is read after the tick, so slowdown from an attack
            // begun this step applies at once.
            return EnemyGroundMovementCalculator.Calculate(
                context.State,
                _movementDefinition,
                aiStep.ControlIntent.MoveX,
                weaponFacing,
                context.GroundSupport,
                _weaponSim.CurrentMovementMultiplier,
                context.EffectiveStats.MovementSpeedMultiplier);
        }

        /// <summary>
        /// Формирует весь снимок симуляционного кадра, включая movement intent.
        /// </summary>
        public virtual CreatureSimulationFrame CreateSimulationFrame(
            EnemySimulationFrameContext context)
        {
            // Aim is rebuilt from the current weapon frame; facing passed in is only the fallback
            // when no snapshot or shot exists.
            return new CreatureSimulationFrame(
                context.SimulationStepId,
                context.State.Id,
                CreatureFaction.Enemy,
                context.LifecyclePhase,
                CreateAimState(context.State.Facing),
                context.MotionIntent,
                context.State.Body,
                context.EffectiveStats,
                context.CombatState,
                context.HitReactionState,
                context.ImpactFrame,
                _weaponSim.CurrentFrame,
                context.BodyPlacementRequest);
        }

        /// <summary>
        /// Собирает AI-контекст без доступа к боевым полям World.
        /// </summary>
        private EnemyRangedAiContext CreateAiContext(
            EnemySimulationControllerContext context,
            EnemyTargetingObservation targetingObservation,
            EnemyRangedWeaponEffectiveStats weaponStats,
            bool isWeaponReloading)
        {
            // Subclasses that enable tracking without line of sight still need line of fire to
            // actually start an attack.
            var hasTargetVisibility = context.HasLineOfSight || CanTrackTargetWithoutLineOfSight;

            return new EnemyRangedAiContext(
                context.FixedDeltaTime,
                context.State.Body.Position2D,
                context.State.Body.Contacts.IsGrounded,
                context.State.Body.LinearVelocity2D.X,
                context.State.Facing,
                context.Target,
                hasTargetVisibility,
                targetingObservation,
                isWeaponReloading,
                weaponStats.MaxDistance,
                _aiDefinition.PreferredDistancePercent,
                _aiDefinition.RetreatDistancePercent);
        }

        /// <summary>
        /// Проверяет готовность оружия, дальность и линию огня.
        /// </summary>
        protected virtual bool CanStartAttack(
            EnemySimulationControllerContext context,
            EnemyTargetingObservation lineOfFireObservation,
            EnemyRangedWeaponFrame weaponFrame,
            EnemyRangedWeaponEffectiveStats weaponStats)
        {
            // The negated comparison lets a NaN distance pass the range check; the final aim test
            // still rejects a zero-length offset.
            return weaponFrame.IsReady
                && context.Target.IsInitialized
                && context.HasLineOfFire
                && lineOfFireObservation.IsInitialized
                && lineOfFireObservation.HasAbsolutePoints
                && !(lineOfFireObservation.Distance > weaponStats.MaxDistance)
                && TryCreateAimDirection(lineOfFireObservation, out _);
        }

        /// <summary>
        /// Additional gate for delivering an already running burst.
        /// </summary>
        protected virtual bool CanReleaseWeaponAttack(
            EnemySimulationControllerContext context,
            EnemyRangedWeaponEffectiveStats weaponStats)
        {
            // Default lets an already started burst finish; subclasses override to hold it.
            return true;
        }

        /// <summary>
        /// Единственная запись в cooldown, reload, magazine и outcomes оружия за enemy tick.
        /// </summary>
        private void TickWeapon(
            EnemySimulationControllerContext context,
            EnemyTargetingObservation targetingObservation,
            EnemyTargetingObservation lineOfFireObservation,
            bool canStartAttack,
            bool attackRequested,
            EnemyRangedWeaponEffectiveStats weaponStats)
        {
            // Aim comes from the line-of-fire observation by default, so with no line of fire
            // there is no aim and no target id.
            var hasWeaponAim = TryResolveWeaponAimDirection(targetingObservation, lineOfFireObservation, weaponStats, out var aimDirection);
            // A target id is only reported when there is also an aim direction, keeping the two
            // consistent in the weapon context.
            var targetEntityId = context.Target.IsInitialized && hasWeaponAim
                ? context.Target.EntityId
                : default(EntityId);

            // Muzzle falls back to the body position when no absolute targeting points are known.
            var muzzleOrigin = targetingObservation.IsInitialized && targetingObservation.HasAbsolutePoints
                ? targetingObservation.OriginPoint
                : context.State.Body.Position2D;

            // canStartAttack already checked aim from line of fire, but a subclass hook may
            // compute aim differently, so both must hold.
            var canAttack = canStartAttack && hasWeaponAim;
            var canReleaseAttack = CanReleaseWeaponAttack(context, weaponStats);

            var weaponContext = new EnemyRangedWeaponTickContext(
                context.FixedDeltaTime,
                _ownerId,
                muzzleOrigin,
                targetEntityId,
                aimDirection,
                canAttack,
                attackRequested,
                canReleaseAttack,
                weaponStats);

            // The only write to weapon state in a step; FixedTick calls this exactly once on every
            // branch that reaches it.
            _weaponSim.FixedTick(weaponContext);
        }

        /// <summary>
        /// Hook для наследников, которые вычисляют направление выстрела иначе.
        /// </summary>
        protected virtual bool TryResolveWeaponAimDirection(
            EnemyTargetingObservation targetingObservation,
            EnemyTargetingObservation lineOfFireObservation,
            EnemyRangedWeaponEffectiveStats weaponStats,
            out AimDirection2D aimDirection)
        {
            return TryCreateAimDirection(lineOfFireObservation, out aimDirection);
        }

        /// <summary>
        /// Создаёт состояние прицеливания из текущего кадра оружия.
        /// </summary>
        protected AimState2D CreateAimState(HorizontalFacing fallbackFacing)
        {
            var frame = _weaponSim.CurrentFrame;

            // An attack snapshot wins over a shot so aim stays on the committed direction while a
            // burst is in progress.
            if (frame.HasAttackSnapshot)
            {
                var direction = frame.AttackSnapshot.AimDirection;
                return new AimState2D(direction, ResolveAimFacing(direction, fallbackFacing));
            }

            if (frame.HasShot)
            {
                var direction = frame.ShotSnapshot.AimDirection;
                return new AimState2D(direction, ResolveAimFacing(direction, fallbackFacing));
            }

            return AimState2D.FromFacing(fallbackFacing);
        }

        /// <summary>
        /// Возвращает наблюдение цели, если оно есть.
        /// </summary>
        private static EnemyTargetingObservation ResolveTargetingObservation(
            EnemySimulationControllerContext context)
        {
            return context.HasTargetingObservation
                ? context.TargetingObservation
                : EnemyTargetingObservation.None;
        }

        /// <summary>
        /// Возвращает наблюдение линии огня, только если линия огня есть.
        /// </summary>
        private static EnemyTargetingObservation ResolveLineOfFireObservation(
            EnemySimulationControllerContext context)
        {
            return context.HasLineOfFire
                ? context.LineOfFireObservation
                : EnemyTargetingObservation.None;
        }

        /// <summary>
        /// Создаёт направление прицеливания из смещения до цели.
        ///
        /// <para><b>Зачем нужен MinimumAimDistance:</b> нулевой вектор до цели не задаёт
        /// направления.</para>
        /// </summary>
        private static bool TryCreateAimDirection(
            EnemyTargetingObservation targetingObservation,
            out AimDirection2D aimDirection)
        {
            // A default observation is rejected before its Distance is read.
            if (!targetingObservation.IsInitialized || targetingObservation.Distance <= MinimumAimDistance)
            {
                aimDirection = default;
                return false;
            }

            aimDirection = new AimDirection2D(
                targetingObservation.HorizontalDelta,
                targetingObservation.VerticalDelta);

            return true;
        }

        /// <summary>
        /// Взгляд обязан сменяться в том же визуальном кадре, что рождается патрон.
        ///
        /// <para><b>Почему не меняем MotionIntent facing:</b> горизонтальная скорость/отскок остаётся
        /// движением; оружейный flip — это управляемое визуальное состояние атаки.</para>
        /// </summary>
        private static HorizontalFacing ResolveWeaponFacing(
            EnemyRangedWeaponFrame frame,
            HorizontalFacing fallback)
        {
            if (frame.HasAttackSnapshot)
            {
                return ResolveAimFacing(frame.AttackSnapshot.AimDirection, fallback);
            }

            if (frame.HasShot)
            {
                return ResolveAimFacing(frame.ShotSnapshot.AimDirection, fallback);
            }

            return fallback;
        }

        /// <summary>
        /// Переводит оружейную ось в горизонтальный взгляд, но игнорирует микроскопическое дрожание.
        ///
        /// <para><b>Dead zone:</b> при почти вертикальном прицеливании тело не разворачивается.</para>
        /// </summary>
        private static HorizontalFacing ResolveAimFacing(
            AimDirection2D direction,
            HorizontalFacing fallback)
        {
            // Example: X = -0.00005 is inside the dead zone, so the fallback facing is kept.
            if (direction.X < -AimHorizontalDeadZone)
            {
                return HorizontalFacing.Left;
            }

            if (direction.X > AimHorizontalDeadZone)
            {
                return HorizontalFacing.Right;
            }

            return fallback;
        }

        /// <summary>
        /// Создаёт движение без управления AI: при реакции на попадание сохраняет текущую
        /// горизонтальную скорость, иначе тормозит до нуля.
        /// </summary>
        private MotionIntent CreateUncontrolledMotionIntent(
            EnemySimulationControllerContext context,
            HorizontalFacing facing)
        {
            // During a hit reaction zero acceleration keeps current horizontal speed; otherwise
            // the body brakes to a stop at ground acceleration.
            var desiredSpeed = context.HasHitReaction
                ? context.State.Body.LinearVelocity2D.X
                : 0f;
            var acceleration = context.HasHitReaction
                ? 0f
                : _movementDefinition.GroundAcceleration;
            var baseIntent = new MotionIntent(
                _ownerId,
                desiredSpeed,
                acceleration,
                false,
                0f,
                facing);

            if (!context.HasVelocityOverride)
            {
                return baseIntent;
            }

            // Marks the override as a trajectory only when an active hit reaction has one; other
            // overrides are plain.
            var isTrajectoryOverride = context.HitReactionState.IsActive
                && context.HitReactionState.HasTrajectory;

            return baseIntent.WithVelocityOverride(
                context.VelocityOverride,
                isTrajectoryOverride);
        }

        /// <summary>
        /// Создаёт внутренний цикл оружия из weapon definition, не раскрывая его внешнему коду.
        /// </summary>
        private static IEnemyRangedWeaponCycle CreateWeaponSim(
            EnemyRangedWeaponDefinition weaponDefinition)
        {
            if (!weaponDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Weapon definition должен быть инициализирован.",
                    nameof(weaponDefinition));
            }

            return new EnemyRangedWeaponSim(
                weaponDefinition.MagazineSize,
                weaponDefinition.AimCommitTiming);
        }

        /// <summary>
        /// Защищает контроллер от применения чужого состояния к своему телу.
        ///
        /// <para><b>Зачем проверяем:</b> обёртка владельца собирает context; ошибка в level/host-
        /// адаптере не должна переписать противника другого Entity.</para>
        /// </summary>
        private void EnsureOwner(EntityId entityId)
        {
            // Throws rather than ignores, since applying another entity's state would corrupt this
            // owner's AI and weapon.
            if (entityId != _ownerId)
            {
                throw new InvalidOperationException(
                    "Ranged enemy controller получил состояние другой сущности.");
            }
        }
    }
}
