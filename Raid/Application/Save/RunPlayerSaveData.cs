/*
 * Holds a player's raw, unvalidated run state as it goes to or comes from storage: health,
 * completed reward count, card slots, stat modifiers and persistent effects. Each of the three
 * collections may be null, and the class keeps null apart from an empty array. The Has* properties
 * report whether a collection is present, the Count properties fall back to 0 for null, and the
 * Get*At accessors throw InvalidOperationException when the collection is absent. The shorter
 * constructors all lead to the six-argument one. Where a parameter is missing they fill in zero
 * rewards, six empty card slots and an empty effect array.
 */
using System;

namespace Raid.Application.Save
{
    /// <summary>
    /// Raw-состояние игрока внутри сохранения Run.
    /// Верхние границы и деньги здесь не хранятся.
    /// Модификаторы являются Run-исходом и входят в сохранение.
    /// </summary>
    public sealed class RunPlayerSaveData
    {
        /// <summary>
        /// Shared default returned by Uninitialized: IsInitialized false, health 0, no rewards, six
        /// null card slots, and empty modifier and effect arrays. Its collections are therefore
        /// present but hold no modifiers or effects.
        /// </summary>
        private static readonly RunPlayerSaveData UninitializedInstance =
            new RunPlayerSaveData(
                false,
                0f,
                0,
                CreateEmptyRunCards(),
                Array.Empty<RunPlayerStatModifierSaveData>(),
                Array.Empty<RunPlayerEffectSaveData>());

        private readonly string[] _runCards;
        private readonly RunPlayerStatModifierSaveData[] _runModifiers;
        private readonly RunPlayerEffectSaveData[] _persistentEffects;

        /// <summary>
        /// Omits cards and effects: card slots become six null entries, effects become an empty
        /// array, and the reward count ends up 0 through the five-argument overload.
        /// </summary>
        public RunPlayerSaveData(
            bool isInitialized,
            float currentHealth,
            RunPlayerStatModifierSaveData[] runModifiers)
            : this(isInitialized, currentHealth, CreateEmptyRunCards(), runModifiers, Array.Empty<RunPlayerEffectSaveData>())
        {
        }

        public RunPlayerSaveData(
            bool isInitialized,
            float currentHealth,
            RunPlayerStatModifierSaveData[] runModifiers,
            RunPlayerEffectSaveData[] persistentEffects)
            : this(isInitialized, currentHealth, CreateEmptyRunCards(), runModifiers, persistentEffects)
        {
        }

        public RunPlayerSaveData(
            bool isInitialized,
            float currentHealth,
            string[] runCards,
            RunPlayerStatModifierSaveData[] runModifiers,
            RunPlayerEffectSaveData[] persistentEffects)
            : this(
                isInitialized,
                currentHealth,
                0,
                runCards,
                runModifiers,
                persistentEffects)
        {
        }

        public RunPlayerSaveData(
            bool isInitialized,
            float currentHealth,
            int completedRewardCount,
            string[] runCards,
            RunPlayerStatModifierSaveData[] runModifiers,
            RunPlayerEffectSaveData[] persistentEffects)
        {
            IsInitialized = isInitialized;
            CurrentHealth = currentHealth;
            CompletedRewardCount = completedRewardCount;
            // Arrays are copied with Clone, so later writes to the caller's array do not reach
            // this object. A null argument stays null instead of becoming empty, and the Has*
            // properties report that.
            _runCards = runCards == null
                ? null
                : (string[])runCards.Clone();
            _runModifiers = runModifiers == null
                ? null
                : (RunPlayerStatModifierSaveData[])runModifiers.Clone();
            _persistentEffects = persistentEffects == null
                ? null
                : (RunPlayerEffectSaveData[])persistentEffects.Clone();
        }

        public static RunPlayerSaveData Uninitialized => UninitializedInstance;
        public bool IsInitialized { get; }
        public float CurrentHealth { get; }
        public int CompletedRewardCount { get; }
        public bool HasRunCardCollection => _runCards != null;
        /// <summary>
        /// Reads 0 both for an absent collection and for an empty one; use HasRunCardCollection to
        /// tell them apart.
        /// </summary>
        public int RunCardCount => _runCards?.Length ?? 0;
        public bool HasRunModifierCollection => _runModifiers != null;
        public int RunModifierCount => _runModifiers?.Length ?? 0;
        public bool HasPersistentEffectCollection => _persistentEffects != null;
        public int PersistentEffectCount => _persistentEffects?.Length ?? 0;

        public string GetRunCardIdAt(int index)
        {
            if (_runCards == null)
            {
                throw new InvalidOperationException(
                    "Коллекция Run-карточек отсутствует.");
            }

            // Casting to uint folds the negative check into the upper-bound check: index -1
            // becomes 4294967295, which is never below Length.
            if ((uint)index >= (uint)_runCards.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _runCards[index];
        }

        public RunPlayerStatModifierSaveData GetRunModifierAt(int index)
        {
            if (_runModifiers == null)
            {
                throw new InvalidOperationException(
                    "Коллекция модификаторов отсутствует.");
            }

            if ((uint)index >= (uint)_runModifiers.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _runModifiers[index];
        }

        public RunPlayerEffectSaveData GetPersistentEffectAt(int index)
        {
            if (_persistentEffects == null)
            {
                throw new InvalidOperationException(
                    "Коллекция persistent-эффектов отсутствует.");
            }

            if ((uint)index >= (uint)_persistentEffects.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _persistentEffects[index];
        }

        private static string[] CreateEmptyRunCards()
        {
            // Each of the six slots is left null, not string.Empty.
            return new string[RunPlayerSaveDocument.RunCardSlotCount];
        }
    }
}
