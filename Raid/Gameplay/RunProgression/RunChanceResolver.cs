using System;
using Raid.Gameplay.Combat;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Детерминированный бросок шанса run-карточки: одна и та же атака с одной и той же
    /// карточкой всегда получает один и тот же результат.
    /// </summary>
    public static class RunChanceResolver
    {
        // FNV-1a, as in the dodge roll, keeps the result independent of platform and call order.
        private const uint FnvOffsetBasis = 0x811C9DC5u;
        private const uint FnvPrime = 0x01000193u;
        private const float UInt24ToUnit = 1f / 16_777_216f;

        /// <summary>
        /// Returns a sample in [0, 1) from the attack id bytes and the card id characters.
        /// </summary>
        public static float Resolve01(CreatureAttackId attackId, RunCardId cardId)
        {
            if (!attackId.IsInitialized)
                throw new ArgumentException("Идентификатор атаки должен быть инициализирован.", nameof(attackId));
            if (!cardId.IsInitialized)
                throw new ArgumentException("Идентификатор карточки должен быть инициализирован.", nameof(cardId));

            uint hash = FnvOffsetBasis;
            byte[] attackIdBytes = attackId.Value.ToByteArray();
            for (int i = 0; i < attackIdBytes.Length; i++)
            {
                hash = Mix(hash, attackIdBytes[i]);
            }

            string card = cardId.Value;
            for (int i = 0; i < card.Length; i++)
            {
                hash = Mix(hash, (byte)card[i]);
                hash = Mix(hash, (byte)(card[i] >> 8));
            }

            // The top 24 bits fit a float exactly, so the sample never rounds up to 1.
            return (hash >> 8) * UInt24ToUnit;
        }

        private static uint Mix(uint hash, byte value)
        {
            return (hash ^ value) * FnvPrime;
        }
    }
}
