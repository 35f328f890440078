namespace Raid.Application.Save
{
    /// <summary>
    /// Какое состояние игрока допустимо в checkpoint с данным resume state.
    /// </summary>
    public static class RunSavePlayerStatePolicy
    {
        /// <summary>
        /// A room entry carries the live player; death and completion checkpoints carry none.
        /// </summary>
        public static bool IsValid(RunSaveResumeState resumeState, RunPlayerSaveDocument player)
        {
            if (player == null)
            {
                return false;
            }

            switch (resumeState)
            {
                case RunSaveResumeState.RoomEntry:
                    return player.IsInitialized;
                case RunSaveResumeState.DeathPending:
                case RunSaveResumeState.CompletedPending:
                    return !player.IsInitialized;
                default:
                    return false;
            }
        }
    }
}
