/*
 * Turns an authored creature effect asset into a runtime CreatureEffectDefinition. Compile rejects
 * a null asset, then calls private helpers that parse the effect id, convert each authored stat
 * modifier, build the optional periodic damage and map the authored stacking policy onto a runtime
 * enum. Each helper reports bad data with ArgumentException or its subclass
 * ArgumentOutOfRangeException. Compile catches that family once and rethrows it as
 * InvalidOperationException carrying the asset name, with the original as the inner exception.
 * Duration and MaximumStacks are passed through unchanged.
 */
using System;
using Raid.Gameplay.Effects;
using Raid.Content.Gameplay.Effects;
using Raid.Gameplay.Stats;

namespace Raid.Content.Compilation.Gameplay
{
    public static class CreatureEffectDefinitionCompiler
    {
        public static CreatureEffectDefinition Compile(CreatureEffectDefinitionSO source)
        {
            // The null check sits outside the try, so callers get ArgumentNullException itself
            // rather than the wrapped form.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            try
            {
                // The helper results are computed before the constructor call, and the first
                // helper that throws stops the rest. An asset with both a bad id and a null
                // modifier therefore reports only the id error.
                CreatureEffectId effectId = CompileEffectId(source);
                CreatureStatModifier[] modifiers = CompileModifiers(source);
                CreaturePeriodicDamageDefinition periodicDamage = CompilePeriodicDamage(source);

                // The authoring asset exposes a bool, and the runtime only has the two persistence
                // policies. True maps to ResetOnSceneChange and false maps to PersistWithinRun.
                CreatureEffectPersistencePolicy persistencePolicy =
                    source.ResetOnSceneChange
                        ? CreatureEffectPersistencePolicy.ResetOnSceneChange
                        : CreatureEffectPersistencePolicy.PersistWithinRun;

                // CompileStackingPolicy runs while the arguments are evaluated, still inside the
                // try, so its ArgumentOutOfRangeException is wrapped like the other helper
                // failures.
                return new CreatureEffectDefinition(
                    effectId,
                    source.Duration,
                    CompileStackingPolicy(source.StackingPolicy),
                    source.MaximumStacks,
                    persistencePolicy,
                    periodicDamage,
                    modifiers);
            }
            catch (ArgumentException exception)
            {
                // ArgumentOutOfRangeException and ArgumentNullException derive from
                // ArgumentException, so they are caught here too. Any other exception type passes
                // through unwrapped.
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать creature effect '{source.name}'.",
                    exception);
            }
        }

        /// <summary>
        /// Parses the authored string with Guid.TryParse. Text that does not parse fails, including
        /// a null string. Text that parses to Guid.Empty also fails, so every compiled effect
        /// carries a non-empty Guid.
        /// </summary>
        private static CreatureEffectId CompileEffectId(CreatureEffectDefinitionSO source)
        {
            if (!Guid.TryParse(source.EffectId, out Guid parsedId) ||
                parsedId == Guid.Empty)
            {
                throw new ArgumentException(
                    $"Creature effect '{source.name}' содержит некорректный Effect Id.",
                    nameof(source));
            }

            return new CreatureEffectId(parsedId);
        }

        /// <summary>
        /// Converts the authored modifier list into an array of the same length and order, so
        /// authored entry i becomes runtime entry i. An empty list returns the shared Array.Empty
        /// instance instead of allocating. A null entry aborts the whole compile and puts its index
        /// in the message: a list [valid, null] fails at index 1, and no partial array is returned.
        /// </summary>
        private static CreatureStatModifier[] CompileModifiers(
            CreatureEffectDefinitionSO source)
        {
            var authoredModifiers = source.Modifiers;

            if (authoredModifiers.Count == 0)
                return System.Array.Empty<CreatureStatModifier>();

            var modifiers = new CreatureStatModifier[authoredModifiers.Count];

            for (int index = 0; index < authoredModifiers.Count; index++)
            {
                var authoredModifier = authoredModifiers[index];

                if (authoredModifier == null)
                {
                    throw new ArgumentException(
                        $"Creature effect '{source.name}' содержит " +
                        $"null-модификатор с индексом {index}.",
                        nameof(source));
                }

                // The stat id and mode go through the switches below, and an unmapped authoring
                // value throws there and ends this loop. Value is copied as authored.
                CreatureStatId statId =
                    CompileStatId(authoredModifier.StatId);

                CreatureStatModifierMode mode =
                    CompileModifierMode(authoredModifier.Mode);

                modifiers[index] = new CreatureStatModifier(
                    statId,
                    mode,
                    authoredModifier.Value);
            }

            return modifiers;
        }

