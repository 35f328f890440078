/*
 * Credits Meta Experience for an enemy reward to the run's experience counter and returns the
 * amount credited. The reward is the base amount times a multiplier. That multiplier is 1 unless
 * the run holds the meta-reward utility card, in which case the card's RewardMultiplier parameter
 * from the catalog is used. The service only reads card ownership from the run progression state
 * and changes the experience counter only through AddExperience.
 */
using System;
using Raid.Gameplay.RunProgression;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Начисляет текущую награду Meta Experience с учётом опциональной
    /// utility Run-карточки. Класс не запускает battle flow, не перемещает
    /// монеты и не выполняет сохранение.
    /// </summary>
    public sealed class RunMetaExperienceRewardService
    {
        public RunMetaExperienceRewardService(
            RunMetaProgressionState metaProgressionState,
            PlayerRunProgressionState runProgressionState,
            RunCardCatalog runCardCatalog)
        {
            _metaProgressionState = metaProgressionState
                ?? throw new ArgumentNullException(
                    nameof(metaProgressionState));
            _runProgressionState = runProgressionState
                ?? throw new ArgumentNullException(
                    nameof(runProgressionState));
            _runCardCatalog = runCardCatalog
                ?? throw new ArgumentNullException(
                    nameof(runCardCatalog));
        }

        public long CreditEnemyReward(int baseExperience)
        {
            if (baseExperience <= 0)
                throw new ArgumentOutOfRangeException(
                    nameof(baseExperience),
                    baseExperience,
                    "Базовая награда должна быть положительной.");

            float multiplier = ResolveRewardMultiplier();
            // The double product only rejects non-finite or oversized results; the amount credited
            // is computed below in decimal.
            double calculated = (double)baseExperience * multiplier;
            if (double.IsNaN(calculated) ||
                double.IsInfinity(calculated) ||
                calculated > long.MaxValue)
                throw new InvalidOperationException(
                    "Рассчитанная Meta Experience награда вышла за " +
                    "поддерживаемый диапазон.");

            // decimal converts the float multiplier to its short decimal form before rounding
            // down: base 5 with 1.5 gives 7.5 and credits 7.
            long reward = (long)Math.Floor(baseExperience * (decimal)multiplier);
            if (reward <= 0L)
                throw new InvalidOperationException(
                    "Рассчитанная Meta Experience награда должна быть " +
                    "положительной.");

            // The counter changes only after every check has passed.
            _metaProgressionState.AddExperience(reward);
            return reward;
        }

        /// <summary>
        /// Returns 1 when the run lacks the card. With the card, a missing parameter or a value
        /// that is non-finite or below 1 throws, so the card never lowers a reward.
        /// </summary>
        private float ResolveRewardMultiplier()
        {
            if (!_runProgressionState.HasCard(
                    RunCardIds.UtilityMetaRewardMultiplier))
                return 1f;

            if (!_runCardCatalog.Get(
                    RunCardIds.UtilityMetaRewardMultiplier)
                    .TryGetParameter(
                        RunCardParameterIds.RewardMultiplier,
                        out float multiplier))
                throw new InvalidOperationException(
                    "Meta reward Run-карточка не содержит " +
                    "reward_multiplier.");

            if (float.IsNaN(multiplier) ||
                float.IsInfinity(multiplier) ||
                multiplier < 1f)
                throw new InvalidOperationException(
                    "reward_multiplier Meta reward Run-карточки " +
                    "должен быть конечным и не меньше 1.");

            return multiplier;
        }

        private readonly RunMetaProgressionState _metaProgressionState;
        private readonly PlayerRunProgressionState _runProgressionState;
        private readonly RunCardCatalog _runCardCatalog;
    }
}
