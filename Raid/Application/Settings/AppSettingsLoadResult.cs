namespace Raid.Application.Settings
{
    /// <summary>Видимый результат одноразовой попытки загрузить пользовательские настройки приложения.</summary>
    public sealed class AppSettingsLoadResult
    {
        public AppSettingsLoadResult(AppSettings settings, AppSettingsLoadStatus status)
        {
            // Settings is never null on a built result, even when the status reports a failed
            // load.
            Settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
            // NotLoaded is reserved for an attempt that has not finished, so it may not appear in a
            // finished result.
            if (status == AppSettingsLoadStatus.NotLoaded)
                throw new System.ArgumentOutOfRangeException(nameof(status), status, "Результат загрузки должен иметь завершённый статус.");

            Status = status;
        }

        public AppSettings Settings { get; }
        public AppSettingsLoadStatus Status { get; }
    }
}
