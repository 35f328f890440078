/*
 * Validated counterpart of the raw player save state. Every public constructor checks health,
 * reward count, card slots, modifiers and effects before storing anything, and throws on the first
 * violation. Unlike the raw form, no collection can be null after construction, so the Count
 * properties read Length directly and the accessors only range-check. Card slots always number
 * RunCardSlotCount, an empty string marks an empty slot, and non-empty ids must be trimmed and
 * unique. The Uninitialized instance is the only one whose IsInitialized is false; every public
 * constructor ends by setting it true.
 */
using System;
using System.Collections.Generic;

namespace Raid.Application.Save
{
    /// <summary>
    /// Проверенный value-пакет игрока для sealed Run document.
    /// </summary>
    public sealed class RunPlayerSaveDocument
    {
        /// <summary>
        /// Fixed number of card slots. ValidateRunCards requires exactly this length, and the
        /// CreateEmptyRunCards helpers in both player save classes size their arrays with it.
        /// </summary>
        public const int RunCardSlotCount = 6;

        private static readonly RunPlayerSaveDocument UninitializedInstance =
            new RunPlayerSaveDocument();

        private readonly string[] _runCards;
        private readonly RunPlayerStatModifierSaveDocument[] _runModifiers;
        private readonly RunPlayerEffectSaveDocument[] _persistentEffects;

        /// <summary>
        /// Builds the Uninitialized instance only. It skips validation and leaves IsInitialized at
        /// its default false, with six empty-string slots and empty modifier and effect arrays.
        /// </summary>
        private RunPlayerSaveDocument()
        {
            CurrentHealth = 0f;
            CompletedRewardCount = 0;
            _runCards = CreateEmptyRunCards();
            _runModifiers = Array.Empty<RunPlayerStatModifierSaveDocument>();
            _persistentEffects = Array.Empty<RunPlayerEffectSaveDocument>();
        }

        /// <summary>
        /// Because runModifiers is params, callers may list modifiers inline or pass none for an
        /// empty set. An explicit null array still reaches the null check and throws.
        /// </summary>
        public RunPlayerSaveDocument(
            float currentHealth,
            params RunPlayerStatModifierSaveDocument[] runModifiers)
            : this(
                currentHealth,
                CreateEmptyRunCards(),
                runModifiers,
                Array.Empty<RunPlayerEffectSaveDocument>())
        {
        }

        public RunPlayerSaveDocument(
            float currentHealth,
            RunPlayerStatModifierSaveDocument[] runModifiers,
            RunPlayerEffectSaveDocument[] persistentEffects)
            : this(
                currentHealth,
                CreateEmptyRunCards(),
                runModifiers,
                persistentEffects)
        {
        }

        public RunPlayerSaveDocument(
            float currentHealth,
            string[] runCards,
            RunPlayerStatModifierSaveDocument[] runModifiers,
            RunPlayerEffectSaveDocument[] persistentEffects)
            : this(
                currentHealth,
                0,
                runCards,
                runModifiers,
                persistentEffects)
        {
        }

        public RunPlayerSaveDocument(
            float currentHealth,
            int completedRewardCount,
            string[] runCards,
            RunPlayerStatModifierSaveDocument[] runModifiers,
            RunPlayerEffectSaveDocument[] persistentEffects)
        {
            // Checks run in parameter order, so when several arguments are bad, the first failing
            // one decides which exception is thrown.
            if (!IsNonNegativeFinite(currentHealth))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(currentHealth),
                    currentHealth,
                    "Текущее здоровье должно быть конечным и неотрицательным.");
            }

