using System;

namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Opaque owner of a created application scope.
    /// </summary>
    public interface ISceneScopeLease : IDisposable
    {
        /// <summary>
        /// Disposing the lease releases the scope created for this scene.
        /// </summary>
        SceneHandle Scene
        {
            get;
        }
    }
}
