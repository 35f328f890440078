/*
 * Drives a modal UI Toolkit overlay that shows a set of offered run cards, plays a staged dissolve
 * reveal, animates the player's pick and raises CardSelected with the chosen id or the reroll id.
 * The visual tree is built only in Rebind, which runs as the app root's reload callback. Until
 * Rebind has run, Show records state, but any async presentation is discarded because there is no
 * instance root. Show and Rebind start PrepareAndRevealGuardedAsync, which loads localized text,
 * builds RunCardChoiceView children, reveals them one by one and then enables input; a click then
 * runs PlaySelectionAsync. All async flows share the _motionVersion counter: state changes
 * increment it, and each awaited step checks IsMotionInvalid, so an outdated flow stops without
 * touching the newer presentation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Raid.Application.Localization;
using Raid.Gameplay.Effects;
using Raid.Gameplay.RunProgression;
using Raid.UI.Assets;
using Raid.UI.Localization;
using Raid.UI.Shell;
using Raid.UI.Templates;
using Raid.UI.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.RunProgression
{
    /// <summary>
    /// SetLocalization is the only localization hook. The ILocalization it receives is read only
    /// for its current language when descriptions are formatted; the text itself comes from the
    /// text loader.
    /// </summary>
    public sealed class RunCardSelectionView : IUiLocalizationTarget, IDisposable
    {
        private const string SelectionName = "run-card-selection";
        private const string ChoicesName = "run-card-selection-choices";
        private const string TitleName = "run-card-selection-title";
        private const string TitleLocalizationKey = "run_cards.selection.title";
        /// <summary>
        /// Shown as is, without a lookup. It is used when recovery finds the title empty.
        /// </summary>
        private const string TitleFallback = "Выберите усиление";
        /// <summary>
        /// Selection timings in seconds, measured on unscaled time: pop 0.11, settle 0.14,
        /// rejected-card dissolve 0.50 and hold 0.18. An uninterrupted pick therefore reaches
        /// CardSelected about 0.93 s after the click.
        /// </summary>
        private const float SelectionPopSeconds = 0.11f;
        private const float SelectionSettleSeconds = 0.14f;
        private const float RejectedDissolveSeconds = 0.50f;
        private const float PostSelectionHoldSeconds = 0.18f;
        /// <summary>
        /// Each card takes 0.34 s for the dissolve, 0.10 s for the pop and 0.11 s for the settle.
        /// Cards are 0.05 s apart, and there is 0.12 s after the last card, so three cards unlock
        /// input after 3 × 0.55 + 2 × 0.05 + 0.12 = 1.87 s.
        /// </summary>
        private const float CardRevealSeconds = 0.34f;
        private const float CardRevealPopSeconds = 0.10f;
        private const float CardRevealSettleSeconds = 0.11f;
        private const float BetweenCardRevealSeconds = 0.05f;
        private const float AfterAllCardsRevealSeconds = 0.12f;

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;
        private readonly RunCardPresentationCatalog _presentationCatalog;
        private readonly RunCardCatalog _runCardCatalog;
        private readonly CreatureEffectCatalog _effectCatalog;
        /// <summary>
        /// Not readonly because it is assigned later through SetLocalization. It may stay null, in
        /// which case preparation formats descriptions for Russian.
        /// </summary>
        private ILocalization _localization;
        private readonly ILocalizationTextLoader _localizationTextLoader;
        /// <summary>
        /// Shared by every choice view for its reveal and hide dissolves. It is resolved once in
        /// the constructor, so a missing material fails at construction.
        /// </summary>
        private readonly Material _dissolveMaterial;
        /// <summary>
        /// Choice views in offer order. Each one is subscribed to OnCardSelectionRequested while it
        /// is in this list; ClearChoices is the only place they are unsubscribed and disposed.
        /// </summary>
        private readonly List<RunCardChoiceView> _choices = new List<RunCardChoiceView>(4);

        /// <summary>
        /// These four element references are null until Rebind runs and again after Dispose. A null
        /// _instanceRoot makes IsMotionInvalid true for every version.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _selection;
        private VisualElement _choicesContainer;
        private Label _title;
        private RunCardOffer _activeOffer;
        /// <summary>
        /// Generation counter used as a cancellation token: an async flow captures the value when
        /// it starts and stops once the value changes.
        /// </summary>
        private int _motionVersion;
        /// <summary>
        /// These flags together gate input. Interaction is allowed only when the view is visible
        /// and interaction is enabled, and none of preparing, reveal pending or selection pending
        /// is set.
        /// </summary>
        private bool _isPreparingPresentation;
        private bool _isRevealPending;
        private bool _isVisible;
        private bool _isInteractionEnabled;
        private bool _isSelectionPending;
        private bool _isDisposed;

        public RunCardSelectionView(
            AppUiRootView appUiRootView,
            IUiTemplateFactory templateFactory,
            RunCardPresentationCatalog presentationCatalog,
            RunCardCatalog runCardCatalog,
            CreatureEffectCatalog effectCatalog,
            IUiMaterialProvider materialProvider,
            ILocalizationTextLoader localizationTextLoader)
        {
            _appUiRootView = appUiRootView ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory ?? throw new ArgumentNullException(nameof(templateFactory));
            _presentationCatalog = presentationCatalog ?? throw new ArgumentNullException(nameof(presentationCatalog));
            _runCardCatalog = runCardCatalog ?? throw new ArgumentNullException(nameof(runCardCatalog));
            _effectCatalog = effectCatalog ?? throw new ArgumentNullException(nameof(effectCatalog));
            _dissolveMaterial = (materialProvider ?? throw new ArgumentNullException(nameof(materialProvider)))
                .GetRequired(UiMaterialId.RunCardDissolve);
            _localizationTextLoader = localizationTextLoader ?? throw new ArgumentNullException(nameof(localizationTextLoader));

            // The constructor does not build the tree itself, so element references stay null
            // until the root view invokes this callback.
            _appUiRootView.RegisterReloadCallback(Rebind);
        }

        /// <summary>
        /// Raised once per completed pick with the card id. It is also raised with
        /// RunCardIds.UtilityReroll when the reroll button is used. Dispose drops all subscribers.
        /// </summary>
        public event Action<RunCardId> CardSelected;

        public bool IsVisible => _isVisible;

        public void SetLocalization(ILocalization localization)
        {
            EnsureNotDisposed();
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        }

        /// <summary>
        /// Replaces any current offer. The version bump cancels a reveal or selection still running
        /// for the previous offer, and old choices are torn down before the new preparation starts.
        /// Input stays locked until the reveal finishes or SetInteractionEnabled(true) is called.
        /// Calling Show again with the same offer restarts the whole sequence.
        /// </summary>
        public void Show(RunCardOffer offer)
        {
            EnsureNotDisposed();
            _motionVersion++;
            _activeOffer = offer ?? throw new ArgumentNullException(nameof(offer));
            _isVisible = true;
            _isPreparingPresentation = true;
            _isRevealPending = false;
            _isInteractionEnabled = false;
            _isSelectionPending = false;

            ClearChoices();
            ClearPresentationText();
            ApplyState();

            int motionVersion = _motionVersion;
            // The result is discarded. The guarded wrapper catches and logs its own exceptions, so
            // the task never finishes faulted.
            _ = PrepareAndRevealGuardedAsync(motionVersion);
        }

        /// <summary>
        /// Returns quietly after Dispose, unlike the other public methods. Clearing _isVisible
        /// alone already makes IsMotionInvalid true for running flows; the version bump also keeps
        /// them invalid after a later Show.
        /// </summary>
        public void Hide()
        {
            if (_isDisposed)
            {
                return;
            }

            _motionVersion++;
            _isVisible = false;
            _isPreparingPresentation = false;
            _isRevealPending = false;
            _isInteractionEnabled = false;
            _isSelectionPending = false;
            _activeOffer = null;

            ClearChoices();
            ClearPresentationText();

            if (_selection != null)
            {
                // The button is looked up without RequireElement, so a template without it is
                // tolerated. Hiding and disabling it means it stays off for the next offer until
                // SetRerollAvailable runs again.
                var reroll = _selection.Q<Button>("run-card-selection-reroll");
                if (reroll != null)
                {
                    reroll.style.display = DisplayStyle.None;
                    reroll.SetEnabled(false);
                }
            }

            ApplyState();
        }

        /// <summary>
        /// Enabling overrides everything else: it cancels any reveal or selection in flight, snaps
        /// every card to its resting state and unlocks input. Disabling only clears the flag and
        /// leaves running animations alone, so a reveal that finishes afterwards sets the flag back
        /// to true.
        /// </summary>
        public void SetInteractionEnabled(bool isEnabled)
        {
            EnsureNotDisposed();
            _isInteractionEnabled = isEnabled;
            if (isEnabled)
            {
                _motionVersion++;
                _isPreparingPresentation = false;
                _isRevealPending = false;
                _isSelectionPending = false;
                ShowAllChoicesImmediate();
            }
            ApplyInteractionState();
        }

        /// <summary>
        /// Idempotent. The version bump plus _isDisposed stop every async flow, and the root is
        /// detached from the modal layer. Afterwards Show, SetLocalization, SetInteractionEnabled
        /// and SetRerollAvailable throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _motionVersion++;
            _appUiRootView.UnregisterReloadCallback(Rebind);
            _isPreparingPresentation = false;
            _isRevealPending = false;
            _isSelectionPending = false;
            ClearChoices();
            _instanceRoot?.RemoveFromHierarchy();
            _instanceRoot = null;
            _selection = null;
            _choicesContainer = null;
            _title = null;
            _activeOffer = null;
            CardSelected = null;
        }

        /// <summary>
        /// Rebuilds the tree from the template. If an offer was visible, its presentation restarts
        /// from preparation, because the old choice views belonged to the discarded tree. Otherwise
        /// only the empty tree is attached, with its display set from _isVisible.
        /// </summary>
        private void Rebind()
        {
            EnsureNotDisposed();

            _motionVersion++;
            bool shouldRevealAfterRebind = _isVisible && _activeOffer != null;
            if (shouldRevealAfterRebind)
            {
                _isPreparingPresentation = true;
                _isRevealPending = false;
                _isInteractionEnabled = false;
                _isSelectionPending = false;
            }

            ClearChoices();
            _instanceRoot?.RemoveFromHierarchy();
            // The old root is removed before the new instance is added, so the modal layer never
            // holds two copies.
            _instanceRoot = _templateFactory.Create(UiAssetId.RunCardSelection);
            _appUiRootView.ModalLayer.Add(_instanceRoot);
            // Each lookup throws InvalidOperationException when the template lacks the named
            // element of the expected type.
            _selection = RequireElement<VisualElement>(_instanceRoot, SelectionName);
            _title = RequireElement<Label>(_selection, TitleName);
            _choicesContainer = RequireElement<VisualElement>(_selection, ChoicesName);
            ClearPresentationText();
            ApplyState();

            if (!shouldRevealAfterRebind)
            {
                return;
            }

            int motionVersion = _motionVersion;
            _ = PrepareAndRevealGuardedAsync(motionVersion);
        }

        /// <summary>
        /// Runs preparation and then the reveal for one version. Each await is followed by a
        /// validity check, because the view may have been hidden, re-shown, rebound or disposed in
        /// the meantime. An exception from a current flow is logged, and RecoverPresentation then
        /// shows plain cards with input enabled. Exceptions from a superseded flow are dropped
        /// without logging.
        /// </summary>
        private async Task PrepareAndRevealGuardedAsync(int version)
        {
            try
            {
                PreparedOfferPresentation presentation = await PreparePresentationAsync(version);
                if (presentation == null || IsMotionInvalid(version))
                {
                    return;
                }

                ApplyPreparedPresentation(presentation);
                if (IsMotionInvalid(version))
                {
                    return;
                }

                // The state switches from preparing to reveal pending before the cards are hidden,
                // so input stays locked throughout the animation.
                _isPreparingPresentation = false;
                _isRevealPending = true;
                PrepareChoicesForReveal();
                await PlayRevealSequenceAsync(version);
            }
            catch (Exception exception)
            {
                if (IsMotionInvalid(version))
                {
                    return;
                }

                Debug.LogException(exception);
                RecoverPresentation(version);
            }
        }

        /// <summary>
        /// Starts the title load and one load per offered card before awaiting any of them, so all
        /// text is fetched concurrently. Results keep offer order because each task is stored at
        /// its card index. Returns null when there is no offer or when the version became stale
        /// during loading.
        /// </summary>
        private async Task<PreparedOfferPresentation> PreparePresentationAsync(int version)
        {
            RunCardOffer offer = _activeOffer;
            if (offer == null)
            {
                return null;
            }

            // The language is used only when formatting descriptions; the loader is not given it.
            var language = _localization?.CurrentLanguage ?? GameLanguage.Russian;
            Task<string> titleTask = _localizationTextLoader.LoadAsync("UI", TitleLocalizationKey, TitleFallback);
            Task<PreparedCardPresentation>[] cardTasks = new Task<PreparedCardPresentation>[offer.Count];
            for (int index = 0; index < offer.Count; index++)
            {
                RunCardId cardId = offer.GetCardAt(index);
                cardTasks[index] = PrepareCardPresentationAsync(cardId, language);
            }

            string localizedTitle = await titleTask;
            PreparedCardPresentation[] preparedCards = await Task.WhenAll(cardTasks);
            if (IsMotionInvalid(version))
            {
                return null;
            }

            return new PreparedOfferPresentation(localizedTitle, preparedCards);
        }

        /// <summary>
        /// Builds the display text for one card. An empty title key yields the card id's string
        /// form, and an empty description key yields an empty description, without calling the
        /// loader. The raw description is expanded by RunCardTextFormatter using the card
        /// definition and effect catalog, and then both strings pass through UiRichTextFormatter. A
        /// failing catalog lookup faults this task, and Task.WhenAll rethrows it in
        /// PreparePresentationAsync.
        /// </summary>
        private async Task<PreparedCardPresentation> PrepareCardPresentationAsync(
            RunCardId cardId,
            GameLanguage language)
        {
            RunCardPresentationDefinition presentation = _presentationCatalog.Get(cardId);
            RunCardDefinition definition = _runCardCatalog.Get(cardId);
            Task<string> titleTask = string.IsNullOrEmpty(presentation.TitleLocalizationKey)
                ? Task.FromResult(presentation.Id.ToString())
                : _localizationTextLoader.LoadAsync("Content", presentation.TitleLocalizationKey, presentation.Id.ToString());
            Task<string> descriptionTask = string.IsNullOrEmpty(presentation.DescriptionLocalizationKey)
                ? Task.FromResult(string.Empty)
                : _localizationTextLoader.LoadAsync("Content", presentation.DescriptionLocalizationKey, string.Empty);
            // Both tasks are complete after this await, so reading Result below does not block.
            await Task.WhenAll(titleTask, descriptionTask);
            string formattedDescription = RunCardTextFormatter.FormatDescription(
                descriptionTask.Result,
                definition,
                _effectCatalog,
                language);
            return new PreparedCardPresentation(
                cardId,
                presentation.Sprite,
                UiRichTextFormatter.Format(titleTask.Result),
                UiRichTextFormatter.Format(formattedDescription));
        }

        /// <summary>
        /// Throws when the tree is not bound; the guarded caller then logs the exception and
        /// recovers.
        /// </summary>
        private void ApplyPreparedPresentation(PreparedOfferPresentation presentation)
        {
            if (_title == null || _choicesContainer == null)
            {
                throw new InvalidOperationException("Run-card UI tree не готов к применению presentation.");
            }

            _title.text = presentation.Title ?? TitleFallback;
            BuildChoices(presentation.Cards);
        }

        /// <summary>
        /// Creates one choice view per card from the inline template, in the given order. Each new
        /// view starts with input disabled; the reveal or ApplyInteractionState later decides when
        /// it accepts clicks.
        /// </summary>
        private void BuildChoices(IReadOnlyList<PreparedCardPresentation> cards)
        {
            ClearChoices();
            if (_choicesContainer == null)
            {
                throw new InvalidOperationException("Run-card choices container не привязан.");
            }

            for (int index = 0; index < cards.Count; index++)
            {
                PreparedCardPresentation card = cards[index];
                VisualElement root = _templateFactory.CreateInline(UiAssetId.RunCardChoice);
                _choicesContainer.Add(root);

                var choice = new RunCardChoiceView(root, _dissolveMaterial);
                choice.Bind(card.CardId, card.Sprite, card.Title, card.Description);
                choice.SelectionRequested += OnCardSelectionRequested;
                choice.SetInteractionEnabled(false);
                _choices.Add(choice);
            }
        }

        /// <summary>
        /// Puts every card into its hidden pre-reveal state in one pass, so no card shows before
        /// its turn.
        /// </summary>
        private void PrepareChoicesForReveal()
        {
            for (int index = 0; index < _choices.Count; index++)
            {
                _choices[index].PrepareRevealHidden();
            }
        }

        /// <summary>
        /// Reveals the cards strictly one after another. If a reveal returns false while the
        /// version is still current, it counts as a failure and the view falls back to showing all
        /// cards at once; a stale version simply ends the sequence. Input is unlocked only when
        /// every wait completes.
        /// </summary>
        private async Task PlayRevealSequenceAsync(int version)
        {
            // Yields once before the first dissolve, so control returns to the caller first; the
            // check after it catches any change made meanwhile.
            await Task.Yield();
            if (IsMotionInvalid(version))
            {
                return;
            }

            for (int index = 0; index < _choices.Count; index++)
            {
                RunCardChoiceView choice = _choices[index];

                bool revealCompleted = await choice.RevealWithDissolveAsync(
                    CardRevealSeconds,
                    () => IsMotionInvalid(version));
                if (!revealCompleted)
                {
                    if (IsMotionInvalid(version))
                    {
                        return;
                    }

                    Debug.LogWarning(
                        "[RunCardSelectionView] Reveal карточки завершился без результата. " +
                        "Используется мгновенное отображение offer.");
                    RecoverPresentation(version);
                    return;
                }

                choice.SetRevealPopVisualState();
                if (!await WaitMotionAsync(version, CardRevealPopSeconds))
                {
                    return;
                }

                choice.SetRevealSettledVisualState();
                if (!await WaitMotionAsync(version, CardRevealSettleSeconds))
                {
                    return;
                }

                // There is no gap after the last card; the final hold below follows instead.
                if (index < _choices.Count - 1 &&
                    !await WaitMotionAsync(version, BetweenCardRevealSeconds))
                {
                    return;
                }
            }

            if (!await WaitMotionAsync(version, AfterAllCardsRevealSeconds))
            {
                return;
            }

            if (IsMotionInvalid(version))
            {
                return;
            }

            _isRevealPending = false;
            _isInteractionEnabled = true;
            ApplyInteractionState();
        }

        /// <summary>
        /// Click handler for every choice view. The click is ignored unless the view is fully idle
        /// and interactive and the id belongs to the active offer, which also rejects repeat clicks
        /// once _isSelectionPending is set. Because the method is async void, it catches everything
        /// itself: after a failure, and unless the view is disposed, SetInteractionEnabled(true)
        /// restores an interactive state.
        /// </summary>
        private async void OnCardSelectionRequested(RunCardId cardId)
        {
            if (!_isVisible ||
                _isPreparingPresentation ||
                !_isInteractionEnabled ||
                _isRevealPending ||
                _isSelectionPending ||
                _activeOffer == null ||
                !_activeOffer.Contains(cardId))
            {
                return;
            }

            try
            {
                await PlaySelectionAsync(cardId);
            }
            catch (Exception exception)
            {
                if (_isDisposed)
                {
                    return;
                }

                Debug.LogException(exception);
                SetInteractionEnabled(true);
            }
        }

        /// <summary>
        /// Animates a pick in four steps. The selected card pops while the others are suppressed,
        /// the selected card settles, the others dissolve in parallel, and after a short hold
        /// CardSelected fires. Taking a new version cancels any reveal still running. If any
        /// dissolve reports false on a current version, the view resets to interactive instead of
        /// raising the event. After the event _isSelectionPending stays set, so input remains
        /// locked until Show, Hide or SetInteractionEnabled(true) runs.
        /// </summary>
        private async Task PlaySelectionAsync(RunCardId cardId)
        {
            RunCardChoiceView selected = FindChoice(cardId);
            // An id that passed Contains but has no matching view returns here, before any flag
            // changes.
            if (selected == null)
            {
                return;
            }

            _isSelectionPending = true;
            _isInteractionEnabled = false;
            int version = ++_motionVersion;

            for (int index = 0; index < _choices.Count; index++)
            {
                RunCardChoiceView choice = _choices[index];
                if (choice == selected)
                {
                    choice.SetSelectedPopVisualState();
                }
                else
                {
                    choice.SetSelectionVisualState(false, isSuppressed: true);
                }

                choice.SetInteractionEnabled(false);
            }

            if (!await WaitMotionAsync(version, SelectionPopSeconds))
            {
                return;
            }

            selected.SetSelectionVisualState(true, isSuppressed: false);
            if (!await WaitMotionAsync(version, SelectionSettleSeconds))
            {
                return;
            }

            // The capacity is one less than the number of choices, clamped at zero when the list
            // is empty.
            var rejectedDissolves = new List<Task<bool>>(Mathf.Max(0, _choices.Count - 1));
            for (int index = 0; index < _choices.Count; index++)
            {
                RunCardChoiceView choice = _choices[index];
                if (choice == selected)
                {
                    continue;
                }

                rejectedDissolves.Add(choice.HideWithDissolveAsync(
                    RejectedDissolveSeconds,
                    () => IsMotionInvalid(version) || !_isSelectionPending));
            }

            // With a single card there is nothing to dissolve, and the flow goes straight to the
            // hold.
            if (rejectedDissolves.Count > 0)
            {
                bool[] results = await Task.WhenAll(rejectedDissolves);
                if (IsMotionInvalid(version) || !_isSelectionPending)
                {
                    return;
                }

                for (int index = 0; index < results.Length; index++)
                {
                    if (!results[index])
                    {
                        SetInteractionEnabled(true);
                        return;
                    }
                }
            }

            if (!await WaitMotionAsync(version, PostSelectionHoldSeconds))
            {
                return;
            }

            if (IsMotionInvalid(version) || !_isSelectionPending)
            {
                return;
            }

            CardSelected?.Invoke(cardId);
        }

        /// <summary>
        /// Fallback display used after an exception or a failed reveal. It builds plain cards if
        /// none exist, snaps all cards to rest, fills an empty title and unlocks input. It does
        /// nothing for a stale version.
        /// </summary>
        private void RecoverPresentation(int version)
        {
            if (IsMotionInvalid(version))
            {
                return;
            }

            if (_choices.Count == 0)
            {
                BuildFallbackChoices();
            }

            ShowAllChoicesImmediate();
            if (_title != null && string.IsNullOrEmpty(_title.text))
            {
                _title.text = TitleFallback;
            }

            _isPreparingPresentation = false;
            _isRevealPending = false;
            _isInteractionEnabled = true;
            ApplyInteractionState();
        }

        /// <summary>
        /// Builds cards without any loader or formatter calls. Each title is the card id's string
        /// form and each description is empty.
        /// </summary>
        private void BuildFallbackChoices()
        {
            RunCardOffer offer = _activeOffer;
            if (offer == null)
            {
                return;
            }

            var cards = new PreparedCardPresentation[offer.Count];
            for (int index = 0; index < offer.Count; index++)
            {
                RunCardId cardId = offer.GetCardAt(index);
                RunCardPresentationDefinition presentation = _presentationCatalog.Get(cardId);
                cards[index] = new PreparedCardPresentation(
                    cardId,
                    presentation.Sprite,
                    presentation.Id.ToString(),
                    string.Empty);
            }

            BuildChoices(cards);
        }

        /// <summary>
        /// Polls unscaled time, so the wait runs at real-time speed regardless of Time.timeScale,
        /// and yields between checks. It returns false as soon as the version becomes stale, and
        /// true only if the version is still current at the end. A zero or negative duration
        /// returns the current validity at once.
        /// </summary>
        private async Task<bool> WaitMotionAsync(int version, float durationSeconds)
        {
            if (durationSeconds <= 0f)
            {
                return !IsMotionInvalid(version);
            }

            float startedAt = Time.unscaledTime;
            while (Time.unscaledTime - startedAt < durationSeconds)
            {
                if (IsMotionInvalid(version))
                {
                    return false;
                }

                await Task.Yield();
            }

            return !IsMotionInvalid(version);
        }

        /// <summary>
        /// Single validity test for every async step: the flow is invalid after Dispose, while the
        /// view is hidden, once the version has moved on, or when no tree is bound.
        /// </summary>
        private bool IsMotionInvalid(int version)
        {
            return _isDisposed ||
                   !_isVisible ||
                   version != _motionVersion ||
                   _instanceRoot == null;
        }

        /// <summary>
        /// Linear search that returns the first view with the id, or null if none matches.
        /// </summary>
        private RunCardChoiceView FindChoice(RunCardId cardId)
        {
            for (int index = 0; index < _choices.Count; index++)
            {
                RunCardChoiceView choice = _choices[index];
                if (choice.CardId == cardId)
                {
                    return choice;
                }
            }

            return null;
        }

        /// <summary>
        /// Unsubscribing before Dispose ensures that a disposed view cannot route a click back
        /// here.
        /// </summary>
        private void ClearChoices()
        {
            for (int index = _choices.Count - 1; index >= 0; index--)
            {
                RunCardChoiceView choice = _choices[index];
                choice.SelectionRequested -= OnCardSelectionRequested;
                choice.Dispose();
            }

            _choices.Clear();
        }

        /// <summary>
        /// Only the title is cleared here; choice text goes away with the choice views.
        /// </summary>
        private void ClearPresentationText()
        {
            if (_title != null)
            {
                _title.text = string.Empty;
            }

        }

        /// <summary>
        /// Display and picking both follow _isVisible. When no tree is bound, neither is touched.
        /// </summary>
        private void ApplyState()
        {
            if (_instanceRoot == null)
            {
                return;
            }

            _instanceRoot.style.display = _isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _instanceRoot.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;
            ApplyInteractionState();
        }
        /// <summary>
        /// Must be called after Rebind; before that it throws. Detaching the handler before
        /// attaching it keeps exactly one clicked handler however often this runs. The enabled
        /// state uses the same conditions as ApplyInteractionState. A rebuilt tree gets a new
        /// button, which has no handler until this method is called again.
        /// </summary>
        public void SetRerollAvailable(bool isAvailable)
        {
            EnsureNotDisposed();
            if (_selection == null)
            {
                throw new InvalidOperationException("Run-card selection UI не привязан.");
            }

            Button reroll = RequireElement<Button>(_selection, "run-card-selection-reroll");
            reroll.clicked -= OnRerollRequested;
            reroll.clicked += OnRerollRequested;
            reroll.style.display = isAvailable ? DisplayStyle.Flex : DisplayStyle.None;
            reroll.SetEnabled(isAvailable &&
                              _isVisible &&
                              !_isPreparingPresentation &&
                              _isInteractionEnabled &&
                              !_isRevealPending &&
                              !_isSelectionPending);
        }

        /// <summary>
        /// The reroll is reported through CardSelected with RunCardIds.UtilityReroll. It disables
        /// input but sets no selection flag and plays no animation, so input stays off until Show
        /// or SetInteractionEnabled(true) runs.
        /// </summary>
        private void OnRerollRequested()
        {
            if (!_isVisible ||
                _isPreparingPresentation ||
                !_isInteractionEnabled ||
                _isRevealPending ||
                _isSelectionPending ||
                _activeOffer == null)
            {
                return;
            }

            _isInteractionEnabled = false;
            ApplyInteractionState();
            CardSelected?.Invoke(RunCardIds.UtilityReroll);
        }

        /// <summary>
        /// Applies the combined gate to every choice, and to the reroll button when it exists. Only
        /// the button's enabled state changes here, never its visibility.
        /// </summary>
        private void ApplyInteractionState()
        {
            bool canInteract = _isVisible &&
                               !_isPreparingPresentation &&
                               _isInteractionEnabled &&
                               !_isRevealPending &&
                               !_isSelectionPending;
            for (int index = 0; index < _choices.Count; index++)
            {
                _choices[index].SetInteractionEnabled(canInteract);
            }

            if (_selection == null)
            {
                return;
            }

            var reroll = _selection.Q<Button>("run-card-selection-reroll");
            reroll?.SetEnabled(canInteract);
        }

        /// <summary>
        /// Used whenever animations are skipped, to snap each card to its resting look.
        /// </summary>
        private void ShowAllChoicesImmediate()
        {
            for (int index = 0; index < _choices.Count; index++)
            {
                _choices[index].ResetVisualState();
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(RunCardSelectionView));
            }
        }

        /// <summary>
        /// Queries by name and type, and throws a message naming both instead of returning null.
        /// </summary>
        private static T RequireElement<T>(VisualElement root, string name) where T : VisualElement
        {
            T element = root.Q<T>(name);
            if (element == null)
            {
                throw new InvalidOperationException(
                    "UI template не содержит '" + name + "' типа " + typeof(T).Name + ".");
            }

            return element;
        }

        /// <summary>
        /// Sprite and text for one card. Null strings become empty, so binding a choice never
        /// receives null text.
        /// </summary>
        private readonly struct PreparedCardPresentation
        {
            public PreparedCardPresentation(RunCardId cardId, Sprite sprite, string title, string description)
            {
                CardId = cardId;
                Sprite = sprite;
                Title = title ?? string.Empty;
                Description = description ?? string.Empty;
            }

            public RunCardId CardId { get; }
            public Sprite Sprite { get; }
            public string Title { get; }
            public string Description { get; }
        }

        /// <summary>
        /// Title and cards for one offer, passed from preparation to ApplyPreparedPresentation. A
        /// null card array throws.
        /// </summary>
        private sealed class PreparedOfferPresentation
        {
            public PreparedOfferPresentation(string title, PreparedCardPresentation[] cards)
            {
                Title = title ?? string.Empty;
                Cards = cards ?? throw new ArgumentNullException(nameof(cards));
            }

            public string Title { get; }
            public PreparedCardPresentation[] Cards { get; }
        }
    }
}
