/*
 * Keeps the player's current health, run-level stat modifiers and persistent effect snapshots, and
 * converts them to and from an immutable PlayerRunStateSnapshot. Synchronize stores validated
 * values, TryCapture copies them out, Restore loads a snapshot back, and Clear empties everything.
 * Until a storing call succeeds, IsInitialized is false and TryCapture yields nothing.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Stats;

namespace Raid.Gameplay.Player
{
    public sealed class PlayerRunState
    {
        private float _currentHealth;
        private CreatureStatModifierSet _runModifiers;
        private bool _isInitialized;
        /// <summary>
        /// This list is owned by the instance and refilled by copying entries in, so later changes
        /// to a caller's list do not reach it.
        /// </summary>
        private readonly List<CreatureEffectInstanceSnapshot> _persistentEffects =
            new List<CreatureEffectInstanceSnapshot>();

        public bool IsInitialized => _isInitialized;

        public bool TryCapture(out PlayerRunStateSnapshot snapshot)
        {
            if (!_isInitialized)
            {
                snapshot = default;
                return false;
            }

            // The effect list is copied into the snapshot's own array, so later Synchronize,
            // Restore or Clear calls do not change it.
            snapshot = new PlayerRunStateSnapshot(
                _currentHealth,
                _runModifiers,
                _persistentEffects);
            return true;
        }

        /// <summary>
        /// This overload leaves the stored persistent effects as they are, so effects from an
        /// earlier call or Restore carry over.
        /// </summary>
        public void Synchronize(
            float currentHealth,
            CreatureStatModifierSet runModifiers)
        {
            // Validation runs before any field is written, so a throwing call leaves the previous
            // state intact.
            ValidateState(currentHealth, runModifiers);
            _currentHealth = currentHealth;
            _runModifiers = runModifiers;
            _isInitialized = true;
        }

        public void Synchronize(
            float currentHealth,
            CreatureStatModifierSet runModifiers,
            IReadOnlyList<CreatureEffectInstanceSnapshot> persistentEffects)
        {
            if (persistentEffects == null)
            {
                throw new ArgumentNullException(nameof(persistentEffects));
            }

            ValidateState(currentHealth, runModifiers);
            // Every effect is checked before the list is cleared, so one uninitialized entry
            // rejects the whole call without losing the old effects.
            ValidatePersistentEffects(persistentEffects);
            _currentHealth = currentHealth;
            _runModifiers = runModifiers;
            // An empty list is valid and simply removes every stored effect.
            _persistentEffects.Clear();
            for (var index = 0; index < persistentEffects.Count; index++)
            {
                _persistentEffects.Add(persistentEffects[index]);
            }
            _isInitialized = true;
        }

        /// <summary>
        /// The snapshot's own IsInitialized check rejects a default-constructed snapshot.
        /// </summary>
        public void Restore(in PlayerRunStateSnapshot snapshot)
        {
            if (!snapshot.IsInitialized)
            {
                throw new ArgumentException(
                    "Снимок Player Run State должен быть инициализирован.",
                    nameof(snapshot));
            }

            _currentHealth = snapshot.CurrentHealth;
            _runModifiers = snapshot.RunModifiers;
            _persistentEffects.Clear();
            for (var index = 0; index < snapshot.PersistentEffectCount; index++)
            {
                _persistentEffects.Add(snapshot.GetPersistentEffectAt(index));
            }
            _isInitialized = true;
        }

        public void Clear()
        {
            _currentHealth = 0f;
            // After Clear, TryCapture returns false until Synchronize or Restore runs again.
            _runModifiers = null;
            _persistentEffects.Clear();
            _isInitialized = false;
        }

        private static void ValidateState(
            float currentHealth,
            CreatureStatModifierSet runModifiers)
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
        }

        private static void ValidatePersistentEffects(
            IReadOnlyList<CreatureEffectInstanceSnapshot> persistentEffects)
        {
            for (var index = 0; index < persistentEffects.Count; index++)
            {
                if (!persistentEffects[index].IsInitialized)
                {
                    throw new ArgumentException(
                        "Снимок эффекта должен быть инициализирован.",
                        nameof(persistentEffects));
                }
            }
        }

        private static bool IsNonNegativeFinite(float value)
        {
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value) &&
                   value >= 0f;
        }
    }
}
