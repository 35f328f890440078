/*
 * Copies the active run's player into a RunPlayerSaveDocument and back. Capture reads the player
 * state and the card progression, then evaluates the progression to get the run stat modifiers. It
 * writes health, the completed reward count, one card id string per slot, those modifiers and the
 * persistent effects. Restore restores progression first, reads it back and evaluates it again. It
 * then rebuilds the player state from the document's health and effects plus the freshly evaluated
 * modifiers. An uninitialized document clears both states instead.
 */
using System;
using Raid.Application.Save;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Player;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Stats;

namespace Raid.Composition.Save
{
    /// <summary>
    /// Этот мост захватывает только полное типизированное состояние игрока,
    /// его постоянные эффекты и состав 6 карточных слотов активного run.
    /// </summary>
    public sealed class RunPlayerCheckpointBridge :
        IRunPlayerCheckpointBridge
    {
        private readonly PlayerRunState _playerRunState;
        private readonly PlayerRunProgressionState _progressionState;
        private readonly RunCardProgressionEvaluator _progressionEvaluator;

        public RunPlayerCheckpointBridge(
            PlayerRunState playerRunState,
            PlayerRunProgressionState progressionState,
            RunCardProgressionEvaluator progressionEvaluator)
        {
            _playerRunState = playerRunState
                ?? throw new ArgumentNullException(
                    nameof(playerRunState));
            _progressionState = progressionState
                ?? throw new ArgumentNullException(
                    nameof(progressionState));
            _progressionEvaluator = progressionEvaluator
                ?? throw new ArgumentNullException(
                    nameof(progressionEvaluator));
        }

        public RunPlayerSaveDocument Capture()
        {
            // If the player state cannot be captured, the uninitialized document is returned and
            // no progression, cards or effects are written.
            if (!_playerRunState.TryCapture(
                    out PlayerRunStateSnapshot state))
            {
                return RunPlayerSaveDocument.Uninitialized;
            }

            PlayerRunProgressionSnapshot progression =
                _progressionState.Capture();
            // Evaluated against an empty base modifier set; only sources.Run from the result is
            // saved.
            CreatureProgressionModifierSources sources =
                _progressionEvaluator.Evaluate(
                    CreatureStatModifierSet.Empty,
                    in progression);

            string[] runCards =
                CaptureRunCards(in progression);
            // One save entry per run modifier, in GetAt order. Each stat id and mode goes through
            // the explicit maps below, which throw on any value they do not list, so one unmapped
            // modifier makes the whole capture throw.
            var statModifiers =
                new RunPlayerStatModifierSaveDocument[
                    sources.Run.Count];

            for (int index = 0; index < statModifiers.Length; index++)
            {
                CreatureStatModifier modifier = 
                    sources.Run.GetAt(index);
                statModifiers[index] =
                    new RunPlayerStatModifierSaveDocument(
                        MapStatId(modifier.StatId),
                        MapMode(modifier.Mode),
                        modifier.Value);
            }

            // Only persistent effects are saved, each as its id's underlying value, stack count,
            // remaining duration and periodic tick progress.
            var effects = new RunPlayerEffectSaveDocument[
                state.PersistentEffectCount];
            for (int index = 0; index < effects.Length; index++)
            {
                CreatureEffectInstanceSnapshot effect =
                    state.GetPersistentEffectAt(index);
                effects[index] = new RunPlayerEffectSaveDocument(
                    effect.EffectId.Value,
                    effect.StackCount,
                    effect.RemainingDuration,
                    effect.PeriodicTickProgress);
            }

            return new RunPlayerSaveDocument(
                state.CurrentHealth,
                progression.CompletedRewardCount,
                runCards,
                statModifiers,
                effects);
        }

        public void Restore(RunPlayerSaveDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // An uninitialized document clears progression and player state instead of restoring
            // them, matching the uninitialized result Capture returns.
            if (!document.IsInitialized)
            {
                _progressionState.Clear();
                _playerRunState.Clear();
                return;
            }

            // Progression is restored first because the player state's modifiers are derived from
            // it below.
            PlayerRunProgressionSnapshot progression =
                RestoreRunCards(document);
            _progressionState.Restore(in progression);

            // Reading progression back after Restore means the modifiers are evaluated from what
            // the state now holds, not from the local snapshot.
            PlayerRunProgressionSnapshot restored =
                _progressionState.Capture();
            CreatureProgressionModifierSources sources =
                _progressionEvaluator.Evaluate(
                    CreatureStatModifierSet.Empty,
                    in restored);
            // Effects are rebuilt in document order, each raw id wrapped in a CreatureEffectId.
            var effects = new CreatureEffectInstanceSnapshot[
                document.PersistentEffectCount];
            for (int index = 0; index < effects.Length; index++)
            {
                RunPlayerEffectSaveDocument effect =
                    document.GetPersistentEffectAt(index);
                effects[index] = new CreatureEffectInstanceSnapshot(
                    new CreatureEffectId(effect.EffectId),
                    effect.StackCount,
                    effect.RemainingDuration,
                    effect.PeriodicTickProgress);
            }

            // The player state receives the document's health, the freshly evaluated run modifiers
            // and the rebuilt effects; the document's own stat modifier entries are not read here.
            var snapshot = new PlayerRunStateSnapshot(
                document.CurrentHealth,
                sources.Run,
                effects);
            _playerRunState.Restore(in snapshot);
        }

        /// <summary>
        /// Produces one string per save slot, and an empty slot becomes an empty string. For
        /// example, a run with a card only in the first slot gives that card's id followed by empty
        /// strings. The array is sized by the document's slot count but indexed through
        /// RunCardSlotRules, so both counts must agree.
        /// </summary>
        private static string[] CaptureRunCards(
            in PlayerRunProgressionSnapshot snapshot)
        {
            var result = new string[RunPlayerSaveDocument.RunCardSlotCount];
            for (int index = 0; index < result.Length; index++)
            {
                RunCardSlot slot = RunCardSlotRules.GetAt(index);
                result[index] =
                    snapshot.TryGetCard(slot, out RunCardId cardId)
                        ? cardId.Value
                        : string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Reverses CaptureRunCards: an empty string leaves the slot at its default RunCardId, and
        /// any other value is wrapped as an id. The array is sized by RunCardSlotRules.SlotCount,
        /// and each entry is read from the document by the same index.
        /// </summary>
        private static PlayerRunProgressionSnapshot RestoreRunCards(
            RunPlayerSaveDocument document)
        {
            var cards = new RunCardId[RunCardSlotRules.SlotCount];
            for (int index = 0; index < cards.Length; index++)
            {
                string value = document.GetRunCardIdAt(index);
                if (value.Length != 0)
                {
                    cards[index] = new RunCardId(value);
                }
            }

            return new PlayerRunProgressionSnapshot(
                cards,
                document.CompletedRewardCount);
        }

        /// <summary>
        /// One-to-one translation from gameplay stat ids to save stat ids. Any stat not listed
        /// throws, so a new CreatureStatId needs a case here before a modifier on it can be
        /// captured.
        /// </summary>
        private static RunPlayerStatId MapStatId(
            CreatureStatId statId)
        {
            switch (statId)
            {
                case CreatureStatId.MaxHealth:
                    return RunPlayerStatId.MaxHealth;
                case CreatureStatId.GeneralDamageMultiplier:
                    return RunPlayerStatId.GeneralDamageMultiplier;
                case CreatureStatId.MeleeDamageMultiplier:
                    return RunPlayerStatId.MeleeDamageMultiplier;
                case CreatureStatId.RangedDamageMultiplier:
                    return RunPlayerStatId.RangedDamageMultiplier;
                case CreatureStatId.InvulnerabilityDuration:
                    return RunPlayerStatId.InvulnerabilityDuration;
                case CreatureStatId.KnockbackResistance:
                    return RunPlayerStatId.KnockbackResistance;
                case CreatureStatId.HitReactionResistance:
                    return RunPlayerStatId.HitReactionResistance;
                case CreatureStatId.MovementSpeedMultiplier:
                    return RunPlayerStatId.MovementSpeedMultiplier;
                case CreatureStatId.DashDistanceMultiplier:
                    return RunPlayerStatId.DashDistanceMultiplier;
                case CreatureStatId.DodgeChance:
                    return RunPlayerStatId.DodgeChance;
                case CreatureStatId.ExtraBloodCrystalDropsOnKill:
                    return RunPlayerStatId.ExtraBloodCrystalDropsOnKill;
                case CreatureStatId.KillShieldDuration:
                    return RunPlayerStatId.KillShieldDuration;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(statId),
                        statId,
                        "Неизвестная gameplay-характеристика.");
            }
        }

        /// <summary>
        /// Same pattern for modifier modes: Flat, Multiplier and PercentAdd map by name, and
        /// anything else throws.
        /// </summary>
        private static RunPlayerStatModifierMode MapMode(
            CreatureStatModifierMode mode)
        {
            switch (mode)
            {
                case CreatureStatModifierMode.Flat:
                    return RunPlayerStatModifierMode.Flat;
                case CreatureStatModifierMode.Multiplier:
                    return
                        RunPlayerStatModifierMode.Multiplier;
                case CreatureStatModifierMode.PercentAdd:
                    return
                        RunPlayerStatModifierMode.PercentAdd;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(mode),
                        mode,
                        "Неизвестный режим модификатора.");
            }
        }
    }
}
