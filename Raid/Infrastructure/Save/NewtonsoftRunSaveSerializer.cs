/*
 * Converts a run save document to indented JSON text and back, through private wire classes that
 * fix each field's JSON name. Serialize flattens a RunSaveDocument with the Create*WireData
 * helpers: GUIDs become "D" strings, enums become ints, the save time becomes ticks, and
 * collections become arrays. It then writes the result with one shared settings object.
 * Deserialize parses the text into the same wire classes and maps them with the Create*Data
 * helpers into RunSaveData, passing ids, enum codes and indexes through as raw values. Both
 * methods report format problems as Result failures rather than exceptions.
 */
using System;
using Newtonsoft.Json;
using Raid.Application.Save;
using Raid.Core.Results;

namespace Raid.Infrastructure.Save
{
    /// <summary>
    /// JSON-сериализатор RunSaveDocument.
    /// Application знает только интерфейс, конкретный JSON выбирается на уровне infrastructure.
    /// </summary>
    public sealed class NewtonsoftRunSaveSerializer : IRunSaveSerializer
    {
        // Minimal wire contract декаплит serializer от закрытых инвариантов run documents.
        private sealed class RunSaveWireData
        {
            /// <summary>
            /// JSON names come only from these attributes, so C# properties can be renamed freely.
            /// Changing a name string means older payloads no longer bind that key, and the
            /// property keeps its default value.
            /// </summary>
            [JsonProperty("formatVersion")]
            public int FormatVersion { get; set; }

            [JsonProperty("sceneId")]
            public string SceneId { get; set; }

            /// <summary>
            /// Written as the run GUID in "D" form, for example 8-4-4-4-12 hex digits with hyphens,
            /// and read back as a plain string without being parsed here.
            /// </summary>
            [JsonProperty("runId")]
            public string RunId { get; set; }

            [JsonProperty("checkpointSequence")]
            public long CheckpointSequence { get; set; }

            /// <summary>
            /// The save time is stored as DateTime ticks, a number, so it never depends on date
            /// string formats or on the reader's date handling.
            /// </summary>
            [JsonProperty("savedAtUtcTicks")]
            public long SavedAtUtcTicks { get; set; }

            /// <summary>
            /// Holds the enum cast to int, so the numeric values of the resume-state enum must stay
            /// stable for old saves to mean the same thing.
            /// </summary>
            [JsonProperty("resumeState")]
            public int ResumeState { get; set; }

            /// <summary>
            /// A payload missing this key, or holding null here, makes Newtonsoft throw, which
            /// Deserialize reports as DeserializationFailed. It is not restored as zero experience.
            /// </summary>
            [JsonProperty("metaExperienceEarned", Required = Required.Always)]
            public long MetaExperienceEarned { get; set; }