        /// <summary>
        /// Maps each of the three authored stacking policies to the runtime policy of the same
        /// name. Any other value, such as an integer cast into the enum, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static CreatureEffectStackingPolicy CompileStackingPolicy(
            CreatureEffectStackingPolicyAuthoring policy)
        {
            switch (policy)
            {
                case CreatureEffectStackingPolicyAuthoring.RefreshDuration:
                    return CreatureEffectStackingPolicy.RefreshDuration;

                case CreatureEffectStackingPolicyAuthoring.AddStacksAndRefresh:
                    return CreatureEffectStackingPolicy.AddStacksAndRefresh;

                case CreatureEffectStackingPolicyAuthoring.IgnoreNew:
                    return CreatureEffectStackingPolicy.IgnoreNew;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(policy),
                        policy,
                        "Авторская политика эффекта не поддерживается.");
            }
        }

        /// <summary>
        /// When HasPeriodicDamage is false, the per-tick damage and interval are not read, and the
        /// default value of CreaturePeriodicDamageDefinition is returned whatever those fields
        /// hold.
        /// </summary>
        private static CreaturePeriodicDamageDefinition CompilePeriodicDamage(
            CreatureEffectDefinitionSO source)
        {
            if (!source.HasPeriodicDamage)
                return default;

            return new CreaturePeriodicDamageDefinition(
                source.PeriodicDamagePerTick,
                source.PeriodicDamageInterval);
        }

        /// <summary>
        /// Only these eight stats can be targeted by effect modifiers. An authoring stat without a
        /// case here fails compilation instead of being dropped silently.
        /// </summary>
        private static CreatureStatId CompileStatId(
            CreatureStatIdAuthoring statId)
        {
            // Compile wraps the exception from the default branch, so the caller sees
            // InvalidOperationException naming the effect asset, with this exception as the inner
            // one.
            switch (statId)
            {
                case CreatureStatIdAuthoring.MaxHealth:
                    return CreatureStatId.MaxHealth;

                case CreatureStatIdAuthoring.GeneralDamageMultiplier:
                    return CreatureStatId.GeneralDamageMultiplier;

                case CreatureStatIdAuthoring.MeleeDamageMultiplier:
                    return CreatureStatId.MeleeDamageMultiplier;

                case CreatureStatIdAuthoring.RangedDamageMultiplier:
                    return CreatureStatId.RangedDamageMultiplier;

                case CreatureStatIdAuthoring.InvulnerabilityDuration:
                    return CreatureStatId.InvulnerabilityDuration;

                case CreatureStatIdAuthoring.KnockbackResistance:
                    return CreatureStatId.KnockbackResistance;

                case CreatureStatIdAuthoring.HitReactionResistance:
                    return CreatureStatId.HitReactionResistance;

                case CreatureStatIdAuthoring.MovementSpeedMultiplier:
                    return CreatureStatId.MovementSpeedMultiplier;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(statId),
                        statId,
                        "Авторский stat id эффекта не поддерживается.");
            }
        }

        /// <summary>
        /// Flat, PercentAdd and Multiplier map one to one. Any other authoring value fails
        /// with ArgumentOutOfRangeException.
        /// </summary>
        private static CreatureStatModifierMode CompileModifierMode(
            CreatureStatModifierModeAuthoring mode)
        {
            // As with the stat id switch, the default branch's exception reaches the caller
            // wrapped by Compile.
            switch (mode)
            {
                case CreatureStatModifierModeAuthoring.Flat:
                    return CreatureStatModifierMode.Flat;

                case CreatureStatModifierModeAuthoring.PercentAdd:
                    return CreatureStatModifierMode.PercentAdd;

                case CreatureStatModifierModeAuthoring.Multiplier:
                    return CreatureStatModifierMode.Multiplier;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(mode),
                        mode,
                        "Авторский режим модификатора не поддерживается.");
            }
        }
    }
}
