using System;

namespace Raid.Gameplay.Weapons
{
    /// <summary>
    /// Разрешённый исход выстрела после проверки активных run-карточек.
    /// </summary>
    public readonly struct PlayerAttackRunCardResolution
    {
        /// <param name="outgoingDamage">Урон после карточек и до существующих потоков статов.</param>
        /// <param name="isCritical">Был ли сформирован criticalHit.</param>
        public PlayerAttackRunCardResolution(float outgoingDamage, bool isCritical)
        {
            // Rejects NaN, infinities and negatives so every resolution carries a finite damage of
            // zero or more; zero is allowed, so a zero-damage shot still resolves.
            if (float.IsNaN(outgoingDamage) || float.IsInfinity(outgoingDamage) || outgoingDamage < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(outgoingDamage),
                    outgoingDamage,
                    "Урон должен быть конечным и неотрицательным.");
            }

            OutgoingDamage = outgoingDamage;
            IsCritical = isCritical;
        }

        /// <summary>
        /// Урон, передаваемый существующему metadata-пайплайну выстрела.
        /// </summary>
        public float OutgoingDamage { get; }

        /// <summary>
        /// Флаг критического попадания.
        /// </summary>
        public bool IsCritical { get; }
    }
}
