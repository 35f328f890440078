/*
 * Tests combat and effect rules directly on gameplay types, without loading a scene. The hit
 * resolver is checked for dodge, invulnerability and unavoidable damage. A SceneWorld with a
 * scripted player checks blood-guard protection against lethal hits. The effect collection is
 * checked for how each stacking policy handles a repeated application.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Entities;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Player;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Weapons;
using Xunit;

namespace Raid.Tests.Gameplay
{
    public class CombatRuleTests
    {
        /// <summary>
        /// Distinct ids for attacker and target.
        /// </summary>
        private static readonly EntityId Source = new EntityId(7u);
        private static readonly EntityId Target = new EntityId(9u);

        /// <summary>
        /// Resolves one ranged player attack of 30 damage against an enemy at full stats, with only
        /// dodge chance and damage policy varied.
        /// </summary>
        private static CreatureHitResolution Resolve(
            CreatureCombatState state,
            float dodgeChance = 0f,
            CreatureDamagePolicy policy = CreatureDamagePolicy.Standard)
        {
            var stats = Stats(dodgeChance);
            var attack = new CreatureAttackPayload(
                CreatureAttackId.FromSourceChannelSequence(Source, CreatureAttackChannel.Ranged, 1UL),
                Source,
                CreatureFaction.Player,
                30f,
                5f,
                damagePolicy: policy);
            return CreatureHitResolver.Resolve(
                Target,
                CreatureFaction.Enemy,
                state,
                stats,
                new CreatureHitObservation(attack, Target, new CreatureHitDirection2D(1f, 0f)));
        }

        /// <summary>
        /// The first value is maximum health (100), and the twelfth is dodge chance.
        /// </summary>
        private static CreatureEffectiveStats Stats(float dodgeChance = 0f) =>
            new CreatureEffectiveStats(100f, 1f, 1f, 1f, 0.25f, 0f, 0f, 1f, 1f, 1f, 1f, dodgeChance, 0f, 0f);

        private static CreatureCombatState FullHealth() => CreatureCombatState.CreateFull(Stats());

        [Fact]
        public void DodgeChanceOfOneRejectsTheHitAndZeroLetsItLand()
        {
            Assert.Equal(CreatureHitOutcome.Dodged, Resolve(FullHealth(), dodgeChance: 1f).Outcome);
            // A landed hit takes full health of 100 down by 30 to 70.
            Assert.Equal(70f, Resolve(FullHealth()).CurrentCombatState.CurrentHealth);
        }

        [Fact]
        public void InvulnerabilityBlocksStandardDamageButNotUnavoidable()
        {
            // Standard damage is blocked during invulnerability.
            var invulnerable = FullHealth().BeginInvulnerability(1f);

            Assert.Equal(CreatureHitOutcome.Invulnerable, Resolve(invulnerable).Outcome);
            // Unavoidable damage ignores invulnerability and lands the full 30.
            Assert.Equal(70f, Resolve(invulnerable, policy: CreatureDamagePolicy.Unavoidable).CurrentCombatState.CurrentHealth);
        }

        [Fact]
        public void BloodGuardSpendsBloodToSurviveALethalHitOnlyWhileBloodLasts()
        {
            var meta = new PlayerWeaponMetaProgressionRules();
            // Each blood-guard rescue costs 3.
            meta.ReplaceModifiers(new MetaProgressionModifierSet(new[] { new MetaProgressionModifier(MetaProgressionModifierId.BloodGuardCost, 3f) }));
            var catalog = new RunCardCatalog(Array.Empty<RunCardDefinition>());
            var world = new Raid.Gameplay.Scene.SceneWorld();
            var playerId = world.CreatePlayer(
                GameplayTestKit.Player(GameplayTestKit.BloodRangedWeapon()),
                GameplayTestKit.Grounded(new WorldPosition2D(0f, 0f)),
                new ScriptedInput(),
                PreservedPlayerAimSource.Instance,
                CreatureProgressionModifierSources.Empty,
                null,
                null,
                new PlayerAttackRunCardRules(new PlayerRunProgressionState(catalog), catalog, meta));
            // Four blood stacks are applied. Against a cost of 3, the test expects exactly one
            // rescue.
            world.EnqueueCreatureCommand(playerId, CreatureCommand.ApplyEffect(GameplayTestKit.BloodEffect, 4));

            ulong sequence = 0;
            // Each call uses a new sequence number, so every hit is a distinct attack. Unavoidable
            // damage keeps invulnerability from the first hit from blocking the second. One fixed
            // tick processes the hit before the player frame is read.
            CreatureSimulationFrame HitFor(float damage)
            {
                var attack = new CreatureAttackPayload(
                    CreatureAttackId.FromSourceChannelSequence(Source, CreatureAttackChannel.Melee, ++sequence),
                    Source,
                    CreatureFaction.Enemy,
                    damage,
                    0f,
                    damagePolicy: CreatureDamagePolicy.Unavoidable);
                world.SubmitHitObservation(new CreatureHitObservation(attack, playerId, new CreatureHitDirection2D(1f, 0f)));
                world.FixedTick(GameplayTestKit.Step);
                world.TryGetPlayerSimulationFrame(out var frame);
                return frame;
            }

            // A 500-damage hit would be lethal, but the guard leaves the player at 1 health and
            // marks the impact as protected.
            var protectedFrame = HitFor(500f);
            Assert.True(protectedFrame.IsAlive);
            Assert.Equal(1f, protectedFrame.CombatState.CurrentHealth);
            Assert.True(protectedFrame.ImpactFrame.GetAt(0).LethalProtectionApplied);

            // The one stack left cannot pay the cost of 3, so the next lethal hit kills.
            Assert.True(HitFor(500f).IsDead);
        }

        [Fact]
        public void StackingPolicyDecidesWhatARepeatedApplicationDoes()
        {
            // Each case adds one stack with a 2-second duration, ticks 1 second so 1 second
            // remains, then adds 3 more stacks.
            CreatureEffectInstance Apply(CreatureEffectStackingPolicy policy, int maximumStacks)
            {
                var definition = new CreatureEffectDefinition(new CreatureEffectId(Guid.NewGuid()), 2f, policy, maximumStacks);
                var effects = new CreatureEffectCollection();
                effects.Add(definition);
                effects.Tick(1f);
                effects.Add(definition, 3);
                return effects.GetAt(0);
            }

            var ignored = Apply(CreatureEffectStackingPolicy.IgnoreNew, 1);
            // IgnoreNew keeps the old instance unchanged: 1 stack and 1 second left.
            Assert.Equal((1, 1f), (ignored.StackCount, ignored.RemainingDuration));
            var refreshed = Apply(CreatureEffectStackingPolicy.RefreshDuration, 1);
            // RefreshDuration resets the time to 2 seconds, and the stack count stays at its
            // maximum of 1.
            Assert.Equal((1, 2f), (refreshed.StackCount, refreshed.RemainingDuration));
            var stacked = Apply(CreatureEffectStackingPolicy.AddStacksAndRefresh, 3);
            // AddStacksAndRefresh would reach 1 + 3 = 4 stacks but is capped at the maximum of 3,
            // and the duration goes back to 2 seconds.
            Assert.Equal((3, 2f), (stacked.StackCount, stacked.RemainingDuration));
        }
    }
}
