/*
 * Runs one explosive barrel through the states Ready, Triggered and Detonated. A valid hit only
 * sets a pending flag in SubmitHitObservation. The next FixedTick turns that flag into the
 * Triggered state with the full fuse from the definition. Later ticks count the fuse down. The
 * tick that exhausts it switches to Detonated and returns the barrel's only detonation request.
 * Both methods share the flag and State, and hits submitted after triggering are ignored.
 */
using System;
using Raid.Gameplay.Combat;

namespace Raid.Gameplay.ExplosiveBarrels;

public sealed class ExplosiveBarrelEntity
{
    /// <summary>
    /// Set by an accepted hit and cleared by the next FixedTick while Ready, so several hits in one
    /// step arm the fuse only once.
    /// </summary>
    private bool _hasPendingTrigger;

    public ExplosiveBarrelEntity(
        Entities.EntityId entityId,
        ExplosiveBarrelDefinition definition)
    {
        if (!entityId.IsInitialized)
        {
            throw new ArgumentException("Идентификатор бочки должен быть инициализирован.", nameof(entityId));
        }
        if (!definition.IsInitialized)
        {
            throw new ArgumentException("Definition бочки должна быть инициализирована.", nameof(definition));
        }

        Definition = definition;
        // Every barrel starts Ready, with no fuse running yet.
        State = new ExplosiveBarrelState(entityId, ExplosiveBarrelLifecycleState.Ready);
    }

    public ExplosiveBarrelDefinition Definition { get; }

    public ExplosiveBarrelState State { get; private set; }

    /// <summary>
    /// Throws on an uninitialized observation or one aimed at another entity. It returns false,
    /// leaving the barrel untouched, when hits aren't accepted, a trigger is already pending,
    /// damage is zero or negative, the barrel is its own source, or the attacker's faction cannot
    /// damage Neutral. Otherwise it arms the trigger and returns true.
    /// </summary>
    public bool SubmitHitObservation(CreatureHitObservation observation)
    {
        if (!observation.IsInitialized)
        {
            throw new ArgumentException("Hit observation должен быть инициализирован.", nameof(observation));
        }
        if (observation.TargetEntityId != State.Id)
        {
            throw new ArgumentException("Hit observation направлен не в эту бочку.", nameof(observation));
        }
        if (!State.CanReceiveHits || _hasPendingTrigger)
        {
            return false;
        }

        CreatureAttackPayload attack = observation.Attack;
        if (attack.OutgoingDamage <= 0.0f)
        {
            return false;
        }
        // Stops a barrel's own explosion payload from re-triggering it.
        if (attack.HasSourceEntity && attack.SourceEntityId == State.Id)
        {
            return false;
        }

        if (!CreatureFactionRelations.CanDamage(attack.SourceFaction, CreatureFaction.Neutral))
        {
            return false;
        }

        _hasPendingTrigger = true;
        return true;
    }

    public bool FixedTick(
        float fixedDeltaTime,
        out ExplosiveBarrelDetonationRequest detonationRequest)
    {
        EnsureDeltaTime(fixedDeltaTime, nameof(fixedDeltaTime));

        switch (State.Lifecycle)
        {
            case ExplosiveBarrelLifecycleState.Ready:
                if (!_hasPendingTrigger)
                {
                    detonationRequest = default;
                    return false;
                }

                // Consumes the flag and loads the full FuseDuration, but subtracts no time this
                // tick, so the countdown starts on the following tick.
                _hasPendingTrigger = false;
                State = new ExplosiveBarrelState(
                    State.Id,
                    ExplosiveBarrelLifecycleState.Triggered,
                    Definition.FuseDuration);
                detonationRequest = default;
                return false;

            case ExplosiveBarrelLifecycleState.Triggered:
                float remaining = State.RemainingFuseDuration;
                // The comparison is strict, so a fuse equal to the step detonates now. With a fuse
                // of 0.5 and a step of 0.2, the fuse is loaded on one tick, then reads 0.3 and
                // 0.1, and detonates on the next tick.
                if (remaining > fixedDeltaTime)
                {
                    State = State.WithRemainingFuseDuration(remaining - fixedDeltaTime);
                    detonationRequest = default;
                    return false;
                }

                // Detonated is terminal: later ticks take the Detonated branch and return false.
                // So this request is produced once per barrel.
                State = State.WithLifecycle(ExplosiveBarrelLifecycleState.Detonated);
                detonationRequest = CreateDetonationRequest();
                return true;

            case ExplosiveBarrelLifecycleState.Detonated:
                detonationRequest = default;
                return false;

            default:
                throw new InvalidOperationException(
                    "Explosive barrel содержит неподдерживаемый lifecycle.");
        }
    }

    private ExplosiveBarrelDetonationRequest CreateDetonationRequest()
    {
        // The sequence number is fixed at 1 because a barrel emits at most one detonation.
        CreatureAttackId attackId = CreatureAttackId.FromSourceChannelSequence(
            State.Id,
            CreatureAttackChannel.ExplosionArea,
            1UL);
        // Damage, knockback and the applied effect come from the definition. The blast is never
        // critical and causes no hit stun.
        CreatureAttackPayload attack = new CreatureAttackPayload(
            attackId,
            State.Id,
            CreatureFaction.Neutral,
            Definition.OutgoingDamage,
            Definition.BaseKnockbackVelocity,
            isCritical: false,
            hitStunDuration: 0.0f,
            bloodCrystalDrop: default,
            damagePolicy: CreatureDamagePolicy.Standard,
            appliedEffect: Definition.AppliedEffect);

        return new ExplosiveBarrelDetonationRequest(
            State.Id,
            attack,
            Definition.AreaHit);
    }

    /// <summary>
    /// Rejects NaN, infinite and negative steps. Zero is allowed, which in Triggered leaves a
    /// positive fuse unchanged.
    /// </summary>
    private static void EnsureDeltaTime(float deltaTime, string parameterName)
    {
        if (float.IsNaN(deltaTime) ||
            float.IsInfinity(deltaTime) ||
            deltaTime < 0.0f)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                deltaTime,
                "Delta time должен быть конечным и неотрицательным.");
        }
    }
}
