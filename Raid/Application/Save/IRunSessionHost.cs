/*
 * Declares a session host that holds a candidate run alongside the current run. A candidate's
 * checkpoint state is prepared and its route set, its player, meta experience and combat
 * statistics are restored, and it is then committed or discarded. Route queries and advances act
 * on the current run, and the Terminate methods end either retired sessions or all of them.
 */
using Raid.Application.MetaProgression;
using Raid.Application.SceneFlow;

namespace Raid.Application.Save
{
    public interface IRunSessionHost
    {
        bool HasCurrent
        {
            get;
        }

        bool TryCaptureCurrentMetaSettlementSource(out RunMetaExperienceSettlementSource source);

        RunCheckpointState PrepareCandidateCheckpointState();

        void InitializeCandidateRoute(RunRoute route, int currentIndex);

        bool TryGetCurrentRouteNextSceneId(out SceneId sceneId);

        bool CanAdvanceCurrentRouteTo(SceneId sceneId);

        void CommitCurrentRouteAdvance(SceneId sceneId);

        void CommitCandidate();

        void RestoreCandidatePlayerState(RunPlayerSaveDocument player);

        void RestoreCandidateMetaProgressionState(long experienceEarnedTotal);

        void RestoreCandidateCombatStatistics(RunCombatStatisticsSaveDocument statistics);

        void DiscardCandidate();

        void TerminateRetired();

        void TerminateAll();
    }
}
