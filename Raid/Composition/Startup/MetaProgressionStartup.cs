/*
 * Starts loading permanent meta progression from Start without blocking the container. It warns
 * when the data came from a backup, or when it was replaced by an empty state because it was
 * invalid or unreadable. Exceptions are logged rather than thrown; an OperationCanceledException
 * is ignored only when the app lifetime token has been cancelled.
 */
using System;
using System.Threading.Tasks;
using Raid.Application.Lifetime;
using Raid.Application.MetaProgression;
using UnityEngine;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    public sealed class MetaProgressionStartup : IStartable
    {
        private readonly MetaProgressionCoordinator _coordinator;
        private readonly AppLifetime _appLifetime;
        private Task _initializationTask;

        public MetaProgressionStartup(
            MetaProgressionCoordinator coordinator,
            AppLifetime appLifetime)
        {
            _coordinator = coordinator ??
                throw new ArgumentNullException(nameof(coordinator));

            _appLifetime = appLifetime ??
                throw new ArgumentNullException(nameof(appLifetime));
        }

        public void Start()
        {
            if (_initializationTask != null)
            {
                return;
            }

            // Not awaited; the stored task only makes a repeated Start a no-op.
            _initializationTask = InitializeAndReportAsync();
        }

        private async Task InitializeAndReportAsync()
        {
            try
            {
                await _coordinator.InitializeAsync(_appLifetime.Token);

                switch (_coordinator.LastLoadStatus)
                {
                    // Although listed first, this is reached only for statuses without their own
                    // case, and those return without logging.
                    default:
                        return;
                    case MetaProgressionLoadStatus.LoadedBackup:
                        Debug.LogWarning(
                            "Permanent Meta Progression восстановлен из backup.");
                        return;

                    case MetaProgressionLoadStatus.Invalid:
                        Debug.LogWarning(
                            "Permanent Meta Progression повреждён или несовместим. " +
                            "Использовано пустое состояние.");
                        return;

                    case MetaProgressionLoadStatus.ReadFailure:
                        Debug.LogWarning(
                            "Не удалось прочитать Permanent Meta Progression. " +
                            "Использовано пустое состояние.");
                        return;
                }
            }
            catch (OperationCanceledException)
                when (_appLifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
