using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.MetaProgression;
using Raid.Application.Save;
using Raid.Core.Results;

namespace Raid.Application.Progress
{
    /// <summary>
    /// Удаляет owned Run и Meta данные как administrative application use case.
    /// </summary>
    public sealed class ProgressDataWipeService
    {
        private readonly RunSessionCoordinator _runSessionCoordinator;
        private readonly MetaProgressionCoordinator _metaProgressionCoordinator;

        /// <summary>
        /// Создаёт use case очистки прогресса; Presentation получает только category failure.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="runSessionCoordinator" /> равен null.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="metaProgressionCoordinator" /> равен null.</exception>
        public ProgressDataWipeService(
            RunSessionCoordinator runSessionCoordinator,
            MetaProgressionCoordinator metaProgressionCoordinator)
        {
            _runSessionCoordinator = runSessionCoordinator
                                     ?? throw new ArgumentNullException(
                                         nameof(runSessionCoordinator));
            _metaProgressionCoordinator = metaProgressionCoordinator
                                          ?? throw new ArgumentNullException(
                                              nameof(metaProgressionCoordinator));
        }

        /// <summary>
        /// Удаляет сначала Run, затем Meta данные; возвращает category первого неуспешного шага.
        /// </summary>
        public async Task<Result<bool, ProgressDataWipeFailure>> WipeAsync(
            CancellationToken cancellationToken)
        {
            // Run data goes first; if it fails, Meta is left untouched and the caller gets
            // RunDeleteFailed, so a partial wipe only ever leaves Meta data behind.
            var runDelete =
                await _runSessionCoordinator.DeleteAsync(cancellationToken);
            if (runDelete.IsFailure)
            {
                return Result<bool, ProgressDataWipeFailure>.Failure(
                    ProgressDataWipeFailure.RunDeleteFailed);
            }

            // A Meta failure after a successful Run delete is not rolled back; the Run data stays
            // deleted and MetaDeleteFailed is returned.
            Result<bool, MetaProgressionSaveFailure> metaDelete =
                await _metaProgressionCoordinator.WipeAsync(cancellationToken);
            if (metaDelete.IsFailure)
            {
                return Result<bool, ProgressDataWipeFailure>.Failure(
                    ProgressDataWipeFailure.MetaDeleteFailed);
            }

            // The bool carries no information; success is signalled by the Result itself.
            return Result<bool, ProgressDataWipeFailure>.Success(true);
        }
    }
}
