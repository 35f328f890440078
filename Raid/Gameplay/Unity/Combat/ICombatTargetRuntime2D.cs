/*
 * Contract for a 2D combat target. GameplayRuntimeBindings indexes it by EntityId and Rigidbody2D,
 * and its bounds can be captured as an observation.
 */
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Combat
{
    public interface ICombatTargetRuntime2D
    {
        bool IsInitialized { get; }

        EntityId EntityId { get; }
        CreatureFaction Faction { get; }

        Rigidbody2D Rigidbody { get; }

        BodyBounds2D CaptureBoundsObservation();
    }
}
