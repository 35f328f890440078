/*
 * Stores one meta-progression snapshot as indented JSON in a fixed directory, keeping a primary
 * file and the previous primary as a backup. SaveAsync turns the snapshot into wire objects,
 * writes them to a temporary file and then swaps that file into the primary slot, moving the old
 * primary to the backup slot. LoadAsync tries the primary and then the backup through
 * TryReadAsync, which reads, checks and rebuilds a snapshot for any of four format versions and
 * never throws for bad content. Every load outcome and every failed save or delete is returned as
 * a status or failure code instead of an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Raid.Application.MetaProgression;
using Raid.Core.Results;

namespace Raid.Infrastructure.MetaProgression
{
    public sealed class FileMetaProgressionRepository : IMetaProgressionRepository
    {
        /// <summary>
        /// SaveAsync always writes this version; the other three version numbers are accepted only
        /// when reading older files.
        /// </summary>
        private const int CurrentFormatVersion = 4;
        private const int CardLoadoutFormatVersion = 3;
        private const int SettlementFormatVersion = 2;
        private const int LegacyFormatVersion = 1;
        private const string PrimaryFileName = "meta.json";
        private const string TemporaryFileName = "meta.tmp.json";
        private const string BackupFileName = "meta.backup.json";
        private const int BufferSize = 4096;
        /// <summary>
        /// Files are written without a byte order mark; the reader still accepts files that have
        /// one.
        /// </summary>
        private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        private static readonly JsonSerializerSettings SerializerSettings = CreateSerializerSettings();
        /// <summary>
        /// May be null, in which case only the structural checks in TryReadAsync decide whether a
        /// snapshot is accepted.
        /// </summary>
        private readonly IMetaProgressionSnapshotValidator _snapshotValidator;

        public FileMetaProgressionRepository(string rootDirectoryPath)
            : this(rootDirectoryPath, null)
        {
        }

        public FileMetaProgressionRepository(string rootDirectoryPath, IMetaProgressionSnapshotValidator snapshotValidator)
        {
            if (string.IsNullOrWhiteSpace(rootDirectoryPath))
            {
                throw new ArgumentException("Путь хранилища Meta Progression не может быть пустым.", nameof(rootDirectoryPath));
            }

            // A relative path is resolved against the working directory at construction time, so
            // later changes to the working directory do not move the store.
            RootDirectoryPath = Path.GetFullPath(rootDirectoryPath);
            PrimaryPath = Path.Combine(RootDirectoryPath, PrimaryFileName);
            TemporaryPath = Path.Combine(RootDirectoryPath, TemporaryFileName);
            BackupPath = Path.Combine(RootDirectoryPath, BackupFileName);
            _snapshotValidator = snapshotValidator;
        }

        public string RootDirectoryPath { get; }

        public string PrimaryPath { get; }

        public string TemporaryPath { get; }

        public string BackupPath { get; }

        public async Task<MetaProgressionLoadResult> LoadAsync(CancellationToken cancellationToken)
        {
            // Each file is read independently, so a corrupt primary with a readable backup yields
            // LoadedBackup.
            var primary = await TryReadAsync(PrimaryPath, cancellationToken);
            if (primary.Status == ReadAttemptStatus.Loaded)
            {
                return new MetaProgressionLoadResult(primary.Snapshot, MetaProgressionLoadStatus.LoadedPrimary);
            }

            // The backup is read only when the primary did not load, and its outcome is kept so
            // both results can be ranked below.
            var backup = await TryReadAsync(BackupPath, cancellationToken);
            if (backup.Status == ReadAttemptStatus.Loaded)
            {
                return new MetaProgressionLoadResult(backup.Snapshot, MetaProgressionLoadStatus.LoadedBackup);
            }

            // A read failure ranks above invalid content. A file that exists but could not be read
            // may still hold good data, so it is reported as ReadFailure rather than Invalid.
            // Missing is returned only when neither file was found.
            if (primary.Status == ReadAttemptStatus.ReadFailure ||
                backup.Status == ReadAttemptStatus.ReadFailure)
            {
                return EmptyResult(MetaProgressionLoadStatus.ReadFailure);
            }

            if (primary.Status == ReadAttemptStatus.Invalid ||
                backup.Status == ReadAttemptStatus.Invalid)
            {
                return EmptyResult(MetaProgressionLoadStatus.Invalid);
            }

            return EmptyResult(MetaProgressionLoadStatus.Missing);
        }

        public Task<Result<long, MetaProgressionSaveFailure>> SaveAsync(
            MetaProgressionSnapshot snapshot,
            CancellationToken cancellationToken)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // Cancellation is checked only here; once serialization starts the save runs to
            // completion or to one of the failure codes.
            cancellationToken.ThrowIfCancellationRequested();
            string json;
            // Only a JsonException from this block is mapped to SerializationFailed; the file
            // system is not touched until serialization has succeeded.
            try
            {
                var settlements = CreateSettlementWireData(snapshot);
                var unlockedCardIds = new string[snapshot.UnlockedCardCount];
                for (var index = 0; index < unlockedCardIds.Length; index++)
                {
                    unlockedCardIds[index] = snapshot.GetUnlockedCardAt(index).Value;
                }

                var activeCardIds = new string[snapshot.ActiveCardCount];
                for (var index = 0; index < activeCardIds.Length; index++)
                {
                    activeCardIds[index] = snapshot.GetActiveCardAt(index).Value;
                }

                var completedInteractionIds = new string[snapshot.CompletedInteractionCount];
                for (var index = 0; index < completedInteractionIds.Length; index++)
                {
                    completedInteractionIds[index] = snapshot.GetCompletedInteractionAt(index).Value;
                }

                // Every save writes the current version with all fields filled, so loading a
                // version 1, 2 or 3 file and saving it again rewrites it as version 4.
                var wireData = new MetaProgressionWireData
                {
                    FormatVersion = CurrentFormatVersion,
                    ExperienceBalance = snapshot.ExperienceBalance,
                    Settlements = settlements,
                    UnlockedCardIds = unlockedCardIds,
                    ActiveCardIds = activeCardIds,
                    CompletedInteractionIds = completedInteractionIds
                };
                json = JsonConvert.SerializeObject(wireData, SerializerSettings);
            }
            catch (JsonException)
            {
                return Task.FromResult(SaveFailure(MetaProgressionSaveFailure.SerializationFailed));
            }

            try
            {
                // CreateDirectory does nothing if the directory already exists. Any leftover
                // temporary file from an earlier failed save is then removed.
                Directory.CreateDirectory(RootDirectoryPath);
                TryDeleteTemporaryFile();

                var data = Utf8WithoutBom.GetBytes(json);
                // FileMode.Create truncates an existing temporary file, and FileShare.None keeps
                // other handles off it while it is being filled.
                using (var stream = new FileStream(
                    TemporaryPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    FileOptions.None))
                {
                    stream.Write(data, 0, data.Length);
                    // Flushing to disk before the swap means the file moved into the primary slot
                    // has its bytes written through rather than only buffered.
                    stream.Flush(flushToDisk: true);
                }

                // File.Replace needs an existing destination, so the first save uses a plain move
                // and leaves no backup. Trace: saving A gives primary A and no backup; saving B
                // gives primary B and backup A; saving C gives primary C and backup B.
                if (File.Exists(PrimaryPath))
                {
                    File.Replace(TemporaryPath, PrimaryPath, BackupPath, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(TemporaryPath, PrimaryPath);
                }

                // The success value is the saved experience balance, not a byte count or version.
                return Task.FromResult(Result<long, MetaProgressionSaveFailure>.Success(snapshot.ExperienceBalance));
            }
            catch (UnauthorizedAccessException)
            {
                TryDeleteTemporaryFile();
                return Task.FromResult(SaveFailure(MetaProgressionSaveFailure.AccessDenied));
            }
            catch (PlatformNotSupportedException)
            {
                TryDeleteTemporaryFile();
                return Task.FromResult(SaveFailure(MetaProgressionSaveFailure.IoFailure));
            }
            catch (IOException)
            {
                TryDeleteTemporaryFile();
                return Task.FromResult(SaveFailure(MetaProgressionSaveFailure.IoFailure));
            }
        }

        /// <summary>
        /// Like SaveAsync, the work is synchronous and the task is already complete when returned.
        /// </summary>
        public Task<Result<bool, MetaProgressionSaveFailure>> DeleteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // File.Delete does not throw for a file that does not exist, so deleting an empty
                // store succeeds. Files are removed in this order, so a failure part way leaves
                // the later ones in place.
                File.Delete(PrimaryPath);
                File.Delete(BackupPath);
                File.Delete(TemporaryPath);
                return Task.FromResult(Result<bool, MetaProgressionSaveFailure>.Success(true));
            }
            catch (UnauthorizedAccessException)
            {
                return Task.FromResult(Result<bool, MetaProgressionSaveFailure>.Failure(MetaProgressionSaveFailure.AccessDenied));
            }
            catch (PlatformNotSupportedException)
            {
                return Task.FromResult(Result<bool, MetaProgressionSaveFailure>.Failure(MetaProgressionSaveFailure.IoFailure));
            }
            catch (IOException)
            {
                return Task.FromResult(Result<bool, MetaProgressionSaveFailure>.Failure(MetaProgressionSaveFailure.IoFailure));
            }
        }

        /// <summary>
        /// Returns one of four outcomes for a single file; cancellation is the only case that
        /// escapes as an exception, since OperationCanceledException is not caught.
        /// </summary>
        private async Task<ReadAttempt> TryReadAsync(string path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string json;
            try
            {
                // FileShare.Read lets other readers open the file at the same time but blocks
                // writers for the duration of the read.
                using (var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    BufferSize,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                using (var reader = new StreamReader(stream, Utf8WithoutBom, detectEncodingFromByteOrderMarks: true, BufferSize, leaveOpen: false))
                {
                    json = await reader.ReadToEndAsync();
                }

                // Cancellation is checked again after the read because ReadToEndAsync is not given
                // the token.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (FileNotFoundException)
            {
                return ReadAttempt.Missing;
            }
            catch (DirectoryNotFoundException)
            {
                return ReadAttempt.Missing;
            }
            catch (UnauthorizedAccessException)
            {
                return ReadAttempt.ReadFailure;
            }
            catch (IOException)
            {
                return ReadAttempt.ReadFailure;
            }

            // An empty or whitespace-only file counts as invalid content, not as missing.
            if (string.IsNullOrWhiteSpace(json))
            {
                return ReadAttempt.Invalid;
            }

            try
            {
                var wireData = JsonConvert.DeserializeObject<MetaProgressionWireData>(json, SerializerSettings);
                // A literal JSON null deserializes to a null object. A negative balance is
                // rejected here before any version-specific parsing.
                if (wireData == null || wireData.ExperienceBalance < 0L)
                {
                    return ReadAttempt.Invalid;
                }

                MetaProgressionSnapshot snapshot;
                // A file without a formatVersion property deserializes with version 0 and falls to
                // the default branch as Invalid, as does any version above 4.
                switch (wireData.FormatVersion)
                {
                    // Version 1 files carry only the balance; any other fields present in them are
                    // ignored and the snapshot gets no settlements.
                    case LegacyFormatVersion:
                        snapshot = new MetaProgressionSnapshot(
                            wireData.ExperienceBalance,
                            Array.Empty<MetaProgressionSettlementRecord>());
                        break;
                    case SettlementFormatVersion:
                        MetaProgressionSettlementRecord[] settlements;
                        // A version 2 file with no settlements property has a null array here,
                        // which TryParseSettlements rejects, making the whole file Invalid.
                        if (!TryParseSettlements(wireData.Settlements, out settlements))
                        {
                            return ReadAttempt.Invalid;
                        }

                        snapshot = new MetaProgressionSnapshot(wireData.ExperienceBalance, settlements);
                        break;
                    case CardLoadoutFormatVersion:
                    case CurrentFormatVersion:
                        MetaProgressionSettlementRecord[] settlementRecords;
                        Raid.Core.MetaProgression.MetaCardId[] unlockedCardIds;
                        Raid.Core.MetaProgression.MetaCardId[] activeCardIds;
                        // Versions 3 and 4 share settlement and card parsing; all three arrays
                        // must be present, although each may be empty.
                        if (!TryParseSettlements(wireData.Settlements, out settlementRecords) ||
                            !TryParseCardIds(wireData.UnlockedCardIds, out unlockedCardIds) ||
                            !TryParseCardIds(wireData.ActiveCardIds, out activeCardIds))
                        {
                            return ReadAttempt.Invalid;
                        }

                        if (wireData.FormatVersion == CardLoadoutFormatVersion)
                        {
                            snapshot = new MetaProgressionSnapshot(
                                wireData.ExperienceBalance,
                                settlementRecords,
                                unlockedCardIds,
                                activeCardIds);
                            break;
                        }

                        Raid.Core.Narrative.NarrativeInteractionId[] completedInteractionIds;
                        // Only version 4 requires the completed interaction list; a version 3 file
                        // is built without it through the four-argument constructor above.
                        if (!TryParseInteractionIds(wireData.CompletedInteractionIds, out completedInteractionIds))
                        {
                            return ReadAttempt.Invalid;
                        }

                        snapshot = new MetaProgressionSnapshot(
                            wireData.ExperienceBalance,
                            settlementRecords,
                            unlockedCardIds,
                            activeCardIds,
                            completedInteractionIds);
                        break;
                    default:
                        return ReadAttempt.Invalid;
                }

                // The validator sees only snapshots that already passed the structural checks, and
                // a rejection is treated exactly like malformed content.
                if (_snapshotValidator != null && !_snapshotValidator.IsValid(snapshot))
                {
                    return ReadAttempt.Invalid;
                }

                return ReadAttempt.Loaded(snapshot);
            }
            catch (JsonException)
            {
                return ReadAttempt.Invalid;
            }
            catch (ArgumentException)
            {
                return ReadAttempt.Invalid;
            }
            catch (InvalidOperationException)
            {
                return ReadAttempt.Invalid;
            }
            catch (OverflowException)
            {
                return ReadAttempt.Invalid;
            }
        }

        /// <summary>
        /// Copies settlements in snapshot order. The run ID uses the "D" format, 32 hex digits in
        /// hyphenated groups, which Guid.TryParse accepts when reading back. The reason is stored
        /// as the enum's integer value.
        /// </summary>
        private static SettlementWireData[] CreateSettlementWireData(MetaProgressionSnapshot snapshot)
        {
            var source = new SettlementWireData[snapshot.SettlementCount];
            for (var index = 0; index < source.Length; index++)
            {
                var settlement = snapshot.GetSettlementAt(index);
                source[index] = new SettlementWireData
                {
                    RunId = settlement.RunId.ToString("D"),
                    Reason = (int)settlement.Reason,
                    CreditedExperience = settlement.CreditedExperience
                };
            }

            return source;
        }

        /// <summary>
        /// Succeeds only if every entry is valid; one bad entry fails the whole array and no
        /// partial list is returned. An empty array succeeds with an empty result.
        /// </summary>
        private static bool TryParseSettlements(
            SettlementWireData[] source,
            out MetaProgressionSettlementRecord[] settlements)
        {
            settlements = null;
            if (source == null)
            {
                return false;
            }

            var parsed = new MetaProgressionSettlementRecord[source.Length];
            var runIds = new System.Collections.Generic.HashSet<Guid>();
            for (var index = 0; index < parsed.Length; index++)
            {
                var wire = source[index];
                Guid runId;
                // Entries are rejected for being null, for a run ID that does not parse, for the
                // all-zero Guid, or for negative credited experience.
                if (wire == null ||
                    !Guid.TryParse(wire.RunId, out runId) ||
                    runId == Guid.Empty ||
                    wire.CreditedExperience < 0L)
                {
                    return false;
                }

                // The integer is cast without range checking, so IsSupportedReason is what rejects
                // unknown numbers.
                var reason = (RunMetaExperienceSettlementReason)wire.Reason;
                // Run IDs must be unique: if entries 0 and 2 share a Guid, the Add at index 2
                // returns false and parsing fails there.
                if (!MetaProgressionSettlementRecord.IsSupportedReason(reason) || !runIds.Add(runId))
                {
                    return false;
                }

                parsed[index] = new MetaProgressionSettlementRecord(runId, reason, wire.CreditedExperience);
            }

            settlements = parsed;
            return true;
        }

        /// <summary>
        /// Rejects a null array, blank entries and duplicates. Duplicates are decided by the
        /// identifier type's own equality in the HashSet, and the original order is kept in the
        /// result.
        /// </summary>
        private static bool TryParseInteractionIds(
            string[] source,
            out Raid.Core.Narrative.NarrativeInteractionId[] interactionIds)
        {
            interactionIds = null;
            if (source == null)
            {
                return false;
            }

            var parsed = new Raid.Core.Narrative.NarrativeInteractionId[source.Length];
            var identifiers = new System.Collections.Generic.HashSet<Raid.Core.Narrative.NarrativeInteractionId>();
            for (var index = 0; index < source.Length; index++)
            {
                if (string.IsNullOrWhiteSpace(source[index]))
                {
                    return false;
                }

                var identifier = new Raid.Core.Narrative.NarrativeInteractionId(source[index]);
                if (!identifiers.Add(identifier))
                {
                    return false;
                }

                parsed[index] = identifier;
            }

            interactionIds = parsed;
            return true;
        }

        /// <summary>
        /// Follows the same rules as TryParseInteractionIds but for card identifiers. It is called
        /// separately for the unlocked list and the active list, so the same ID may appear once in
        /// each.
        /// </summary>
        private static bool TryParseCardIds(
            string[] source,
            out Raid.Core.MetaProgression.MetaCardId[] cardIds)
        {
            cardIds = null;
            if (source == null)
            {
                return false;
            }

            var parsed = new Raid.Core.MetaProgression.MetaCardId[source.Length];
            var identifiers = new System.Collections.Generic.HashSet<Raid.Core.MetaProgression.MetaCardId>();
            for (var index = 0; index < source.Length; index++)
            {
                if (string.IsNullOrWhiteSpace(source[index]))
                {
                    return false;
                }

                var identifier = new Raid.Core.MetaProgression.MetaCardId(source[index]);
                if (!identifiers.Add(identifier))
                {
                    return false;
                }

                parsed[index] = identifier;
            }

            cardIds = parsed;
            return true;
        }

        /// <summary>
        /// Gives callers a snapshot with zero balance and no settlements even when nothing loaded,
        /// so the status is what tells failure apart from an empty save.
        /// </summary>
        private static MetaProgressionLoadResult EmptyResult(MetaProgressionLoadStatus status)
        {
            return new MetaProgressionLoadResult(
                new MetaProgressionSnapshot(0L, Array.Empty<MetaProgressionSettlementRecord>()),
                status);
        }

        /// <summary>
        /// This is a best-effort cleanup. It runs before writing and after each save failure, and
        /// it swallows its own I/O and access errors so they never replace the save's original
        /// failure code.
        /// </summary>
        private void TryDeleteTemporaryFile()
        {
            try
            {
                if (File.Exists(TemporaryPath))
                {
                    File.Delete(TemporaryPath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static Result<long, MetaProgressionSaveFailure> SaveFailure(MetaProgressionSaveFailure failure)
        {
            return Result<long, MetaProgressionSaveFailure>.Failure(failure);
        }

        /// <summary>
        /// Shared by reading and writing. No type or metadata properties are honoured, trailing
        /// content after the root object throws a JsonException, and nesting deeper than 8 levels
        /// is refused. Date-like strings stay as strings, so run IDs are not converted.
        /// </summary>
        private static JsonSerializerSettings CreateSerializerSettings()
        {
            return new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                Culture = CultureInfo.InvariantCulture,
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal,
                NullValueHandling = NullValueHandling.Include,
                DefaultValueHandling = DefaultValueHandling.Include,
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                CheckAdditionalContent = true,
                MaxDepth = 8
            };
        }

        /// <summary>
        /// The JSON property names are the file format. Renaming a C# property is harmless, but
        /// changing an attribute string stops older files from reading that field. A missing field
        /// keeps its default, 0 or null.
        /// </summary>
        private sealed class MetaProgressionWireData
        {
            [JsonProperty("formatVersion")]
            public int FormatVersion { get; set; }

            [JsonProperty("experienceBalance")]
            public long ExperienceBalance { get; set; }

            [JsonProperty("settlements")]
            public SettlementWireData[] Settlements { get; set; }

            [JsonProperty("unlockedCardIds")]
            public string[] UnlockedCardIds { get; set; }

            [JsonProperty("activeCardIds")]
            public string[] ActiveCardIds { get; set; }

            [JsonProperty("completedInteractionIds")]
            public string[] CompletedInteractionIds { get; set; }
        }

        /// <summary>
        /// Reason holds the raw integer of the settlement reason enum, and RunId holds the Guid as
        /// text.
        /// </summary>
        private sealed class SettlementWireData
        {
            [JsonProperty("runId")]
            public string RunId { get; set; }

            [JsonProperty("reason")]
            public int Reason { get; set; }

            [JsonProperty("creditedExperience")]
            public long CreditedExperience { get; set; }
        }

        /// <summary>
        /// Snapshot is set only by Loaded and is null for the other three outcomes.
        /// </summary>
        private readonly struct ReadAttempt
        {
            private ReadAttempt(ReadAttemptStatus status, MetaProgressionSnapshot snapshot)
            {
                Status = status;
                Snapshot = snapshot;
            }

            public ReadAttemptStatus Status { get; }

            public MetaProgressionSnapshot Snapshot { get; }

            public static ReadAttempt Missing => new ReadAttempt(ReadAttemptStatus.Missing, null);

            public static ReadAttempt Invalid => new ReadAttempt(ReadAttemptStatus.Invalid, null);

            public static ReadAttempt ReadFailure => new ReadAttempt(ReadAttemptStatus.ReadFailure, null);

            public static ReadAttempt Loaded(MetaProgressionSnapshot snapshot)
            {
                return new ReadAttempt(ReadAttemptStatus.Loaded, snapshot);
            }
        }

        /// <summary>
        /// No member has the value 0, so a default ReadAttempt matches none of the checks in
        /// LoadAsync and would end up reported as Missing.
        /// </summary>
        private enum ReadAttemptStatus
        {
            Loaded = 1,
            Missing = 2,
            Invalid = 3,
            ReadFailure = 4
        }
    }
}
