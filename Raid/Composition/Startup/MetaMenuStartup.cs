/*
 * Calls Initialize on the meta menu controller when the container starts. It has no guard, state
 * or teardown of its own.
 */
using System;
using Raid.Composition.Gameplay.MetaProgression;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    public sealed class MetaMenuStartup : IStartable
    {
        private readonly MetaMenuController _controller;

        public MetaMenuStartup(MetaMenuController controller)
        {
            _controller = controller ??
                throw new ArgumentNullException(nameof(controller));
        }

        public void Start()
        {
            _controller.Initialize();
        }
    }
}
