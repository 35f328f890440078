/*
 * Carries everything needed to spawn one blood crystal: its id, the drop snapshot it comes from, a
 * world position, and an initial velocity. The constructor validates only the id and the snapshot,
 * so any position or velocity value is accepted as given.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.BloodCrystals;

public readonly struct BloodCrystalSpawnRequest
{
    /// <summary>
    /// Stays false in default(BloodCrystalSpawnRequest), which lets IsInitialized reject requests
    /// that were never constructed.
    /// </summary>
    private readonly bool _isInitialized;

    public BloodCrystalSpawnRequest(
        BloodCrystalId id,
        BloodCrystalDropSnapshot dropSnapshot,
        WorldPosition2D spawnPosition,
        LinearVelocity2D initialVelocity)
    {
        if (!id.IsInitialized)
            throw new ArgumentException(
                "Идентификатор кристалла должен быть инициализирован.",
                nameof(id));

        if (!dropSnapshot.IsInitialized)
            throw new ArgumentException(
                "Drop snapshot должен быть инициализирован.",
                nameof(dropSnapshot));

        Id = id;
        DropSnapshot = dropSnapshot;
        SpawnPosition = spawnPosition;
        InitialVelocity = initialVelocity;
        _isInitialized = true;
    }

    public BloodCrystalId Id { get; }

    public BloodCrystalDropSnapshot DropSnapshot { get; }
    public WorldPosition2D SpawnPosition { get; }
    public LinearVelocity2D InitialVelocity { get; }
    /// <summary>
    /// Re-checks the id and snapshot along with the flag, so a default value reports false.
    /// </summary>
    public bool IsInitialized => _isInitialized && Id.IsInitialized && DropSnapshot.IsInitialized;
    }
