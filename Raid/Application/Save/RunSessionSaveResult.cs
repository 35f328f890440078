namespace Raid.Application.Save
{
    using System;

    /// <summary>
    /// Результат явной записи checkpoint активного run без старта следующего боя.
    /// </summary>
    public sealed class RunSessionSaveResult
    {
        /// <summary>
        /// The document is required; BackupCreated only reports whether a backup was made during
        /// this write.
        /// </summary>
        public RunSessionSaveResult(RunSaveDocument document, bool backupCreated)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            BackupCreated = backupCreated;
        }

        public RunSaveDocument Document { get; }

        public bool BackupCreated { get; }
    }
}
