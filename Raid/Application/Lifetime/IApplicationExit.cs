namespace Raid.Application.Lifetime
{
    /// <summary>
    /// Application-level request to close the game process.
    /// </summary>
    public interface IApplicationExit
    {
        /// <summary>
        /// Requests a close; the process need not end within the call.
        /// </summary>
        void RequestExit();
    }
}
