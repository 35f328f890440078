/*
 * The first test checks a timed stat effect, applied by command, against the player's target
 * speed. The second runs a run card through offer generation, acquisition and evaluation. It then
 * hands the resulting modifier sources to a kit player, whose effective stats must reflect the
 * card.
 */
using System;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Effects;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Stats;
using Xunit;

namespace Raid.Tests.Gameplay
{
    public class ProgressionTests
    {
        [Fact]
        public void AppliedEffectSpeedsThePlayerUpUntilItExpires()
        {
            var kit = new GameplayTestKit();
            // The effect lasts 0.1 seconds, five 0.02 steps, and adds 50% to movement speed with a
            // single stack.
            var haste = new CreatureEffectDefinition(
                new CreatureEffectId(Guid.NewGuid()),
                0.1f,
                CreatureEffectStackingPolicy.RefreshDuration,
                1,
                new CreatureStatModifier(CreatureStatId.MovementSpeedMultiplier, CreatureStatModifierMode.PercentAdd, 0.5f));
            kit.World.EnqueueCreatureCommand(kit.PlayerId, CreatureCommand.ApplyEffect(haste));

            // A PercentAdd of 0.5 on the base speed of 8 gives 8 × 1.5 = 12 on the first tick.
            Assert.Equal(12f, kit.Tick(GameplayTestKit.Press(moveX: 1f)).MotionIntent.TargetHorizontalSpeed);
            for (int i = 0; i < 6; i++)
            {
                kit.Tick(GameplayTestKit.Press(moveX: 1f));
            }

            // This is the eighth tick, 0.16 seconds in, so the 0.1-second effect has expired.
            // Speed falls back to 8 and no active effects remain.
            Assert.Equal(8f, kit.Tick(GameplayTestKit.Press(moveX: 1f)).MotionIntent.TargetHorizontalSpeed);
            kit.World.TryGetCreatureActiveEffectCount(kit.PlayerId, out int count);
            Assert.Equal(0, count);
        }

        [Fact]
        public void OfferedRunCardOnceAcquiredChangesThePlayersStats()
        {
            var dodge = new RunCardDefinition(
                RunCardIds.UtilityDodge,
                RunCardType.Utility,
                1f,
                new CreatureStatModifierSet(new CreatureStatModifier(CreatureStatId.DodgeChance, CreatureStatModifierMode.Flat, 0.25f)),
                Array.Empty<RunCardParameter>(),
                Array.Empty<CreatureEffectId>());
            var catalog = new RunCardCatalog(new[]
            {
                dodge,
                new RunCardDefinition(RunCardIds.UtilityReroll, RunCardType.Utility, 1f, CreatureStatModifierSet.Empty, Array.Empty<RunCardParameter>(), Array.Empty<CreatureEffectId>()),
                new RunCardDefinition(RunCardIds.DashDamage, RunCardType.Dash, 1f, CreatureStatModifierSet.Empty, Array.Empty<RunCardParameter>(), Array.Empty<CreatureEffectId>()),
            });
            var progression = new PlayerRunProgressionState(catalog);

            // The catalog holds exactly three cards, so an offer of three has to include the dodge
            // card.
            Assert.True(new RunCardOfferGenerator(catalog).TryGenerate(7u, 1, 0, progression.Capture(), out RunCardOffer offer));
            Assert.Equal(3, offer.Count);
            Assert.True(offer.Contains(RunCardIds.UtilityDodge));
            // The first utility card acquired takes the first utility slot.
            Assert.Equal(RunCardSlot.Utility1, progression.Acquire(RunCardIds.UtilityDodge));

            var kit = new GameplayTestKit();
            // The evaluated sources replace the player's progression modifiers. The next tick
            // shows the dodge chance as the card's flat 0.25.
            kit.World.EnqueueCreatureCommand(
                kit.PlayerId,
                CreatureCommand.ReplaceProgressionModifierSources(
                    new RunCardProgressionEvaluator(catalog).Evaluate(CreatureStatModifierSet.Empty, progression.Capture())));

            Assert.Equal(0.25f, kit.Tick(GameplayTestKit.Press()).EffectiveStats.DodgeChance);
        }
    }
}
