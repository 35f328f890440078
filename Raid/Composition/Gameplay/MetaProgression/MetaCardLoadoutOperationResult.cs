using System;
using Raid.Application.MetaProgression;
using Raid.Gameplay.MetaProgression;

namespace Raid.Composition.Gameplay.MetaProgression
{
    /// <summary>
    /// Результат пользовательской попытки изменить loadout карточек персонажа.
    /// Отказ правил и ошибка сохранения остаются разными ветвями.
    /// </summary>
    public readonly struct MetaCardLoadoutOperationResult
    {
        /// <summary>
        /// False only for default(struct), which therefore reports neither success nor any failure.
        /// </summary>
        private readonly bool _isInitialized;

        private MetaCardLoadoutOperationResult(
            MetaCardLoadoutFailure ruleFailure,
            MetaProgressionSaveFailure? saveFailure
        )
        {
            // At most one branch is set: factories pass None with a save failure, or a rule
            // failure with null.
            RuleFailure = ruleFailure;
            SaveFailure = saveFailure;
            _isInitialized = true;
        }

        /// <summary>
        /// True, только для result, созданного через API.
        /// default(MetaCardLoadoutOperationResult) не равен успеху.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Изменение не отклонено правилами и без ошибки сохранения.
        /// </summary>
        public bool IsSuccess =>
            _isInitialized
            && RuleFailure == MetaCardLoadoutFailure.None
            && !SaveFailure.HasValue;

        /// <summary>
        /// Игровые правила отклонили изменение.
        /// </summary>
        public bool IsRuleFailure =>
            _isInitialized && RuleFailure != MetaCardLoadoutFailure.None;

        /// <summary>
        /// Сохранение изменения завершилось ошибкой.
        /// </summary>
        public bool IsSaveFailure =>
            _isInitialized && SaveFailure.HasValue;

        public MetaCardLoadoutFailure RuleFailure { get; }

        public MetaProgressionSaveFailure? SaveFailure { get; }

        public static MetaCardLoadoutOperationResult Success()
        {
            return new MetaCardLoadoutOperationResult(
                MetaCardLoadoutFailure.None,
                null
            );
        }

        public static MetaCardLoadoutOperationResult Rejected(
            MetaCardLoadoutFailure failure
        )
        {
            // None would make a rejection look like success, so it is refused.
            if (failure == MetaCardLoadoutFailure.None)
            {
                throw new ArgumentOutOfRangeException(nameof(failure));
            }

            return new MetaCardLoadoutOperationResult(failure, null);
        }

        public static MetaCardLoadoutOperationResult PersistenceFailure(
            MetaProgressionSaveFailure failure
        )
        {
            // RuleFailure stays None, so IsRuleFailure is false and only IsSaveFailure is true.
            return new MetaCardLoadoutOperationResult(
                MetaCardLoadoutFailure.None,
                failure
            );
        }
    }
}
