/*
 * Pairs an effect definition with how many stacks of it a crystal grants, or holds no effect at
 * all in its default None form. The constructor enforces a non-null effect and a stack count from
 * 1 to that effect's MaximumStacks, and IsValid re-checks the same rule on any value, including
 * default. Equality and hashing look only at the effect's Id and the stack count, so grants built
 * from different definition objects with the same Id are equal.
 */
using System;
using Raid.Gameplay.Effects;


namespace Raid.Gameplay.BloodCrystals;


/// <summary>
/// Неизменяемая пара: <see cref="CreatureEffectDefinition"/> из Gameplay.Effects и количество
/// стеков в пределах его MaximumStacks. Значение <see cref="None"/> не содержит эффекта.
/// </summary>
public readonly struct BloodCrystalEffectGrantDefinition : IEquatable<BloodCrystalEffectGrantDefinition>
{
    private readonly CreatureEffectDefinition _effectDefinition;


    public BloodCrystalEffectGrantDefinition(CreatureEffectDefinition effectDefinition, int stackCount)
    {
        // The null check runs before the range check, which reads MaximumStacks from the
        // definition. Example: with MaximumStacks 3, counts 1 to 3 pass, while 0 or 4 throws.
        _effectDefinition = effectDefinition
            ?? throw new ArgumentNullException(nameof(effectDefinition));

        if (stackCount < 1 || stackCount > effectDefinition.MaximumStacks)
        {
            throw new ArgumentOutOfRangeException(
                nameof(stackCount),
                stackCount,
                "Количество применений эффекта должно находиться в пределах его MaximumStacks.");
        }

        StackCount = stackCount;
    }


    public static BloodCrystalEffectGrantDefinition None => default;


    /// <summary>
    /// False only for a default value, since the constructor never stores null.
    /// </summary>
    public bool HasEffect => _effectDefinition != null;


    public CreatureEffectDefinition EffectDefinition
    {
        get
        {
            // Throws for None instead of returning null, so callers check HasEffect first.
            if (!HasEffect)
            {
                throw new InvalidOperationException("Effect grant не содержит определение эффекта.");
            }

            return _effectDefinition;
        }
    }


    public int StackCount { get; }


    /// <summary>
    /// Без эффекта допустим только ноль стеков; с эффектом количество стеков должно
    /// лежать от 1 до MaximumStacks эффекта.
    /// </summary>
    public bool IsValid
    {
        get
        {
            if (!HasEffect)
            {
                // A default value has a null effect and zero stacks, so None counts as valid.
                return StackCount == 0;
            }

            return StackCount >= 1
                && StackCount <= _effectDefinition.MaximumStacks;
        }
    }


    public bool Equals(BloodCrystalEffectGrantDefinition other)
    {
        if (HasEffect != other.HasEffect)
        {
            return false;
        }

        // Neither side has an effect, so both count as None regardless of stack count, matching
        // the zero hash below.
        if (!HasEffect)
        {
            return true;
        }

        return _effectDefinition.Id == other._effectDefinition.Id
            && StackCount == other.StackCount;
    }


    public override bool Equals(object obj) => obj is BloodCrystalEffectGrantDefinition other && Equals(other);


    public override int GetHashCode()
    {
        if (!HasEffect)
        {
            return 0;
        }

        return (_effectDefinition.Id.GetHashCode() * 397) ^ StackCount;
    }


    public static bool operator ==(BloodCrystalEffectGrantDefinition left, BloodCrystalEffectGrantDefinition right) =>
        left.Equals(right);


    public static bool operator !=(BloodCrystalEffectGrantDefinition left, BloodCrystalEffectGrantDefinition right) =>
        !left.Equals(right);
}
