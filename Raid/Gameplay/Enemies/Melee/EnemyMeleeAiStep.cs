/*
 * Packages the output of one melee AI tick: the updated AI state and the enemy's control intent.
 * The constructor rejects an uninitialized state and any facing other than Left or Right, so
 * callers can read both properties without checking them again.
 */
using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies.Melee
{
    /// <summary>
    /// Результат одного melee AI-шага: AI-состояние и intent врага.
    /// </summary>
    public readonly struct EnemyMeleeAiStep
    {
        /// <summary>
        /// Создаёт melee AI-шаг.
        /// </summary>
        public EnemyMeleeAiStep(EnemyMeleeAiState state, EnemyControlIntent controlIntent)
        {
            if (!state.IsInitialized)
            {
                throw new ArgumentException("Состояние melee AI должно быть инициализировано.", nameof(state));
            }

            // A facing value outside the two named directions, such as one cast from an unnamed
            // number, fails here.
            if (!IsDefinedFacing(controlIntent.Facing))
            {
                throw new ArgumentException(
                    "Control intent должен содержать корректное направление взгляда.",
                    nameof(controlIntent));
            }

            State = state;
            ControlIntent = controlIntent;
        }

        /// <summary>AI-состояние после шага.</summary>
        public EnemyMeleeAiState State { get; }

        /// <summary>Intent управления врагом после шага.</summary>
        public EnemyControlIntent ControlIntent { get; }

        private static bool IsDefinedFacing(HorizontalFacing facing)
        {
            return facing is HorizontalFacing.Left or HorizontalFacing.Right;
        }
    }
}
