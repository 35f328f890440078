using System;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies.Ranged;

/// <summary>
/// Результат одного ranged AI-шага: AI-состояние и intent врага-наблюдателя.
/// </summary>
public readonly struct EnemyRangedAiStep
{
    /// <summary>
    /// A default-constructed struct leaves this false, so IsInitialized can tell a real step from
    /// default(EnemyRangedAiStep).
    /// </summary>
    private readonly bool _isInitialized;

    /// <summary>
    /// Создаёт ranged AI-шаг.
    /// </summary>
    public EnemyRangedAiStep(EnemyRangedAiState state, EnemyControlIntent controlIntent)
    {
        if (!state.IsInitialized)
        {
            throw new ArgumentException("Состояние ranged AI должно быть инициализировано.", nameof(state));
        }

        // Only Left or Right pass; any other enum value, including an undefined cast, is rejected
        // here.
        if (!IsDefinedFacing(controlIntent.Facing))
        {
            throw new ArgumentException(
                "Control intent должен содержать корректное направление взгляда.",
                nameof(controlIntent));
        }

        State = state;
        ControlIntent = controlIntent;
        // Set last, only after both checks pass, so a step that reached this line always holds
        // valid state and facing.
        _isInitialized = true;
    }

    /// <summary>AI-состояние после шага.</summary>
    public EnemyRangedAiState State { get; }

    /// <summary>Intent управления врагом после шага.</summary>
    public EnemyControlIntent ControlIntent { get; }

    /// <summary>Признак корректно инициализированного шага.</summary>
    public bool IsInitialized => _isInitialized && State.IsInitialized && IsDefinedFacing(ControlIntent.Facing);

    /// <summary>
    /// Shared by the constructor and IsInitialized so both apply the same facing rule.
    /// </summary>
    private static bool IsDefinedFacing(HorizontalFacing facing)
    {
        return facing is HorizontalFacing.Left or HorizontalFacing.Right;
    }
}
