/*
 * Builds the settings dialog from a UI template, places it in the app's modal layer, keeps its
 * controls in step with a SettingsDialogViewState and turns user input into events. The template
 * is created only in Rebind, which is registered with the root view as a reload callback. Until
 * Rebind runs, ApplyState and SetLocalization only store their input, and the render steps do
 * nothing. Each Rebind first unhooks and removes the previous instance, then looks up the required
 * elements, subscribes handlers and redraws the stored state. Slider and mute edits come back as a
 * full AudioSettings snapshot, and each button raises its own request event, all gated by the busy
 * flag.
 */
using System;
using Raid.Application.Localization;
using Raid.Application.Settings;
using Raid.UI.Assets;
using Raid.UI.Localization;
using Raid.UI.Shell;
using Raid.UI.Templates;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Settings
{
    /// <summary>
    /// UI-представление диалога настроек внутри общего ModalLayer.
    /// </summary>
    public sealed class SettingsDialogView : ISettingsDialogView, IUiLocalizationTarget, IUiLanguageToggleSource, IDisposable
    {
        /// <summary>
        /// These names must match element names in the template, because RequireElement throws for
        /// any that is missing or has another type. The label found by StatusLabelName also shows
        /// success messages.
        /// </summary>
        private const string DialogName = "settings-dialog";
        private const string MasterSliderName = "settings-master";
        private const string MusicSliderName = "settings-music";
        private const string SfxSliderName = "settings-sfx";
        private const string AmbienceSliderName = "settings-ambience";
        private const string MasterValueName = "settings-master-value";
        private const string MusicValueName = "settings-music-value";
        private const string SfxValueName = "settings-sfx-value";
        private const string AmbienceValueName = "settings-ambience-value";
        private const string MuteToggleName = "settings-mute";
        private const string DefaultsButtonName = "settings-defaults";
        private const string DataSectionName = "settings-data-section";
        private const string DataLabelName = "settings-data-label";
        private const string WipeProgressButtonName = "settings-wipe-progress";
        private const string CancelButtonName = "settings-cancel";
        private const string ApplyButtonName = "settings-apply";
        private const string StatusLabelName = "settings-error";
        private const string LanguageButtonName = "settings-language-toggle";
        private const string TitleName = "settings-title";
        private const string MasterLabelName = "settings-master-label";
        private const string MusicLabelName = "settings-music-label";
        private const string SfxLabelName = "settings-sfx-label";
        private const string AmbienceLabelName = "settings-ambience-label";
        private const string LanguageLabelName = "settings-language-label";
        /// <summary>
        /// This class is switched on only when the status message is non-empty and IsStatusError is
        /// false.
        /// </summary>
        private const string SuccessStatusClass = "settings-dialog__status--success";

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;

        /// <summary>
        /// This is null while no template is bound. All element fields below are set together in
        /// Rebind and cleared together in UnbindVisualTree, which is why the render methods
        /// null-check them.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _dialog;
        private VisualElement _dataSection;
        private Slider _masterSlider;
        private Slider _musicSlider;
        private Slider _sfxSlider;
        private Slider _ambienceSlider;
        private Label _masterValueLabel;
        private Label _musicValueLabel;
        private Label _sfxValueLabel;
        private Label _ambienceValueLabel;
        private Label _titleLabel;
        private Label _masterLabel;
        private Label _musicLabel;
        private Label _sfxLabel;
        private Label _ambienceLabel;
        private Label _languageLabel;
        private Label _dataLabel;
        private Label _statusLabel;
        private Toggle _muteToggle;
        private Button _languageButton;
        private Button _defaultsButton;
        private Button _wipeProgressButton;
        private Button _cancelButton;
        private Button _applyButton;
        private ILocalization _localization;
        /// <summary>
        /// This starts hidden with default audio, so a Rebind that comes before any ApplyState
        /// draws a hidden, non-interactive dialog.
        /// </summary>
        private SettingsDialogViewState _state = new SettingsDialogViewState(
            isVisible: false,
            isBusy: false,
            canApply: false,
            canWipeProgress: false,
            audio: AudioSettings.Default,
            statusMessage: string.Empty,
            isStatusError: false
        );

        /// <summary>
        /// This is true only while ApplyAudioState writes state values into the controls, so that
        /// RaiseAudioChanged ignores any change callback fired during that write.
        /// </summary>
        private bool _isApplyingState;
        private bool _isDisposed;

        public SettingsDialogView(AppUiRootView appUiRootView, IUiTemplateFactory templateFactory)
        {
            _appUiRootView = appUiRootView ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory ?? throw new ArgumentNullException(nameof(templateFactory));
            // No visual tree exists yet. The dialog is built only when the root view invokes this
            // callback.
            _appUiRootView.RegisterReloadCallback(Rebind);
        }

        public event Action<AudioSettings> AudioChanged;
        public event Action LanguageToggleRequested;
        public event Action DefaultsRequested;
        public event Action WipeProgressRequested;
        public event Action ApplyRequested;
        public event Action CancelRequested;

        /// <summary>
        /// The state is stored even when nothing is bound, and the next Rebind draws it.
        /// </summary>
        public void ApplyState(SettingsDialogViewState state)
        {
            EnsureNotDisposed();

            _state = state;
            ApplyVisualState();
        }

        /// <summary>
        /// This throws on null. When a tree is bound, the texts update at once. Otherwise they are
        /// applied on the next render.
        /// </summary>
        public void SetLocalization(ILocalization localization)
        {
            EnsureNotDisposed();

            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            ApplyLocalization();
        }

        /// <summary>
        /// A second call returns at once. The callback is unregistered before unbinding so that a
        /// later reload cannot rebuild the dialog. The events are cleared so that the view no
        /// longer keeps subscribers referenced.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            _appUiRootView.UnregisterReloadCallback(Rebind);
            UnbindVisualTree();

            AudioChanged = null;
            LanguageToggleRequested = null;
            DefaultsRequested = null;
            WipeProgressRequested = null;
            ApplyRequested = null;
            CancelRequested = null;
        }

        /// <summary>
        /// The order is: drop the old instance, create a new one, attach it to the modal layer,
        /// resolve elements, subscribe, then render. If an element is missing, the exception leaves
        /// the new instance attached with some fields set, and the next UnbindVisualTree removes
        /// it.
        /// </summary>
        private void Rebind()
        {
            EnsureNotDisposed();
            UnbindVisualTree();

            _instanceRoot = _templateFactory.Create(UiAssetId.SettingsDialog);
            if (_instanceRoot == null)
                throw new InvalidOperationException("IUiTemplateFactory вернул пустой экземпляр Settings Dialog.");

            _appUiRootView.ModalLayer.Add(_instanceRoot);

            // Every other element is searched below the dialog element, so all of them must be its
            // descendants in the template.
            _dialog = RequireElement<VisualElement>(_instanceRoot, DialogName);
            _titleLabel = RequireElement<Label>(_dialog, TitleName);
            _masterLabel = RequireElement<Label>(_dialog, MasterLabelName);
            _musicLabel = RequireElement<Label>(_dialog, MusicLabelName);
            _sfxLabel = RequireElement<Label>(_dialog, SfxLabelName);
            _ambienceLabel = RequireElement<Label>(_dialog, AmbienceLabelName);
            _languageLabel = RequireElement<Label>(_dialog, LanguageLabelName);
            _masterSlider = RequireElement<Slider>(_dialog, MasterSliderName);
            _musicSlider = RequireElement<Slider>(_dialog, MusicSliderName);
            _sfxSlider = RequireElement<Slider>(_dialog, SfxSliderName);
            _ambienceSlider = RequireElement<Slider>(_dialog, AmbienceSliderName);
            _masterValueLabel = RequireElement<Label>(_dialog, MasterValueName);
            _musicValueLabel = RequireElement<Label>(_dialog, MusicValueName);
            _sfxValueLabel = RequireElement<Label>(_dialog, SfxValueName);
            _ambienceValueLabel = RequireElement<Label>(_dialog, AmbienceValueName);
            _muteToggle = RequireElement<Toggle>(_dialog, MuteToggleName);
            _languageButton = RequireElement<Button>(_dialog, LanguageButtonName);
            _defaultsButton = RequireElement<Button>(_dialog, DefaultsButtonName);
            _dataSection = RequireElement<VisualElement>(_dialog, DataSectionName);
            _dataLabel = RequireElement<Label>(_dialog, DataLabelName);
            _wipeProgressButton = RequireElement<Button>(_dialog, WipeProgressButtonName);
            _cancelButton = RequireElement<Button>(_dialog, CancelButtonName);
            _applyButton = RequireElement<Button>(_dialog, ApplyButtonName);
            _statusLabel = RequireElement<Label>(_dialog, StatusLabelName);

            // Handlers are attached only after every lookup has succeeded, so a handler never runs
            // while a control field is still null.
            _masterSlider.RegisterValueChangedCallback(OnMasterChanged);
            _musicSlider.RegisterValueChangedCallback(OnMusicChanged);
            _sfxSlider.RegisterValueChangedCallback(OnSfxChanged);
            _ambienceSlider.RegisterValueChangedCallback(OnAmbienceChanged);
            _muteToggle.RegisterValueChangedCallback(OnMuteChanged);
            _languageButton.clicked += OnLanguageToggleClicked;
            _defaultsButton.clicked += OnDefaultsClicked;
            _wipeProgressButton.clicked += OnWipeProgressClicked;
            _cancelButton.clicked += OnCancelClicked;
            _applyButton.clicked += OnApplyClicked;

            // This redraws the last stored state, including localization, onto the freshly created
            // elements.
            ApplyVisualState();
        }

        /// <summary>
        /// This can run before any Rebind, from Dispose or the first Rebind, so each unsubscribe is
        /// null-checked. It detaches the instance from the modal layer and clears every field,
        /// which turns the render methods into no-ops.
        /// </summary>
        private void UnbindVisualTree()
        {
            if (_masterSlider != null)
                _masterSlider.UnregisterValueChangedCallback(OnMasterChanged);

            if (_musicSlider != null)
                _musicSlider.UnregisterValueChangedCallback(OnMusicChanged);

            if (_sfxSlider != null)
                _sfxSlider.UnregisterValueChangedCallback(OnSfxChanged);

            if (_ambienceSlider != null)
                _ambienceSlider.UnregisterValueChangedCallback(OnAmbienceChanged);

            if (_muteToggle != null)
                _muteToggle.UnregisterValueChangedCallback(OnMuteChanged);

            if (_languageButton != null)
                _languageButton.clicked -= OnLanguageToggleClicked;

            if (_defaultsButton != null)
                _defaultsButton.clicked -= OnDefaultsClicked;

            if (_wipeProgressButton != null)
                _wipeProgressButton.clicked -= OnWipeProgressClicked;

            if (_cancelButton != null)
                _cancelButton.clicked -= OnCancelClicked;

            if (_applyButton != null)
                _applyButton.clicked -= OnApplyClicked;

            _instanceRoot?.RemoveFromHierarchy();
            _instanceRoot = null;
            _dialog = null;
            _dataSection = null;
            _masterSlider = null;
            _musicSlider = null;
            _sfxSlider = null;
            _ambienceSlider = null;
            _masterValueLabel = null;
            _musicValueLabel = null;
            _sfxValueLabel = null;
            _ambienceValueLabel = null;
            _titleLabel = null;
            _masterLabel = null;
            _musicLabel = null;
            _sfxLabel = null;
            _ambienceLabel = null;
            _languageLabel = null;
            _dataLabel = null;
            _statusLabel = null;
            _muteToggle = null;
            _languageButton = null;
            _defaultsButton = null;
            _wipeProgressButton = null;
            _cancelButton = null;
            _applyButton = null;
        }

        /// <summary>
        /// While hidden, both the root and the dialog ignore pointer picking as well as being set
        /// to display none.
        /// </summary>
        private void ApplyVisualState()
        {
            if (_instanceRoot == null)
                return;

            _instanceRoot.style.display = _state.IsVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _instanceRoot.pickingMode = _state.IsVisible ? PickingMode.Position : PickingMode.Ignore;
            _dialog.pickingMode = _state.IsVisible ? PickingMode.Position : PickingMode.Ignore;

            ApplyAudioState();
            ApplyInteractionState();
            ApplyStatusState();
            // Texts are reapplied on every render because Rebind creates new elements that carry
            // the template's default text.
            ApplyLocalization();

            // BringToFront moves the instance to the end of its parent's children, so it is drawn
            // above other content in the modal layer.
            if (_state.IsVisible)
                _instanceRoot.BringToFront();
        }

        /// <summary>
        /// The finally block clears the flag even if a setter throws, so later slider input is not
        /// ignored.
        /// </summary>
        private void ApplyAudioState()
        {
            _isApplyingState = true;

            try
            {
                AudioSettings audio = _state.Audio;

                _masterSlider?.SetValueWithoutNotify(audio.MasterVolume);
                _musicSlider?.SetValueWithoutNotify(audio.MusicVolume);
                _sfxSlider?.SetValueWithoutNotify(audio.SfxVolume);
                _ambienceSlider?.SetValueWithoutNotify(audio.AmbienceVolume);
                _muteToggle?.SetValueWithoutNotify(audio.IsMuted);

                // The percentage labels follow the stored state, not the live slider values. After
                // a drag they change only when the owner sends back a new state.
                SetPercentage(_masterValueLabel, audio.MasterVolume);
                SetPercentage(_musicValueLabel, audio.MusicVolume);
                SetPercentage(_sfxValueLabel, audio.SfxVolume);
                SetPercentage(_ambienceValueLabel, audio.AmbienceVolume);
            }
            finally
            {
                _isApplyingState = false;
            }
        }

        /// <summary>
        /// Controls are enabled only when the dialog is visible and not busy. Wipe and Apply also
        /// need their own permission flags. For example, visible, not busy and CanApply false
        /// leaves Cancel enabled and Apply disabled.
        /// </summary>
        private void ApplyInteractionState()
        {
            bool canInteract = _state.IsVisible && !_state.IsBusy;

            _masterSlider?.SetEnabled(canInteract);
            _musicSlider?.SetEnabled(canInteract);
            _sfxSlider?.SetEnabled(canInteract);
            _ambienceSlider?.SetEnabled(canInteract);
            _muteToggle?.SetEnabled(canInteract);
            _languageButton?.SetEnabled(canInteract);
            _defaultsButton?.SetEnabled(canInteract);

            // When wiping is not allowed, the whole data section is hidden, not just disabled.
            if (_dataSection != null)
                _dataSection.style.display = _state.CanWipeProgress ? DisplayStyle.Flex : DisplayStyle.None;

            _wipeProgressButton?.SetEnabled(canInteract && _state.CanWipeProgress);
            _cancelButton?.SetEnabled(canInteract);
            _applyButton?.SetEnabled(canInteract && _state.CanApply);
        }

        /// <summary>
        /// An empty message hides the label. The state constructor trims the message, so a
        /// whitespace-only message is empty too.
        /// </summary>
        private void ApplyStatusState()
        {
            if (_statusLabel == null)
                return;

            bool hasMessage = !string.IsNullOrWhiteSpace(_state.StatusMessage);
            _statusLabel.text = _state.StatusMessage;
            _statusLabel.EnableInClassList(SuccessStatusClass, hasMessage && !_state.IsStatusError);
            _statusLabel.style.display = hasMessage ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void OnMasterChanged(ChangeEvent<float> changeEvent)
        {
            RaiseAudioChanged();
        }

        private void OnMusicChanged(ChangeEvent<float> changeEvent)
        {
            RaiseAudioChanged();
        }

        private void OnSfxChanged(ChangeEvent<float> changeEvent)
        {
            RaiseAudioChanged();
        }

        private void OnAmbienceChanged(ChangeEvent<float> changeEvent)
        {
            RaiseAudioChanged();
        }

        private void OnMuteChanged(ChangeEvent<bool> changeEvent)
        {
            RaiseAudioChanged();
        }

        /// <summary>
        /// The snapshot is built from all five controls, not only the one that changed, so
        /// subscribers always receive complete settings. The event is skipped while state is being
        /// written, while hidden and while busy. The view does not update _state itself.
        /// </summary>
        private void RaiseAudioChanged()
        {
            if (_isApplyingState || !_state.IsVisible || _state.IsBusy)
                return;

            var audio = new AudioSettings(
                _masterSlider.value,
                _musicSlider.value,
                _sfxSlider.value,
                _ambienceSlider.value,
                _muteToggle.value
            );

            AudioChanged?.Invoke(audio);
        }

        /// <summary>
        /// Only this handler also checks visibility. The handlers below check IsBusy and their own
        /// permission flag, and otherwise depend on ApplyInteractionState having disabled the
        /// buttons.
        /// </summary>
        private void OnLanguageToggleClicked()
        {
            if (!_state.IsVisible || _state.IsBusy)
                return;

            LanguageToggleRequested?.Invoke();
        }

        private void OnDefaultsClicked()
        {
            if (_state.IsBusy)
                return;

            DefaultsRequested?.Invoke();
        }

        /// <summary>
        /// This also requires CanWipeProgress, matching the button's enabled state.
        /// </summary>
        private void OnWipeProgressClicked()
        {
            if (_state.IsBusy || !_state.CanWipeProgress)
                return;

            WipeProgressRequested?.Invoke();
        }

        private void OnCancelClicked()
        {
            if (_state.IsBusy)
                return;

            CancelRequested?.Invoke();
        }

        /// <summary>
        /// This also requires CanApply, matching the button's enabled state.
        /// </summary>
        private void OnApplyClicked()
        {
            if (_state.IsBusy || !_state.CanApply)
                return;

            ApplyRequested?.Invoke();
        }

        /// <summary>
        /// This does nothing until SetLocalization has run, and SetText skips elements that are not
        /// bound.
        /// </summary>
        private void ApplyLocalization()
        {
            if (_localization == null)
                return;

            SetText(_titleLabel, "common.settings", "Настройки");
            SetText(_masterLabel, "settings.master_volume", "Общая громкость");
            SetText(_musicLabel, "settings.music", "Музыка");
            SetText(_sfxLabel, "settings.sound_effects", "Эффекты");
            SetText(_ambienceLabel, "settings.ambience", "Окружение");
            SetText(_languageLabel, "settings.language", "Язык");

            // This is assigned directly because the toggle is passed to T, not to SetText.
            if (_muteToggle != null)
                _muteToggle.text = T("settings.mute", "Без звука");

            SetText(_defaultsButton, "settings.defaults", "По умолчанию");
            SetText(_dataLabel, "settings.data", "Данные");
            SetText(_wipeProgressButton, "settings.wipe_progress", "Стереть прогресс");
            SetText(_cancelButton, "common.cancel", "Отмена");
            SetText(_applyButton, "common.apply", "Применить");

            // The language button shows the label supplied by the localization, not a translated
            // key.
            if (_languageButton != null)
                _languageButton.text = _localization.CurrentLanguageLabel;
        }

        private void SetText(TextElement element, string key, string fallback)
        {
            if (element == null)
                return;

            element.text = T(key, fallback);
        }

        /// <summary>
        /// Keys are looked up in the "UI" table. The Russian fallback is used when no localization
        /// is set or when Get returns null.
        /// </summary>
        private string T(string key, string fallback)
        {
            return _localization?.Get("UI", key, fallback) ?? fallback;
        }

        /// <summary>
        /// The value is shown as a rounded whole percent. For example, 0.25 becomes 25 and then
        /// "25%", and 1 becomes "100%".
        /// </summary>
        private static void SetPercentage(Label label, float value)
        {
            if (label == null)
                return;

            int percent = Mathf.RoundToInt(value * 100f);
            label.text = $"{percent}%";
        }

        /// <summary>
        /// This guards ApplyState, SetLocalization and Rebind after Dispose.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(SettingsDialogView));
        }

        /// <summary>
        /// Q returns the first descendant with this name and type. If none is found, the exception
        /// names the element and the expected type.
        /// </summary>
        private static TElement RequireElement<TElement>(VisualElement root, string elementName)
            where TElement : VisualElement
        {
            var element = root.Q<TElement>(elementName);

            if (element != null)
                return element;

            throw new InvalidOperationException(
                $"Settings Dialog UXML не содержит обязательный элемент '{elementName}' типа {typeof(TElement).Name}."
            );
        }
    }
}
