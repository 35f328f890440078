/*
 * Converts raw run save data into a RunSaveDocument, returning a failure value instead of throwing
 * for bad content. Validate checks the top-level fields, then delegates the player to
 * CreatePlayer, which builds modifiers, effects and card slots, and the route to TryCreateRoute.
 * The scene catalog is consulted for the saved scene and every route scene, the effect catalog for
 * each persistent effect, and the card catalog for each filled card slot. Where a document
 * constructor throws ArgumentException, it is caught and turned into the matching failure value,
 * and the final document is built only after every check passes.
 */
using System;
using Raid.Application.SceneFlow;
using Raid.Core.Results;

namespace Raid.Application.Save
{
    /// <summary>
    /// Проверяет сырые данные сохранения Run против format version и каталогов сцен, эффектов и
    /// карт, и строит из них RunSaveDocument.
    /// </summary>
    /// <remarks>
    /// Checks run in the order of RunSaveValidationFailure and stop at the first failure. Effects
    /// are checked with the same rules the gameplay restore applies, so a document that passes
    /// here can be restored.
    /// </remarks>
    public sealed class RunSaveValidator : IRunSaveValidator
    {
        private readonly ISceneCatalog _sceneCatalog;
        private readonly IRunPlayerEffectSaveCatalog _effectCatalog;
        private readonly IRunPlayerCardSaveCatalog _cardCatalog;

        public RunSaveValidator(
            ISceneCatalog sceneCatalog,
            IRunPlayerEffectSaveCatalog effectCatalog,
            IRunPlayerCardSaveCatalog cardCatalog)
        {
            _sceneCatalog = sceneCatalog ?? throw new ArgumentNullException(nameof(sceneCatalog));
            _effectCatalog = effectCatalog ?? throw new ArgumentNullException(nameof(effectCatalog));
            _cardCatalog = cardCatalog ?? throw new ArgumentNullException(nameof(cardCatalog));
        }

        public Result<RunSaveDocument, RunSaveValidationFailure> Validate(RunSaveData data)
        {
            if (data == null)
            {
                return Failure(RunSaveValidationFailure.MissingData);
            }

            // Any version other than the current one is refused; no older format is converted
            // here.
            if (data.FormatVersion != RunSaveFormat.CurrentVersion)
            {
                return Failure(RunSaveValidationFailure.UnsupportedFormatVersion);
            }

            if (string.IsNullOrWhiteSpace(data.SceneId))
            {
                return Failure(RunSaveValidationFailure.InvalidSceneId);
            }

            // The "D" format requires the hyphenated 32-digit form, so braces, parentheses or bare
            // digits fail, and an empty Guid is refused as well.
            if (!Guid.TryParseExact(data.RunId, "D", out Guid runId) || runId == Guid.Empty)
            {
                return Failure(RunSaveValidationFailure.InvalidRunId);
            }

            if (data.CheckpointSequence < 0L)
            {
                return Failure(RunSaveValidationFailure.InvalidCheckpointSequence);
            }

            // Ticks must be positive and within DateTime's range, so the DateTime built from them
            // at the end cannot throw.
            if (data.SavedAtUtcTicks <= 0L || data.SavedAtUtcTicks > DateTime.MaxValue.Ticks)
            {
                return Failure(RunSaveValidationFailure.InvalidSavedAtUtcTicks);
            }

            var sceneId = new SceneId(data.SceneId);
            if (!_sceneCatalog.IsGameplayScene(sceneId))
            {
                return Failure(RunSaveValidationFailure.UnregisteredSceneId);
            }

            // Only integers from the RoomEntry value to the CompletedPending value, inclusive, are
            // accepted before the cast, so an out-of-range number never becomes a resume state.
            if (data.ResumeState < (int)RunSaveResumeState.RoomEntry ||
                data.ResumeState > (int)RunSaveResumeState.CompletedPending)
            {
                return Failure(RunSaveValidationFailure.InvalidResumeState);
            }

            var resumeState = (RunSaveResumeState)data.ResumeState;
            // The player is built before the policy check because the policy reads the built
            // document's IsInitialized flag.
            Result<RunPlayerSaveDocument, RunSaveValidationFailure> player = CreatePlayer(data.Player);
            if (player.IsFailure)
            {
                return Failure(player.Error);
            }

            if (!RunSavePlayerStatePolicy.IsValid(resumeState, player.Value))
            {
                return Failure(RunSaveValidationFailure.InvalidPlayerState);
            }

            // TryCreateRoute guarantees the current index lies on the route, so this indexer stays
            // in range. The entry at that index must name the same scene as the save, so a save in
            // scene X whose current route entry is scene Y is rejected.
            if (!TryCreateRoute(data.Route, out RunRoute route) ||
                route.Entries[data.Route.CurrentIndex].SceneId != sceneId)
            {
                return Failure(RunSaveValidationFailure.InvalidRouteState);
            }

            if (data.MetaExperienceEarned < 0L)
            {
                return Failure(RunSaveValidationFailure.InvalidMetaProgressionState);
            }

            // Combat statistics are optional on the wire; a save without them starts from zero.
            RunCombatStatisticsSaveDocument combatStatistics = RunCombatStatisticsSaveDocument.Empty;
            if (data.CombatStatistics != null)
            {
                RunCombatStatisticsSaveData statistics = data.CombatStatistics;
                // These counters are not checked earlier; an ArgumentException from the document
                // constructor becomes InvalidCombatStatistics.
                try
                {
                    combatStatistics = new RunCombatStatisticsSaveDocument(
                        statistics.MeleeDefeated,
                        statistics.RangedDefeated,
                        statistics.ThrowerDefeated,
                        statistics.BomberDefeated,
                        statistics.SummonerDefeated,
                        statistics.DamageDealt,
                        statistics.DamageTaken);
                }
                catch (ArgumentException)
                {
                    return Failure(RunSaveValidationFailure.InvalidCombatStatistics);
                }
            }

            // The route's current index comes from the raw data, already bounded by
            // TryCreateRoute.
            return Result<RunSaveDocument, RunSaveValidationFailure>.Success(new RunSaveDocument(
                sceneId,
                runId,
                data.CheckpointSequence,
                new DateTime(data.SavedAtUtcTicks, DateTimeKind.Utc),
                resumeState,
                player.Value,
                data.MetaExperienceEarned,
                combatStatistics,
                route,
                data.Route.CurrentIndex));
        }

