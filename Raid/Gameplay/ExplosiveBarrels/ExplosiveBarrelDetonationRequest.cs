/*
 * Bundles what is needed to resolve one barrel explosion: the barrel's id, the attack payload
 * applied to whatever the blast reaches, and the area-hit definition. The constructor throws
 * unless the attack names this same barrel as its source, is Neutral and has no intended target.
 * IsInitialized re-checks those same rules, so a default instance reports false.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Explosions;

namespace Raid.Gameplay.ExplosiveBarrels;

public readonly struct ExplosiveBarrelDetonationRequest
{
    /// <summary>
    /// Only the validating constructor sets this, so it stays false in a default struct and makes
    /// IsInitialized fail even if the other fields happen to look valid.
    /// </summary>
    private readonly bool _isInitialized;

    public ExplosiveBarrelDetonationRequest(
        EntityId barrelEntityId,
        CreatureAttackPayload attack,
        ExplosiveAreaHitDefinition areaHit)
    {
        if (!barrelEntityId.IsInitialized)
        {
            throw new ArgumentException("Идентификатор бочки должен быть инициализирован.", nameof(barrelEntityId));
        }
        if (!attack.IsInitialized)
        {
            throw new ArgumentException("Attack payload взрыва должен быть инициализирован.", nameof(attack));
        }
        // The payload must carry a source, and that source must equal the barrel id passed
        // alongside it, so the two cannot disagree.
        if (!attack.HasSourceEntity || attack.SourceEntityId != barrelEntityId)
        {
            throw new ArgumentException("Источником взрыва должна быть сама бочка.", nameof(attack));
        }
        if (attack.SourceFaction != CreatureFaction.Neutral)
        {
            throw new ArgumentException("Взрыв бочки должен иметь Neutral faction.", nameof(attack));
        }
        // The blast hits everything inside AreaHit, so a single locked target is rejected.
        if (attack.HasIntendedTarget)
        {
            throw new ArgumentException("Взрыв бочки не должен иметь target-lock.", nameof(attack));
        }
        if (!areaHit.IsInitialized)
        {
            throw new ArgumentException("Area-hit definition должна быть инициализирована.", nameof(areaHit));
        }

        BarrelEntityId = barrelEntityId;
        Attack = attack;
        AreaHit = areaHit;
        _isInitialized = true;
    }

    public EntityId BarrelEntityId { get; }

    public CreatureAttackPayload Attack { get; }

    public ExplosiveAreaHitDefinition AreaHit { get; }

    /// <summary>
    /// Repeats every constructor check, so consumers can validate a request they receive without
    /// trusting how it was built.
    /// </summary>
    public bool IsInitialized =>
        _isInitialized &&
        BarrelEntityId.IsInitialized &&
        Attack.IsInitialized &&
        Attack.HasSourceEntity &&
        Attack.SourceEntityId == BarrelEntityId &&
        Attack.SourceFaction == CreatureFaction.Neutral &&
        !Attack.HasIntendedTarget &&
        AreaHit.IsInitialized;
}
