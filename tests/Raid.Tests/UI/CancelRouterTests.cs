/*
 * Checks that UiCancelRouter sends each cancel from an IUiCancelInput to the most recently
 * registered route that is still held, and raises CancelUnhandled once no route remains.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Input;
using Raid.UI.Navigation;
using Xunit;

namespace Raid.Tests.UI
{
    public sealed class CancelRouterTests
    {
        [Fact]
        public void TheLastHeldRouteTakesTheCancelAndWithNoneItIsUnhandled()
        {
            var input = new CancelInput();
            using var router = new UiCancelRouter(input);
            var calls = new List<string>();
            router.CancelUnhandled += () => calls.Add("unhandled");
            IDisposable lower = router.Register(UiCancelRoute.Handle(() => calls.Add("lower")));
            IDisposable blocker = router.Register(UiCancelRoute.Block());

            // There are three cancels. The first reaches the blocker and records nothing. The
            // second reaches lower once the blocker is disposed. The third finds no route and goes
            // to CancelUnhandled.
            input.Cancel();
            blocker.Dispose();
            input.Cancel();
            lower.Dispose();
            input.Cancel();

            Assert.Equal(new[] { "lower", "unhandled" }, calls);
        }

        private sealed class CancelInput : IUiCancelInput
        {
            public event Action CancelRequested;

            public void Cancel() => CancelRequested?.Invoke();
        }
    }
}
