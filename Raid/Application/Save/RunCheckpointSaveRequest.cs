/*
 * Immutable description of one checkpoint save. The caller gives a reason and a scene; the
 * constructor validates both and derives the resume state the saved run should restart in.
 * IsInitialized then lets consumers reject instances that never went through that validation.
 */
using System;
using Raid.Application.SceneFlow;

namespace Raid.Application.Save
{
    public readonly struct RunCheckpointSaveRequest
    {
        /// <summary>
        /// Set only by the constructor, so default(RunCheckpointSaveRequest) leaves it false and
        /// IsInitialized reports the instance as unvalidated.
        /// </summary>
        private readonly bool _isInitialized;

        public RunCheckpointSaveRequest(RunCheckpointSaveReason reason, SceneId sceneId)
        {
            // The reason is checked before the scene, so an unknown reason throws
            // ArgumentOutOfRangeException even when the scene is also uninitialized.
            ValidateReason(reason);

            if (!sceneId.IsInitialized)
            {
                throw new ArgumentException("SceneId должен быть инициализирован.", nameof(sceneId));
            }

            Reason = reason;
            SceneId = sceneId;
            ResumeState = ResolveResumeState(reason);
            _isInitialized = true;
        }

        public RunCheckpointSaveReason Reason { get; }

        public SceneId SceneId { get; }

        public RunSaveResumeState ResumeState { get; }

        /// <summary>
        /// Also requires one of the three known resume states, so default instances report false;
        /// RunCheckpointService.SaveAsync throws on such a request.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            SceneId.IsInitialized &&
            (ResumeState == RunSaveResumeState.RoomEntry ||
             ResumeState == RunSaveResumeState.DeathPending ||
             ResumeState == RunSaveResumeState.CompletedPending);

        private static void ValidateReason(RunCheckpointSaveReason reason)
        {
            switch (reason)
            {
                case RunCheckpointSaveReason.SceneRequest:
                case RunCheckpointSaveReason.PlayerDeath:
                case RunCheckpointSaveReason.RunCompleted:
                case RunCheckpointSaveReason.DeveloperTools:
                case RunCheckpointSaveReason.DeveloperToolsDeathPending:
                    return;
                default:
                    throw new ArgumentOutOfRangeException(nameof(reason), reason, "Неизвестная причина checkpoint.");
            }
        }

        /// <summary>
        /// Example: PlayerDeath and DeveloperToolsDeathPending both map to DeathPending, so the
        /// service builds those checkpoints without capturing live player state.
        /// </summary>
        private static RunSaveResumeState ResolveResumeState(RunCheckpointSaveReason reason)
        {
            switch (reason)
            {
                case RunCheckpointSaveReason.SceneRequest:
                case RunCheckpointSaveReason.DeveloperTools:
                    return RunSaveResumeState.RoomEntry;
                case RunCheckpointSaveReason.PlayerDeath:
                case RunCheckpointSaveReason.DeveloperToolsDeathPending:
                    return RunSaveResumeState.DeathPending;
                case RunCheckpointSaveReason.RunCompleted:
                    return RunSaveResumeState.CompletedPending;
                default:
                    throw new ArgumentOutOfRangeException(nameof(reason), reason, "Неизвестная причина checkpoint.");
            }
        }
    }
}