        /// <summary>
        /// A player saved as uninitialized becomes the uninitialized document, whatever else it
        /// holds.
        /// </summary>
        private Result<RunPlayerSaveDocument, RunSaveValidationFailure> CreatePlayer(
            RunPlayerSaveData data)
        {
            if (data == null)
            {
                return PlayerFailure(RunSaveValidationFailure.InvalidPlayerState);
            }

            if (!data.IsInitialized)
            {
                return Result<RunPlayerSaveDocument, RunSaveValidationFailure>.Success(
                    RunPlayerSaveDocument.Uninitialized);
            }

            // An initialized player must carry all three collections, finite non-negative health
            // and a non-negative reward count, so health NaN or -1 fails here.
            if (!data.HasRunCardCollection ||
                !data.HasRunModifierCollection ||
                !data.HasPersistentEffectCollection ||
                float.IsNaN(data.CurrentHealth) ||
                float.IsInfinity(data.CurrentHealth) ||
                data.CurrentHealth < 0f ||
                data.CompletedRewardCount < 0)
            {
                return PlayerFailure(RunSaveValidationFailure.InvalidPlayerState);
            }

            // Stat id and mode are cast straight from integers; any ArgumentException from the
            // modifier constructor is reported as InvalidPlayerModifier.
            var modifiers = new RunPlayerStatModifierSaveDocument[data.RunModifierCount];
            for (int index = 0; index < modifiers.Length; index++)
            {
                RunPlayerStatModifierSaveData modifier = data.GetRunModifierAt(index);
                try
                {
                    modifiers[index] = new RunPlayerStatModifierSaveDocument(
                        (RunPlayerStatId)modifier.StatId,
                        (RunPlayerStatModifierMode)modifier.Mode,
                        modifier.Value);
                }
                catch (ArgumentException)
                {
                    return PlayerFailure(RunSaveValidationFailure.InvalidPlayerModifier);
                }
            }

            // The first effect that fails TryCreateEffect ends the whole player check.
            var effects = new RunPlayerEffectSaveDocument[data.PersistentEffectCount];
            for (int index = 0; index < effects.Length; index++)
            {
                if (!TryCreateEffect(data.GetPersistentEffectAt(index), out effects[index]))
                {
                    return PlayerFailure(RunSaveValidationFailure.InvalidPlayerEffect);
                }
            }

            var cards = new string[data.RunCardCount];
            for (int index = 0; index < cards.Length; index++)
            {
                // An empty string marks a free slot; every other id must fit its slot.
                cards[index] = data.GetRunCardIdAt(index);
                // A null id fails, while an empty id skips the catalog, so a free slot is accepted
                // at any index. For a filled id, CanEquip also receives the slot index, so a card
                // valid only in slot 0 fails when saved at index 1.
                if (cards[index] == null ||
                    cards[index].Length > 0 && !_cardCatalog.CanEquip(cards[index], index))
                {
                    return PlayerFailure(RunSaveValidationFailure.InvalidPlayerCard);
                }
            }

            try
            {
                // Health and reward count were checked above, so only the card slot rules (count,
                // duplicates) can still throw here.
                return Result<RunPlayerSaveDocument, RunSaveValidationFailure>.Success(
                    new RunPlayerSaveDocument(
                        data.CurrentHealth,
                        data.CompletedRewardCount,
                        cards,
                        modifiers,
                        effects));
            }
            catch (ArgumentException)
            {
                return PlayerFailure(RunSaveValidationFailure.InvalidPlayerCard);
            }
        }

