/*
 * Drives UiConfirmService through the real dialog view built by UiTestKit. Each ConfirmAsync shows
 * its request in the confirm dialog, and the button clicked or a UI/Cancel press completes that
 * request's task. A request made while another is shown is queued and displayed after it.
 */
using System.Threading;
using System.Threading.Tasks;
using Raid.UI.Confirm;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Raid.Tests.UI
{
    [Collection(EngineCollection.Name)]
    public sealed class ConfirmDialogTests
    {
        [Fact]
        public void AcceptAndRejectAnswerTheShownRequest()
        {
            using var kit = new UiTestKit();

            Task<UiConfirmDecision> accepted = kit.Confirm.ConfirmAsync(Request("Удалить?"), CancellationToken.None);
            Assert.Equal("Удалить?", kit.Find<Label>("confirm-dialog-message").text);
            kit.Click("confirm-dialog-accept");
            // The second request is made after the first was accepted, so the same dialog shows
            // again; after its reject the dialog must be hidden.
            Task<UiConfirmDecision> rejected = kit.Confirm.ConfirmAsync(Request("Выйти?"), CancellationToken.None);
            kit.Click("confirm-dialog-reject");

            Assert.Equal(UiConfirmDecision.Accepted, Engine.Wait(accepted));
            Assert.Equal(UiConfirmDecision.Rejected, Engine.Wait(rejected));
            Assert.False(kit.IsShown("confirm-dialog"));
        }

        [Fact]
        public void ASecondRequestWaitsForTheFirstAndTheCancelInputRejects()
        {
            using var kit = new UiTestKit();

            Task<UiConfirmDecision> first = kit.Confirm.ConfirmAsync(Request("Первый"), CancellationToken.None);
            Task<UiConfirmDecision> second = kit.Confirm.ConfirmAsync(Request("Второй"), CancellationToken.None);
            // Both requests are pending, but only the first message is shown.
            Assert.Equal("Первый", kit.Find<Label>("confirm-dialog-message").text);
            kit.Click("confirm-dialog-accept");
            // The queued request appears only after engine frames run, so the test pumps frames
            // until its message replaces the first one.
            Engine.RunUntil(() => kit.Find<Label>("confirm-dialog-message").text == "Второй");
            InputDriver.Press("UI/Cancel");

            Assert.Equal(UiConfirmDecision.Accepted, Engine.Wait(first));
            Assert.Equal(UiConfirmDecision.Rejected, Engine.Wait(second));
        }

        private static UiConfirmRequest Request(string message)
        {
            return new UiConfirmRequest("Подтверждение", message, "Да", "Нет", isDestructive: false);
        }
    }
}
