/*
 * Builds a RunOverviewSnapshot for the UI from the player's data in a SceneWorld, plus
 * run-progression and meta-progression state. TryBuild returns false when the player's state,
 * definition, effective stats or combat state is missing. Otherwise it combines captured run
 * progression, a fresh array of active meta card ids, used skill points and capacity, and a block
 * of player stats. Weapon values pass through resolvers and then through the meta-progression and
 * run-card rule objects. Primary damage is computed at the health the player would have after
 * paying the primary shot's health cost, not at current health.
 */
using Raid.Application.MetaProgression;
using Raid.Composition.Gameplay.MetaProgression;
using Raid.Core.MetaProgression;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Player;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Gameplay.Weapons.PlayerRanged;
using Raid.UI.RunOverview;
using System;

namespace Raid.Composition.Gameplay.RunOverview
{
    /// <summary>
    /// Creates immutable run-overview DTO from Scene gameplay/application state.
    /// <para>
    /// It shares primary weapon, Health-cost and damage rules with Player weapon publishing.
    /// UI receives DTO only; no gameplay aggregate leaks.
    /// </para>
    /// </summary>
    public sealed class RunOverviewSnapshotBuilder
    {
        private readonly PlayerRunProgressionState _runProgressionState;
        private readonly MetaProgressionState _metaProgressionState;
        private readonly MetaCardLoadoutService _metaCardLoadoutService;
        private readonly PlayerWeaponMetaProgressionRules _weaponMetaProgressionRules;
        private readonly PlayerAttackRunCardRules _attackRunCardRules;

        /// <summary>
        /// Создаёт builder.
        /// </summary>
        public RunOverviewSnapshotBuilder(
            PlayerRunProgressionState runProgressionState,
            MetaProgressionState metaProgressionState,
            MetaCardLoadoutService metaCardLoadoutService,
            PlayerWeaponMetaProgressionRules weaponMetaProgressionRules,
            PlayerAttackRunCardRules attackRunCardRules)
        {
            _runProgressionState = runProgressionState ??
                throw new ArgumentNullException(nameof(runProgressionState));
            _metaProgressionState = metaProgressionState ??
                throw new ArgumentNullException(nameof(metaProgressionState));
            _metaCardLoadoutService = metaCardLoadoutService ??
                throw new ArgumentNullException(nameof(metaCardLoadoutService));
            _weaponMetaProgressionRules = weaponMetaProgressionRules ??
                throw new ArgumentNullException(nameof(weaponMetaProgressionRules));
            _attackRunCardRules = attackRunCardRules ??
                throw new ArgumentNullException(nameof(attackRunCardRules));
        }

        /// <summary>
        /// Строит snapshot, если Player bootstrap в SceneWorld уже опубликован.
        /// </summary>
        public bool TryBuild(
            SceneWorld sceneWorld,
            out RunOverviewSnapshot snapshot)
        {
            if (sceneWorld == null) throw new ArgumentNullException(nameof(sceneWorld));

            // The `||` chain short-circuits, so playerState.Id is read only after
            // TryGetPlayerState has succeeded.
            if (!sceneWorld.TryGetPlayerState(out var playerState) ||
                !sceneWorld.TryGetPlayerDefinition(out var playerDefinition) ||
                !sceneWorld.TryGetCreatureEffectiveStats(playerState.Id, out var effectiveStats) ||
                !sceneWorld.TryGetCreatureCombatState(playerState.Id, out var combatState))
            {
                // The out value must be assigned on the failure path too, and callers get null
                // here.
                snapshot = null;
                return false;
            }

            var playerStats = BuildPlayerStats(
                playerDefinition,
                effectiveStats,
                combatState);
            // CopyActiveMetaCardIds builds a new array from the meta snapshot.
            var activeCardIds = CopyActiveMetaCardIds(_metaProgressionState.CaptureSnapshot());

            snapshot = new RunOverviewSnapshot(
                _runProgressionState.Capture(),
                activeCardIds,
                _metaCardLoadoutService.GetUsedSkillPoints(),
                _metaCardLoadoutService.GetSkillCapacity(),
                playerStats);
            return true;
        }

