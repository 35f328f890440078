/*
 * Implements IApplicationExit by asking Unity to quit the running player.
 */
using Raid.Application.Lifetime;

namespace Raid.Unity.Lifetime
{
    public sealed class UnityApplicationExit : IApplicationExit
    {
        public void RequestExit()
        {
            UnityEngine.Application.Quit();
        }
    }
}