            /// <summary>
            /// The property-level NullValueHandling.Ignore overrides the global Include, so a null
            /// value would be left out when writing. On reading, an absent or null key leaves this
            /// null, and CreateCombatStatisticsData passes that null on.
            /// </summary>
            [JsonProperty("combatStatistics", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
            public RunCombatStatisticsSaveWireData CombatStatistics { get; set; }

            [JsonProperty("player")]
            public RunPlayerSaveWireData Player { get; set; }

            [JsonProperty("route")]
            public RunRouteSaveWireData Route { get; set; }
        }

        private sealed class RunCombatStatisticsSaveWireData
        {
            [JsonProperty("meleeDefeated")]
            public int MeleeDefeated { get; set; }

            [JsonProperty("rangedDefeated")]
            public int RangedDefeated { get; set; }

            [JsonProperty("throwerDefeated")]
            public int ThrowerDefeated { get; set; }

            [JsonProperty("bomberDefeated")]
            public int BomberDefeated { get; set; }

            [JsonProperty("summonerDefeated")]
            public int SummonerDefeated { get; set; }

            [JsonProperty("damageDealt")]
            public float DamageDealt { get; set; }

            [JsonProperty("damageTaken")]
            public float DamageTaken { get; set; }
        }

        private sealed class RunPlayerSaveWireData
        {
            [JsonProperty("isInitialized")]
            public bool IsInitialized { get; set; }

            [JsonProperty("completedRewardCount")]
            public int CompletedRewardCount { get; set; }

            [JsonProperty("currentHealth")]
            public float CurrentHealth { get; set; }

            /// <summary>
            /// Under the global NullValueHandling.Include, a null array is written as JSON null,
            /// not omitted. On reading, a null array stays null in RunPlayerSaveData.
            /// </summary>
            [JsonProperty("runModifiers")]
            public RunPlayerStatModifierWireData[] RunModifiers { get; set; }

            [JsonProperty("persistentEffects")]
            public RunPlayerEffectSaveWireData[] PersistentEffects { get; set; }

            [JsonProperty("runCards")]
            public string[] RunCards { get; set; }
        }

        private sealed class RunRouteSaveWireData
        {
            /// <summary>
            /// uint seed, so negative numbers in a payload cannot bind here and fail
            /// deserialization.
            /// </summary>
            [JsonProperty("seed")]
            public uint Seed { get; set; }

            [JsonProperty("currentIndex")]
            public int CurrentIndex { get; set; }

            [JsonProperty("entries")]
            public RunRouteEntrySaveWireData[] Entries { get; set; }
        }

        private sealed class RunRouteEntrySaveWireData
        {
            [JsonProperty("sceneId")]
            public string SceneId { get; set; }

            /// <summary>
            /// Location and Kind hold enum values cast to int. They are passed to
            /// RunRouteEntrySaveData as ints without range checks.
            /// </summary>
            [JsonProperty("location")]
            public int Location { get; set; }

            [JsonProperty("kind")]
            public int Kind { get; set; }
        }

        private sealed class RunPlayerStatModifierWireData
        {
            /// <summary>
            /// StatId and Mode are int casts of the modifier's enums on write, and are returned as
            /// raw ints on read.
            /// </summary>
            [JsonProperty("statId")]
            public int StatId { get; set; }

            [JsonProperty("mode")]
            public int Mode { get; set; }

            [JsonProperty("value")]
            public float Value { get; set; }
        }

        private sealed class RunPlayerEffectSaveWireData
        {
            /// <summary>
            /// Written from a GUID in "D" form. On read it is passed to RunPlayerEffectSaveData as
            /// an unparsed string.
            /// </summary>
            [JsonProperty("effectId")]
            public string EffectId { get; set; }

            [JsonProperty("stackCount")]
            public int StackCount { get; set; }

            [JsonProperty("remainingDuration")]
            public float RemainingDuration { get; set; }

            /// <summary>
            /// Required.Always: each persistent effect entry must carry this value, otherwise
            /// Deserialize reports DeserializationFailed instead of restoring the effect with zero
            /// progress.
            /// </summary>
            [JsonProperty("periodicTickProgress", Required = Required.Always)]
            public double PeriodicTickProgress { get; set; }
        }

        /// <summary>
        /// Built once and shared by Serialize and Deserialize. Nothing in this class changes it
        /// after creation.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = CreateSerializerSettings();

        /// <summary>
        /// Сериализует документ сохранения забега.
        /// </summary>
        public Result<string, RunSaveSerializationFailure> Serialize(RunSaveDocument document)
        {
            // A null document gives InvalidDocument before any mapping, so no JSON is produced.
            if (document == null)
            {
                return Result<string, RunSaveSerializationFailure>.Failure(RunSaveSerializationFailure.InvalidDocument);
            }

            // RouteCurrentIndex is taken from the document, not the route, and stored inside the
            // route wire object. The nested helpers throw ArgumentNullException for a null player,
            // combat statistics or route, and they run before the try block.
            var wireData = new RunSaveWireData
            {
                FormatVersion = document.FormatVersion,
                SceneId = document.SceneId.Value,
                RunId = document.RunId.ToString("D"),
                CheckpointSequence = document.CheckpointSequence,
                SavedAtUtcTicks = document.SavedAtUtc.Ticks,
                ResumeState = (int)document.ResumeState,
                MetaExperienceEarned = document.MetaExperienceEarned,
                CombatStatistics = CreateCombatStatisticsWireData(document.CombatStatistics),
                Player = CreatePlayerWireData(document.Player),
                Route = CreateRouteWireData(document.Route, document.RouteCurrentIndex)
            };

            try
            {
                var serialized = JsonConvert.SerializeObject(wireData, SerializerSettings);
                // A successful call that still yields empty or whitespace text is treated as
                // SerializationFailed, so callers never get a blank save as Success.
                return string.IsNullOrWhiteSpace(serialized)
                    ? Result<string, RunSaveSerializationFailure>.Failure(RunSaveSerializationFailure.SerializationFailed)
                    : Result<string, RunSaveSerializationFailure>.Success(serialized);
            }
            catch (JsonException)
            {
                // Only JsonException is mapped here. Other exception types raised while writing
                // are not caught by this method.
                return Result<string, RunSaveSerializationFailure>.Failure(RunSaveSerializationFailure.SerializationFailed);
            }
        }

        /// <summary>
        /// Strict deserializer. Любая проблема формата возвращается как ошибка, а не исключение.
        /// </summary>
        public Result<RunSaveData, RunSaveSerializationFailure> Deserialize(string payload)
        {
            // Null, empty or whitespace input is rejected before parsing and reported as
            // InvalidPayload, kept apart from DeserializationFailed.
            if (string.IsNullOrWhiteSpace(payload))
            {
                return Result<RunSaveData, RunSaveSerializationFailure>.Failure(RunSaveSerializationFailure.InvalidPayload);
            }

            try
            {
                // Any JsonException, including depth, Required or trailing-content violations, is
                // turned into DeserializationFailed in the catch below, so malformed input never
                // escapes as an exception.
                var wireData = JsonConvert.DeserializeObject<RunSaveWireData>(payload, SerializerSettings);
                // A payload of the literal "null" deserializes to null; it is reported separately
                // as EmptyPayload.
                if (wireData == null)
                {
                    return Result<RunSaveData, RunSaveSerializationFailure>.Failure(RunSaveSerializationFailure.EmptyPayload);
                }

                // The nested converters throw JsonSerializationException on bad entries, which is
                // a JsonException subtype, so those problems also end as DeserializationFailed.
                var playerData = CreatePlayerData(wireData.Player);
                // An absent combatStatistics key yields null here, and that null is stored in
                // RunSaveData.
                var combatStatisticsData = CreateCombatStatisticsData(wireData.CombatStatistics);
                // A missing or null route key likewise yields a null route.
                var routeData = CreateRouteData(wireData.Route);
                // Values go into RunSaveData exactly as parsed: the run id stays a string, the
                // resume state an int, and the ticks a long. No conversion back to GUID, enum or
                // DateTime happens in this class.
                return Result<RunSaveData, RunSaveSerializationFailure>.Success(new RunSaveData(
                    wireData.FormatVersion,
                    wireData.SceneId,
                    wireData.RunId,
                    wireData.CheckpointSequence,
                    wireData.SavedAtUtcTicks,
                    wireData.ResumeState,
                    playerData,
                    wireData.MetaExperienceEarned,
                    combatStatisticsData,
                    routeData));
            }
            catch (JsonException)
            {
                // Also catches the JsonSerializationException thrown by CreatePlayerData for null
                // array entries, so those cases map to the same failure code.
                return Result<RunSaveData, RunSaveSerializationFailure>.Failure(RunSaveSerializationFailure.DeserializationFailed);
            }
        }

        /// <summary>
        /// On the write side, missing combat statistics are an error, whereas
        /// CreateCombatStatisticsData accepts null when reading.
        /// </summary>
        private static RunCombatStatisticsSaveWireData CreateCombatStatisticsWireData(
            RunCombatStatisticsSaveDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            return new RunCombatStatisticsSaveWireData
            {
                MeleeDefeated = document.MeleeDefeated,
                RangedDefeated = document.RangedDefeated,
                ThrowerDefeated = document.ThrowerDefeated,
                BomberDefeated = document.BomberDefeated,
                SummonerDefeated = document.SummonerDefeated,
                DamageDealt = document.DamageDealt,
                DamageTaken = document.DamageTaken
            };
        }

        /// <summary>
        /// Field-by-field copy. Null input gives null output rather than an exception, because the
        /// JSON key is optional.
        /// </summary>
        private static RunCombatStatisticsSaveData CreateCombatStatisticsData(RunCombatStatisticsSaveWireData data)
        {
            if (data == null)
            {
                return null;
            }

            return new RunCombatStatisticsSaveData(
                data.MeleeDefeated,
                data.RangedDefeated,
                data.ThrowerDefeated,
                data.BomberDefeated,
                data.SummonerDefeated,
                data.DamageDealt,
                data.DamageTaken);
        }

        private static RunPlayerSaveWireData CreatePlayerWireData(RunPlayerSaveDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // Cards are copied by index through the document's accessors. A count of zero gives an
            // empty array, written as [] rather than null.
            var runCards = new string[document.RunCardCount];
            for (var i = 0; i < runCards.Length; i++)
            {
                runCards[i] = document.GetRunCardIdAt(i);
            }

            var runModifiers = new RunPlayerStatModifierWireData[document.RunModifierCount];
            for (var i = 0; i < runModifiers.Length; i++)
            {
                // Each modifier's enums are stored as ints. A count of 2 produces two wire entries
                // in the same order as the document's indexes.
                var modifier = document.GetRunModifierAt(i);
                runModifiers[i] = new RunPlayerStatModifierWireData
                {
                    StatId = (int)modifier.StatId,
                    Mode = (int)modifier.Mode,
                    Value = modifier.Value
                };
            }

            var persistentEffects = new RunPlayerEffectSaveWireData[document.PersistentEffectCount];
            for (var i = 0; i < persistentEffects.Length; i++)
            {
                var effect = document.GetPersistentEffectAt(i);
                persistentEffects[i] = new RunPlayerEffectSaveWireData
                {
                    EffectId = effect.EffectId.ToString("D"),
                    StackCount = effect.StackCount,
                    RemainingDuration = effect.RemainingDuration,
                    PeriodicTickProgress = effect.PeriodicTickProgress
                };
            }

            // The three arrays built above are never null, so a save written here always carries
            // all three keys with array values.
            return new RunPlayerSaveWireData
            {
                IsInitialized = document.IsInitialized,
                CurrentHealth = document.CurrentHealth,
                CompletedRewardCount = document.CompletedRewardCount,
                RunCards = runCards,
                RunModifiers = runModifiers,
                PersistentEffects = persistentEffects
            };
        }

        /// <summary>
        /// Null arrays stay null, but a null element inside runModifiers or persistentEffects
        /// throws. For example, "runModifiers": null gives a null array, while "runModifiers":
        /// [null] throws at index 0 and ends as DeserializationFailed.
        /// </summary>
        private static RunPlayerSaveData CreatePlayerData(RunPlayerSaveWireData wireData)
        {
            if (wireData == null)
            {
                return null;
            }

            string[] runCards = null;
            if (wireData.RunCards != null)
            {
                // Shallow copy, so RunSaveData does not share the array instance with the wire
                // object. Null card ids inside it are kept as they are.
                runCards = (string[])wireData.RunCards.Clone();
            }

            RunPlayerStatModifierSaveData[] runModifiers = null;
            if (wireData.RunModifiers != null)
            {
                runModifiers = new RunPlayerStatModifierSaveData[wireData.RunModifiers.Length];
                for (var i = 0; i < runModifiers.Length; i++)
                {
                    var modifier = wireData.RunModifiers[i];
                    if (modifier == null)
                    {
                        // The message names the index of the null entry, for example 0 for the
                        // first element.
                        throw new JsonSerializationException($"Модификатор игрока с индексом {i} отсутствует.");
                    }

                    runModifiers[i] = new RunPlayerStatModifierSaveData(modifier.StatId, modifier.Mode, modifier.Value);
                }
            }

            RunPlayerEffectSaveData[] persistentEffects = null;
            if (wireData.PersistentEffects != null)
            {
                persistentEffects = new RunPlayerEffectSaveData[wireData.PersistentEffects.Length];
                for (var i = 0; i < persistentEffects.Length; i++)
                {
                    var effect = wireData.PersistentEffects[i];
                    if (effect == null)
                    {
                        throw new JsonSerializationException($"Persistent-эффект игрока с индексом {i} отсутствует.");
                    }

                    persistentEffects[i] = new RunPlayerEffectSaveData(
                        effect.EffectId,
                        effect.StackCount,
                        effect.RemainingDuration,
                        effect.PeriodicTickProgress);
                }
            }

            return new RunPlayerSaveData(
                wireData.IsInitialized,
                wireData.CurrentHealth,
                wireData.CompletedRewardCount,
                runCards,
                runModifiers,
                persistentEffects);
        }

        /// <summary>
        /// The settings apply to both directions, so a written save is parsed by the same rules it
        /// was written with.
        /// </summary>
        private static JsonSerializerSettings CreateSerializerSettings()
        {
            // Invariant culture keeps number formatting the same on every machine locale.
            // DateParseHandling.None keeps date-like strings as strings. TypeNameHandling.None
            // together with MetadataPropertyHandling.Ignore stops keys such as $type from being
            // read as type or reference metadata.
            return new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                Culture = System.Globalization.CultureInfo.InvariantCulture,
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal,
                NullValueHandling = NullValueHandling.Include,
                DefaultValueHandling = DefaultValueHandling.Include,
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                CheckAdditionalContent = true,
                // Ограничение глубины не пропускает чрезмерно вложенный payload.
                MaxDepth = 8
            };
        }

