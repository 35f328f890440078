/*
 * Immutable snapshot of an enemy's id, body, requested horizontal speed and facing. Each
 * constructor call validates its input, and WithBody and WithMovement go through that constructor.
 * As a result, every instance they produce has an initialized id, a finite speed and a Left or
 * Right facing.
 */
using System;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies;

public readonly struct EnemyState
{
    public EnemyState(
        EntityId id,
        BodyState body,
        float requestedHorizontalSpeed,
        HorizontalFacing facing)
    {
        // An uninitialized id throws.
        if (!id.IsInitialized)
        {
            throw new ArgumentException(
                "Идентификатор врага должен быть инициализирован.",
                nameof(id));
        }

        // Negative and zero speeds are accepted; only NaN and infinities throw.
        EnsureFinite(requestedHorizontalSpeed, nameof(requestedHorizontalSpeed));
        EnsureFacing(facing);

        Id = id;
        Body = body;
        RequestedHorizontalSpeed = requestedHorizontalSpeed;
        Facing = facing;
    }

    public EntityId Id { get; }

    public BodyState Body { get; }

    public float RequestedHorizontalSpeed { get; }

    public HorizontalFacing Facing { get; }

    /// <summary>
    /// Swaps only the body; id, speed and facing are copied, and the checks run again.
    /// </summary>
    public EnemyState WithBody(BodyState body)
    {
        return new EnemyState(
            Id,
            body,
            RequestedHorizontalSpeed,
            Facing);
    }

    /// <summary>
    /// Keeps id and body, and revalidates the new speed and facing.
    /// </summary>
    public EnemyState WithMovement(
        float requestedHorizontalSpeed,
        HorizontalFacing facing)
    {
        return new EnemyState(Id, Body, requestedHorizontalSpeed, facing);
    }

    private static void EnsureFinite(float value, string parameterName)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Горизонтальная скорость должна быть конечным числом.");
        }
    }
    private static void EnsureFacing(HorizontalFacing facing)
    {
        // Any other enum value, such as an integer cast to HorizontalFacing, throws.
        if (facing != HorizontalFacing.Left &&
            facing != HorizontalFacing.Right)
        {
            throw new ArgumentOutOfRangeException(
                nameof(facing),
                "Направление взгляда должно быть Left или Right.");
        }
    }
}
