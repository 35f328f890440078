using System;

namespace Raid.UI.Navigation
{
    /// <summary>
    /// One registered answer to the UI cancel input: Handle calls its action, Block swallows the
    /// cancel so nothing below it reacts.
    /// </summary>
    public sealed class UiCancelRoute
    {
        private UiCancelRoute(UiCancelRule rule, Action handler)
        {
            Rule = rule;
            Handler = handler;
        }

        public UiCancelRule Rule { get; }

        public Action Handler { get; }

        public static UiCancelRoute Handle(Action handler)
        {
            return new UiCancelRoute(
                UiCancelRule.Handle,
                handler ?? throw new ArgumentNullException(nameof(handler)));
        }

        public static UiCancelRoute Block()
        {
            return new UiCancelRoute(UiCancelRule.Block, null);
        }
    }
}
