/*
 * Reports separately whether the primary and the backup save file were deleted; both flags are set
 * once in the constructor and are read-only.
 */
namespace Raid.Application.Save
{
    /// <summary>
    /// Факт удаления backend-файла активной Run.
    /// </summary>
    public readonly struct RunSaveDeleteResult
    {
        public RunSaveDeleteResult(bool primaryDeleted, bool backupDeleted)
        {
            PrimaryDeleted = primaryDeleted;
            BackupDeleted = backupDeleted;
        }

        public bool PrimaryDeleted { get; }

        public bool BackupDeleted { get; }
    }
}
