/*
 * Checks AppSettingsCoordinator with FileAppSettingsRepository in folders under the fixture root,
 * plus a fake audio output that keeps the last settings applied to it. A commit saves the
 * settings. A new coordinator's initialize then loads them and pushes the audio part to its
 * output. A missing file reports Missing, and a file lacking fields reports Invalid and falls back
 * to AppSettings.Default. A first load cancelled at startup does not stop a later commit from
 * succeeding.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Raid.Application.Settings;
using Raid.Infrastructure.Settings;
using Xunit;

namespace Raid.Tests.Application
{
    public sealed class SettingsTests
    {
        [Fact]
        public async Task CommittedSettingsAreSavedAndLoadedIntoTheAudioOutput()
        {
            using var fixture = new ApplicationFixture();
            string directory = Path.Combine(fixture.Root, "Raid", "Settings");
            // Four volume values and one flag. The reloaded settings must be equal to these as a
            // whole AppSettings value.
            var chosen = new AppSettings(new AudioSettings(0.2f, 0.3f, 0.6f, 0.7f, true));
            var coordinator = new AppSettingsCoordinator(new FileAppSettingsRepository(directory), new AudioOutput());
            await coordinator.CommitAsync(chosen, CancellationToken.None);

            var output = new AudioOutput();
            var reloaded = new AppSettingsCoordinator(new FileAppSettingsRepository(directory), output);
            await reloaded.InitializeAsync(CancellationToken.None);

            Assert.Equal(AppSettingsLoadStatus.Loaded, reloaded.LastLoadStatus);
            Assert.Equal(chosen, reloaded.Current);
            Assert.Equal(chosen.Audio, output.Applied);
        }

        [Fact]
        public async Task CorruptOrMissingSettingsLoadDefaults()
        {
            using var fixture = new ApplicationFixture();
            string directory = Path.Combine(fixture.Root, "Settings");
            var repository = new FileAppSettingsRepository(directory);
            // Before the folder exists, the repository reports Missing instead of failing.
            Assert.Equal(AppSettingsLoadStatus.Missing, (await repository.LoadAsync(CancellationToken.None)).Status);
            Directory.CreateDirectory(directory);
            // A file with a format version but only one volume field is treated as Invalid, and
            // the coordinator uses the defaults.
            File.WriteAllText(Path.Combine(directory, "settings.json"), "{ \"formatVersion\": 1, \"masterVolume\": 0.1 }");

            var coordinator = new AppSettingsCoordinator(repository, new AudioOutput());
            await coordinator.InitializeAsync(CancellationToken.None);

            Assert.Equal(AppSettingsLoadStatus.Invalid, coordinator.LastLoadStatus);
            Assert.Equal(AppSettings.Default, coordinator.Current);
        }

        [Fact]
        public async Task AFirstLoadCancelledAtStartupDoesNotStopLaterSaves()
        {
            using var fixture = new ApplicationFixture();
            var coordinator = new AppSettingsCoordinator(new FileAppSettingsRepository(fixture.Root), new AudioOutput());
            // The cancelled initialize throws. The commit afterwards is still expected to succeed,
            // mark the coordinator initialized and become Current.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => coordinator.InitializeAsync(new CancellationToken(canceled: true)));

            var chosen = new AppSettings(new AudioSettings(0.2f, 0.3f, 0.6f, 0.7f, true));
            var committed = await coordinator.CommitAsync(chosen, CancellationToken.None);

            Assert.True(committed.IsSuccess);
            Assert.True(coordinator.IsInitialized);
            Assert.Equal(chosen, coordinator.Current);
        }

        /// <summary>
        /// Keeps only the most recent settings passed to Apply, so a test can compare what was
        /// pushed last.
        /// </summary>
        private sealed class AudioOutput : IAudioSettingsOutput
        {
            public AudioSettings Applied { get; private set; }

            public void Apply(AudioSettings settings) => Applied = settings;
        }
    }
}
