using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Raid.Application.MetaProgression;
using Raid.Application.Narrative;
using Raid.Application.SceneFlow;
using Raid.Composition.Gameplay.Tutorial;
using Raid.Composition.Scene;
using Raid.Core.Narrative;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Spawning;
using Raid.Gameplay.Unity.BloodCrystals;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Tutorial;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;
using static Raid.Tests.Runtime.RuntimeTestKit;

namespace Raid.Tests.Scenes
{
    /// <summary>The tutorial scene of a fresh profile's first run, its parts built in code.</summary>
    [Collection(EngineCollection.Name)]
    public sealed class TutorialTests
    {
        [Fact]
        public void TutorialLeadsThroughItsStepsAndRecordsItsCompletionOnTheWayOut()
        {
            using var kit = new GameplaySceneKit(tutorialCompleted: false);
            TutorialSceneController tutorial = null;
            GameObject exitBlocker = null;
            kit.Extend = (path, refs) =>
            {
                if (path == "Assets/Scenes/Village/Tutorial.unity")
                {
                    tutorial = Tutorial(refs, out exitBlocker);
                }
            };
            kit.StartNewRun();
            Engine.Frame();

            Assert.Equal(new SceneId("village.tutorial"), kit.Route.Current.SceneId);
            TextMeshPro[] hints = tutorial.GetComponentsInChildren<TextMeshPro>(true);
            Assert.Equal(new[] { "A / D — move" }, hints.Where(hint => hint.gameObject.activeSelf).Select(hint => hint.text));

            // Movement, jump, platform drop and dash each end at their checkpoint.
            foreach (TutorialCheckpointTrigger2D checkpoint in tutorial.GetComponentsInChildren<TutorialCheckpointTrigger2D>())
            {
                GameplaySceneKit.Send(checkpoint, "OnTriggerEnter2D", kit.Player.GetComponent<Collider2D>());
            }

            // Blood clots until three Blood are gathered, one blood flow, then clots until the
            // enemy falls; the completion is saved and the exit opens.
            TextMeshPro bloodFlow = hints.Single(hint => hint.name == "_bloodFlowInstruction");
            while (!bloodFlow.gameObject.activeSelf)
            {
                BloodClotHit(kit);
            }

            InputDriver.Press("Player/RangedAttack");
            Engine.RunUntil(() => !bloodFlow.gameObject.activeSelf);
            InputDriver.Release("Player/RangedAttack");
            while (kit.App.Find<Label>("gameplay-hud-enemy-count").text != "ENEMIES 0")
            {
                BloodClotHit(kit);
            }

            Engine.RunUntil(() => !exitBlocker.activeSelf);
            Assert.True(kit.App.Resolve<NarrativeInteractionState>().HasCompleted(new NarrativeInteractionId("tutorial.completed")));
            MetaProgressionSnapshot saved = Engine.Wait(kit.App.Resolve<IMetaProgressionRepository>().LoadAsync(CancellationToken.None)).Snapshot;
            Assert.Equal(new NarrativeInteractionId("tutorial.completed"), saved.GetCompletedInteractionAt(0));

            // The tutorial run goes on to its first room; the next new run starts at the village.
            kit.ExitRoom();
            Assert.Equal(RunRouteEntryKind.Room, kit.Route.Current.Kind);
            Assert.Equal(new SceneId("village.start"), kit.App.Resolve<IRunRouteFactory>().CreateNew().Entries[0].SceneId);
            Assert.Empty(kit.App.Logs);
        }

