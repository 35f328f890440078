/*
 * Describes what happens after a projectile hits. It is either an explosion, which carries an area
 * attack payload and an explosive area definition, or a bounce, which leaves both payloads at
 * their defaults. Instances come only from the two factory methods. CreateExplosion applies the
 * same rules that IsInitialized checks later: the attack must be initialized, must have a source
 * entity and must have no intended target, and the area must be initialized. A default instance
 * reports IsInitialized false.
 */
using System;

using Raid.Gameplay.Combat;
using Raid.Gameplay.Explosions;

namespace Raid.Gameplay.Projectiles;

public readonly struct ProjectileImpactFollowUp : IEquatable<ProjectileImpactFollowUp>
{
    private readonly bool _isInitialized;

    private ProjectileImpactFollowUp(
        ProjectileImpactFollowUpKind kind,
        CreatureAttackPayload areaAttack,
        ExplosiveAreaHitDefinition areaDefinition)
    {
        Kind = kind;
        AreaAttack = areaAttack;
        AreaDefinition = areaDefinition;
        _isInitialized = true;
    }

    public ProjectileImpactFollowUpKind Kind { get; }

    public CreatureAttackPayload AreaAttack { get; }

    public ExplosiveAreaHitDefinition AreaDefinition { get; }

    /// <summary>
    /// Any change to the explosion rules in CreateExplosion needs the same change here. Otherwise a
    /// freshly made follow-up could report itself uninitialized.
    /// </summary>
    public bool IsInitialized
    {
        get
        {
            if (!_isInitialized)
            {
                return false;
            }

            switch (Kind)
            {
                case ProjectileImpactFollowUpKind.Explosion:
                    return AreaAttack.IsInitialized
                        && AreaAttack.HasSourceEntity
                        && !AreaAttack.HasIntendedTarget
                        && AreaDefinition.IsInitialized;
                // A bounce needs no payload, so only the flag matters.
                case ProjectileImpactFollowUpKind.Bounce:
                    return true;
                // Any other Kind value, such as one cast from an unlisted integer, counts as
                // invalid.
                default:
                    return false;
            }
        }
    }

    public static ProjectileImpactFollowUp CreateExplosion(
        CreatureAttackPayload areaAttack,
        ExplosiveAreaHitDefinition areaDefinition)
    {
        if (!areaAttack.IsInitialized
            || !areaAttack.HasSourceEntity
            || areaAttack.HasIntendedTarget)
        {
            throw new ArgumentException(
                "Explosion follow-up требует untargeted attack с source.",
                nameof(areaAttack));
        }

        if (!areaDefinition.IsInitialized)
        {
            throw new ArgumentException(
                "Explosion area должна быть инициализирована.",
                nameof(areaDefinition));
        }

        return new ProjectileImpactFollowUp(
            ProjectileImpactFollowUpKind.Explosion,
            areaAttack,
            areaDefinition);
    }

    /// <summary>
    /// Both payloads are left at their defaults, and Equals compares them, so any two bounces are
    /// equal.
    /// </summary>
    public static ProjectileImpactFollowUp CreateBounce()
    {
        return new ProjectileImpactFollowUp(
            ProjectileImpactFollowUpKind.Bounce,
            default,
            default);
    }

    public bool Equals(ProjectileImpactFollowUp other)
    {
        return Kind == other.Kind
            && AreaAttack.Equals(other.AreaAttack)
            && AreaDefinition.Equals(other.AreaDefinition)
            && _isInitialized == other._isInitialized;
    }

    public override bool Equals(object? obj)
    {
        return obj is ProjectileImpactFollowUp other && Equals(other);
    }

    /// <summary>
    /// Combines the same fields that Equals compares, so equal follow-ups hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = (int)Kind;
        hash = (hash * 397) ^ AreaAttack.GetHashCode();
        hash = (hash * 397) ^ AreaDefinition.GetHashCode();
        hash = (hash * 397) ^ _isInitialized.GetHashCode();
        return hash;
    }

    public static bool operator ==(
        ProjectileImpactFollowUp left,
        ProjectileImpactFollowUp right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(
        ProjectileImpactFollowUp left,
        ProjectileImpactFollowUp right)
    {
        return !left.Equals(right);
    }
}
