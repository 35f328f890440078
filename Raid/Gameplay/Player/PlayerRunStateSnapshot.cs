/*
 * Immutable copy of PlayerRunState: health, the run modifier set and an array of persistent effect
 * snapshots. The constructors validate everything and copy the effects into a private array.
 * IsInitialized tells a constructed snapshot apart from a default struct, which has no array and
 * reads as uninitialized.
 */
using System;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Player
{
    public readonly struct PlayerRunStateSnapshot
    {
        /// <summary>
        /// This is false in a default struct, because only the full constructor sets it.
        /// </summary>
        private readonly bool _isInitialized;
        private readonly Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot[] _persistentEffects;

        /// <summary>
        /// Shorthand for a snapshot without persistent effects.
        /// </summary>
        public PlayerRunStateSnapshot(
            float currentHealth,
            CreatureStatModifierSet runModifiers)
            : this(
                currentHealth,
                runModifiers,
                Array.Empty<Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot>())
        {
        }

        public PlayerRunStateSnapshot(
            float currentHealth,
            CreatureStatModifierSet runModifiers,
            System.Collections.Generic.IReadOnlyList<Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot> persistentEffects)
        {
            if (!IsNonNegativeFinite(currentHealth))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(currentHealth),
                    currentHealth,
                    "Текущее здоровье должно быть конечным и неотрицательным.");
            }

            if (runModifiers == null)
            {
                throw new ArgumentNullException(nameof(runModifiers));
            }

            if (persistentEffects == null)
            {
                throw new ArgumentNullException(nameof(persistentEffects));
            }

            CurrentHealth = currentHealth;
            RunModifiers = runModifiers;
            // An empty input shares Array.Empty instead of allocating. Otherwise the entries are
            // copied one by one into a new array, so later changes to the source list do not reach
            // the snapshot.
            if (persistentEffects.Count == 0)
            {
                _persistentEffects = Array.Empty<Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot>();
            }
            else
            {
                _persistentEffects =
                    new Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot[persistentEffects.Count];
                for (var index = 0; index < persistentEffects.Count; index++)
                {
                    Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot effect = persistentEffects[index];
                    // The first uninitialized effect aborts construction with an exception, so no
                    // snapshot holding one can exist.
                    if (!effect.IsInitialized)
                    {
                        throw new ArgumentException(
                            "Снимок эффекта должен быть инициализирован.",
                            nameof(persistentEffects));
                    }
                    _persistentEffects[index] = effect;
                }
            }
            _isInitialized = true;
        }

        public float CurrentHealth { get; }

        public CreatureStatModifierSet RunModifiers { get; }

        /// <summary>
        /// The null-conditional keeps a default struct at a count of 0 instead of throwing.
        /// </summary>
        public int PersistentEffectCount => _persistentEffects?.Length ?? 0;

        /// <summary>
        /// This combines the flag with the stored values; in a default struct the flag and the
        /// array are both missing, so it is false.
        /// </summary>
        public bool IsInitialized => _isInitialized &&
                                      IsNonNegativeFinite(CurrentHealth) &&
                                      RunModifiers != null &&
                                      _persistentEffects != null;

        /// <summary>
        /// An uninitialized snapshot throws InvalidOperationException before the range check, which
        /// would otherwise hit a null array.
        /// </summary>
        public Raid.Gameplay.Effects.CreatureEffectInstanceSnapshot GetPersistentEffectAt(int index)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Снимок Player Run State должен быть инициализирован.");
            }
            if (index < 0 || index >= _persistentEffects.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс persistent-эффекта находится за пределами снимка.");
            }
            return _persistentEffects[index];
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value) &&
                   value >= 0f;
        }
    }
}
