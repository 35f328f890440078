using System;

namespace Raid.Gameplay.Player;

/// <summary>
/// Содержит таймеры прыжка игрока для одного фиксированного шага.
/// </summary>
public readonly struct PlayerJumpState : IEquatable<PlayerJumpState>
{
    /// <summary>
    /// Создает состояние таймеров прыжка.
    /// </summary>
    /// <param name="coyoteTimeRemaining">Оставшееся время, в течение которого еще доступен наземный прыжок, в секундах.</param>
    /// <param name="jumpBufferTimeRemaining">Оставшееся время буфера следующего прыжка в секундах.</param>
    /// <param name="canCutJump">Можно ли прервать текущий подъем отпусканием кнопки прыжка.</param>
    /// <param name="hasConsumedGroundJump">Был ли использован наземный прыжок до следующего касания земли.</param>
    /// <param name="wasGrounded">Касался ли игрок земли на предыдущем фиксированном шаге.</param>
    /// <param name="consumedAirJumpCount">Количество уже использованных воздушных прыжков до следующего касания земли.</param>
    public PlayerJumpState(
        float coyoteTimeRemaining,
        float jumpBufferTimeRemaining,
        bool canCutJump,
        bool hasConsumedGroundJump,
        bool wasGrounded,
        int consumedAirJumpCount = 0)
    {
        // Validation runs before any assignment, so a constructed state always holds finite,
        // non-negative timers. default(PlayerJumpState) skips the constructor, but its zeros also
        // meet these rules.
        EnsureNonNegativeFinite(coyoteTimeRemaining, nameof(coyoteTimeRemaining));
        EnsureNonNegativeFinite(jumpBufferTimeRemaining, nameof(jumpBufferTimeRemaining));

        // Zero means no air jump has been used. There is no upper bound here.
        if (consumedAirJumpCount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(consumedAirJumpCount),
                "Количество использованных воздушных прыжков не может быть отрицательным.");
        }

        CoyoteTimeRemaining = coyoteTimeRemaining;
        JumpBufferTimeRemaining = jumpBufferTimeRemaining;
        CanCutJump = canCutJump;
        HasConsumedGroundJump = hasConsumedGroundJump;
        WasGrounded = wasGrounded;
        ConsumedAirJumpCount = consumedAirJumpCount;
    }

    /// <summary>
    /// Оставшееся время, в течение которого еще доступен наземный прыжок, в секундах.
    /// </summary>
    public float CoyoteTimeRemaining { get; }

    /// <summary>
    /// Оставшееся время буфера следующего прыжка в секундах.
    /// </summary>
    public float JumpBufferTimeRemaining { get; }

    /// <summary>
    /// Можно ли прервать текущий подъем отпусканием кнопки прыжка.
    /// </summary>
    public bool CanCutJump { get; }

    /// <summary>
    /// Был ли использован наземный прыжок до следующего касания земли.
    /// </summary>
    public bool HasConsumedGroundJump { get; }

    /// <summary>
    /// Касался ли игрок земли на предыдущем фиксированном шаге.
    /// </summary>
    public bool WasGrounded { get; }

    /// <summary>
    /// Количество уже использованных воздушных прыжков до следующего касания земли.
    /// </summary>
    public int ConsumedAirJumpCount { get; }

    /// <summary>
    /// Создает начальное состояние прыжка для игрока на земле или в воздухе.
    /// </summary>
    /// <param name="isGrounded">Касается ли игрок земли в начале проверки.</param>
    /// <returns>Начальное состояние таймеров прыжка.</returns>
    public static PlayerJumpState CreateInitial(bool isGrounded)
    {
        // Both timers start at zero, so no grace time or buffered jump carries in. Only ground
        // contact depends on the argument.
        return new PlayerJumpState(
            coyoteTimeRemaining: 0f,
            jumpBufferTimeRemaining: 0f,
            canCutJump: false,
            hasConsumedGroundJump: false,
            wasGrounded: isGrounded,
            consumedAirJumpCount: 0);
    }

    /// <summary>
    /// Сравнивает состояние таймеров прыжка с другим состоянием.
    /// </summary>
    /// <param name="other">Состояние для сравнения.</param>
    /// <returns>True, если все поля состояния равны.</returns>
    public bool Equals(PlayerJumpState other)
    {
        // float.Equals compares exactly, with no tolerance, so timers that differ only by rounding
        // make two states unequal.
        return CoyoteTimeRemaining.Equals(other.CoyoteTimeRemaining)
            && JumpBufferTimeRemaining.Equals(other.JumpBufferTimeRemaining)
            && CanCutJump == other.CanCutJump
            && HasConsumedGroundJump == other.HasConsumedGroundJump
            && WasGrounded == other.WasGrounded
            && ConsumedAirJumpCount == other.ConsumedAirJumpCount;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        // Null or any other type returns false.
        return obj is PlayerJumpState other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Multiplying by 397 before each XOR makes field order count, so equal values in different
        // fields give different hashes. Products wrap on overflow in the default unchecked
        // context.
        int hashCode = CoyoteTimeRemaining.GetHashCode();
        hashCode = (hashCode * 397) ^ JumpBufferTimeRemaining.GetHashCode();
        hashCode = (hashCode * 397) ^ CanCutJump.GetHashCode();
        hashCode = (hashCode * 397) ^ HasConsumedGroundJump.GetHashCode();
        hashCode = (hashCode * 397) ^ WasGrounded.GetHashCode();
        hashCode = (hashCode * 397) ^ ConsumedAirJumpCount.GetHashCode();

        return hashCode;
    }

    private static void EnsureNonNegativeFinite(float value, string parameterName)
    {
        // NaN must be tested on its own because NaN < 0f is false, so the sign test alone would
        // let it through. Positive infinity would also pass the sign test. Negative zero passes,
        // since -0f < 0f is false.
        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Таймер прыжка должен быть конечным и неотрицательным.");
        }
    }
}