        /// <summary>
        /// The player fires a blood clot at the only enemy. Its projectile's cast, which finds
        /// nothing in the stand-in, would report the hit; the test submits that hit to the scene's
        /// input sink as the projectile does. The player then touches the crystal the hit drops
        /// until it is taken up into the HUD.
        /// </summary>
        private static void BloodClotHit(GameplaySceneKit kit)
        {
            Transform runtime = kit.Refs.GameplaySpawn.RuntimeRoot;
            CreatureAttackId[] flying = Shots(runtime).Select(shot => shot.AttackId).ToArray();
            InputDriver.Press("Player/Attack");
            Engine.RunUntil(() => Shots(runtime).Any(shot => !flying.Contains(shot.AttackId)));
            InputDriver.Release("Player/Attack");
            kit.Orchestrator.RuntimeInputs.SubmitHitObservation(new CreatureHitObservation(
                Shots(runtime).First(shot => !flying.Contains(shot.AttackId)),
                runtime.GetComponentInChildren<EnemyRuntime>().EntityId,
                new CreatureHitDirection2D(1f, 0f)));
            BloodCrystalRuntime2D crystal = null;
            Engine.RunUntil(() => (crystal = runtime.GetComponentsInChildren<BloodCrystalRuntime2D>()
                .FirstOrDefault(dropped => dropped.Phase == BloodCrystalRuntimePhase.World)) != null);
            Engine.RunUntil(() =>
            {
                GameplaySceneKit.Send(crystal, "OnTriggerStay2D", kit.Player.GetComponent<Collider2D>());
                return crystal.Phase >= BloodCrystalRuntimePhase.HudLift;
            });
        }

        /// <summary>The attacks of the projectiles in flight.</summary>
        private static IEnumerable<CreatureAttackPayload> Shots(Transform runtime)
        {
            return runtime.GetComponentsInChildren<ProjectileRuntime2D>()
                .Where(projectile => projectile.IsActive)
                .Select(projectile => projectile.LaunchData.Attack);
        }

        /// <summary>
        /// The tutorial's scene parts: its view with six hints, the four checkpoints in their
        /// order, a dash shooter, the final combat spawner of one melee enemy (listed among the
        /// scene's enemy spawners) and the exit blocker. Three Blood unlock the blood flow.
        /// </summary>
        private static TutorialSceneController Tutorial(SceneRefs refs, out GameObject exitBlocker)
        {
            Transform root = Child(refs.transform.parent, "Tutorial").transform;
            Transform view = Child(root, "View").transform;
            string[] hints = { "_movementInstruction", "_jumpInstruction", "_platformDropInstruction", "_dashInstruction", "_bloodClotInstruction", "_bloodFlowInstruction" };

            TutorialCheckpointTrigger2D Checkpoint(TutorialCheckpointId id)
            {
                GameObject owner = Child(root, id.ToString());
                return Add<TutorialCheckpointTrigger2D>(owner, ("_trigger", Add<CircleCollider2D>(owner, ("_isTrigger", true))), ("_checkpointId", id));
            }

            GameObject shooter = Child(root, "Dash Shooter");
            Transform end = Child(shooter.transform, "End").transform;
            end.position = new Vector3(-6f, 0f, 0f);

            EnemySpawner spawner = GameplaySceneKit.MeleeEnemySpawner(refs, root);

            exitBlocker = Child(root, "Exit Blocker");
            TutorialSceneController tutorial = Add<TutorialSceneController>(
                root.gameObject,
                ("_view", Add<TutorialSceneView>(view.gameObject, hints.Select(hint => (hint, (object)Child(view, hint).AddComponent<TextMeshPro>())).ToArray())),
                ("_movementEndTrigger", Checkpoint(TutorialCheckpointId.MovementEnd)),
                ("_jumpEndTrigger", Checkpoint(TutorialCheckpointId.JumpEnd)),
                ("_platformDropEndTrigger", Checkpoint(TutorialCheckpointId.PlatformDropEnd)),
                ("_dashEndTrigger", Checkpoint(TutorialCheckpointId.DashEnd)),
                ("_dashShooter", Add<TutorialDashShooter2D>(
                    shooter,
                    ("_projectileBody", Add<Rigidbody2D>(Child(shooter.transform, "Projectile"), ("_bodyType", RigidbodyType2D.Kinematic))),
                    ("_startPoint", Child(shooter.transform, "Start").transform),
                    ("_endPoint", end))),
                ("_requiredBloodForFlow", 3),
                ("_finalCombatSpawner", spawner),
                ("_finalCombatExitBlocker", exitBlocker));
            Engine.SetSerializedField(refs, "_tutorial", tutorial);
            return tutorial;
        }
    }
}
