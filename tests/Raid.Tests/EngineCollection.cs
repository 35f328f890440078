using Xunit;

namespace Raid.Tests
{
    /// <summary>
    /// The Unity stand-in keeps its engine state in statics: every test that drives it joins this
    /// collection, which runs alone, and calls Engine.Reset() first.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class EngineCollection
    {
        public const string Name = "Engine";
    }
}
