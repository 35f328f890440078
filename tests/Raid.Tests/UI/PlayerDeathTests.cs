/*
 * Checks that a death reported during a run opens no death screen when its checkpoint save only
 * finishes after the app has returned to the main menu. PendingCheckpoint keeps the save open
 * through a TaskCompletionSource. This lets the test fix the order: report the death, return to
 * the menu, then fail the save.
 */
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Lifetime;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.Core.Results;
using Raid.UI.PlayerDeath;
using UnityEngine.StandIn;
using Xunit;

namespace Raid.Tests.UI
{
    [Collection(EngineCollection.Name)]
    public sealed class PlayerDeathTests
    {
        [Fact]
        public void ADeathSaveThatEndsAfterTheRunWasLeftOpensNoScreen()
        {
            using var kit = new UiTestKit();
            kit.StartMenu();
            kit.Click("main-menu-new-game");
            Engine.RunUntil(() => kit.Coordinator.State == AppRunState.Run);
            var checkpoint = new PendingCheckpoint();
            using var controller = new PlayerDeathController(
                new PlayerDeathView(kit.RootView, kit.Templates, kit.Registry), kit.InputGate, kit.GameFreeze,
                kit.CancelRouter, checkpoint, checkpoint, kit.Coordinator, new AppLifetime(), kit.Localization);
            controller.Initialize();

            controller.ReportDeath();
            Engine.Wait(kit.Coordinator.ReturnToMainMenuAsync(CancellationToken.None));
            checkpoint.Save.SetResult(
                Result<RunSessionSaveResult, RunSessionOperationFailure>.Failure(RunSessionOperationFailure.SaveWriteFailed));
            // One frame lets the controller see the failed save. The run is already gone by then,
            // and the asserts expect the menu state and the input gate and game freeze left clear.
            Engine.Frame();

            Assert.Equal(AppRunState.Host, kit.Coordinator.State);
            Assert.False(controller.IsOpen);
            Assert.False(kit.InputGate.IsBlocked);
            Assert.False(kit.GameFreeze.IsFrozen);
        }

        /// <summary>A checkpoint save that finishes only when the test sets its result.</summary>
        private sealed class PendingCheckpoint : ICurrentRunCheckpointGateway, ICurrentRunCombatStatisticsReader
        {
            /// <summary>
            /// SaveAsync hands out this task, so every save stays pending until the test calls
            /// SetResult.
            /// </summary>
            public TaskCompletionSource<Result<RunSessionSaveResult, RunSessionOperationFailure>> Save { get; } = new();

            /// <summary>
            /// Reports no current state. TryCapture below likewise reports no statistics.
            /// </summary>
            public bool TryGetCurrentState(out RunCheckpointStateSnapshot snapshot)
            {
                snapshot = default;
                return false;
            }

            public Task<Result<RunSessionSaveResult, RunSessionOperationFailure>> SaveAsync(
                RunCheckpointSaveReason reason,
                CancellationToken cancellationToken)
            {
                return Save.Task;
            }

            public bool TryCapture(out RunCombatStatisticsSaveDocument statistics)
            {
                statistics = null;
                return false;
            }
        }
    }
}
