/*
 * Runs a gameplay scene through GameplaySceneKit and checks two player-facing results: the HUD's
 * effect icons and the elder's dialogue. The effect test feeds zero-damage hits into the
 * orchestrator's runtime input sink, advances frames, then reads the icon elements by their names.
 * The dialogue test sets kit.Extend before StartNewRun so that the start scene gets an elder
 * interactable. It then drives the lines with clicks and checks that input and freeze are
 * released. Both tests end by requiring an empty app log.
 */
using System;
using System.Threading;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Narrative;
using Raid.Composition.Gameplay.Narrative;
using Raid.Core.Narrative;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Unity.Input;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Raid.Tests.Scenes
{
    /// <summary>The gameplay HUD's effect icons and the elder's dialogue in a running gameplay scene.</summary>
    [Collection(EngineCollection.Name)]
    public sealed class HudAndDialogueTests
    {
        /// <summary>
        /// Looked up once and shared by every check below, which reads the fill material's float
        /// through this id.
        /// </summary>
        private static readonly int Remaining01Id = Shader.PropertyToID("_Remaining01");

        [Fact]
        public void BurnBloodAndFreezeOnThePlayerShowTheirIconsWithRadialFillAndStackCount()
        {
            // Disposing the kit at the end of the test tears down the running app. The input sink
            // is read only after StartNewRun has started the run.
            using var kit = new GameplaySceneKit();
            kit.StartNewRun();
            IGameplayRuntimeInputSink inputs = kit.Orchestrator.RuntimeInputs;

            // Effect-only hits from a neutral source, as a barrel's blast carries its effect: Burn twice.
            foreach (string effect in new[] { "Burn", "Burn", "Blood", "Freeze" })
            {
                inputs.SubmitHitObservation(EffectHit(kit, effect));
            }

            // Twenty frames give the hits time to reach the HUD. The fill check below expects more
            // than half of each effect still left, so running many more frames could make it fail.
            for (int frame = 0; frame < 20; frame++)
            {
                Engine.Frame();
            }

            // Freeze holds a single stack, so it shows no count.
            foreach ((string effect, string stack) in new[] { ("burn", "x 2"), ("blood", "x 1"), ("freeze", null) })
            {
                Assert.True(kit.App.Find<VisualElement>("gameplay-hud-" + effect + "-effect-content").visible);
                Material fill = kit.App.Find<Image>("gameplay-hud-" + effect + "-effect-image").style.unityMaterial.value.material;
                Assert.Equal("EffectRadialFill (Effect Radial Fill)", fill.name);
                // Below 0.999 shows the effect has started counting down, and at least 0.5 shows
                // it was applied recently.
                Assert.InRange(fill.GetFloat(Remaining01Id), 0.5f, 0.999f);
                Label label = kit.App.Find<Label>("gameplay-hud-" + effect + "-effect-stack");
                // Burn was submitted twice, so it shows "x 2". Freeze's null stack means the label
                // must be empty and hidden, not just blank.
                Assert.Equal(stack ?? string.Empty, label.text);
                Assert.Equal(stack == null ? DisplayStyle.None : DisplayStyle.Flex, label.resolvedStyle.display);
            }

            Assert.Empty(kit.App.Logs);
        }

        [Fact]
        public void TalkingToTheElderPlaysHisLinesThenClosesAndGivesInputBack()
        {
            using var kit = new GameplaySceneKit();
            DialogueInteractable2D elder = null;
            // Extend runs for each loaded scene path and must be set before StartNewRun. The elder
            // stays null unless the start scene loads, so the later InteractAsync call depends on
            // that path matching.
            kit.Extend = (path, refs) =>
            {
                if (path == "Assets/Scenes/Village/Start.unity")
                {
                    elder = GameplaySceneKit.Interactable<DialogueInteractable2D>(refs.transform.parent, "Elder");
                    // Gives the elder one dialogue id and lists him in the scene refs, so that the
                    // scene wires him like a placed interactable.
                    Engine.SetSerializedField(elder, "_dialogueIds", new[] { "elder.intro" });
                    Engine.SetSerializedField(refs, "_dialogueInteractables", new[] { elder });
                }
            };
            kit.StartNewRun();
            var inputGate = kit.App.Resolve<IInputGate>();
            var freeze = kit.App.Resolve<IGameFreeze>();

            // Once the interaction call completes, the dialogue must already hold both the input
            // gate and the game freeze.
            Engine.Wait(elder.InteractAsync(kit.Player, CancellationToken.None));
            Assert.True(inputGate.IsBlocked);
            Assert.True(freeze.IsFrozen);
            foreach (string line in new[]
            {
                "So you are the one who walks into the forest. The blood you spill is the blood you wield.",
                "Come back alive. Or at least come back.",
            })
            {
                // Advances frames until the label holds the whole expected line, then clicks the
                // text box to move to the next line.
                Engine.RunUntil(() => kit.App.Find<Label>("dialogue-text").text == line);
                Assert.True(kit.App.IsShown("dialogue-line-panel"));
                Assert.Equal("Elder", kit.App.Find<Label>("dialogue-speaker").text);
                kit.App.Find<VisualElement>("dialogue-text-box").SendEvent(ClickEvent.GetPooled());
            }

            // The elder's dialogue returns to his choice list once its completion is saved; the player closes it.
            Engine.RunUntil(() => kit.App.IsShown("dialogue-choice-panel"));
            // Closing from the choice panel is what hides the dialogue root and releases the gate
            // and the freeze checked next.
            kit.App.Click("dialogue-choice-close");

            Assert.False(kit.App.IsShown("dialogue"));
            Assert.False(inputGate.IsBlocked);
            Assert.False(freeze.IsFrozen);
            // The completion id is the dialogue id with ".completed" added: "elder.intro" becomes
            // "elder.intro.completed".
            Assert.True(kit.App.Resolve<NarrativeInteractionState>().HasCompleted(new NarrativeInteractionId("elder.intro.completed")));
            Assert.Empty(kit.App.Logs);
        }

        /// <summary>A hit on the player from a neutral source that deals no damage and carries the shipped effect.</summary>
        private static CreatureHitObservation EffectHit(GameplaySceneKit kit, string effect)
        {
            // The effect name picks the asset file, for example "Burn" loads Effects/Burn.json.
            // Its EffectId string is parsed as a Guid, and the catalog lookup must succeed.
            var source = (Raid.Content.Gameplay.Effects.CreatureEffectDefinitionSO)kit.App.Assets.Load("Assets/Content/Effects/" + effect + ".json");
            Assert.True(kit.App.Resolve<CreatureEffectCatalog>().TryGet(new CreatureEffectId(new Guid(source.EffectId)), out CreatureEffectDefinition definition));
            // Uses a default source entity, the neutral faction and zero for both floats, so only
            // the attached effect changes the player.
            var attack = new CreatureAttackPayload(
                new CreatureAttackId(Guid.NewGuid()),
                default,
                CreatureFaction.Neutral,
                0f,
                0f,
                appliedEffect: definition);
            return new CreatureHitObservation(attack, kit.Player.EntityId, new CreatureHitDirection2D(1f, 0f));
        }
    }
}