        private RunOverviewPlayerStatsSnapshot BuildPlayerStats(
            PlayerDefinition definition,
            CreatureEffectiveStats effectiveStats,
            CreatureCombatState combatState)
        {
            // The ranged weapon is treated as the primary weapon.
            var rangedWeapon = PlayerRangedWeaponStatsResolver.Resolve(
                definition.RangedWeapon,
                effectiveStats);
            // The health cost is taken after meta-progression rules, and that same value is both
            // shown and used for the projection.
            var projectedHealthCost = _weaponMetaProgressionRules.ResolveRangedHealthCost(
                rangedWeapon.HealthCost);
            // The combat state is projected to just after paying the primary cost.
            var primaryCombatState = ResolvePostPrimaryCostCombatState(
                combatState,
                effectiveStats,
                projectedHealthCost);
            // The multiplier is calculated from the projected state rather than the current one.
            var currentDamageMultiplier = PlayerHealthDamageMultiplierCalculator.Calculate(
                primaryCombatState,
                effectiveStats,
                rangedWeapon.MaximumHealthDamageMultiplier);
            var currentPrimaryDamage = MultiplyDamage(rangedWeapon.Damage, currentDamageMultiplier);
            var laserDefinition = definition.LaserWeapon;
            var laserDamagePerTick = PlayerLaserWeaponStatsResolver.ResolveDamagePerTick(
                laserDefinition,
                effectiveStats);
            // Laser damage goes through meta-progression rules first and then run-card rules, each
            // taking the previous result.
            laserDamagePerTick = _weaponMetaProgressionRules.ResolveLaserDamage(laserDamagePerTick);
            laserDamagePerTick = _attackRunCardRules.ResolveLaserDamagePerTick(laserDamagePerTick);
            // Laser health cost passes only through meta-progression rules, and max distance
            // passes only through run-card rules.
            var laserHealthCost = _weaponMetaProgressionRules.ResolveLaserHealthCost(
                laserDefinition.HealthCostPerTick);
            var laserMaximumDistance = _attackRunCardRules.ResolveLaserMaxDistance(
                laserDefinition.MaxDistance);

            // Reported current health is the unprojected combatState value. The projected state
            // only affects primary damage.
            return new RunOverviewPlayerStatsSnapshot(
                combatState.CurrentHealth,
                effectiveStats.MaxHealth,
                currentPrimaryDamage,
                projectedHealthCost,
                laserDamagePerTick,
                laserHealthCost,
                laserMaximumDistance,
                effectiveStats.DodgeChance,
                effectiveStats.DamageTakenMultiplier,
                effectiveStats.InvulnerabilityDuration);
        }

        /// <summary>
        /// Projects the combat state after a health cost is paid. A dead player or a cost of zero
        /// or less leaves the state unchanged.
        /// </summary>
        private static CreatureCombatState ResolvePostPrimaryCostCombatState(
            CreatureCombatState combatState,
            CreatureEffectiveStats effectiveStats,
            float healthCost)
        {
            if (!combatState.IsAlive || healthCost <= 0f)
                return combatState;

            // The subtraction is done in double and floored at 1, so the projection never reaches
            // zero. For example, health 5 with cost 8 gives max(1, -3) = 1.
            var healthAfterCost = Math.Max(
                1d,
                (double)combatState.CurrentHealth - healthCost);
            return combatState.SetCurrentHealth(
                (float)healthAfterCost,
                effectiveStats.MaxHealth);
        }

        private static float MultiplyDamage(float damage, float multiplier)
        {
            // The product is computed in double so that an overflow can be detected before
            // narrowing to float.
            var value = damage * (double)multiplier;
            // NaN or a negative result is rejected with an exception.
            if (double.IsNaN(value) || value < 0d)
                throw new InvalidOperationException(
                    "Расчёт отображаемого урона Primary вернул неподдерживаемое значение.");
            // Overflow is clamped. For example, 3e38 damage times a multiplier of 2 gives 6e38,
            // which exceeds float.MaxValue, so float.MaxValue is returned.
            if (double.IsInfinity(value) || value > float.MaxValue)
                return float.MaxValue;
            return (float)value;
        }

        private static MetaCardId[] CopyActiveMetaCardIds(MetaProgressionSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            // The array length equals ActiveCardCount, and an empty loadout gives an empty array.
            var result = new MetaCardId[snapshot.ActiveCardCount];
            for (var i = 0; i < result.Length; i++)
                result[i] = snapshot.GetActiveCardAt(i);
            return result;
        }
    }
}
