/*
 * Loads and saves the application's audio settings as an indented JSON file in a root directory.
 * LoadAsync returns an AppSettingsLoadResult in every handled case: the parsed settings with
 * Loaded, or AppSettings.Default with Missing, ReadFailure or Invalid. The read, parse and range
 * errors it catches become statuses, and cancellation is thrown. Data goes to and from disk
 * through the private AppSettingsWireData shape, whose formatVersion must equal
 * CurrentFormatVersion. SaveAsync serializes with the same shared serializer settings, writes a
 * temporary file, flushes it to disk and swaps it over the settings file without keeping a backup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Raid.Application.Settings;
using Raid.Core.Results;

namespace Raid.Infrastructure.Settings
{
    /// <summary>
    /// Файловое хранилище настроек приложения.
    /// </summary>
    public sealed class FileAppSettingsRepository :
        IAppSettingsRepository
    {
        /// <summary>
        /// Files with any other formatVersion, older or newer, load as Invalid and fall back to
        /// defaults; raising this makes every existing settings file unreadable.
        /// </summary>
        private const int CurrentFormatVersion = 1;

        private const string SettingsFileName =
            "settings.json";

        private const string TemporaryFileName =
            "settings.tmp.json";

        private const int BufferSize = 4096;

        private static readonly Encoding
            Utf8WithoutBom =
                new UTF8Encoding(false);

        /// <summary>
        /// One instance is built once and used by both LoadAsync and SaveAsync, so saving and
        /// loading follow the same JSON rules.
        /// </summary>
        private static readonly JsonSerializerSettings
            SerializerSettings =
                CreateSerializerSettings();

        public FileAppSettingsRepository(
            string rootDirectoryPath)
        {
            if (string.IsNullOrWhiteSpace(
                    rootDirectoryPath))
            {
                throw new ArgumentException(
                    "Путь хранилища настроек не может быть пустым.",
                    nameof(rootDirectoryPath));
            }

            // The path is resolved once here, so later changes to the process's current directory
            // do not move the settings file.
            RootDirectoryPath =
                Path.GetFullPath(
                    rootDirectoryPath);

            SettingsPath =
                Path.Combine(
                    RootDirectoryPath,
                    SettingsFileName);

            TemporaryPath =
                Path.Combine(
                    RootDirectoryPath,
                    TemporaryFileName);
        }

        public string RootDirectoryPath
        {
            get;
        }

        public string SettingsPath
        {
            get;
        }

        public string TemporaryPath
        {
            get;
        }

        public async Task<AppSettingsLoadResult>
            LoadAsync(
                CancellationToken cancellationToken)
        {
            // Cancellation is checked before the file is opened and after it is read; the read
            // itself does not receive the token, so a cancelled load still reads the whole file
            // first.
            cancellationToken.ThrowIfCancellationRequested();

            string payload;

            try
            {
                using (
                    FileStream stream =
                        new FileStream(
                            SettingsPath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read,
                            BufferSize,
                            FileOptions.Asynchronous |
                            FileOptions.SequentialScan))
                using (
                    StreamReader reader =
                        new StreamReader(
                            stream,
                            Utf8WithoutBom,
                            true,
                            BufferSize,
                            false))
                {
                    payload =
                        await reader.ReadToEndAsync();

                    cancellationToken
                        .ThrowIfCancellationRequested();
                }
            }
            catch (FileNotFoundException)
            {
                // Missing means a first run or a deleted file; ReadFailure means the file
                // may exist but could not be read, so callers can avoid overwriting it.
                return
                    CreateDefaultLoadResult(
                        AppSettingsLoadStatus.Missing);
            }
            catch (DirectoryNotFoundException)
            {
                // A missing root directory also counts as Missing, as when no settings were ever
                // saved there.
                return
                    CreateDefaultLoadResult(
                        AppSettingsLoadStatus.Missing);
            }
            catch (UnauthorizedAccessException)
            {
                return
                    CreateDefaultLoadResult(
                        AppSettingsLoadStatus
                            .ReadFailure);
            }
            catch (IOException)
            {
                return
                    CreateDefaultLoadResult(
                        AppSettingsLoadStatus
                            .ReadFailure);
            }

            // An empty or whitespace-only file is treated as corrupt, not missing: it yields
            // defaults with Invalid.
            if (string.IsNullOrWhiteSpace(
                    payload))
            {
                return
                    CreateDefaultLoadResult(
                        AppSettingsLoadStatus
                            .Invalid);
            }

            try
            {
                // A payload that is the JSON literal null deserializes to null rather than
                // throwing, which is why null is checked below.
                AppSettingsWireData? wire =
                    JsonConvert
                        .DeserializeObject<
                            AppSettingsWireData
                        >(
                            payload,
                            SerializerSettings);

                // Example: a file with "formatVersion": 2 and every volume present still returns
                // defaults with Invalid, since only version 1 is accepted.
                if (
                    wire == null ||
                    wire.FormatVersion !=
                    CurrentFormatVersion
                )
                {
                    return
                        CreateDefaultLoadResult(
                            AppSettingsLoadStatus
                                .Invalid);
                }

                // The AudioSettings constructor is expected to check the volume ranges;
                // ArgumentOutOfRangeException from it is caught below as Invalid.
                AppSettings settings =
                    new AppSettings(
                        new AudioSettings(
                            wire.MasterVolume,
                            wire.MusicVolume,
                            wire.SfxVolume,
                            wire
                                .AmbienceVolume,
                            wire.IsMuted));

                return
                    new AppSettingsLoadResult(
                        settings,
                        AppSettingsLoadStatus
                            .Loaded);
            }
            catch (JsonException)
            {
                // JsonException also covers the reader and serialization exceptions derived from
                // it: malformed text, a missing required key, content after the object rejected by
                // CheckAdditionalContent, and nesting beyond MaxDepth.
                return
                    CreateDefaultLoadResult(
                        AppSettingsLoadStatus
                            .Invalid);
            }
            catch (ArgumentOutOfRangeException)
            {
                return
                    CreateDefaultLoadResult(
                        AppSettingsLoadStatus
                            .Invalid);
            }
            catch (OverflowException)
            {
                return
                    CreateDefaultLoadResult(
                        AppSettingsLoadStatus
                            .Invalid);
            }
        }

        public async Task<Result<
            AppSettings,
            AppSettingsSaveFailure
        >> SaveAsync(
            AppSettings settings,
            CancellationToken cancellationToken)
        {
            if (settings == null)
            {
                // SaveAsync is async, so this exception and any cancellation reach the caller
                // through the returned task rather than at the call itself.
                throw new ArgumentNullException(
                    nameof(settings));
            }

            cancellationToken.ThrowIfCancellationRequested();

            string json;

            try
            {
                AudioSettings audio =
                    settings.Audio;

                // The wire object is always stamped with CurrentFormatVersion, so a file saved
                // here passes LoadAsync's version check.
                json =
                    JsonConvert.SerializeObject(
                        new AppSettingsWireData
                        {
                            FormatVersion =
                                CurrentFormatVersion,

                            MasterVolume =
                                audio.MasterVolume,

                            MusicVolume =
                                audio.MusicVolume,

                            SfxVolume =
                                audio.SfxVolume,

                            AmbienceVolume =
                                audio.AmbienceVolume,

                            IsMuted =
                                audio.IsMuted
                        },
                        SerializerSettings);
            }
            catch (JsonException)
            {
                // Serialization runs before any file is touched, so a failure here leaves the
                // existing settings file as it was.
                return
                    CreateSaveFailure(
                        AppSettingsSaveFailure
                            .SerializationFailed);
            }

            try
            {
                Directory.CreateDirectory(
                    RootDirectoryPath);

                // Clears a temporary file left by an earlier interrupted save; errors are ignored
                // and FileMode.Create truncates any file that remains.
                TryDeleteTemporaryFile();

                byte[] bytes =
                    Utf8WithoutBom.GetBytes(
                        json);

                using (
                    FileStream stream =
                        new FileStream(
                            TemporaryPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            BufferSize,
                            FileOptions
                                .Asynchronous))
                {
                    // The token goes into the write and the flush, so cancellation can stop the
                    // save partway. The catch below then deletes the partial temporary file and
                    // rethrows, which leaves the settings file unchanged.
                    await stream.WriteAsync(
                        bytes,
                        0,
                        bytes.Length,
                        cancellationToken);

                    await stream.FlushAsync(
                        cancellationToken);

                    // FlushAsync empties only the stream's own buffer; Flush(true) also asks the
                    // OS to write the bytes to disk before the swap.
                    stream.Flush(true);
                }

                // This is the last cancellation point: once it passes, the swap runs and a later
                // cancel no longer stops the save.
                cancellationToken.ThrowIfCancellationRequested();

                if (File.Exists(SettingsPath))
                {
                    // A null backup path means the previous settings file is discarded once it is
                    // replaced; no backup copy is kept.
                    File.Replace(
                        TemporaryPath,
                        SettingsPath,
                        null,
                        true);
                }
                else
                {
                    // On the first save there is nothing to replace, so the temporary file is
                    // simply renamed into place.
                    File.Move(
                        TemporaryPath,
                        SettingsPath);
                }

                // Returns the same instance that was passed in, not a copy read back from the
                // file.
                return
                    Result<
                            AppSettings,
                            AppSettingsSaveFailure
                        >
                        .Success(settings);
            }
            catch (OperationCanceledException)
            {
                // Rethrowing makes cancellation reach the caller as a cancelled task instead of a
                // failure result.
                TryDeleteTemporaryFile();

                throw;
            }
            catch (UnauthorizedAccessException)
            {
                TryDeleteTemporaryFile();

                return
                    CreateSaveFailure(
                        AppSettingsSaveFailure
                            .AccessDenied);
            }
            catch (PlatformNotSupportedException)
            {
                // File.Replace can throw PlatformNotSupportedException where the platform lacks
                // the operation; it is folded into IoFailure.
                TryDeleteTemporaryFile();

                return
                    CreateSaveFailure(
                        AppSettingsSaveFailure
                            .IoFailure);
            }
            catch (IOException)
            {
                TryDeleteTemporaryFile();

                return
                    CreateSaveFailure(
                        AppSettingsSaveFailure
                            .IoFailure);
            }
        }

        /// <summary>
        /// Best-effort cleanup: errors are swallowed so that cleanup run inside a catch block
        /// cannot replace the failure being returned or rethrown.
        /// </summary>
        private void TryDeleteTemporaryFile()
        {
            try
            {
                if (File.Exists(TemporaryPath))
                {
                    File.Delete(
                        TemporaryPath);
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        private static AppSettingsLoadResult
            CreateDefaultLoadResult(
                AppSettingsLoadStatus status)
        {
            // Every non-Loaded status is paired with AppSettings.Default, so callers get usable
            // settings even when loading fails.
            return
                new AppSettingsLoadResult(
                    AppSettings.Default,
                    status);
        }

        private static Result<
            AppSettings,
            AppSettingsSaveFailure
        > CreateSaveFailure(
            AppSettingsSaveFailure failure)
        {
            return
                Result<
                        AppSettings,
                        AppSettingsSaveFailure
                    >
                    .Failure(failure);
        }

        private static JsonSerializerSettings
            CreateSerializerSettings()
        {
            // The invariant culture keeps decimals such as 0.5 written with a dot under any system
            // locale. TypeNameHandling.None and MetadataPropertyHandling.Ignore stop $type and
            // other metadata keys from steering deserialization. CheckAdditionalContent rejects
            // text after the object, MaxDepth 8 rejects deeper nesting, and DateParseHandling.None
            // keeps date-like strings as plain strings.
            return
                new JsonSerializerSettings
                {
                    Formatting =
                        Formatting.Indented,

                    Culture =
                        CultureInfo
                            .InvariantCulture,

                    DateParseHandling =
                        DateParseHandling.None,

                    FloatParseHandling =
                        FloatParseHandling
                            .Double,

                    NullValueHandling =
                        NullValueHandling
                            .Include,

                    DefaultValueHandling =
                        DefaultValueHandling
                            .Include,

                    TypeNameHandling =
                        TypeNameHandling.None,

                    MetadataPropertyHandling =
                        MetadataPropertyHandling
                            .Ignore,

                    CheckAdditionalContent =
                        true,

                    MaxDepth = 8
                };
        }

        /// <summary>
        /// The on-disk layout. Every field is Required.Always, so a missing key throws a
        /// JsonException and the whole file loads as Invalid instead of being partly filled.
        /// </summary>
        private sealed class AppSettingsWireData
        {
            /// <summary>
            /// Checked against CurrentFormatVersion after deserialization; any value other than the
            /// current one loads as Invalid.
            /// </summary>
            [JsonProperty(
                "formatVersion",
                Required =
                    Required.Always)]
            public int
                FormatVersion
            {
                get;
                set;
            }

            /// <summary>
            /// JSON numbers are parsed as double under FloatParseHandling.Double and stored into a
            /// float, so digits beyond float precision are rounded away on load; the same holds for
            /// the other volume fields.
            /// </summary>
            [JsonProperty(
                "masterVolume",
                Required =
                    Required.Always)]
            public float
                MasterVolume
            {
                get;
                set;
            }

            [JsonProperty(
                "musicVolume",
                Required =
                    Required.Always)]
            public float
                MusicVolume
            {
                get;
                set;
            }

            [JsonProperty(
                "sfxVolume",
                Required =
                    Required.Always)]
            public float
                SfxVolume
            {
                get;
                set;
            }

            [JsonProperty(
                "ambienceVolume",
                Required =
                    Required.Always)]
            public float
                AmbienceVolume
            {
                get;
                set;
            }

            [JsonProperty(
                "isMuted",
                Required =
                    Required.Always)]
            public bool
                IsMuted
            {
                get;
                set;
            }
        }
    }
}
