/*
 * Loads the real app scene and checks that the shipped content holds what the rules read by fixed
 * id. For each card listed in RunCardIds, it makes that card the only acquired card, calls every
 * card-rule resolver and the meta reward, and formats the card's localized English description.
 * The rule results are not asserted: each card passes if every call completes without an exception
 * and the description is non-empty with no "[[" left in it.
 */
using System.Reflection;
using Raid.Application.Localization;
using Raid.Application.SceneFlow;
using Raid.Composition.Lifetime;
using Raid.Composition.UI.Hud;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Entities;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Player;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerRanged;
using Raid.Tests.Composition;
using Raid.UI.Hud;
using Raid.UI.RunProgression;
using VContainer;
using Xunit;

namespace Raid.Tests.Content
{
    /// <summary>
    /// The content shipped in Assets/, loaded as the program loads it, holds what the code reads
    /// by fixed id: the HUD's effects, every card the rules name with its parameters and texts,
    /// and the tutorial of the route.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public sealed class ShippedContentTests
    {
        [Fact]
        public void EveryEffectCardParameterTextAndTheTutorialTheCodeReadsIsShipped()
        {
            using var kit = new CompositionTestKit();
            var effects = kit.Resolve<CreatureEffectCatalog>();
            var cards = kit.Resolve<RunCardCatalog>();
            // The HUD controller is built against the shipped effect catalog and disposed at once.
            // Building it without an exception is the whole check.
            new PlayerHudController(kit.Resolve<PlayerHudView>(), effects).Dispose();
            // The shipped route must include a tutorial.
            Assert.True(kit.Resolve<RunRouteDefinition>().HasTutorial);

            // The card rules live in the run scope, so a committed run must exist before they can
            // be resolved.
            kit.EnterRun();
            Assert.True(kit.Resolve<RunScopeHost>().TryGetCurrent(out RunLifetimeScope run));
            var progression = run.Container.Resolve<PlayerRunProgressionState>();
            var attackRules = run.Container.Resolve<PlayerAttackRunCardRules>();
            var dashRules = run.Container.Resolve<PlayerDashRunCardRules>();
            var rangedRules = run.Container.Resolve<PlayerRangedRunCardRules>();
            var reward = run.Container.Resolve<RunMetaExperienceRewardService>();
            var presentations = kit.Resolve<RunCardPresentationCatalog>();
            var localization = kit.Resolve<ILocalization>();
            var player = new EntityId(1u);
            var stats = new CreatureEffectiveStats(100f, 1f, 1f, 1f, 0.25f, 0f, 0f, 1f, 1f, 1f, 1f, 0f, 0f, 0f);

            // Each public field of RunCardIds is read as a static RunCardId, so every card the
            // code names is covered.
            foreach (FieldInfo field in typeof(RunCardIds).GetFields())
            {
                var cardId = (RunCardId)field.GetValue(null);
                // Clearing first ensures that only the current card influences the rules.
                progression.Clear();
                progression.Acquire(cardId);

                // Chance rolls follow the attack id, so a few attacks reach the parameters read
                // only after a successful roll.
                for (ulong sequence = 1; sequence <= 16; sequence++)
                {
                    // Sixteen sequence numbers give sixteen distinct attack ids from the same
                    // player and channel.
                    var attackId = CreatureAttackId.FromSourceChannelSequence(player, CreatureAttackChannel.Ranged, sequence);
                    attackRules.Resolve(attackId, 10f);
                    dashRules.TryCreateAttack(attackId, player, stats, out _);
                    dashRules.TryCreateExplosiveGift(attackId, player, stats, out _);
                    rangedRules.ResolveImpactFollowUp(new CreatureAttackPayload(attackId, player, CreatureFaction.Player, 10f, 1f));
                }

                attackRules.ResolveLaserMaxDistance(10f);
                attackRules.ResolveLaserDamagePerTick(1f);
                attackRules.ResolveLaserAppliedEffect();
                attackRules.ResolveBloodGainOnKill();
                dashRules.ResolveDirectBloodGainPerTarget();
                rangedRules.ResolveAppliedEffect();
                // The reward is credited on every card so each card's reward parameters are read
                // as well.
                reward.CreditEnemyReward(3);

                RunCardPresentationDefinition presentation = presentations.Get(cardId);
                string description = RunCardTextFormatter.FormatDescription(
                    localization.Get("Content", presentation.DescriptionLocalizationKey, string.Empty),
                    cards.Get(cardId),
                    effects,
                    GameLanguage.English);
                Assert.NotEmpty(description);
                // Any "[[" left in the formatted text counts as a placeholder the formatter did
                // not fill.
                Assert.DoesNotContain("[[", description);
            }
        }
    }
}