        /// <summary>
        /// Rejects an effect whose id is not a "D"-format Guid, is unknown to the catalog or does
        /// not persist within the run, or whose stack count or remaining duration exceeds the
        /// definition's limits.
        /// </summary>
        private bool TryCreateEffect(RunPlayerEffectSaveData data, out RunPlayerEffectSaveDocument effect)
        {
            effect = default;
            if (!Guid.TryParseExact(data.EffectId, "D", out Guid effectId) ||
                !_effectCatalog.TryGet(effectId, out RunPlayerEffectSaveDefinitionInfo definition) ||
                !definition.PersistsWithinRun ||
                data.StackCount > definition.MaximumStacks ||
                data.RemainingDuration > definition.Duration)
            {
                return false;
            }

            // Progress must stay below one interval, and an effect without periodic damage keeps
            // none.
            if (definition.HasPeriodicDamage
                    ? data.PeriodicTickProgress >= definition.PeriodicDamageInterval
                    : data.PeriodicTickProgress != 0d)
            {
                // Reached with interval 1.0 and progress 1.0, or with progress 0.5 on an effect
                // without periodic damage; progress 0.5 at interval 1.0 passes.
                return false;
            }

            // Any further value rules belong to the effect document constructor; its
            // ArgumentException makes this a failure and leaves effect at its default.
            try
            {
                effect = new RunPlayerEffectSaveDocument(
                    effectId,
                    data.StackCount,
                    data.RemainingDuration,
                    data.PeriodicTickProgress);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Every route scene must be a gameplay scene, and the current index must lie on the
        /// route.
        /// </summary>
        private bool TryCreateRoute(RunRouteSaveData data, out RunRoute route)
        {
            // route stays null on every false return.
            route = null;
            // The index bound is checked against EntryCount before any entry is read, so an empty
            // route always fails: with zero entries, no index satisfies 0 <= index < 0.
            if (data == null || !data.HasEntryCollection ||
                data.CurrentIndex < 0 || data.CurrentIndex >= data.EntryCount)
            {
                return false;
            }

            var entries = new RunRouteEntry[data.EntryCount];
            // Location and kind are cast without checks here; an ArgumentException from the entry
            // or route constructors returns false instead of escaping.
            try
            {
                for (int index = 0; index < entries.Length; index++)
                {
                    RunRouteEntrySaveData entry = data.GetEntryAt(index);
                    if (entry == null || string.IsNullOrWhiteSpace(entry.SceneId))
                    {
                        return false;
                    }

                    entries[index] = new RunRouteEntry(
                        new SceneId(entry.SceneId),
                        (SceneLocationId)entry.Location,
                        (RunRouteEntryKind)entry.Kind);
                    // Each entry's scene is checked as soon as the entry is built, so the first
                    // non-gameplay scene stops the loop.
                    if (!_sceneCatalog.IsGameplayScene(entries[index].SceneId))
                    {
                        return false;
                    }
                }

                // The seed is taken as saved; anything the RunRoute constructor rejects surfaces
                // as the caught ArgumentException.
                route = new RunRoute(data.Seed, entries);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Two failure helpers exist because the result's success type differs between
        /// document-level and player-level failures.
        /// </summary>
        private static Result<RunSaveDocument, RunSaveValidationFailure> Failure(
            RunSaveValidationFailure failure)
        {
            return Result<RunSaveDocument, RunSaveValidationFailure>.Failure(failure);
        }

        private static Result<RunPlayerSaveDocument, RunSaveValidationFailure> PlayerFailure(
            RunSaveValidationFailure failure)
        {
            return Result<RunPlayerSaveDocument, RunSaveValidationFailure>.Failure(failure);
        }
    }
}
