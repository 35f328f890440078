/*
 * Defines an abstract base whose subclasses must implement a parameterless Cleanup operation.
 */
namespace Unity.Scripting.LifecycleManagement.CodeGen
{
    public abstract class ClassAutoCleanup
    {
        public abstract void Cleanup();
    }
}
