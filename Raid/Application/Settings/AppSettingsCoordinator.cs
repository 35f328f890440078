/*
 * Keeps the committed settings in memory, loads them once through the repository, saves changes
 * through it and pushes audio values to the output. Initialization first applies the defaults,
 * then applies the loaded settings and raises Changed. CommitAsync awaits that initialization
 * before saving, so the load finishes before any saved value is stored. PreviewAudio applies audio
 * without storing it, and RestoreCommittedAudio reapplies the committed audio.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Raid.Core.Results;

namespace Raid.Application.Settings
{
    public sealed class AppSettingsCoordinator
    {
        private readonly IAppSettingsRepository _repository;
        private readonly IAudioSettingsOutput _audioOutput;
        private readonly object _initializationSync = new object();
        private Task _initializationTask;
        /// <summary>
        /// Starts at the defaults so Current and the first audio apply have a value before loading
        /// finishes.
        /// </summary>
        private AppSettings _current = AppSettings.Default;

        public AppSettingsCoordinator(IAppSettingsRepository repository, IAudioSettingsOutput audioOutput)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _audioOutput = audioOutput ?? throw new ArgumentNullException(nameof(audioOutput));
        }

        public event Action<AppSettings> Changed;

        public AppSettings Current => _current;

        public bool IsInitialized { get; private set; }

        public AppSettingsLoadStatus LastLoadStatus { get; private set; }

        /// <summary>
        /// All callers share one initialization task, which runs with the token of the caller that
        /// started it; a cancelled or failed task is started again by the next caller.
        /// </summary>
        public Task InitializeAsync(CancellationToken cancellationToken)
        {
            lock (_initializationSync)
            {
                // A running or completed task is reused. Only a missing, faulted or cancelled task
                // is replaced, so a successful load runs once.
                if (_initializationTask == null || _initializationTask.IsFaulted || _initializationTask.IsCanceled)
                {
                    _initializationTask = InitializeCoreAsync(cancellationToken);
                }

                return _initializationTask;
            }
        }

        public void PreviewAudio(AudioSettings settings)
        {
            _audioOutput.Apply(settings);
        }

        public void RestoreCommittedAudio()
        {
            _audioOutput.Apply(_current.Audio);
        }

        public async Task<Result<AppSettings, AppSettingsSaveFailure>> CommitAsync(
            AppSettings settings,
            CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // A faulted or cancelled initialization throws here, so nothing is saved.
            await InitializeAsync(cancellationToken);

            var result = await _repository.SaveAsync(settings, cancellationToken);
            if (result.IsFailure)
            {
                // On failure the committed state, the audio output and the event stay untouched.
                return result;
            }

            // Stores the value the repository returns rather than the argument.
            _current = result.Value;
            LastLoadStatus = AppSettingsLoadStatus.Loaded;
            _audioOutput.Apply(_current.Audio);
            Changed?.Invoke(_current);
            return result;
        }

        private async Task InitializeCoreAsync(CancellationToken cancellationToken)
        {
            _audioOutput.Apply(_current.Audio);
            var loadResult = await _repository.LoadAsync(cancellationToken);
            // A cancelled load leaves the defaults in place and marks the task cancelled, so the
            // next caller starts it again.
            cancellationToken.ThrowIfCancellationRequested();

            _current = loadResult.Settings;
            LastLoadStatus = loadResult.Status;
            _audioOutput.Apply(_current.Audio);
            IsInitialized = true;
            Changed?.Invoke(_current);
        }
    }
}