        /// <summary>
        /// currentIndex is stored as given and is not checked against the entry count here. For
        /// example, five entries with index 2 are written as-is.
        /// </summary>
        private static RunRouteSaveWireData CreateRouteWireData(Raid.Application.SceneFlow.RunRoute route, int currentIndex)
        {
            if (route == null)
            {
                throw new ArgumentNullException(nameof(route));
            }

            // Entries are read by index from route.Entries, so their order in JSON matches the
            // route order.
            var entries = new RunRouteEntrySaveWireData[route.Entries.Count];
            for (var i = 0; i < entries.Length; i++)
            {
                var entry = route.Entries[i];
                entries[i] = new RunRouteEntrySaveWireData
                {
                    SceneId = entry.SceneId.Value,
                    Location = (int)entry.Location,
                    Kind = (int)entry.Kind
                };
            }

            return new RunRouteSaveWireData
            {
                Seed = route.Seed,
                CurrentIndex = currentIndex,
                Entries = entries
            };
        }

        /// <summary>
        /// Unlike the player arrays, a null element in entries does not throw: it is kept as a null
        /// slot, so [null, {...}] yields a two-element array whose first item is null.
        /// </summary>
        private static RunRouteSaveData CreateRouteData(RunRouteSaveWireData wireData)
        {
            if (wireData == null)
            {
                return null;
            }

            RunRouteEntrySaveData[] entries = null;
            if (wireData.Entries != null)
            {
                entries = new RunRouteEntrySaveData[wireData.Entries.Length];
                for (var i = 0; i < entries.Length; i++)
                {
                    var entry = wireData.Entries[i];
                    entries[i] = entry == null
                        ? null
                        : new RunRouteEntrySaveData(entry.SceneId, entry.Location, entry.Kind);
                }
            }

            // Seed and CurrentIndex are passed through unchecked, and entries may be null when the
            // key was absent or null.
            return new RunRouteSaveData(wireData.Seed, wireData.CurrentIndex, entries);
        }
    }
}
