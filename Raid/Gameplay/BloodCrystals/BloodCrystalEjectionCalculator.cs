/*
 * Derives a crystal's launch velocity from its id and drop snapshot without any random state. Mix
 * scrambles the id value. The low 24 bits of the result choose a horizontal speed between the
 * snapshot's minimum and maximum, and the next bit chooses the sign. The vertical component is
 * copied unchanged from the snapshot.
 */
using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.BloodCrystals
{
    /// <summary>
    /// Синхронный чистый калькулятор вылета кристалла. Seed стабильно выводится из идентификатора,
    /// поэтому сериализованная и релоцированная система сохраняет тот же импульс.
    /// </summary>
    public static class BloodCrystalEjectionCalculator
    {
        private const ulong MixingIncrement = 0x9E3779B97F4A7C15UL;
        private const ulong MixingFactorA = 0xBF58476D1CE4E5B9UL;
        private const ulong MixingFactorB = 0x94D049BB133111EBUL;
        /// <summary>
        /// The 24-bit mask and a divisor equal to its largest value map the low bits onto [0, 1]
        /// inclusive, so all bits set gives exactly 1 and the maximum speed can be reached.
        /// </summary>
        private const ulong FractionMask = 0xFF_FFFFUL;
        private const double FractionDivisor = 16_777_215.0;

        public static LinearVelocity2D Calculate(
            BloodCrystalId id,
            BloodCrystalDropSnapshot dropSnapshot)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException("Идентификатор кристалла должен быть инициализирован.", nameof(id));
            }

            if (!dropSnapshot.IsInitialized)
            {
                throw new ArgumentException("Drop snapshot должен быть инициализирован.", nameof(dropSnapshot));
            }

            ulong mixed = Mix(id.Value);
            double magnitudeFraction = (mixed & FractionMask) / FractionDivisor;
            double min = dropSnapshot.MinimumHorizontalEjectionSpeed;
            double max = dropSnapshot.MaximumHorizontalEjectionSpeed;
            // Example: min 2, max 6 and fraction 0.25 give 2 + 4 × 0.25 = 3, and bit 24 clear then
            // turns this into -3.
            double horizontalMagnitude = min + ((max - min) * magnitudeFraction);
            double directionSign = ((mixed >> 24) & 1UL) == 0UL ? -1d : 1d;
            double horizontalVelocity = horizontalMagnitude * directionSign;
            // Non-finite or oversized snapshot speeds are rejected here, before the cast to float
            // could turn them into infinity.
            if (double.IsNaN(horizontalVelocity)
                || double.IsInfinity(horizontalVelocity)
                || horizontalVelocity < float.MinValue
                || horizontalVelocity > float.MaxValue)
            {
                throw new InvalidOperationException("Расчёт скорости вылета кристалла вернул неподдерживаемое значение.");
            }

            return new LinearVelocity2D(
                (float)horizontalVelocity,
                dropSnapshot.VerticalEjectionSpeed);
        }

        /// <summary>
        /// Scrambles the value with wrapping 64-bit add, xor-shift and multiply steps; the output
        /// depends only on the input value.
        /// </summary>
        private static ulong Mix(ulong value)
        {
            ulong mixed = (value + MixingIncrement) ^ ((value + MixingIncrement) >> 30);
            mixed *= MixingFactorA;
            mixed = (mixed ^ (mixed >> 27)) * MixingFactorB;
            return mixed ^ (mixed >> 31);
        }
    }
}