            if (completedRewardCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(completedRewardCount),
                    completedRewardCount,
                    "Количество завершённых выдач не может быть отрицательным.");
            }

            ValidateRunCards(runCards);

            if (runModifiers == null)
            {
                throw new ArgumentNullException(nameof(runModifiers));
            }

            for (int index = 0; index < runModifiers.Length; index++)
            {
                // A default(RunPlayerStatModifierSaveDocument) has IsInitialized false, so
                // zero-filled entries in an array that were never set through the validating
                // constructor are rejected here.
                if (!runModifiers[index].IsInitialized)
                {
                    throw new ArgumentException(
                        "Набор содержит неинициализированный модификатор.",
                        nameof(runModifiers));
                }
            }

            if (persistentEffects == null)
            {
                throw new ArgumentNullException(nameof(persistentEffects));
            }

            for (int index = 0; index < persistentEffects.Length; index++)
            {
                if (!persistentEffects[index].IsInitialized)
                {
                    throw new ArgumentException(
                        "Набор содержит неинициализированный persistent-эффект.",
                        nameof(persistentEffects));
                }
            }

            CurrentHealth = currentHealth;
            CompletedRewardCount = completedRewardCount;
            // Copies are taken only after every check has passed, and later writes to the caller's
            // arrays do not reach the stored ones.
            _runCards = (string[])runCards.Clone();
            _runModifiers =
                (RunPlayerStatModifierSaveDocument[])runModifiers.Clone();
            _persistentEffects =
                (RunPlayerEffectSaveDocument[])persistentEffects.Clone();
            IsInitialized = true;
        }

        public int CompletedRewardCount { get; }
        public static RunPlayerSaveDocument Uninitialized =>
            UninitializedInstance;

        public bool IsInitialized { get; }

        public float CurrentHealth { get; }

        /// <summary>
        /// Always RunCardSlotCount, since both construction paths produce exactly that many slots.
        /// </summary>
        public int RunCardCount => _runCards.Length;

        public int RunModifierCount => _runModifiers.Length;

        public int PersistentEffectCount => _persistentEffects.Length;

        /// <summary>
        /// Returns string.Empty for an empty slot, never null, because null ids are rejected at
        /// construction.
        /// </summary>
        public string GetRunCardIdAt(int index)
        {
            if ((uint)index >= (uint)_runCards.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _runCards[index];
        }

        public RunPlayerStatModifierSaveDocument GetRunModifierAt(int index)
        {
            if ((uint)index >= (uint)_runModifiers.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _runModifiers[index];
        }

        public RunPlayerEffectSaveDocument GetPersistentEffectAt(int index)
        {
            if ((uint)index >= (uint)_persistentEffects.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _persistentEffects[index];
        }

        private static void ValidateRunCards(string[] runCards)
        {
            if (runCards == null)
            {
                throw new ArgumentNullException(nameof(runCards));
            }

            if (runCards.Length != RunCardSlotCount)
            {
                throw new ArgumentException(
                    "Сохраняемое состояние должно " +
                    $"содержать {RunCardSlotCount} " +
                    "Run-слотов.",
                    nameof(runCards));
            }

            // Collects only non-empty ids with ordinal comparison. Any number of empty slots is
            // allowed, but "a" in two slots is rejected, and "A" and "a" count as different ids.
            var nonEmpty =
                new HashSet<string>(StringComparer.Ordinal);

            for (int index = 0; index < runCards.Length; index++)
            {
                string cardId = runCards[index];

                if (cardId == null)
                {
                    throw new ArgumentException(
                        "Проверенный Card Id не должен быть null.",
                        nameof(runCards));
                }

                // An empty string marks an unused slot and skips the format and uniqueness checks.
                if (cardId.Length == 0)
                {
                    continue;
                }

                // Rejects ids that are all whitespace or carry leading or trailing whitespace. "
                // x" differs from its trimmed form "x" and throws, while "x y" passes.
                if (string.IsNullOrWhiteSpace(cardId) ||
                    !StringComparer.Ordinal.Equals(
                        cardId,
                        cardId.Trim()))
                {
                    throw new ArgumentException(
                        $"Card Id в слоте {index} имеет " +
                        "некорректный формат.",
                        nameof(runCards));
                }

                if (!nonEmpty.Add(cardId))
                {
                    throw new ArgumentException(
                        $"Card Id '{cardId}' занимает несколько " +
                        "Run-слотов.",
                        nameof(runCards));
                }
            }
        }

        private static string[] CreateEmptyRunCards()
        {
            var result =
                new string[RunCardSlotCount];

            for (int index = 0; index < result.Length; index++)
            {
                result[index] = string.Empty;
            }

            return result;
        }

        private static bool IsNonNegativeFinite(float value)
        {
            // Negative zero passes because -0f >= 0f is true; NaN and both infinities are
            // rejected.
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value) &&
                   value >= 0f;
        }
    }
}
