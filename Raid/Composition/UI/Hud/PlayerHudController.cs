/*
 * Turns each player simulation frame into a PlayerHudViewState. This covers health from the combat
 * state and effective stats, laser and ranged weapon cooldown and availability, and the burn,
 * blood and freeze effects. Those effect definitions are looked up by fixed IDs in the effect
 * catalog at construction, so a missing one fails immediately. Activate resets the ranged cooldown
 * tracker, applies a first frame and shows the view; only after that do the health bar query and
 * blood crystal feedback respond. ApplyFrame and ApplyRoomStatus push to the view regardless of
 * activation. The tracker is created and reset only by this controller.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Player;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Gameplay.Weapons.PlayerRanged;
using Raid.UI.Hud;
using Raid.Composition.Gameplay.Rooms;
using Raid.Core.Space;

namespace Raid.Composition.UI.Hud
{
    public sealed class PlayerHudController : IDisposable
    {
        /// <summary>
        /// Phase durations at or below this are treated as zero length, so the cooldown fraction is
        /// 0 instead of a division by a near-zero value.
        /// </summary>
        private const float PhaseDurationEpsilon = 0.0001f;
        /// <summary>
        /// Blood stack count at which the laser is flagged blood-ready: 19 stacks gives false, and
        /// 20 or more gives true.
        /// </summary>
        private const int LaserBloodReadyStackCount = 20;

        /// <summary>
        /// Fixed catalog IDs for the three effects shown on the HUD; the constructor requires each
        /// one to exist.
        /// </summary>
        private static readonly CreatureEffectId BurnEffectId =
            new CreatureEffectId(new Guid("fa879b3e-f07e-436e-8671-02c06c9bec59"));

        private static readonly CreatureEffectId BloodEffectId =
            new CreatureEffectId(new Guid("7e7060ac-a7c8-47f6-8da2-455b37516b42"));

        private static readonly CreatureEffectId FreezeEffectId =
            new CreatureEffectId(new Guid("f4f7f808-d4fe-4ed7-aefc-93209937ea7e"));

        private readonly PlayerPrimaryHudCooldownTracker _primaryCooldownTracker;
        private readonly PlayerHudView _view;
        /// <summary>
        /// Resolved once in the constructor and reused every frame; their Duration and
        /// MaximumStacks scale the effect indicators.
        /// </summary>
        private readonly CreatureEffectDefinition _burnEffectDefinition;
        private readonly CreatureEffectDefinition _bloodEffectDefinition;
        private readonly CreatureEffectDefinition _freezeEffectDefinition;
        /// <summary>
        /// Set by Activate and cleared by Dispose; it gates only
        /// TryGetHealthBarRightCenterScreenPoint and NotifyBloodCrystalAbsorbed.
        /// </summary>
        private bool _isActive;
        private bool _isDisposed;

        public PlayerHudController(
            PlayerHudView view,
            CreatureEffectCatalog effectCatalog)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));

            if (effectCatalog == null)
            {
                throw new ArgumentNullException(nameof(effectCatalog));
            }

            // Each lookup throws with the effect's readable name, so a catalog without these
            // entries cannot produce a half-configured controller.
            _burnEffectDefinition = GetRequiredEffectDefinition(
                effectCatalog,
                BurnEffectId,
                "Burn");

            _bloodEffectDefinition = GetRequiredEffectDefinition(
                effectCatalog,
                BloodEffectId,
                "BloodDamageBuff");

            _freezeEffectDefinition = GetRequiredEffectDefinition(
                effectCatalog,
                FreezeEffectId,
                "Freeze");

            _primaryCooldownTracker = new PlayerPrimaryHudCooldownTracker();
        }

        public void Activate(
            CreatureSimulationFrame playerFrame,
            IReadOnlyList<CreatureEffectInstanceSnapshot> activeEffects)
        {
            EnsureNotDisposed();
            // The tracker is cleared before the first frame so that a cooldown cycle from an
            // earlier activation does not carry into this one.
            _primaryCooldownTracker.Reset();
            ApplyFrame(playerFrame, activeEffects);
            _view.Show();
            // Marked active only after the frame was applied and the view shown; if ApplyFrame
            // throws, the HUD stays inactive and hidden by this call.
            _isActive = true;
        }

        public void ApplyFrame(
            CreatureSimulationFrame playerFrame,
            IReadOnlyList<CreatureEffectInstanceSnapshot> activeEffects)
        {
            EnsureNotDisposed();

            // The frame and all three weapon and combat sub-frames must be present; the HUD state
            // is never built from a partial frame.
            if (!playerFrame.IsInitialized)
            {
                throw new ArgumentException(
                    "Player simulation frame должен быть инициализирован.",
                    nameof(playerFrame));
            }

            if (!playerFrame.HasPlayerLaserWeaponFrame)
            {
                throw new InvalidOperationException(
                    "Player simulation frame не содержит laser weapon frame.");
            }

            if (!playerFrame.HasPlayerRangedWeaponFrame)
            {
                throw new InvalidOperationException(
                    "Player simulation frame не содержит ranged weapon frame.");
            }

            if (!playerFrame.HasPlayerCombatFrame)
            {
                throw new InvalidOperationException(
                    "Player simulation frame не содержит player combat frame.");
            }

            if (activeEffects == null)
            {
                throw new ArgumentNullException(nameof(activeEffects));
            }

            PlayerLaserWeaponFrame laserFrame = playerFrame.PlayerLaserWeaponFrame;
            PlayerRangedWeaponFrame rangedFrame = playerFrame.PlayerRangedWeaponFrame;
            PlayerCombatFrame combatFrame = playerFrame.PlayerCombatFrame;

            PlayerEffectHudViewState burnState = CreateEffectState(
                activeEffects,
                _burnEffectDefinition);

            PlayerEffectHudViewState bloodState = CreateEffectState(
                activeEffects,
                _bloodEffectDefinition);

            PlayerEffectHudViewState freezeState = CreateEffectState(
                activeEffects,
                _freezeEffectDefinition);

            // Derived from the same blood state that is displayed; for example, 25 stacks of the
            // blood effect set the flag.
            bool isLaserBloodChargeAvailable =
                bloodState.StackCount >= LaserBloodReadyStackCount;

            // The laser gets a fixed multiplier of 1, while the ranged weapon shows the combat
            // frame's health damage multiplier. Both weapons read one shared weapon recovery
            // state.
            PlayerHudViewState state = new(
                currentHealth: playerFrame.CombatState.CurrentHealth,
                maximumHealth: playerFrame.EffectiveStats.MaxHealth,
                laserWeapon: CreateLaserWeaponState(
                    laserFrame,
                    rangedFrame,
                    combatFrame.WeaponRecovery),
                rangedWeapon: CreateRangedWeaponState(
                    rangedFrame,
                    laserFrame,
                    combatFrame.WeaponRecovery,
                    combatFrame.RangedHealthDamageMultiplier),
                burnEffect: burnState,
                bloodEffect: bloodState,
                freezeEffect: freezeState,
                hasLaserDamageTick: laserFrame.HasDamageTick,
                isLaserBloodReady: isLaserBloodChargeAvailable);

            _view.ApplyState(state);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _isActive = false;
            _primaryCooldownTracker.Reset();
        }

        private static PlayerWeaponHudViewState CreateLaserWeaponState(
            PlayerLaserWeaponFrame frame,
            PlayerRangedWeaponFrame rangedFrame,
            PlayerWeaponRecoveryState weaponRecovery)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Player laser weapon frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (!rangedFrame.IsInitialized)
            {
                throw new ArgumentException(
                    "Player ranged weapon frame должен быть инициализирован.",
                    nameof(rangedFrame));
            }

            if (!weaponRecovery.IsInitialized)
            {
                throw new ArgumentException(
                    "Player weapon recovery должен быть инициализирован.",
                    nameof(weaponRecovery));
            }

            float cooldownRemaining01;

            // Preparing shows the fraction of the phase still remaining: a duration of 0.5 s with
            // 0.2 s left gives 0.4. isReady is passed as false so the ready shortcut cannot zero
            // the value.
            if (frame.Phase == PlayerLaserWeaponPhase.Preparing)
            {
                cooldownRemaining01 = CalculateCooldownRemaining01(
                    isReady: false,
                    phaseDuration: frame.PhaseDuration,
                    phaseRemaining: frame.PhaseRemaining);
            }
            else if (frame.IsReady && weaponRecovery.IsActive)
            {
                // Outside preparation, a ready laser mirrors the shared recovery's own fraction;
                // any other phase shows an empty cooldown.
                cooldownRemaining01 = weaponRecovery.Remaining01;
            }
            else
            {
                cooldownRemaining01 = 0f;
            }

            // The laser counts as usable only when the ranged weapon is also ready and no shared
            // recovery is running, so the ranged weapon's state can grey out the laser.
            bool isAvailable = frame.IsReady &&
                rangedFrame.IsReady &&
                !weaponRecovery.IsActive;

            return new PlayerWeaponHudViewState(
                cooldownRemaining01,
                isAvailable,
                1f);
        }

        private PlayerWeaponHudViewState CreateRangedWeaponState(
            PlayerRangedWeaponFrame frame,
            PlayerLaserWeaponFrame laserFrame,
            PlayerWeaponRecoveryState weaponRecovery,
            float healthDamageMultiplier)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Player ranged weapon frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (!laserFrame.IsInitialized)
            {
                throw new ArgumentException(
                    "Player laser weapon frame должен быть инициализирован.",
                    nameof(laserFrame));
            }

            if (!weaponRecovery.IsInitialized)
            {
                throw new ArgumentException(
                    "Player weapon recovery должен быть инициализирован.",
                    nameof(weaponRecovery));
            }

            // Unlike the laser, the ranged fraction comes from the stateful tracker, which is why
            // this method is not static.
            float cooldownRemaining01 = _primaryCooldownTracker.Resolve(
                frame,
                weaponRecovery);

            // A laser phase that blocks primary attacks makes the ranged weapon unavailable even
            // when it is ready.
            bool isAvailable = frame.IsReady &&
                !laserFrame.BlocksPrimaryAttack &&
                !weaponRecovery.IsActive;

            return new PlayerWeaponHudViewState(
                cooldownRemaining01,
                isAvailable,
                healthDamageMultiplier);
        }

        public void ApplyRoomStatus(
            int aliveEnemyCount,
            RoomExitAccessStatus exitStatus)
        {
            // Room status is forwarded whether or not the HUD is active.
            EnsureNotDisposed();
            _view.ApplyRoomStatus(
                aliveEnemyCount,
                ConvertExitStatus(exitStatus));
        }

        private static RoomExitHudStatus ConvertExitStatus(
            RoomExitAccessStatus status)
        {
            // Maps the room layer's enum one-to-one onto the HUD's enum; an unmapped value throws
            // rather than showing a wrong exit state.
            switch (status)
            {
                case RoomExitAccessStatus.None:
                    return RoomExitHudStatus.None;

                case RoomExitAccessStatus.LockedByRoomClear:
                    return RoomExitHudStatus.LockedByRoomClear;

                case RoomExitAccessStatus.ApproachRequired:
                    return RoomExitHudStatus.ApproachRequired;

                case RoomExitAccessStatus.Open:
                    return RoomExitHudStatus.Open;

                case RoomExitAccessStatus.Available:
                    return RoomExitHudStatus.Available;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(status),
                        status,
                        "Неизвестное состояние Room Exit HUD.");
            }
        }

        private static PlayerEffectHudViewState CreateEffectState(
            IReadOnlyList<CreatureEffectInstanceSnapshot> activeEffects,
            CreatureEffectDefinition definition)
        {
            // The first snapshot with a matching ID wins; later duplicates are ignored.
            for (int index = 0; index < activeEffects.Count; index++)
            {
                CreatureEffectInstanceSnapshot effect = activeEffects[index];

                if (effect.EffectId != definition.Id)
                {
                    continue;
                }

                // Remaining time is measured against the definition's full duration; for example,
                // 3 s left of 4 s gives 0.75.
                float remaining01 = CalculateEffectRemaining01(
                    effect.RemainingDuration,
                    definition.Duration);

                return new PlayerEffectHudViewState(
                    isActive: true,
                    remaining01,
                    effect.StackCount,
                    definition.MaximumStacks);
            }

            // An absent effect reports zero stacks but keeps the definition's MaximumStacks.
            return new PlayerEffectHudViewState(
                isActive: false,
                remaining01: 0f,
                stackCount: 0,
                maximumStacks: definition.MaximumStacks);
        }

        private static float CalculateEffectRemaining01(
            float remainingDuration,
            float totalDuration)
        {
            // Clamped to the range 0 to 1: 5 s left of a 4 s duration reads 1, and a negative
            // remaining time reads 0.
            float remaining01 = remainingDuration / totalDuration;

            if (remaining01 <= 0f)
            {
                return 0f;
            }

            if (remaining01 >= 1f)
            {
                return 1f;
            }

            return remaining01;
        }

        private static CreatureEffectDefinition GetRequiredEffectDefinition(
            CreatureEffectCatalog effectCatalog,
            CreatureEffectId effectId,
            string effectName)
        {
            if (effectCatalog.TryGet(effectId, out CreatureEffectDefinition definition))
            {
                return definition;
            }

            // Thrown from the constructor, so the controller is never created without all three
            // definitions.
            throw new InvalidOperationException(
                $"В каталоге эффектов отсутствует обязательный эффект '{effectName}' " +
                $"с ID '{effectId}'.");
        }

        private static float CalculateCooldownRemaining01(
            bool isReady,
            float phaseDuration,
            float phaseRemaining)
        {
            // A ready weapon shows no cooldown.
            if (isReady)
            {
                return 0f;
            }

            // A zero or near-zero duration would make the ratio meaningless, so it reads as no
            // cooldown.
            if (phaseDuration <= PhaseDurationEpsilon)
            {
                return 0f;
            }

            // For example, 0.3 s left of 1.2 s gives 0.25; values outside 0 to 1 are clamped
            // below.
            float remaining01 = phaseRemaining / phaseDuration;

            if (remaining01 <= 0f)
            {
                return 0f;
            }

            if (remaining01 >= 1f)
            {
                return 1f;
            }

            return remaining01;
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(PlayerHudController));
            }
        }

        /// <summary>
        /// Возвращает центр правой грани полотна HP в экранных координатах.
        /// При неактивном или Disposed состоянии возвращает false.
        /// </summary>
        public bool TryGetHealthBarRightCenterScreenPoint(out ScreenPoint screenPoint)
        {
            // Assigned first so that both false paths hand back the default point.
            screenPoint = default;

            if (_isDisposed || !_isActive)
            {
                return false;
            }

            return _view.TryGetHealthBarRightCenterScreenPoint(out screenPoint);
        }

        /// <summary>
        /// Запускает feedback получения кристаллов. Вызывающий код обязан передавать
        /// положительное количество поглощенных кристаллов. Вне активного HUD
        /// UI-фидбек не создается.
        /// </summary>
        public void NotifyBloodCrystalAbsorbed(int absorbedCount)
        {
            EnsureNotDisposed();

            // The count is validated before the activity check, so a non-positive count throws
            // even while the HUD is inactive.
            if (absorbedCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(absorbedCount));
            }

            if (!_isActive)
            {
                return;
            }

            _view.PlayBloodGainFeedback(absorbedCount);
        }
    }

    /// <summary>
    /// Computes the ranged weapon's cooldown fraction across frames so that recovery and the
    /// following preparation read as one continuous bar. It remembers the last preparation duration
    /// and fixes a cycle length when a shot is seen or recovery starts. It then normalizes either
    /// recovery remaining plus preparation, or preparation remaining, against that length. Example:
    /// preparation 0.3 s and recovery 1.0 s give a cycle of 1.3 s. With 0.5 s of recovery left, the
    /// bar reads (0.5 + 0.3) / 1.3 ≈ 0.62. When recovery ends it reaches 0.3 / 1.3 ≈ 0.23, from
    /// which a directly following preparation continues.
    /// </summary>
    internal sealed class PlayerPrimaryHudCooldownTracker
    {
        private const float DurationEpsilon = 0.0001f;

        /// <summary>
        /// Updated only on preparing frames with a real duration, so the value survives into the
        /// recovery that follows.
        /// </summary>
        private float _lastPreparationDuration;
        /// <summary>
        /// Denominator of the current bar, kept between frames so the fraction moves with the
        /// remaining time rather than restarting each frame.
        /// </summary>
        private float _activeCycleDuration;
        private bool _hasActiveCycle;

        public float Resolve(
            PlayerRangedWeaponFrame frame,
            PlayerWeaponRecoveryState weaponRecovery)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Ranged weapon frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (!weaponRecovery.IsInitialized)
            {
                throw new ArgumentException(
                    "Weapon recovery должен быть инициализирован.",
                    nameof(weaponRecovery));
            }

            // Длительность фазы берется напрямую из текущего состояния оружия.
            if (frame.IsPreparing && frame.PhaseDuration > DurationEpsilon)
            {
                _lastPreparationDuration = frame.PhaseDuration;
            }

            // На кадре выстрела сразу выставляется новый цикл кулдауна:
            // recovery плюс длительность прошлой подготовки, чтобы индикатор
            // учитывал и фазу подготовки.
            if (frame.HasShot)
            {
                _activeCycleDuration = frame.RecoveryDuration + _lastPreparationDuration;
                _hasActiveCycle = _activeCycleDuration > DurationEpsilon;
            }

            if (weaponRecovery.IsActive)
            {
                // Recovery seen without a prior shot frame, for example right after Reset, builds
                // the cycle from the recovery's own duration.
                if (!_hasActiveCycle)
                {
                    _activeCycleDuration = weaponRecovery.Duration + _lastPreparationDuration;
                    _hasActiveCycle = _activeCycleDuration > DurationEpsilon;
                }

                // Adding the remembered preparation keeps the bar from dropping to zero at the end
                // of recovery; it lands at preparation divided by cycle instead.
                return NormalizeRemaining(
                    weaponRecovery.Remaining + _lastPreparationDuration,
                    _activeCycleDuration);
            }

            if (frame.IsPreparing)
            {
                // Starts a cycle from the phase itself, or widens a cycle that is shorter than
                // this phase so the fraction stays at or below 1.
                if (!_hasActiveCycle ||
                    _activeCycleDuration < frame.PhaseDuration - DurationEpsilon)
                {
                    _activeCycleDuration = frame.PhaseDuration;
                    _hasActiveCycle = true;
                }

                return NormalizeRemaining(
                    frame.PhaseRemaining,
                    _activeCycleDuration);
            }

            // Neither recovering nor preparing: the cycle ends, so the next shot or preparation
            // starts a fresh one.
            _activeCycleDuration = 0f;
            _hasActiveCycle = false;
            return 0f;
        }

        public void Reset()
        {
            // The remembered preparation is cleared too, so until a preparing frame is seen, a
            // cycle counts recovery only.
            _lastPreparationDuration = 0f;
            _activeCycleDuration = 0f;
            _hasActiveCycle = false;
        }

        private static float NormalizeRemaining(float remaining, float duration)
        {
            // Follows the same epsilon rule as the controller: a zero-length cycle reads as no
            // cooldown.
            if (duration <= DurationEpsilon)
            {
                return 0f;
            }

            return UnityEngine.Mathf.Clamp01(remaining / duration);
        }
    }
}
