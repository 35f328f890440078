using System;
using Raid.Gameplay.Aiming;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Неизменяемый срез лазера игрока на шаге: фаза, луч, damage tick этого шага и замедление
    /// времени. None is the default and reports IsInitialized false.
    /// </summary>
    public readonly struct PlayerLaserWeaponFrame
    {
        private readonly bool _isInitialized;

        public PlayerLaserWeaponFrame(
            PlayerLaserWeaponPhase phase,
            AimDirection2D aimDirection,
            PlayerLaserCapsuleGeometry geometry,
            PlayerLaserDamageTickSnapshot damageTick,
            float preparationRemaining,
            float activeElapsed,
            float cooldownRemaining,
            float movementMultiplier,
            float gameplayTimeScaleMultiplier,
            float gameplayTimeScaleTransitionDuration,
            float phaseDuration,
            float phaseRemaining)
        {
            if (!aimDirection.IsInitialized)
                throw new ArgumentException("Направление луча должно быть инициализировано.", nameof(aimDirection));
            // A damage tick is emitted only by an active beam.
            if (damageTick.IsInitialized && phase != PlayerLaserWeaponPhase.Active)
                throw new ArgumentException("Damage tick допускается только в активной фазе.", nameof(damageTick));

            Phase = phase;
            AimDirection = aimDirection;
            Geometry = geometry;
            DamageTick = damageTick;
            PreparationRemaining = preparationRemaining;
            ActiveElapsed = activeElapsed;
            CooldownRemaining = cooldownRemaining;
            MovementMultiplier = movementMultiplier;
            GameplayTimeScaleMultiplier = gameplayTimeScaleMultiplier;
            GameplayTimeScaleTransitionDuration = gameplayTimeScaleTransitionDuration;
            PhaseDuration = phaseDuration;
            PhaseRemaining = phaseRemaining;
            _isInitialized = true;
        }

        public static PlayerLaserWeaponFrame None => default;

        public PlayerLaserWeaponPhase Phase { get; }
        public AimDirection2D AimDirection { get; }

        /// <summary>
        /// Капсула луча во время подготовки и активной фазы; иначе None.
        /// </summary>
        public PlayerLaserCapsuleGeometry Geometry { get; }
        public PlayerLaserDamageTickSnapshot DamageTick { get; }
        public float PreparationRemaining { get; }
        public float ActiveElapsed { get; }
        public float CooldownRemaining { get; }
        public float MovementMultiplier { get; }
        public float GameplayTimeScaleMultiplier { get; }
        public float GameplayTimeScaleTransitionDuration { get; }
        public float PhaseDuration { get; }
        public float PhaseRemaining { get; }

        public bool HasDamageTick => DamageTick.IsInitialized;
        public bool IsReady => _isInitialized && Phase == PlayerLaserWeaponPhase.Ready;
        public bool IsBeamActive => Phase == PlayerLaserWeaponPhase.Active;

        /// <summary>
        /// The wind-up and the beam hold the player in place for dash and jump.
        /// </summary>
        public bool BlocksMobility => Phase == PlayerLaserWeaponPhase.Preparing || IsBeamActive;

        /// <summary>
        /// The primary weapon cannot start while the laser winds up or fires; its cooldown does not
        /// block it.
        /// </summary>
        public bool BlocksPrimaryAttack => BlocksMobility;

        public bool IsInitialized => _isInitialized;
    }
}
