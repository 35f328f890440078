/*
 * Shows a full-screen dialogue window in a modal UI layer, in one of two modes. One mode is a list
 * of choice buttons, one per dialogue id; the other is a single dialogue line with two portraits,
 * a speaker name and text revealed character by character. Public Show and Hide calls set the mode
 * and active ids; ApplyState then toggles the panels, and RefreshCurrentContent prepares the
 * visuals synchronously and starts an async load of localized strings. Each refresh, hide, rebind
 * or dispose bumps a shared content version, and an async load writes to the UI only if its
 * version is still current and the view is still visible. A UI tick callback drives the typing
 * reveal, the typing voice cue and the portrait focus tween, while clicks become the
 * ChoiceSelected, AdvanceRequested and CloseRequested events. The visual tree is built in Rebind,
 * which the root view calls back, so element fields may be null and most helpers skip work until
 * then.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Raid.Application.Audio;
using Raid.Application.Localization;
using Raid.Core.Narrative;
using Raid.Gameplay.Narrative;
using Raid.UI.Assets;
using Raid.UI.Localization;
using Raid.UI.Shell;
using Raid.UI.Templates;
using Raid.UI.Text;

namespace Raid.UI.Narrative
{
    // Презентационный фасад полноэкранного Dialogue Window.
    // View владеет только uxml-экземпляром, DOM-элементами, локальными обработчиками
    // и тривиальным Unity-жизненным циклом.
    public sealed class DialogueView : IUiLocalizationTarget, IDisposable
    {
        /// <summary>
        /// Names looked up under the template instance by RequireElement in Rebind; a missing name
        /// makes Rebind throw, so these must match the element names in the uxml.
        /// </summary>
        private const string DialogueName = "dialogue";
        private const string ChoicePanelName = "dialogue-choice-panel";
        private const string ChoiceTitleName = "dialogue-choice-title";
        private const string ChoiceListName = "dialogue-choice-list";
        private const string ChoiceCloseButtonName = "dialogue-choice-close";
        private const string LinePanelName = "dialogue-line-panel";
        private const string LeftPortraitName = "dialogue-left-portrait";
        private const string RightPortraitName = "dialogue-right-portrait";
        private const string TextBoxName = "dialogue-text-box";
        private const string SpeakerLabelName = "dialogue-speaker";
        private const string TextLabelName = "dialogue-text";
        private const string ContinueLabelName = "dialogue-continue";
        private const string LineCloseButtonName = "dialogue-line-close";
        /// <summary>
        /// USS class added to each generated choice button.
        /// </summary>
        private const string ChoiceButtonClass = "dialogue__choice-button";

        /// <summary>
        /// Key in the UI table for the choice panel header; ChoiceTitleFallback is shown at once
        /// while it loads and stays if loading fails.
        /// </summary>
        private const string ChoiceTitleLocalizationKey = "dialogue.choice.title";
        private const string ChoiceTitleFallback = "Диалог";

        /// <summary>
        /// Length of the portrait focus tween in seconds, plus the scale and opacity used for a
        /// focused, an unfocused and a neutral portrait; see ResolvePortraitTargets.
        /// </summary>
        private const float PortraitFocusSeconds = 0.14f;
        private const float FocusedScale = 1.05f;
        private const float UnfocusedScale = 0.94f;
        private const float NeutralScale = 1f;
        private const float FocusedOpacity = 1f;
        private const float UnfocusedOpacity = 0.55f;
        private const float NeutralOpacity = 0.82f;
        /// <summary>
        /// The voice cue needs at least 4 newly revealed characters and at least 0.065 seconds
        /// since the last cue, whichever is stricter at the moment.
        /// </summary>
        private const int TypingVoiceCharactersPerSound = 4;
        private const float TypingVoiceMinimumIntervalSeconds = 0.065f;

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;
        private readonly DialogueCatalog _catalog;
        private readonly IAudioCuePlayer _audioCuePlayer;
        private readonly DialoguePresentationCatalog _presentationCatalog;
        private readonly ILocalizationTextLoader _localizationTextLoader;
        /// <summary>
        /// One entry per choice button currently in the list, so each click handler can be removed
        /// together with its button.
        /// </summary>
        private readonly List<ChoiceButtonBinding> _choiceButtonBindings =
            new List<ChoiceButtonBinding>();

        /// <summary>
        /// Element references are assigned in Rebind and nulled in UnbindVisualTree; the helpers
        /// that touch them check for null first.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _dialogue;
        private VisualElement _choicePanel;
        /// <summary>
        /// Typing voice state: whether the current line may play the cue, the visible character
        /// count at the last cue, and the remaining cooldown in seconds.
        /// </summary>
        private bool _typingVoiceEnabled;
        private int _lastVoiceSoundVisibleCharacter;
        private float _typingVoiceCooldown;
        private Label _choiceTitle;
        private VisualElement _choiceList;
        private Button _choiceCloseButton;
        private VisualElement _linePanel;
        private VisualElement _leftPortrait;
        private VisualElement _rightPortrait;
        private VisualElement _textBox;
        private Label _speakerLabel;
        private Label _textLabel;
        private Label _continueLabel;
        private Button _lineCloseButton;

        /// <summary>
        /// Active content: the dialogue and line index in Line mode, or the validated choice ids in
        /// Choices mode; the unused side is reset to default, empty or -1.
        /// </summary>
        private DialogueId _activeDialogueId;
        private DialogueId[] _activeChoiceIds = Array.Empty<DialogueId>();
        private int _activeLineIndex = -1;
        private DialogueViewMode _mode;

        /// <summary>
        /// Typing state: the formatted full text, the reveal rate, the fractional count revealed so
        /// far, and the total visible characters as counted by RichTextTypingBuilder.
        /// </summary>
        private string _fullText = string.Empty;
        private float _charactersPerSecond;
        private float _visibleCharacters;
        private int _totalVisibleCharacters;

        /// <summary>
        /// Current portrait scale and opacity, kept between lines so that a new focus tween starts
        /// from wherever the previous one left off.
        /// </summary>
        private float _leftScale = NeutralScale;
        private float _rightScale = NeutralScale;
        private float _leftOpacity = NeutralOpacity;
        private float _rightOpacity = NeutralOpacity;

        /// <summary>
        /// Start and target values of the running tween, captured by StartPortraitFocusAnimation
        /// and interpolated by TickPortraitFocus.
        /// </summary>
        private float _startLeftScale;
        private float _startRightScale;
        private float _startLeftOpacity;
        private float _startRightOpacity;
        private float _targetLeftScale;
        private float _targetRightScale;
        private float _targetLeftOpacity;
        private float _targetRightOpacity;
        private float _portraitFocusElapsed;

        /// <summary>
        /// Incremented whenever pending async content must be discarded; a load task compares the
        /// value it captured against this one in IsContentInvalid.
        /// </summary>
        private int _contentVersion;
        private bool _isVisible;
        /// <summary>
        /// Set back to true by each Show and by Hide, so a disable made through
        /// SetInteractionEnabled lasts only until the next of those calls.
        /// </summary>
        private bool _isInteractionEnabled = true;
        /// <summary>
        /// True from RefreshCurrentContent until the async load finishes or falls back; while it is
        /// set, choice buttons are disabled and choice and text box clicks are ignored.
        /// </summary>
        private bool _isContentLoading;
        private bool _isTyping;
        private bool _isPortraitFocusAnimating;
        private bool _isDisposed;

        public DialogueView(
            AppUiRootView appUiRootView,
            IUiTemplateFactory templateFactory,
            DialogueCatalog catalog,
            DialoguePresentationCatalog presentationCatalog,
            ILocalizationTextLoader localizationTextLoader,
            IAudioCuePlayer audioCuePlayer)
        {
            // Every dependency is required; a null one throws before anything is registered.
            _appUiRootView = appUiRootView ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory ?? throw new ArgumentNullException(nameof(templateFactory));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _presentationCatalog = presentationCatalog ??
                throw new ArgumentNullException(nameof(presentationCatalog));
            _localizationTextLoader = localizationTextLoader ??
                throw new ArgumentNullException(nameof(localizationTextLoader));
            _audioCuePlayer = audioCuePlayer ?? throw new ArgumentNullException(nameof(audioCuePlayer));

            // The tree is not built here but in Rebind once the root view calls it; Dispose
            // unregisters both callbacks.
            _appUiRootView.RegisterReloadCallback(Rebind);
            _appUiRootView.RegisterTickCallback(OnUiTick);
        }

        /// <summary>
        /// Raised only from click handlers, which require a visible view and enabled interaction;
        /// choice and advance clicks also check mode and loading state.
        /// </summary>
        public event Action<DialogueId> ChoiceSelected;
        public event Action AdvanceRequested;
        public event Action CloseRequested;

        public bool IsVisible => _isVisible;
        public bool IsTyping => _isTyping;

        /// <summary>
        /// The argument is only null-checked; when visible, the current content is reloaded through
        /// the text loader, which takes a new version and drops any load still pending.
        /// </summary>
        public void SetLocalization(ILocalization localization)
        {
            EnsureNotDisposed();

            if (localization == null)
            {
                throw new ArgumentNullException(nameof(localization));
            }

            if (_isVisible)
            {
                RefreshCurrentContent();
            }
        }

        /// <summary>
        /// The ids are validated and copied first, so an invalid list throws before any state
        /// changes. Portraits are reset at once because the choice panel shows none. The open cue
        /// plays only when the window was hidden, so switching from a line to choices is silent.
        /// </summary>
        public void ShowChoices(IReadOnlyList<DialogueId> dialogueIds)
        {
            EnsureNotDisposed();
            bool wasVisible = _isVisible;

            _activeChoiceIds = CopyAndValidateChoices(dialogueIds);
            _activeDialogueId = default;
            _activeLineIndex = -1;
            _mode = DialogueViewMode.Choices;
            _isVisible = true;
            _isInteractionEnabled = true;
            StopTyping();
            ResetPortraitStateImmediate();
            ApplyState();
            RefreshCurrentContent();
            if (!wasVisible)
            {
                _audioCuePlayer.Play(AudioCueId.UiOpen);
            }
        }

        /// <summary>
        /// Unlike ShowChoices, portrait values are not reset here, so when one line follows
        /// another, PrepareLineVisualState tweens from the previous focus instead of snapping to
        /// neutral. Validation runs before any field is touched.
        /// </summary>
        public void ShowLine(DialogueId dialogueId, int lineIndex)
        {
            EnsureNotDisposed();
            ValidateLine(dialogueId, lineIndex);
            bool wasVisible = _isVisible;

            _activeChoiceIds = Array.Empty<DialogueId>();
            _activeDialogueId = dialogueId;
            _activeLineIndex = lineIndex;
            _mode = DialogueViewMode.Line;
            _isVisible = true;
            _isInteractionEnabled = true;
            StopTyping();
            ApplyState();
            RefreshCurrentContent();
            if (!wasVisible)
            {
                _audioCuePlayer.Play(AudioCueId.UiOpen);
            }
        }

        /// <summary>
        /// Does nothing after Dispose. Bumping the version makes any pending load discard its
        /// result. Texts, buttons and portraits are cleared so none of the previous content stays
        /// in the elements, and the close cue plays only if the window was visible.
        /// </summary>
        public void Hide()
        {
            if (_isDisposed)
            {
                return;
            }

            bool wasVisible = _isVisible;
            _contentVersion++;
            _isVisible = false;
            _isContentLoading = false;
            _isInteractionEnabled = true;
            _mode = DialogueViewMode.None;
            _activeChoiceIds = Array.Empty<DialogueId>();
            _activeDialogueId = default;
            _activeLineIndex = -1;
            StopTyping();
            ClearChoiceButtons();
            ClearLineText();
            ClearPortraits();
            ResetPortraitStateImmediate();
            ApplyState();
            if (wasVisible)
            {
                _audioCuePlayer.Play(AudioCueId.UiClose);
            }
        }

        /// <summary>
        /// Re-applies button and text box state at once; which panel is visible does not change.
        /// </summary>
        public void SetInteractionEnabled(bool isEnabled)
        {
            EnsureNotDisposed();
            _isInteractionEnabled = isEnabled;
            ApplyInteractionState();
        }

        /// <summary>
        /// Idempotent. The version bump makes pending loads return without touching the UI, and
        /// clearing the events drops all subscribers so no handler is called after disposal.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _contentVersion++;
            _appUiRootView.UnregisterReloadCallback(Rebind);
            _appUiRootView.UnregisterTickCallback(OnUiTick);
            UnbindVisualTree();

            ChoiceSelected = null;
            AdvanceRequested = null;
            CloseRequested = null;
        }

        /// <summary>
        /// Throws after Dispose. The previous instance and its handlers are dropped before a fresh
        /// one is created, so a reload does not leave two dialogue trees or double subscriptions.
        /// The version bump discards loads aimed at the old elements; if the view was visible,
        /// content is reloaded into the new ones under a further version.
        /// </summary>
        private void Rebind()
        {
            EnsureNotDisposed();
            _contentVersion++;
            UnbindVisualTree();

            _instanceRoot = _templateFactory.Create(UiAssetId.Dialogue);
            if (_instanceRoot == null)
            {
                throw new InvalidOperationException(
                    "IUiTemplateFactory вернул пустой экземпляр Dialogue.");
            }

            // Added to the modal layer before the lookups; ApplyState later hides it when the view
            // is not visible.
            _appUiRootView.ModalLayer.Add(_instanceRoot);

            _dialogue = RequireElement<VisualElement>(_instanceRoot, DialogueName);
            _choicePanel = RequireElement<VisualElement>(_dialogue, ChoicePanelName);
            _choiceTitle = RequireElement<Label>(_choicePanel, ChoiceTitleName);
            _choiceList = RequireElement<VisualElement>(_choicePanel, ChoiceListName);
            _choiceCloseButton = RequireElement<Button>(_choicePanel, ChoiceCloseButtonName);
            _linePanel = RequireElement<VisualElement>(_dialogue, LinePanelName);
            _leftPortrait = RequireElement<VisualElement>(_linePanel, LeftPortraitName);
            _rightPortrait = RequireElement<VisualElement>(_linePanel, RightPortraitName);
            _textBox = RequireElement<VisualElement>(_linePanel, TextBoxName);
            _speakerLabel = RequireElement<Label>(_textBox, SpeakerLabelName);
            _textLabel = RequireElement<Label>(_textBox, TextLabelName);
            _continueLabel = RequireElement<Label>(_textBox, ContinueLabelName);
            _lineCloseButton = RequireElement<Button>(_linePanel, LineCloseButtonName);

            // Both labels render rich text; their strings pass through UiRichTextFormatter and,
            // for the text, RichTextTypingBuilder.
            _speakerLabel.enableRichText = true;
            _textLabel.enableRichText = true;
            // The same handler serves both close buttons; UnbindVisualTree removes exactly these
            // subscriptions.
            _choiceCloseButton.clicked += OnCloseClicked;
            _lineCloseButton.clicked += OnCloseClicked;
            _textBox.RegisterCallback<ClickEvent>(OnTextBoxClicked);

            // The fresh elements get the current portrait values and panel display before any
            // content is loaded.
            ResetPortraitStateImmediate();
            ApplyState();
            if (_isVisible)
            {
                RefreshCurrentContent();
            }
        }

        /// <summary>
        /// Works with no tree bound, since each step checks for null. Choice buttons are disposed
        /// first while _choiceList is still set; then handlers are detached and the instance is
        /// removed from its parent.
        /// </summary>
        private void UnbindVisualTree()
        {
            ClearChoiceButtons();

            if (_choiceCloseButton != null)
            {
                _choiceCloseButton.clicked -= OnCloseClicked;
            }

            if (_lineCloseButton != null)
            {
                _lineCloseButton.clicked -= OnCloseClicked;
            }

            if (_textBox != null)
            {
                _textBox.UnregisterCallback<ClickEvent>(OnTextBoxClicked);
            }

            _instanceRoot?.RemoveFromHierarchy();
            _instanceRoot = null;
            _dialogue = null;
            _choicePanel = null;
            _choiceTitle = null;
            _choiceList = null;
            _choiceCloseButton = null;
            _linePanel = null;
            _leftPortrait = null;
            _rightPortrait = null;
            _textBox = null;
            _speakerLabel = null;
            _textLabel = null;
            _continueLabel = null;
            _lineCloseButton = null;
        }

        /// <summary>
        /// Does nothing before the first Rebind. When hidden, the root and the dialogue element
        /// ignore picking so they are not pointer targets. When visible, only the panel matching
        /// _mode is displayed and the root is moved in front of its siblings.
        /// </summary>
        private void ApplyState()
        {
            if (_instanceRoot == null)
            {
                return;
            }

            _instanceRoot.style.display = _isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _instanceRoot.pickingMode = _isVisible
                ? PickingMode.Position
                : PickingMode.Ignore;

            if (_dialogue != null)
            {
                _dialogue.pickingMode = _isVisible
                    ? PickingMode.Position
                    : PickingMode.Ignore;
            }

            if (_choicePanel != null)
            {
                _choicePanel.style.display = _isVisible && _mode == DialogueViewMode.Choices
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            }

            if (_linePanel != null)
            {
                _linePanel.style.display = _isVisible && _mode == DialogueViewMode.Line
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            }

            ApplyInteractionState();

            if (_isVisible)
            {
                _instanceRoot.BringToFront();
            }
        }

        /// <summary>
        /// Close buttons need only visibility plus enabled interaction, so the window can be closed
        /// while content loads; choice buttons also need loading to be done and Choices mode.
        /// Example: visible, enabled and still loading in Choices mode gives enabled close buttons,
        /// disabled choice buttons and a text box that ignores picking.
        /// </summary>
        private void ApplyInteractionState()
        {
            bool isInteractive = _isVisible && _isInteractionEnabled;
            bool buttonsAreReady = isInteractive &&
                                   !_isContentLoading &&
                                   _mode == DialogueViewMode.Choices;

            _choiceCloseButton?.SetEnabled(isInteractive);
            _lineCloseButton?.SetEnabled(isInteractive);

            for (int i = 0; i < _choiceButtonBindings.Count; i++)
            {
                _choiceButtonBindings[i].Button.SetEnabled(buttonsAreReady);
            }

            if (_textBox != null)
            {
                _textBox.pickingMode = isInteractive && !_isContentLoading
                    ? PickingMode.Position
                    : PickingMode.Ignore;
            }
        }

        /// <summary>
        /// Takes a fresh version, marks loading, stops typing and removes old buttons. It then
        /// prepares the synchronous part of the view and launches the async load without awaiting
        /// it. The guarded async methods catch and log exceptions from loading themselves.
        /// </summary>
        private void RefreshCurrentContent()
        {
            if (!_isVisible)
            {
                return;
            }

            int version = ++_contentVersion;
            _isContentLoading = true;
            StopTyping();
            ClearChoiceButtons();

            switch (_mode)
            {
                case DialogueViewMode.Choices:
                    PrepareChoiceVisualState();
                    _ = PrepareChoicesGuardedAsync(version);
                    break;

                case DialogueViewMode.Line:
                    PrepareLineVisualState();
                    _ = PrepareLineGuardedAsync(version);
                    break;

                default:
                    // Mode None has nothing to load, so loading ends at once.
                    _isContentLoading = false;
                    break;
            }

            ApplyInteractionState();
        }

        /// <summary>
        /// The fallback header shows until the localized one arrives; line text and portraits are
        /// cleared because the choice panel replaces them.
        /// </summary>
        private void PrepareChoiceVisualState()
        {
            if (_choiceTitle != null)
            {
                _choiceTitle.text = ChoiceTitleFallback;
            }

            ClearLineText();
            ClearPortraits();
            ResetPortraitStateImmediate();
        }

        /// <summary>
        /// Portraits and the focus tween start at once from presentation data, while the text
        /// arrives later from the async load.
        /// </summary>
        private void PrepareLineVisualState()
        {
            ClearLineText();
            DialoguePresentationDefinition presentation = _presentationCatalog.Get(_activeDialogueId);
            DialogueLinePresentationDefinition line = presentation.GetLineAt(_activeLineIndex);

            SetPortrait(_leftPortrait, line.LeftPortrait);
            SetPortrait(_rightPortrait, line.RightPortrait);
            StartPortraitFocusAnimation(line.Focus);
        }

        /// <summary>
        /// The header load starts first, then one title load per choice, and all are awaited so the
        /// loads proceed together. After the await the version is rechecked, since another refresh,
        /// a Hide, a Rebind or Dispose may have happened meanwhile. On failure the error is logged
        /// and buttons are built from preview titles, while the header keeps the fallback set
        /// earlier.
        /// </summary>
        private async Task PrepareChoicesGuardedAsync(int version)
        {
            try
            {
                Task<string> headerTask = _localizationTextLoader.LoadAsync(
                    "UI",
                    ChoiceTitleLocalizationKey,
                    ChoiceTitleFallback);
                Task<string>[] titleTasks = new Task<string>[_activeChoiceIds.Length];

                for (int index = 0; index < _activeChoiceIds.Length; index++)
                {
                    titleTasks[index] = LoadChoiceTitleAsync(_activeChoiceIds[index]);
                }

                // Task.WhenAll returns results in task order, so the titles line up with
                // _activeChoiceIds as BuildChoiceButtons expects.
                string[] titles = await Task.WhenAll(titleTasks);
                string header = await headerTask;

                if (IsContentInvalid(version))
                {
                    return;
                }

                _isContentLoading = false;
                _choiceTitle.text = header;
                BuildChoiceButtons(titles);
                ApplyInteractionState();
            }
            catch (Exception exception)
            {
                if (IsContentInvalid(version))
                {
                    return;
                }

                Debug.LogException(exception);
                _isContentLoading = false;
                BuildFallbackChoiceButtons();
                ApplyInteractionState();
            }
        }

        /// <summary>
        /// The fallback title is the presentation debug preview, or the raw id value when that is
        /// blank; the loader gets it together with the key from the runtime catalog.
        /// </summary>
        private async Task<string> LoadChoiceTitleAsync(DialogueId dialogueId)
        {
            DialogueDefinition definition = _catalog.Get(dialogueId);
            DialoguePresentationDefinition presentation = _presentationCatalog.Get(dialogueId);
            string fallback = string.IsNullOrWhiteSpace(presentation.DebugTitlePreview)
                ? dialogueId.Value
                : presentation.DebugTitlePreview;
            return await _localizationTextLoader.LoadAsync(
                "Dialogue",
                definition.TitleLocalizationKey,
                fallback);
        }

        /// <summary>
        /// Loads the line text and, only if the line has a speaker, the speaker name, with an empty
        /// string as the speaker fallback. Results are applied only if the version is current; on
        /// failure the error is logged and ApplyFallbackLine shows the preview text with no
        /// speaker.
        /// </summary>
        private async Task PrepareLineGuardedAsync(int version)
        {
            try
            {
                DialogueDefinition definition = _catalog.Get(_activeDialogueId);
                DialogueLineDefinition line = definition.GetLineAt(_activeLineIndex);
                DialoguePresentationDefinition presentation = _presentationCatalog.Get(_activeDialogueId);
                DialogueLinePresentationDefinition presentationLine = presentation.GetLineAt(_activeLineIndex);
                // Text fallback: the presentation debug preview, or the localization key itself
                // when the preview is blank.
                string textFallback = string.IsNullOrWhiteSpace(presentationLine.DebugTextPreview)
                    ? line.TextLocalizationKey
                    : presentationLine.DebugTextPreview;

                Task<string> textTask = _localizationTextLoader.LoadAsync(
                    "Dialogue",
                    line.TextLocalizationKey,
                    textFallback);
                Task<string> speakerTask = line.HasSpeaker
                    ? _localizationTextLoader.LoadAsync(
                        "Dialogue",
                        line.SpeakerLocalizationKey,
                        string.Empty)
                    : Task.FromResult(string.Empty);

                // Task.WhenAll keeps argument order, so index 0 is the text and index 1 the
                // speaker.
                string[] lineTexts = await Task.WhenAll(textTask, speakerTask);

                if (IsContentInvalid(version))
                {
                    return;
                }

                _isContentLoading = false;
                // The typing voice is enabled exactly for lines that have a speaker.
                ApplyLineText(
                    lineTexts[0],
                    lineTexts[1],
                    presentationLine.CharactersPerSecond,
                    line.HasSpeaker);
                ApplyInteractionState();
            }
            catch (Exception exception)
            {
                if (IsContentInvalid(version))
                {
                    return;
                }

                Debug.LogException(exception);
                ApplyFallbackLine();
                _isContentLoading = false;
                ApplyInteractionState();
            }
        }

        /// <summary>
        /// Rebuilds the same fallback text as PrepareLineGuardedAsync without calling the loader,
        /// and passes an empty speaker so the speaker label is hidden; the voice still follows
        /// HasSpeaker.
        /// </summary>
        private void ApplyFallbackLine()
        {
            DialogueDefinition definition = _catalog.Get(_activeDialogueId);
            DialogueLineDefinition line = definition.GetLineAt(_activeLineIndex);
            DialogueLinePresentationDefinition presentationLine =
                _presentationCatalog.Get(_activeDialogueId).GetLineAt(_activeLineIndex);
            string textFallback = string.IsNullOrWhiteSpace(presentationLine.DebugTextPreview)
                ? line.TextLocalizationKey
                : presentationLine.DebugTextPreview;
            ApplyLineText(
                textFallback,
                string.Empty,
                presentationLine.CharactersPerSecond,
                line.HasSpeaker);
        }

        /// <summary>
        /// Formats both strings, treating null as empty. The speaker label is hidden when the
        /// formatted name is blank, and the text is not written directly but revealed through
        /// StartTyping.
        /// </summary>
        private void ApplyLineText(
            string text,
            string speaker,
            float charactersPerSecond,
            bool typingVoiceEnabled)
        {
            string formattedText = UiRichTextFormatter.Format(text ?? string.Empty);
            string formattedSpeaker = UiRichTextFormatter.Format(speaker ?? string.Empty);

            if (_speakerLabel != null)
            {
                _speakerLabel.text = formattedSpeaker;
                _speakerLabel.style.display = string.IsNullOrWhiteSpace(formattedSpeaker)
                    ? DisplayStyle.None
                    : DisplayStyle.Flex;
            }

            StartTyping(formattedText, charactersPerSecond, typingVoiceEnabled);
        }

        /// <summary>
        /// Throws if the title count differs from the active choice count; inside the guarded load
        /// that exception is caught and fallback buttons are built instead. A blank title is
        /// replaced by the raw id value.
        /// </summary>
        private void BuildChoiceButtons(string[] titles)
        {
            ClearChoiceButtons();

            if (titles == null || titles.Length != _activeChoiceIds.Length)
            {
                throw new InvalidOperationException(
                    "Количество локализованных Dialogue titles не соответствует активному choice list.");
            }

            for (int index = 0; index < titles.Length; index++)
            {
                DialogueId dialogueId = _activeChoiceIds[index];
                string title = string.IsNullOrWhiteSpace(titles[index])
                    ? dialogueId.Value
                    : titles[index];
                AddChoiceButton(dialogueId, title);
            }
        }

        /// <summary>
        /// Builds buttons without localization, titled with the presentation preview title or the
        /// raw id value.
        /// </summary>
        private void BuildFallbackChoiceButtons()
        {
            ClearChoiceButtons();

            for (int index = 0; index < _activeChoiceIds.Length; index++)
            {
                DialogueId dialogueId = _activeChoiceIds[index];
                DialoguePresentationDefinition presentation = _presentationCatalog.Get(dialogueId);
                string title = string.IsNullOrWhiteSpace(presentation.DebugTitlePreview)
                    ? dialogueId.Value
                    : presentation.DebugTitlePreview;
                AddChoiceButton(dialogueId, title);
            }
        }

        /// <summary>
        /// The lambda captures this button's id, and the binding keeps the same delegate instance
        /// so it can later be unsubscribed; _choiceList must be bound when this runs.
        /// </summary>
        private void AddChoiceButton(DialogueId dialogueId, string title)
        {
            Button button = new Button { text = title };
            button.AddToClassList(ChoiceButtonClass);

            Action callback = () => OnChoiceClicked(dialogueId);
            button.clicked += callback;

            _choiceList.Add(button);
            _choiceButtonBindings.Add(new ChoiceButtonBinding(button, callback));
        }

        /// <summary>
        /// Disposing each binding detaches its handler and removes its button; clearing the list
        /// element afterwards removes anything else left in it.
        /// </summary>
        private void ClearChoiceButtons()
        {
            for (int index = 0; index < _choiceButtonBindings.Count; index++)
            {
                _choiceButtonBindings[index].Dispose();
            }

            _choiceButtonBindings.Clear();
            _choiceList?.Clear();
        }

        /// <summary>
        /// The rate is clamped to at least one character per second, so a zero or negative rate
        /// still finishes: 0 becomes 1, and a line with 12 visible characters then takes 12
        /// seconds. Text with no visible characters is shown complete at once with the continue
        /// marker visible; otherwise TickTyping takes over.
        /// </summary>
        private void StartTyping(
            string text,
            float charactersPerSecond,
            bool typingVoiceEnabled)
        {
            _fullText = text ?? string.Empty;
            _charactersPerSecond = Mathf.Max(1f, charactersPerSecond);
            _visibleCharacters = 0f;
            _totalVisibleCharacters = RichTextTypingBuilder.CountVisibleCharacters(_fullText);
            _typingVoiceEnabled = typingVoiceEnabled;
            _lastVoiceSoundVisibleCharacter = 0;
            _typingVoiceCooldown = 0f;
            if (_textLabel != null)
            {
                _textLabel.text = string.Empty;
            }

            SetContinueVisible(false);

            if (_totalVisibleCharacters <= 0)
            {
                CompleteTypingImmediate();
                return;
            }

            _isTyping = true;
        }

        /// <summary>
        /// Resets typing and voice state and hides the continue marker, but leaves the label text
        /// as it is.
        /// </summary>
        private void StopTyping()
        {
            _isTyping = false;
            _visibleCharacters = 0f;
            _totalVisibleCharacters = 0;
            _fullText = string.Empty;
            _typingVoiceEnabled = false;
            _lastVoiceSoundVisibleCharacter = 0;
            _typingVoiceCooldown = 0f;
            SetContinueVisible(false);
        }

        /// <summary>
        /// Reveals the whole formatted text and shows the continue marker. It is called when the
        /// reveal reaches the end, for text with no visible characters, and on a text box click
        /// during typing.
        /// </summary>
        private void CompleteTypingImmediate()
        {
            _isTyping = false;
            _visibleCharacters = _totalVisibleCharacters;
            if (_textLabel != null)
            {
                _textLabel.text = _fullText;
            }

            SetContinueVisible(true);
        }

        private void OnUiTick(UiTickContext context)
        {
            TickTyping(context.UnscaledDeltaTime);
            TickPortraitFocus(context.UnscaledDeltaTime);
        }

        /// <summary>
        /// Runs only for a visible line being typed. The fractional count grows by rate times delta
        /// and is floored. At 30 characters per second and 0.1 second ticks, a 10-character line
        /// shows 3, 6 and 9 characters, then completes on the fourth tick when 12 is capped to 10.
        /// The voice check sees each new count before completion.
        /// </summary>
        private void TickTyping(float deltaTime)
        {
            if (!_isVisible || _mode != DialogueViewMode.Line || !_isTyping)
            {
                return;
            }

            // The cooldown is reduced before the voice check, so with a 0.065 second cooldown and
            // 0.05 second ticks the next cue can play on the second tick after the last one.
            _typingVoiceCooldown = Mathf.Max(0f, _typingVoiceCooldown - deltaTime);
            _visibleCharacters += _charactersPerSecond * deltaTime;
            int visibleCount = Mathf.Min(
                _totalVisibleCharacters,
                Mathf.FloorToInt(_visibleCharacters));
            TryPlayTypingVoice(visibleCount);

            if (visibleCount >= _totalVisibleCharacters)
            {
                CompleteTypingImmediate();
                return;
            }

            if (_textLabel != null)
            {
                // The label is rebuilt from the full text each tick with visibleCount characters
                // revealed by RichTextTypingBuilder.
                _textLabel.text = RichTextTypingBuilder.Build(_fullText, visibleCount);
            }
        }

        /// <summary>
        /// Plays the voice cue when at least 4 characters were revealed since the last cue, the
        /// cooldown has expired, and the last revealed character is a letter or digit. Example:
        /// last cue at 4, now 8 visible, character at index 7 is a letter: the cue plays, the
        /// marker moves to 8 and the cooldown resets to 0.065. If that character were a space,
        /// nothing is recorded and the check repeats on the next tick with a higher count.
        /// </summary>
        private void TryPlayTypingVoice(int visibleCharacters)
        {
            if (!_typingVoiceEnabled || _typingVoiceCooldown > 0f)
            {
                return;
            }

            int progress = visibleCharacters - _lastVoiceSoundVisibleCharacter;
            if (progress < TypingVoiceCharactersPerSound)
            {
                return;
            }

            // Index of the most recently revealed visible character; if the builder cannot resolve
            // it, no cue plays this tick.
            int visibleCharacterIndex = visibleCharacters - 1;
            if (!RichTextTypingBuilder.TryGetVisibleCharacterAt(
                    _fullText,
                    visibleCharacterIndex,
                    out char visibleCharacter))
            {
                return;
            }

            // Пробелы и знаки препинания не озвучиваем.
            if (!char.IsLetterOrDigit(visibleCharacter))
            {
                return;
            }

            _audioCuePlayer.Play(AudioCueId.DialogueVoice);
            _lastVoiceSoundVisibleCharacter = visibleCharacters;
            _typingVoiceCooldown = TypingVoiceMinimumIntervalSeconds;
        }

        /// <summary>
        /// Starts from the current values rather than from neutral, so a focus change during a
        /// tween continues smoothly from the in-between values.
        /// </summary>
        private void StartPortraitFocusAnimation(DialoguePortraitFocus focus)
        {
            _startLeftScale = _leftScale;
            _startRightScale = _rightScale;
            _startLeftOpacity = _leftOpacity;
            _startRightOpacity = _rightOpacity;

            ResolvePortraitTargets(
                focus,
                out _targetLeftScale,
                out _targetLeftOpacity,
                out _targetRightScale,
                out _targetRightOpacity);

            _portraitFocusElapsed = 0f;
            _isPortraitFocusAnimating = true;
        }

        /// <summary>
        /// Smoothstep-eased interpolation over 0.14 seconds. Example, neutral to left focus: at
        /// 0.07 seconds normalized and eased are both 0.5, so the left portrait is at scale 1.025
        /// and opacity 0.91, and the right one at 0.97 and 0.685. Values are applied every tick,
        /// and the animation stops once normalized reaches 1.
        /// </summary>
        private void TickPortraitFocus(float deltaTime)
        {
            if (!_isPortraitFocusAnimating)
            {
                return;
            }

            _portraitFocusElapsed += deltaTime;
            float normalized = Mathf.Clamp01(_portraitFocusElapsed / PortraitFocusSeconds);
            float eased = Mathf.SmoothStep(0f, 1f, normalized);

            _leftScale = Mathf.Lerp(_startLeftScale, _targetLeftScale, eased);
            _rightScale = Mathf.Lerp(_startRightScale, _targetRightScale, eased);
            _leftOpacity = Mathf.Lerp(_startLeftOpacity, _targetLeftOpacity, eased);
            _rightOpacity = Mathf.Lerp(_startRightOpacity, _targetRightOpacity, eased);
            ApplyPortraitState();

            if (normalized >= 1f)
            {
                _isPortraitFocusAnimating = false;
            }
        }

        /// <summary>
        /// Stops any running tween and snaps both portraits to neutral scale and opacity.
        /// </summary>
        private void ResetPortraitStateImmediate()
        {
            _isPortraitFocusAnimating = false;
            _leftScale = NeutralScale;
            _rightScale = NeutralScale;
            _leftOpacity = NeutralOpacity;
            _rightOpacity = NeutralOpacity;
            ApplyPortraitState();
        }

        private void ApplyPortraitState()
        {
            ApplyPortraitState(_leftPortrait, _leftScale, _leftOpacity);
            ApplyPortraitState(_rightPortrait, _rightScale, _rightOpacity);
        }

        /// <summary>
        /// Scales x and y equally and keeps z at 1; a null element, as before binding, is skipped.
        /// </summary>
        private static void ApplyPortraitState(
            VisualElement portrait,
            float scale,
            float opacity)
        {
            if (portrait == null)
            {
                return;
            }

            portrait.style.scale = new Scale(new Vector3(scale, scale, 1f));
            portrait.style.opacity = opacity;
        }

        /// <summary>
        /// Maps the focus side to targets: the focused portrait is enlarged and opaque, the other
        /// shrunk and dimmed, and None gives both neutral values. Any other enum value throws.
        /// </summary>
        private static void ResolvePortraitTargets(
            DialoguePortraitFocus focus,
            out float leftScale,
            out float leftOpacity,
            out float rightScale,
            out float rightOpacity)
        {
            switch (focus)
            {
                case DialoguePortraitFocus.Left:
                    leftScale = FocusedScale;
                    leftOpacity = FocusedOpacity;
                    rightScale = UnfocusedScale;
                    rightOpacity = UnfocusedOpacity;
                    break;

                case DialoguePortraitFocus.Right:
                    leftScale = UnfocusedScale;
                    leftOpacity = UnfocusedOpacity;
                    rightScale = FocusedScale;
                    rightOpacity = FocusedOpacity;
                    break;

                case DialoguePortraitFocus.None:
                    leftScale = NeutralScale;
                    leftOpacity = NeutralOpacity;
                    rightScale = NeutralScale;
                    rightOpacity = NeutralOpacity;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(focus),
                        focus,
                        "Dialogue Portrait Focus не поддерживается.");
            }
        }

        /// <summary>
        /// A null sprite hides the element and leaves its previous background image in place;
        /// otherwise the sprite is set and the element shown.
        /// </summary>
        private static void SetPortrait(VisualElement element, Sprite sprite)
        {
            if (element == null)
            {
                return;
            }

            if (sprite == null)
            {
                element.style.display = DisplayStyle.None;
                return;
            }

            element.style.backgroundImage = new StyleBackground(sprite);
            element.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Hides both portraits without removing their images; the next SetPortrait call replaces
        /// or hides them.
        /// </summary>
        private void ClearPortraits()
        {
            if (_leftPortrait != null)
            {
                _leftPortrait.style.display = DisplayStyle.None;
            }

            if (_rightPortrait != null)
            {
                _rightPortrait.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Empties the speaker and text labels and hides the speaker and the continue marker.
        /// </summary>
        private void ClearLineText()
        {
            if (_speakerLabel != null)
            {
                _speakerLabel.text = string.Empty;
                _speakerLabel.style.display = DisplayStyle.None;
            }

            if (_textLabel != null)
            {
                _textLabel.text = string.Empty;
            }

            SetContinueVisible(false);
        }

        /// <summary>
        /// Uses visibility rather than display, so the hidden marker still keeps its space in the
        /// layout.
        /// </summary>
        private void SetContinueVisible(bool isVisible)
        {
            if (_continueLabel == null)
            {
                return;
            }

            _continueLabel.style.visibility = isVisible
                ? Visibility.Visible
                : Visibility.Hidden;
        }

        /// <summary>
        /// Repeats the conditions that ApplyInteractionState uses for choice buttons, so a click is
        /// ignored whenever those buttons should be disabled.
        /// </summary>
        private void OnChoiceClicked(DialogueId dialogueId)
        {
            if (!_isVisible ||
                !_isInteractionEnabled ||
                _isContentLoading ||
                _mode != DialogueViewMode.Choices)
            {
                return;
            }

            ChoiceSelected?.Invoke(dialogueId);
        }

        /// <summary>
        /// The first click on a line still typing only reveals the rest; a click after the line is
        /// complete raises AdvanceRequested. Clicks during loading or in another mode are ignored.
        /// </summary>
        private void OnTextBoxClicked(ClickEvent _)
        {
            if (!_isVisible ||
                !_isInteractionEnabled ||
                _isContentLoading ||
                _mode != DialogueViewMode.Line)
            {
                return;
            }

            if (_isTyping)
            {
                CompleteTypingImmediate();
                return;
            }

            AdvanceRequested?.Invoke();
        }

        /// <summary>
        /// Closing is not blocked by loading, in line with the close button rule in
        /// ApplyInteractionState.
        /// </summary>
        private void OnCloseClicked()
        {
            if (!_isVisible || !_isInteractionEnabled)
            {
                return;
            }

            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Rejects a null or empty list, any uninitialized id and any duplicate. The ids are copied
        /// into a new array, so later changes to the caller's list do not affect the view.
        /// </summary>
        private DialogueId[] CopyAndValidateChoices(
            IReadOnlyList<DialogueId> dialogueIds)
        {
            if (dialogueIds == null)
            {
                throw new ArgumentNullException(nameof(dialogueIds));
            }

            if (dialogueIds.Count == 0)
            {
                throw new ArgumentException(
                    "Dialogue choice list должен содержать хотя бы один диалог.",
                    nameof(dialogueIds));
            }

            DialogueId[] result = new DialogueId[dialogueIds.Count];
            HashSet<DialogueId> unique = new HashSet<DialogueId>();

            for (int index = 0; index < dialogueIds.Count; index++)
            {
                DialogueId dialogueId = dialogueIds[index];
                if (!dialogueId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Dialogue choice содержит неинициализированный Id.",
                        nameof(dialogueIds));
                }

                if (!unique.Add(dialogueId))
                {
                    throw new ArgumentException(
                        $"Dialogue '{dialogueId}' " +
                        "указан в choice list повторно.",
                        nameof(dialogueIds));
                }

                // Each id is looked up in both catalogs so that a lookup failure is raised here,
                // before ShowChoices changes any state; the results are discarded.
                _catalog.Get(dialogueId);
                _presentationCatalog.Get(dialogueId);
                result[index] = dialogueId;
            }

            return result;
        }

        /// <summary>
        /// Requires an initialized id, an index inside the runtime line list, and equal line counts
        /// in the runtime and presentation definitions, so later GetLineAt calls on both share one
        /// index range.
        /// </summary>
        private void ValidateLine(DialogueId dialogueId, int lineIndex)
        {
            if (!dialogueId.IsInitialized)
            {
                throw new ArgumentException("Dialogue Id должен быть инициализирован.", nameof(dialogueId));
            }

            DialogueDefinition dialogue = _catalog.Get(dialogueId);
            DialoguePresentationDefinition presentation = _presentationCatalog.Get(dialogueId);

            // Casting to uint folds the negative check into one comparison: -1 becomes 4294967295,
            // which is above any int line count.
            if ((uint)lineIndex >= (uint)dialogue.LineCount)
            {
                throw new ArgumentOutOfRangeException(nameof(lineIndex));
            }

            if (presentation.LineCount != dialogue.LineCount)
            {
                throw new InvalidOperationException(
                    $"Dialogue '{dialogueId}' содержит " +
                    "несогласованное количество runtime и presentation реплик.");
            }
        }

        /// <summary>
        /// True when the load that captured this version must not touch the UI: the view was
        /// disposed or hidden, or a newer refresh, Hide, Rebind or Dispose has taken place.
        /// </summary>
        private bool IsContentInvalid(int version)
        {
            return _isDisposed || !_isVisible || version != _contentVersion;
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(DialogueView));
            }
        }

        /// <summary>
        /// Finds the first descendant with the given name and type, and throws with both if it is
        /// missing.
        /// </summary>
        private static T RequireElement<T>(VisualElement root, string name)
            where T : VisualElement
        {
            T element = root.Q<T>(name: name);
            if (element == null)
            {
                throw new InvalidOperationException(
                    $"UI element '{name}' типа '{typeof(T).Name}' не найден.");
            }

            return element;
        }

        /// <summary>
        /// None is set only while the view is hidden; Choices and Line select which panel
        /// ApplyState displays.
        /// </summary>
        private enum DialogueViewMode
        {
            None = 0,
            Choices = 1,
            Line = 2
        }

        /// <summary>
        /// Ties a choice button to the exact delegate subscribed to its clicked event, so disposal
        /// removes that handler and the button together; Dispose acts once, and later calls do
        /// nothing.
        /// </summary>
        private sealed class ChoiceButtonBinding : IDisposable
        {
            private readonly Action _callback;
            private bool _isDisposed;

            public ChoiceButtonBinding(Button button, Action callback)
            {
                Button = button ?? throw new ArgumentNullException(nameof(button));
                _callback = callback ?? throw new ArgumentNullException(nameof(callback));
            }

            public Button Button { get; }

            public void Dispose()
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                Button.clicked -= _callback;
                Button.RemoveFromHierarchy();
            }
        }
    }
}
