/*
 * Builds an immutable snapshot of one entity for one simulation step. It holds identity, faction,
 * lifecycle phase, aim, motion, body, stats, combat, hit reaction and impact, plus optional weapon
 * and ability frames. Every public constructor funnels into the one that takes both the Player
 * laser and ranged frames. That constructor checks all shared inputs, stores them, and sets the
 * other optional frames to None, or to a default combat frame for the Player faction. The more
 * specific constructors run that chain first, then check their own extra frame's presence and
 * faction and overwrite the one property it belongs to. IsInitialized re-runs the core rules, so a
 * default-constructed struct reads as uninitialized.
 */
using System;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Enemies.Summoner;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Player;
using Raid.Gameplay.Simulation;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Weapons.EnemyMelee;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemyThrower;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Gameplay.Weapons.PlayerRanged;

namespace Raid.Gameplay.Creatures
{
    /// <summary>
    /// Финальный read-only срез результатов всех creature sub-layers до body placement.
    /// Frame не содержит ownership или mutation API: Creature layer только документирует
    /// согласованную бухгалтерию для последующей обработки.
    /// </summary>
    public readonly struct CreatureSimulationFrame
    {
        /// <summary>
        /// Set to true only at the very end of the central constructor, after every check has
        /// passed. A constructor that throws yields no value, and default(CreatureSimulationFrame)
        /// keeps this false, which makes IsInitialized false for default instances.
        /// </summary>
        readonly bool _isInitialized;

        /// <summary>
        /// Создаёт frame существа без weapon frame Player, Enemy Melee, Enemy Ranged, Enemy Thrower и без body placement request.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            BodyPlacementRequest bodyPlacementRequest)
            : this(
                simulationStepId,
                entityId,
                faction,
                lifecyclePhase,
                aimState,
                motionIntent,
                bodyState,
                effectiveStats,
                combatState,
                hitReactionState,
                impactFrame,
                PlayerLaserWeaponFrame.None,
                PlayerRangedWeaponFrame.None,
                bodyPlacementRequest)
        {
        }

        /// <summary>
        /// Создаёт frame существа с необязательным Player melee weapon frame и без body placement request.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            PlayerLaserWeaponFrame playerLaserWeaponFrame,
            BodyPlacementRequest bodyPlacementRequest)
            : this(
                simulationStepId,
                entityId,
                faction,
                lifecyclePhase,
                aimState,
                motionIntent,
                bodyState,
                effectiveStats,
                combatState,
                hitReactionState,
                impactFrame,
                playerLaserWeaponFrame,
                PlayerRangedWeaponFrame.None,
                bodyPlacementRequest)
        {
        }

