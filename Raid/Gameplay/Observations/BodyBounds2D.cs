/*
 * Stores an axis-aligned rectangle as a center point plus a width and height, and computes the
 * half sizes and the four edge coordinates from them on each read. The constructor rejects zero,
 * negative, NaN and infinite sizes, so every constructed value reports IsInitialized. A
 * default(BodyBounds2D) has its flag unset and zero sizes, so it reports false. Equality and
 * hashing work by value over the center, both sizes and the flag field.
 */
using System;
using Raid.Core.Space;

namespace Raid.Gameplay.Observations
{
    /// <summary>
    /// Read-only границы тела в мировых координатах.
    /// </summary>
    public readonly struct BodyBounds2D : IEquatable<BodyBounds2D>
    {
        /// <summary>
        /// Stays false in default(BodyBounds2D), which lets IsInitialized tell a constructed value
        /// from a zeroed one.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// Создаёт границы тела по центру и размерам по осям.
        /// </summary>
        public BodyBounds2D(
            WorldPosition2D center,
            float width,
            float height)
        {
            // Both sizes are checked before any property is set. A width of 0, -1, NaN or infinity
            // throws ArgumentOutOfRangeException naming the bad parameter.
            EnsurePositiveFinite(width, nameof(width));
            EnsurePositiveFinite(height, nameof(height));

            // With center (3, 5), width 4 and height 2, the derived edges are Left 1, Right 5,
            // Bottom 4 and Top 6.
            Center = center;
            Width = width;
            Height = height;
            _isInitialized = true;
        }

        /// <summary>
        /// Мировая точка центра.
        /// </summary>
        public WorldPosition2D Center { get; }

        /// <summary>
        /// Ширина прямоугольника.
        /// </summary>
        public float Width { get; }

        /// <summary>
        /// Высота прямоугольника.
        /// </summary>
        public float Height { get; }

        /// <summary>
        /// Половина ширины.
        /// </summary>
        public float HalfWidth => Width * 0.5f;

        /// <summary>
        /// Половина высоты.
        /// </summary>
        public float HalfHeight => Height * 0.5f;

        /// <summary>
        /// Левая грань.
        /// </summary>
        public float Left => Center.X - HalfWidth;

        /// <summary>
        /// Правая грань.
        /// </summary>
        public float Right => Center.X + HalfWidth;

        /// <summary>
        /// Нижняя грань.
        /// </summary>
        public float Bottom => Center.Y - HalfHeight;

        /// <summary>
        /// Верхняя грань.
        /// </summary>
        public float Top => Center.Y + HalfHeight;

        /// <summary>
        /// Инициализировано ли значение границ.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            IsPositiveFinite(Width) &&
            IsPositiveFinite(Height);

        /// <summary>
        /// Sizes are compared exactly with float.Equals and no tolerance, so widths of 1 and
        /// 1.0000001 make two bounds unequal.
        /// </summary>
        public bool Equals(BodyBounds2D other)
        {
            return Center.Equals(other.Center) &&
                   Width.Equals(other.Width) &&
                   Height.Equals(other.Height) &&
                   _isInitialized == other._isInitialized;
        }

        public override bool Equals(object obj)
        {
            return obj is BodyBounds2D other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the fields by multiplying by 397 and XOR-ing. The unchecked block lets the
                // products wrap instead of throwing in a checked build.
                int hash = Center.GetHashCode();
                hash = hash * 397 ^ Width.GetHashCode();
                hash = hash * 397 ^ Height.GetHashCode();
                return hash * 397 ^ _isInitialized.GetHashCode();
            }
        }

        public static bool operator ==(BodyBounds2D left, BodyBounds2D right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(BodyBounds2D left, BodyBounds2D right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Shared by both constructor checks so that width and height follow the same rule and
        /// produce the same message.
        /// </summary>
        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (IsPositiveFinite(value) == false)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Размер границ должен быть конечным и положительным.");
            }
        }

        /// <summary>
        /// Positive infinity passes value &gt; 0f, so the IsInfinity check is what excludes it. NaN
        /// and negative infinity are rejected as well.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return float.IsNaN(value) == false &&
                   float.IsInfinity(value) == false &&
                   value > 0f;
        }
    }
}
