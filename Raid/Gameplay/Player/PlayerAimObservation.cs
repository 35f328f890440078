using System;
using Raid.Core.Space;
using Raid.Gameplay.Aiming;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Одно чтение источника прицеливания: состояние прицела и, если известна, мировая точка
    /// прицеливания. default(PlayerAimObservation) is not initialized.
    /// </summary>
    public readonly struct PlayerAimObservation
    {
        private readonly bool _isInitialized;

        /// <summary>
        /// Наблюдение без мировой точки: оружие стреляет по направлению прицела.
        /// </summary>
        public PlayerAimObservation(AimState2D aimState)
        {
            if (!aimState.IsInitialized)
            {
                throw new ArgumentException(
                    "Состояние прицеливания должно быть инициализировано.",
                    nameof(aimState));
            }

            AimState = aimState;
            AimWorldPosition = default;
            HasAimWorldPosition = false;
            _isInitialized = true;
        }

        /// <summary>
        /// Наблюдение с мировой точкой, к которой оружие наводится от своей точки крепления.
        /// </summary>
        public PlayerAimObservation(AimState2D aimState, WorldPosition2D aimWorldPosition)
            : this(aimState)
        {
            AimWorldPosition = aimWorldPosition;
            HasAimWorldPosition = true;
        }

        public AimState2D AimState { get; }

        public bool HasAimWorldPosition { get; }

        /// <summary>
        /// Meaningful only while HasAimWorldPosition is true.
        /// </summary>
        public WorldPosition2D AimWorldPosition { get; }

        public bool IsInitialized => _isInitialized && AimState.IsInitialized;
    }
}
