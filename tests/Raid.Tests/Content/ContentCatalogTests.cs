/*
 * Builds authored content objects in memory and runs each content compiler on them. It checks the
 * runtime definitions produced and that invalid input makes the compiler throw
 * InvalidOperationException. Invalid input covers duplicate ids, a prerequisite no card has, and a
 * pickup effect missing from the effect catalog. The helpers write private serialized fields
 * through Engine.SetSerializedField, which returns its target, so they can be chained. Catalog
 * places entries into a catalog asset's private array field.
 */
using System;
using System.Linq;
using Raid.Content.Compilation.Gameplay;
using Raid.Content.Compilation.Gameplay.Narrative;
using Raid.Content.Gameplay.BloodCrystals;
using Raid.Content.Gameplay.Effects;
using Raid.Content.Gameplay.MetaProgression;
using Raid.Content.Gameplay.Narrative;
using Raid.Content.Gameplay.RunProgression;
using Raid.Core.MetaProgression;
using Raid.Core.Narrative;
using Raid.Gameplay.Effects;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Narrative;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Stats;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Raid.Tests.Content
{
    /// <summary>
    /// The content compilers turn authored assets into the runtime catalogs the run reads, and
    /// reject what the catalogs cannot hold.
    /// </summary>
    public sealed class ContentCatalogTests
    {
        /// <summary>
        /// Fixed GUID strings used as effect ids. The test parses them with the Guid constructor to
        /// build the ids it expects from the compiler.
        /// </summary>
        private const string BleedId = "6f1d7a52-8c1e-4d5b-9a43-2b7c0e9f1a11";
        private const string SlowId = "0c3e5b77-41a2-4f08-8d6e-93b1c2d4e5f6";

        [Fact]
        public void EffectCatalogCompilesEffectsAndRejectsDuplicateIds()
        {
            CreatureEffectCatalog catalog = CreatureEffectCatalogCompiler.Compile(
                Catalog<CreatureEffectCatalogSO>("_effects", Effect(BleedId), Effect(SlowId)));

            // Two distinct ids give two entries.
            Assert.Equal(2, catalog.Count);
            Assert.True(catalog.TryGet(new CreatureEffectId(new Guid(BleedId)), out CreatureEffectDefinition bleed));
            Assert.Equal(CreatureEffectStackingPolicy.AddStacksAndRefresh, bleed.StackingPolicy);
            // Effect never sets a persistence field, so this value is what the compiler makes of
            // the unset field.
            Assert.Equal(CreatureEffectPersistencePolicy.PersistWithinRun, bleed.PersistencePolicy);
            // The first modifier is the movement-speed multiplier that Effect always adds.
            Assert.Equal(CreatureStatId.MovementSpeedMultiplier, bleed.GetModifier(0).StatId);

            // The same id used twice must be rejected, even though the two assets are separate
            // objects.
            Assert.Throws<InvalidOperationException>(() => CreatureEffectCatalogCompiler.Compile(
                Catalog<CreatureEffectCatalogSO>("_effects", Effect(BleedId), Effect(BleedId))));
        }

        [Fact]
        public void RunCardCatalogCompilesCardsAndRejectsDuplicateIds()
        {
            RunCardCatalog catalog = RunCardCatalogCompiler.Compile(Catalog<RunCardCatalogSO>(
                "_cards",
                RunCard("laser.focus", RunCardTypeAuthoring.Laser),
                RunCard("ranged.bleed", RunCardTypeAuthoring.Ranged, Effect(BleedId))));

            RunCardDefinition card = catalog.Get(new RunCardId("ranged.bleed"));
            Assert.Equal(RunCardType.Ranged, card.Type);
            // The card refers to an effect asset, and compilation turns that reference into the
            // effect's GUID id.
            Assert.Equal(new CreatureEffectId(new Guid(BleedId)), card.GetEffectIdAt(0));
            // RunCard gives every card a single dodge-chance modifier.
            Assert.Equal(CreatureStatId.DodgeChance, card.StatModifiers.GetAt(0).StatId);

            // Two cards with the same id but different types are still rejected, so only the id
            // decides uniqueness.
            Assert.Throws<InvalidOperationException>(() => RunCardCatalogCompiler.Compile(Catalog<RunCardCatalogSO>(
                "_cards",
                RunCard("laser.focus", RunCardTypeAuthoring.Laser),
                RunCard("laser.focus", RunCardTypeAuthoring.Ranged))));
        }

        [Fact]
        public void MetaCardCatalogCompilesTheBranchTreeAndRejectsAMissingPrerequisite()
        {
            // Twenty cards, ordered by branch in enum order and then by tiers 1 to 4.
            MetaCardDefinitionSO[] cards = MetaTree();
            MetaCardCatalog catalog = MetaCardCatalogCompiler.Compile(Catalog<MetaCardCatalogSO>("_cards", cards));

            MetaCardDefinition card = catalog.Get(MetaCardBranch.Laser, 3);
            // The Laser card at tier 3 requires Laser.2, as MetaTree builds it.
            Assert.Equal(new MetaCardId("Laser.2"), card.PrerequisiteCardId);

            // Index 7 is tier 4 of the second branch in enum order. The field is changed on the
            // same objects, so the second compile sees a prerequisite id that no card has and must
            // throw.
            Engine.SetSerializedField(cards[7], "_prerequisiteCardId", "Laser.9");
            Assert.Throws<InvalidOperationException>(() =>
                MetaCardCatalogCompiler.Compile(Catalog<MetaCardCatalogSO>("_cards", cards)));
        }

        [Fact]
        public void DialogueCatalogCompilesDialoguesAndRejectsDuplicateIds()
        {
            DialogueCatalog catalog = DialogueCatalogCompiler.Compile(
                Catalog<DialogueCatalogSO>("_dialogues", Dialogue("elder.intro"), Dialogue("elder.farewell")));

            DialogueDefinition dialogue = catalog.Get(new DialogueId("elder.farewell"));
            Assert.Equal(DialogueEndBehaviour.ReturnToChoiceList, dialogue.EndBehaviour);
            // Dialogue always authors exactly one line.
            Assert.Equal(1, dialogue.LineCount);

            Assert.Throws<InvalidOperationException>(() => DialogueCatalogCompiler.Compile(
                Catalog<DialogueCatalogSO>("_dialogues", Dialogue("elder.intro"), Dialogue("elder.intro"))));
        }

        [Fact]
        public void BloodCrystalProfileTakesItsPickupEffectFromTheCatalog()
        {
            // The catalog holds only the Bleed effect.
            CreatureEffectCatalog catalog = CreatureEffectCatalogCompiler.Compile(
                Catalog<CreatureEffectCatalogSO>("_effects", Effect(BleedId)));

            var profile = ScriptableObject.CreateInstance<BloodCrystalSettingsSO>();
            // This is a new effect asset with the Bleed id, not the one inside the catalog. The
            // compiler must match by id, and Assert.Same then requires the catalog's own
            // definition instance.
            Engine.SetSerializedField(profile, "_pickupEffect", Effect(BleedId));
            Engine.SetSerializedField(profile, "_effectStackCount", 2);

            var definition = BloodCrystalProfileDefinitionCompiler.Compile(profile, catalog);
            Assert.Same(catalog.GetAt(0), definition.EffectGrant.EffectDefinition);
            Assert.Equal(2, definition.EffectGrant.StackCount);

            // The Slow id is absent from the catalog, so compiling the profile must throw.
            Engine.SetSerializedField(profile, "_pickupEffect", Effect(SlowId));
            Assert.Throws<InvalidOperationException>(() =>
                BloodCrystalProfileDefinitionCompiler.Compile(profile, catalog));
        }

        /// <summary>
        /// Reads the element type of the private array field by reflection, then copies the entries
        /// into an array of that type. A plain object array could not be assigned to a typed array
        /// field. The filled asset is returned.
        /// </summary>
        internal static T Catalog<T>(string field, params object[] entries)
            where T : ScriptableObject
        {
            Type entryType = typeof(T).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .FieldType.GetElementType();
            var array = Array.CreateInstance(entryType, entries.Length);
            Array.Copy(entries, array, entries.Length);
            return Engine.SetSerializedField(ScriptableObject.CreateInstance<T>(), field, array);
        }

        /// <summary>
        /// Every modifier is a multiplier with value 0.5, and only the stat differs.
        /// </summary>
        private static CreatureStatModifierAuthoring Modifier(CreatureStatIdAuthoring statId)
        {
            var modifier = new CreatureStatModifierAuthoring();
            Engine.SetSerializedField(modifier, "_statId", statId);
            Engine.SetSerializedField(modifier, "_mode", CreatureStatModifierModeAuthoring.Multiplier);
            return Engine.SetSerializedField(modifier, "_value", 0.5f);
        }

        /// <summary>
        /// A minimal effect: up to 3 stacks, stacks added with duration refreshed, and one
        /// movement-speed modifier.
        /// </summary>
        internal static CreatureEffectDefinitionSO Effect(string id)
        {
            var effect = ScriptableObject.CreateInstance<CreatureEffectDefinitionSO>();
            Engine.SetSerializedField(effect, "_effectId", id);
            Engine.SetSerializedField(effect, "_maximumStacks", 3);
            Engine.SetSerializedField(effect, "_stackingPolicy", CreatureEffectStackingPolicyAuthoring.AddStacksAndRefresh);
            Engine.SetSerializedField(effect, "_modifiers", new[] { Modifier(CreatureStatIdAuthoring.MovementSpeedMultiplier) });
            return effect;
        }

        /// <summary>
        /// The effects list may be empty, as the laser cards in these tests leave it.
        /// </summary>
        internal static RunCardDefinitionSO RunCard(string id, RunCardTypeAuthoring type, params CreatureEffectDefinitionSO[] effects)
        {
            var card = ScriptableObject.CreateInstance<RunCardDefinitionSO>();
            Engine.SetSerializedField(card, "_cardId", id);
            Engine.SetSerializedField(card, "_type", type);
            Engine.SetSerializedField(card, "_statModifiers", new[] { Modifier(CreatureStatIdAuthoring.DodgeChance) });
            Engine.SetSerializedField(card, "_effects", effects);
            return card;
        }

        /// <summary>Five branches of four tiers, each tier after the first requiring the one below.</summary>
        internal static MetaCardDefinitionSO[] MetaTree()
        {
            return Enum.GetValues<MetaCardBranchAuthoring>()
                .SelectMany(branch => Enumerable.Range(1, 4).Select(tier =>
                {
                    var card = ScriptableObject.CreateInstance<MetaCardDefinitionSO>();
                    Engine.SetSerializedField(card, "_cardId", $"{branch}.{tier}");
                    Engine.SetSerializedField(card, "_branch", branch);
                    Engine.SetSerializedField(card, "_tier", tier);
                    // Tier 1 has no prerequisite. Each higher tier requires the tier below in the
                    // same branch, and ids have the form branch name, dot, tier number.
                    Engine.SetSerializedField(card, "_prerequisiteCardId", tier == 1 ? string.Empty : $"{branch}.{tier - 1}");
                    return card;
                }))
                .ToArray();
        }

        /// <summary>
        /// Both localization keys are derived from the id, so each dialogue gets distinct keys.
        /// </summary>
        internal static DialogueDefinitionSO Dialogue(string id)
        {
            var line = new DialogueDefinitionSO.LineAuthoring();
            Engine.SetSerializedField(line, "_speakerLocalizationKey", "speaker.elder");
            Engine.SetSerializedField(line, "_textLocalizationKey", id + ".line1");

            var dialogue = ScriptableObject.CreateInstance<DialogueDefinitionSO>();
            Engine.SetSerializedField(dialogue, "_id", id);
            Engine.SetSerializedField(dialogue, "_titleLocalizationKey", id + ".title");
            Engine.SetSerializedField(dialogue, "_endBehaviour", DialogueEndBehaviourAuthoring.ReturnToChoiceList);
            Engine.SetSerializedField(dialogue, "_lines", new[] { line });
            return dialogue;
        }
    }
}