        /// <summary>
        /// Создаёт frame существа с необязательными Player weapon frame и без body placement request.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            PlayerLaserWeaponFrame playerLaserWeaponFrame,
            PlayerRangedWeaponFrame playerRangedWeaponFrame,
            BodyPlacementRequest bodyPlacementRequest)
        {
            // The order of checks decides which exception and parameter name a caller sees when
            // several inputs are bad. Identity and enum checks come first so that the later
            // lifecycle consistency check only ever sees a defined phase.
            if (!simulationStepId.IsInitialized)
                throw new ArgumentException("Идентификатор шага симуляции должен быть инициализирован.", nameof(simulationStepId));
            if (!entityId.IsInitialized)
                throw new ArgumentException("Идентификатор сущности должен быть инициализирован.", nameof(entityId));
            // Faction validity is delegated to CreatureFactionRelations.IsDefined. An out-of-range
            // enum value cast from an integer is rejected with ArgumentOutOfRangeException rather
            // than ArgumentException.
            if (!CreatureFactionRelations.IsDefined(faction))
                throw new ArgumentOutOfRangeException(nameof(faction), faction, "Фракция сущности не поддерживается.");
            // This must run before the consistency check below. IsLifecycleConsistent returns true
            // for any phase other than Alive or DeadStable when combat is dead, so an undefined
            // phase value would otherwise slip through.
            if (!IsDefinedLifecyclePhase(lifecyclePhase))
                throw new ArgumentOutOfRangeException(nameof(lifecyclePhase), lifecyclePhase, "Фаза жизненного цикла существа не поддерживается.");

            if (!aimState.IsInitialized)
                throw new ArgumentException("Состояние прицеливания должно быть инициализировано.", nameof(aimState));
            // motionIntent has no IsInitialized check of its own. It is accepted only if its
            // EntityId equals entityId, so an intent produced for another entity is rejected here.
            if (motionIntent.EntityId != entityId)
                throw new ArgumentException("Motion intent относится к другой сущности.", nameof(motionIntent));
            // Stats, combat state, hit reaction and impact must each report IsInitialized.
            // bodyState and bodyPlacementRequest are stored without any check.
            if (!effectiveStats.IsInitialized)
                throw new ArgumentException("Итоговые статы должны быть инициализированы.", nameof(effectiveStats));
            if (!combatState.IsInitialized)
                throw new ArgumentException("Боевое состояние должно быть инициализировано.", nameof(combatState));
            if (!hitReactionState.IsInitialized)
                throw new ArgumentException("Состояние реакции должно быть инициализировано.", nameof(hitReactionState));
            if (!impactFrame.IsInitialized)
                throw new ArgumentException("Impact frame должен быть инициализирован.", nameof(impactFrame));
            // Cross-field rule, traced through IsLifecycleConsistent. If combatState.IsAlive is
            // true, only the Alive phase passes. If it is false, DeadResolving always passes, and
            // DeadStable passes only when no hit reaction is active and the motion intent has no
            // velocity override.
            if (!IsLifecycleConsistent(lifecyclePhase, motionIntent, combatState, hitReactionState))
                throw new ArgumentException("Фаза жизненного цикла не соответствует состоянию существа.", nameof(lifecyclePhase));
            // The Player laser and ranged frames are optional for every faction. They are rejected
            // only when they report IsInitialized and the faction is not Player, so a frame that
            // reports uninitialized passes for any faction.
            if (playerLaserWeaponFrame.IsInitialized && faction != CreatureFaction.Player)
                throw new ArgumentException("Player melee weapon frame может принадлежать только Player faction.", nameof(playerLaserWeaponFrame));
            if (playerRangedWeaponFrame.IsInitialized && faction != CreatureFaction.Player)
                throw new ArgumentException("Player ranged weapon frame может принадлежать только Player faction.", nameof(playerRangedWeaponFrame));

            // Inputs are stored exactly as passed once they have passed validation; nothing is
            // normalised or recomputed.
            SimulationStepId = simulationStepId;
            EntityId = entityId;
            Faction = faction;
            LifecyclePhase = lifecyclePhase;
            AimState = aimState;
            MotionIntent = motionIntent;
            BodyState = bodyState;
            EffectiveStats = effectiveStats;
            CombatState = combatState;
            HitReactionState = hitReactionState;
            ImpactFrame = impactFrame;
            PlayerLaserWeaponFrame = playerLaserWeaponFrame;
            PlayerRangedWeaponFrame = playerRangedWeaponFrame;
            // The dash frame starts as None. Only the dash constructor replaces it, and it does so
            // after this body has finished.
            PlayerDashAttackFrame = PlayerDashAttackFrame.None;
            // For the Player faction, a combat frame built with the argument 1f is filled in by
            // default. This way, constructors without an explicit combat frame still give the
            // Player one. The combat-frame constructor overwrites it; other factions get None.
            PlayerCombatFrame = faction == CreatureFaction.Player
                ? new PlayerCombatFrame(1f)
                : PlayerCombatFrame.None;
            // All four Enemy frames start as None, and each Enemy-specific constructor overwrites
            // exactly one of them. Across the shown constructors, a frame therefore carries at
            // most one of Melee, Ranged, Thrower or Summoner.
            EnemyMeleeWeaponFrame = EnemyMeleeWeaponFrame.None;
            EnemyRangedWeaponFrame = EnemyRangedWeaponFrame.None;
            EnemyThrowerWeaponFrame = EnemyThrowerWeaponFrame.None;
            EnemySummonerFrame = EnemySummonerFrame.None;
            // Stored without validation. HasBodyPlacementRequest reports whether the request
            // reports itself as initialized.
            BodyPlacementRequest = bodyPlacementRequest;
            // Marks the struct as fully validated. IsInitialized still re-checks the core rules on
            // top of this flag.
            _isInitialized = true;
        }

        /// <summary>
        /// Создаёт frame Enemy Summoner вместе с итогом всех creature sub-layers.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            EnemySummonerFrame enemySummonerFrame,
            BodyPlacementRequest bodyPlacementRequest)
            : this(simulationStepId, entityId, faction, lifecyclePhase, aimState, motionIntent, bodyState, effectiveStats, combatState, hitReactionState, impactFrame, bodyPlacementRequest)
        {
            // This body runs after the chained constructor has validated and assigned everything,
            // so errors in shared inputs surface before summoner errors. Unlike the Player laser
            // and ranged frames, the summoner frame is mandatory here.
            if (!enemySummonerFrame.IsInitialized)
                throw new ArgumentException("Enemy Summoner frame должен быть инициализирован.", nameof(enemySummonerFrame));
            // Summoner frames belong only to the Enemy faction. Because the chained constructor
            // leaves PlayerCombatFrame as None for non-Player factions, the result carries no
            // Player combat data.
            if (faction != CreatureFaction.Enemy)
                throw new ArgumentException("Enemy Summoner frame может принадлежать только Enemy faction.", nameof(enemySummonerFrame));
            // Replaces the None set by the chained constructor. The get-only property can still be
            // assigned because this is still a constructor of the struct.
            EnemySummonerFrame = enemySummonerFrame;
        }

        /// <summary>
        /// Создаёт frame Player Dash Attack вместе с Player body, combat и damage результатами.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            PlayerLaserWeaponFrame playerLaserWeaponFrame,
            PlayerRangedWeaponFrame playerRangedWeaponFrame,
            PlayerCombatFrame playerCombatFrame,
            PlayerDashAttackFrame playerDashAttackFrame,
            BodyPlacementRequest bodyPlacementRequest)
            : this(
                simulationStepId,
                entityId,
                faction,
                lifecyclePhase,
                aimState,
                motionIntent,
                bodyState,
                effectiveStats,
                combatState,
                hitReactionState,
                impactFrame,
                playerLaserWeaponFrame,
                playerRangedWeaponFrame,
                playerCombatFrame,
                bodyPlacementRequest)
        {
            // The dash frame is optional: an uninitialized one passes and is stored as is, and
            // HasPlayerDashAttackFrame then reports false. The chained combat-frame constructor
            // has already required an initialized combat frame and the Player faction.
            if (playerDashAttackFrame.IsInitialized && faction != CreatureFaction.Player)
                throw new ArgumentException("Player dash attack frame может принадлежать только Player faction.", nameof(playerDashAttackFrame));
            // Replaces the None set by the central constructor. The laser, ranged and combat
            // frames set earlier in the chain stay as they are.
            PlayerDashAttackFrame = playerDashAttackFrame;
        }

        /// <summary>
        /// Создаёт frame Player combat-слоя вместе с optional weapon frame'ами и без
        /// body placement request.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            PlayerLaserWeaponFrame playerLaserWeaponFrame,
            PlayerRangedWeaponFrame playerRangedWeaponFrame,
            PlayerCombatFrame playerCombatFrame,
            BodyPlacementRequest bodyPlacementRequest)
            : this(
                simulationStepId,
                entityId,
                faction,
                lifecyclePhase,
                aimState,
                motionIntent,
                bodyState,
                effectiveStats,
                combatState,
                hitReactionState,
                impactFrame,
                playerLaserWeaponFrame,
                playerRangedWeaponFrame,
                bodyPlacementRequest)
        {
            // Unlike the defaulted combat frame, an explicitly passed one must be initialized.
            // Together with the faction check below, this constructor, and the dash constructor
            // that chains through it, only ever builds Player frames.
            if (!playerCombatFrame.IsInitialized)
                throw new ArgumentException("Player combat frame должен быть инициализирован.", nameof(playerCombatFrame));
            // Example: faction Enemy with an initialized combat frame passes the central checks,
            // gets PlayerCombatFrame = None there, and then throws here.
            if (faction != CreatureFaction.Player)
                throw new ArgumentException("Player combat frame может принадлежать только Player faction.", nameof(playerCombatFrame));
            // Replaces the default combat frame built with 1f in the central constructor.
            PlayerCombatFrame = playerCombatFrame;
        }

        /// <summary>
        /// Создаёт frame существа с Enemy Melee weapon frame и без body placement request.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            EnemyMeleeWeaponFrame enemyMeleeWeaponFrame,
            BodyPlacementRequest bodyPlacementRequest)
            : this(
                simulationStepId,
                entityId,
                faction,
                lifecyclePhase,
                aimState,
                motionIntent,
                bodyState,
                effectiveStats,
                combatState,
                hitReactionState,
                impactFrame,
                bodyPlacementRequest)
        {
            // Melee chains through the shortest constructor, so the Player laser and ranged frames
            // are None there. The Enemy melee frame itself, however, is mandatory.
            if (!enemyMeleeWeaponFrame.IsInitialized)
                throw new ArgumentException("Enemy melee weapon frame должен быть инициализирован.", nameof(enemyMeleeWeaponFrame));
            // Example: faction Player with an initialized melee frame passes the shared checks and
            // receives the default Player combat frame, then throws here before anything is
            // stored.
            if (faction != CreatureFaction.Enemy)
                throw new ArgumentException("Enemy melee weapon frame может принадлежать только Enemy faction.", nameof(enemyMeleeWeaponFrame));
            // Replaces the None set by the central constructor. The other three Enemy frames stay
            // None.
            EnemyMeleeWeaponFrame = enemyMeleeWeaponFrame;
        }

        /// <summary>
        /// Создаёт frame существа с Enemy Ranged weapon frame и без body placement request.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            EnemyRangedWeaponFrame enemyRangedWeaponFrame,
            BodyPlacementRequest bodyPlacementRequest)
            : this(
                simulationStepId,
                entityId,
                faction,
                lifecyclePhase,
                aimState,
                motionIntent,
                bodyState,
                effectiveStats,
                combatState,
                hitReactionState,
                impactFrame,
                bodyPlacementRequest)
        {
            // Same pattern as melee: the shared checks run first in the chained constructor, then
            // the ranged frame must be initialized.
            if (!enemyRangedWeaponFrame.IsInitialized)
                throw new ArgumentException("Enemy ranged weapon frame должен быть инициализирован.", nameof(enemyRangedWeaponFrame));
            // The ranged frame is restricted to the Enemy faction, just like the melee, thrower
            // and summoner frames.
            if (faction != CreatureFaction.Enemy)
                throw new ArgumentException("Enemy ranged weapon frame может принадлежать только Enemy faction.", nameof(enemyRangedWeaponFrame));
            // Overwrites only EnemyRangedWeaponFrame, so HasEnemyRangedWeaponFrame becomes the
            // only true Enemy presence flag.
            EnemyRangedWeaponFrame = enemyRangedWeaponFrame;
        }

        /// <summary>
        /// Создаёт frame существа с Enemy Thrower weapon frame и без body placement request.
        /// </summary>
        public CreatureSimulationFrame(
            SimulationStepId simulationStepId,
            EntityId entityId,
            CreatureFaction faction,
            CreatureLifecyclePhase lifecyclePhase,
            AimState2D aimState,
            MotionIntent motionIntent,
            BodyState bodyState,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState,
            CreatureImpactFrame impactFrame,
            EnemyThrowerWeaponFrame enemyThrowerWeaponFrame,
            BodyPlacementRequest bodyPlacementRequest)
            : this(
                simulationStepId,
                entityId,
                faction,
                lifecyclePhase,
                aimState,
                motionIntent,
                bodyState,
                effectiveStats,
                combatState,
                hitReactionState,
                impactFrame,
                bodyPlacementRequest)
        {
            // Same pattern again: the thrower frame is mandatory for this constructor and is
            // checked after all shared inputs.
            if (!enemyThrowerWeaponFrame.IsInitialized)
                throw new ArgumentException("Enemy thrower weapon frame должен быть инициализирован.", nameof(enemyThrowerWeaponFrame));
            // Restricted to the Enemy faction; a Player entity with a thrower frame throws here.
            if (faction != CreatureFaction.Enemy)
                throw new ArgumentException("Enemy thrower weapon frame может принадлежать только Enemy faction.", nameof(enemyThrowerWeaponFrame));
            // Replaces the None set by the central constructor. The other Enemy frames stay None.
            EnemyThrowerWeaponFrame = enemyThrowerWeaponFrame;
        }

        /// <summary>
        /// Player Dash Attack frame этого шага при наличии.
        /// </summary>
        public PlayerDashAttackFrame PlayerDashAttackFrame { get; }
        /// <summary>
        /// Presence is decided by the frame's own IsInitialized flag, not by comparison with None.
        /// The same pattern holds for every Has property of this struct.
        /// </summary>
        public bool HasPlayerDashAttackFrame => PlayerDashAttackFrame.IsInitialized;

        /// <summary>
        /// Enemy Summoner frame этого шага при наличии.
        /// </summary>
        public EnemySummonerFrame EnemySummonerFrame { get; }
        /// <summary>
        /// Among constructed frames, this is true only for those built through the summoner
        /// constructor, because that constructor requires an initialized summoner frame and no
        /// other shown path assigns it.
        /// </summary>
        public bool HasEnemySummonerFrame => EnemySummonerFrame.IsInitialized;

        /// <summary>
        /// Enemy Thrower state/event этого шага при наличии.
        /// </summary>
        public EnemyThrowerWeaponFrame EnemyThrowerWeaponFrame { get; }

        /// <summary>
        /// True, когда в этом шаге был Player melee weapon attack.
        /// </summary>
        public bool HasPlayerLaserWeaponFrame => PlayerLaserWeaponFrame.IsInitialized;

        /// <summary>
        /// True, когда в этом шаге был Player ranged weapon attack.
        /// </summary>
        public bool HasPlayerRangedWeaponFrame => PlayerRangedWeaponFrame.IsInitialized;

        /// <summary>
        /// Player combat frame сущности при наличии.
        /// </summary>
        public PlayerCombatFrame PlayerCombatFrame { get; }
        /// <summary>
        /// For the Player faction this follows the default or explicit combat frame. The
        /// IsInitialized property of the whole struct additionally requires it to be true whenever
        /// the faction is Player.
        /// </summary>
        public bool HasPlayerCombatFrame => PlayerCombatFrame.IsInitialized;

        /// <summary>
        /// Шаг симуляции, к которому относится этот срез.
        /// </summary>
        public SimulationStepId SimulationStepId { get; }

        /// <summary>
        /// Сущность, чей итог собран этим срезом.
        /// </summary>
        public EntityId EntityId { get; }

        /// <summary>
        /// Фракция сущности.
        /// </summary>
        public CreatureFaction Faction { get; }

        /// <summary>
        /// Фаза жизненного цикла существа после всех creature sub-layers.
        /// </summary>
        public CreatureLifecyclePhase LifecyclePhase { get; }

        /// <summary>
        /// Актуальное по времени прицеливание.
        /// </summary>
        public AimState2D AimState { get; }

        /// <summary>
        /// Итоговый motion intent за шаг.
        /// </summary>
        public MotionIntent MotionIntent { get; }

        /// <summary>
        /// Состояние тела после HitStop и knockback.
        /// </summary>
        public BodyState BodyState { get; }

        /// <summary>
        /// Готовые параметры жизни, брони, сопротивления и движения.
        /// </summary>
        public CreatureEffectiveStats EffectiveStats { get; }

        /// <summary>
        /// Финальное боевое состояние существа.
        /// </summary>
        public CreatureCombatState CombatState { get; }

        /// <summary>
        /// Финальное состояние реакции тела на попадание.
        /// </summary>
        public CreatureHitReactionState HitReactionState { get; }

        /// <summary>
        /// Переход existing living/dead состояния в этом шаге над уже финальным combat state.
        /// </summary>
        public CreatureImpactFrame ImpactFrame { get; }

        /// <summary>
        /// Player melee states/event этого шага при наличии.
        /// </summary>
        public PlayerLaserWeaponFrame PlayerLaserWeaponFrame { get; }

        /// <summary>
        /// Player ranged states/event этого шага при наличии.
        /// </summary>
        public PlayerRangedWeaponFrame PlayerRangedWeaponFrame { get; }

        /// <summary>
        /// Enemy Melee state/damage intent этого шага при наличии.
        /// </summary>
        public EnemyMeleeWeaponFrame EnemyMeleeWeaponFrame { get; }

        /// <summary>
        /// Enemy Ranged state/event этого шага при наличии.
        /// </summary>
        public EnemyRangedWeaponFrame EnemyRangedWeaponFrame { get; }
        /// <summary>
        /// Each of these is true only when the frame was built through the matching Enemy
        /// constructor, which requires the frame to be initialized and the faction to be Enemy.
        /// </summary>
        public bool HasEnemyMeleeWeaponFrame => EnemyMeleeWeaponFrame.IsInitialized;
        public bool HasEnemyRangedWeaponFrame => EnemyRangedWeaponFrame.IsInitialized;
        public bool HasEnemyThrowerWeaponFrame => EnemyThrowerWeaponFrame.IsInitialized;

        /// <summary>
        /// Запрос привязки к collision/body pass, если уже определён.
        /// </summary>
        public BodyPlacementRequest BodyPlacementRequest { get; }
        /// <summary>
        /// The placement request is not validated, so false simply means the supplied request
        /// reports itself as uninitialized.
        /// </summary>
        public bool HasBodyPlacementRequest => BodyPlacementRequest.IsInitialized;

        /// <summary>
        /// True, когда фаза жизненного цикла существа — Alive.
        /// </summary>
        public bool IsAlive => LifecyclePhase == CreatureLifecyclePhase.Alive;

        /// <summary>
        /// True для любой фазы смерти: DeadResolving или DeadStable.
        /// </summary>
        public bool IsDead => LifecyclePhase == CreatureLifecyclePhase.DeadResolving
            || LifecyclePhase == CreatureLifecyclePhase.DeadStable;

        /// <summary>
        /// True, если конструктор прошёл полный контракт внутренней согласованности этого агрегата.
        /// </summary>
        public bool IsInitialized
            => _isInitialized
            && SimulationStepId.IsInitialized
            && EntityId.IsInitialized
            && CreatureFactionRelations.IsDefined(Faction)
            && IsDefinedLifecyclePhase(LifecyclePhase)
            && AimState.IsInitialized
            && MotionIntent.EntityId == EntityId
            && EffectiveStats.IsInitialized
            && CombatState.IsInitialized
            && HitReactionState.IsInitialized
            && ImpactFrame.IsInitialized
            && (Faction != CreatureFaction.Player || PlayerCombatFrame.IsInitialized)
            && IsLifecycleConsistent(LifecyclePhase, MotionIntent, CombatState, HitReactionState);

        /// <summary>
        /// True, когда существо мертво, находится в активном dash или неуязвимо.
        /// </summary>
        public bool IgnoresDamageContacts => IsDead || MotionIntent.IsDashActive || CombatState.IsInvulnerable;

        /// <summary>
        /// The three phases are listed explicitly, so any other integer cast to
        /// CreatureLifecyclePhase is rejected by the constructor and makes IsInitialized false.
        /// </summary>
        static bool IsDefinedLifecyclePhase(CreatureLifecyclePhase phase)
        {
            return phase == CreatureLifecyclePhase.Alive
                || phase == CreatureLifecyclePhase.DeadResolving
                || phase == CreatureLifecyclePhase.DeadStable;
        }

        /// <summary>
        /// Cross-checks the phase against combat, hit reaction and motion. Both the constructor and
        /// IsInitialized call it, so the rule is kept in one place.
        /// </summary>
        static bool IsLifecycleConsistent(
            CreatureLifecyclePhase phase,
            MotionIntent motionIntent,
            CreatureCombatState combatState,
            CreatureHitReactionState hitReactionState)
        {
            // Alive is consistent only when the combat state is also alive.
            if (phase == CreatureLifecyclePhase.Alive)
                return combatState.IsAlive;

            // Any non-Alive phase with a living combat state is inconsistent. For example,
            // DeadResolving with combatState.IsAlive true returns false.
            if (combatState.IsAlive)
                return false;

            // DeadStable must be fully settled. Example: combat dead and hit reaction active gives
            // false under DeadStable but true under DeadResolving, and a velocity override behaves
            // the same way.
            if (phase == CreatureLifecyclePhase.DeadStable
                && (hitReactionState.IsActive || motionIntent.HasVelocityOverride))
            {
                return false;
            }

            // Reached by DeadResolving with dead combat, or by DeadStable with nothing active.
            // Undefined phases would also land here, which is why callers check
            // IsDefinedLifecyclePhase first.
            return true;
        }
    }
}
