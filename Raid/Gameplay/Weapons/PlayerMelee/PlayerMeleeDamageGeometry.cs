/*
 * Describes a damage box by its centre and size. The constructor rejects a width or height that is
 * not finite or not positive. None is default(PlayerMeleeDamageGeometry), which reports
 * IsInitialized false because its flag is false and its width and height are zero.
 */
using Raid.Core.Space;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    public readonly struct PlayerMeleeDamageGeometry
    {
        private readonly bool _isInitialized;

        public PlayerMeleeDamageGeometry(WorldPosition2D center, float width, float height)
        {
            if (!IsPositiveFinite(width))
            {
                throw new System.ArgumentOutOfRangeException("width");
            }

            if (!IsPositiveFinite(height))
            {
                throw new System.ArgumentOutOfRangeException("height");
            }

            Center = center;
            Width = width;
            Height = height;
            _isInitialized = true;
        }

        public WorldPosition2D Center { get; }

        public float Width { get; }

        public float Height { get; }

        /// <summary>
        /// Checks the size again as well as the flag, so None fails here on both counts.
        /// </summary>
        public bool IsInitialized => _isInitialized && IsPositiveFinite(Width) && IsPositiveFinite(Height);

        public static PlayerMeleeDamageGeometry None => default;

        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value) &&
                   value > 0f;
        }
    }
}
