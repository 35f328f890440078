/*
 * Builds new run routes from one route definition: the constructor rejects definitions whose
 * analysis misses the target route count, and each CreateNew call draws a fresh seed and checks
 * the narrative state to decide on the tutorial.
 */
using System;
using Raid.Application.Narrative;

namespace Raid.Application.SceneFlow
{
    public sealed class RunRouteFactory : IRunRouteFactory
    {
        private readonly RunRouteDefinition _definition;
        private readonly NarrativeInteractionState _narrativeInteractionState;

        public RunRouteFactory(RunRouteDefinition definition)
            : this(definition, new NarrativeInteractionState())
        {
        }

        public RunRouteFactory(RunRouteDefinition definition, NarrativeInteractionState narrativeInteractionState)
        {
            _definition = definition ?? throw new ArgumentNullException("definition");
            _narrativeInteractionState = narrativeInteractionState ?? throw new ArgumentNullException("narrativeInteractionState");
            // Analysis runs once here, so a definition that cannot reach its target variety fails
            // at construction rather than on each CreateNew.
            RunRouteAnalysis analysis = RunRouteAnalyzer.Analyze(_definition);
            if (!analysis.TargetReached)
            {
                throw new System.InvalidOperationException(
                    "Run Route не обеспечивает заданную вариативность. Требуется минимум "
                    + analysis.TargetRouteCount.ToString() + ", "
                    + "доступно ровно " + analysis.ConfirmedRouteCount.ToString() + ".");
            }
        }

        public RunRoute CreateNew()
        {
            uint seed = CreateSeed();
            // The tutorial is included only when the definition has one and its completion
            // interaction is not yet completed; .Value is read only when HasTutorial is true.
            bool includeTutorial = _definition.HasTutorial
                && !_narrativeInteractionState.HasCompleted(_definition.TutorialCompletionInteractionId.Value);
            return RunRouteBuilder.Build(_definition, seed, includeTutorial);
        }

        private static uint CreateSeed()
        {
            // Packs the first four GUID bytes low-byte-first into a uint, so bytes 01 02 03 04
            // give 0x04030201.
            byte[] bytes = Guid.NewGuid().ToByteArray();
            return (uint)bytes[0]
                | ((uint)bytes[1] << 8)
                | ((uint)bytes[2] << 16)
                | ((uint)bytes[3] << 24);
        }
    }
}
