namespace Raid.Application.Save
{
    /// <summary>
    /// Факт записи сохранения Run.
    /// </summary>
    public readonly struct RunSaveWriteResult
    {
        /// <summary>
        /// backupCreated is true when the write kept the previous primary as the backup.
        /// </summary>
        public RunSaveWriteResult(bool backupCreated)
        {
            BackupCreated = backupCreated;
        }

        public bool BackupCreated { get; }
    }
}
