namespace Raid.Application.Lifetime
{
    /// <summary>
    /// Время жизни run-сцены и признак готовности её runtime, которого ждёт bootstrap barrier.
    /// </summary>
    public sealed class SceneLifetime : LifetimeContext
    {
        private volatile bool _isRuntimeReady;
        private volatile bool _hasRuntimeInitializationFailed;

        public bool IsRuntimeReady => _isRuntimeReady;

        public bool HasRuntimeInitializationFailed => _hasRuntimeInitializationFailed;

        public void MarkRuntimeReady()
        {
            _isRuntimeReady = true;
        }

        public void MarkRuntimeInitializationFailed()
        {
            _hasRuntimeInitializationFailed = true;
        }
    }
}
