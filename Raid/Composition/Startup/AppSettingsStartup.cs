/*
 * Starts settings loading from Start without awaiting it. It then logs a warning when the
 * coordinator reports an invalid or unreadable settings file, and logs any unexpected exception.
 * Cancellation is silent only when the app lifetime token has been cancelled; any other
 * OperationCanceledException is logged like other errors.
 */
using System;
using System.Threading.Tasks;
using Raid.Application.Lifetime;
using Raid.Application.Settings;
using UnityEngine;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Запускает асинхронную инициализацию настроек без блокировки VContainer startup pipeline.
    /// Отказ загрузки только логируется и не препятствует запуску.
    /// </summary>
    public sealed class AppSettingsStartup : IStartable
    {
        private readonly AppSettingsCoordinator _coordinator;
        private readonly AppLifetime _appLifetime;
        /// <summary>
        /// Held only so that a second Start does not launch a second initialization; it is not
        /// awaited here.
        /// </summary>
        private Task _initializationTask;

        public AppSettingsStartup(
            AppSettingsCoordinator coordinator,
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

            // Not awaited: Start returns at the first incomplete await inside
            // InitializeAndReportAsync, and that method handles every failure itself.
            _initializationTask = InitializeAndReportAsync();
        }

        private async Task InitializeAndReportAsync()
        {
            try
            {
                await _coordinator.InitializeAsync(_appLifetime.Token);

                // Statuses other than Invalid and ReadFailure are not logged.
                switch (_coordinator.LastLoadStatus)
                {
                    case AppSettingsLoadStatus.Invalid:
                        Debug.LogWarning(
                            "Файл пользовательских настроек повреждён или несовместим. " +
                            "Применены значения по умолчанию.");
                        break;

                    case AppSettingsLoadStatus.ReadFailure:
                        Debug.LogWarning(
                            "Не удалось прочитать файл пользовательских настроек. " +
                            "Применены значения по умолчанию.");
                        break;
                }
            }
            catch (OperationCanceledException) when (_appLifetime.Token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
