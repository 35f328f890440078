/*
 * Builds a modal UI Toolkit panel that lists the run card in each slot, the active meta cards and
 * the player's stats from a RunOverviewSnapshot. Rebind, registered with the root view's reload
 * callbacks, creates the template instance in the modal layer and resolves its named elements;
 * until then every Apply method returns early and only state is recorded. Show stores the
 * snapshot, fills the panel at once from the localization's current text, then starts an async
 * text load whose results replace the card rows only if nothing changed meanwhile. A version
 * counter, bumped by Show, Hide, Rebind, language changes and Dispose, plus the stored snapshot
 * reference, decide whether async results are still wanted. A close click only raises
 * CloseRequested; hiding is left to the subscriber.
 */
using System;
using System.Globalization;
using Raid.Gameplay.Effects;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.RunProgression;
using Raid.Application.Localization;
using Raid.Core.MetaProgression;
using Raid.UI.Assets;
using Raid.UI.Shell;
using Raid.UI.Templates;
using Raid.UI.MetaProgression;
using Raid.UI.RunProgression;
using Raid.UI.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.RunOverview
{
    /// <summary>
    /// Модальный View-слой просмотра текущего набора карт и характеристик игрока.
    /// Обладает собственным экземпляром Generated UXML и не создаёт UIDocument.
    /// </summary>
    public sealed class RunOverviewView : IDisposable
    {
        /// <summary>
        /// Element names looked up in the template by RequireElement; renaming one in the UXML
        /// without changing it here makes Rebind throw.
        /// </summary>
        private const string OverviewName = "run-overview";
        private const string TitleName = "run-overview-title";
        private const string CloseName = "run-overview-close";
        private const string RunTitleName = "run-overview-run-title";
        private const string MetaTitleName = "run-overview-meta-title";
        private const string StatsTitleName = "run-overview-stats-title";
        private const string RunListName = "run-overview-run-list";
        private const string MetaListName = "run-overview-meta-list";
        private const string StatsListName = "run-overview-stats-list";
        private const string MetaSkillPointsName = "run-overview-meta-skill-points";

        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;
        private readonly RunCardPresentationCatalog _runPresentationCatalog;
        private readonly MetaCardPresentationCatalog _metaPresentationCatalog;
        private readonly MetaCardCatalog _metaCardCatalog;
        private readonly ILocalization _localization;
        private readonly ILocalizationTextLoader _localizationTextLoader;
        private readonly RunCardCatalog _runCardCatalog;
        private readonly CreatureEffectCatalog _effectCatalog;

        /// <summary>
        /// Bound element references, null before the first Rebind and after UnbindVisualTree; the
        /// Apply methods treat a null reference as "not bound" and skip their work.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _overview;
        private Label _title;
        private Button _closeButton;
        private Label _runTitle;
        private Label _metaTitle;
        private Label _statsTitle;
        private VisualElement _runList;
        private VisualElement _metaList;
        private VisualElement _statsList;
        private Label _metaSkillPoints;
        /// <summary>
        /// Kept while shown so Rebind and language changes can redraw the same data; Hide and
        /// Dispose clear it, which also makes pending async refreshes fail the reference check.
        /// </summary>
        private RunOverviewSnapshot _snapshot;
        /// <summary>
        /// Incremented by every event that invalidates in-flight async text loads; each refresh
        /// captures the value when it starts and compares it after awaiting.
        /// </summary>
        private int _presentationVersion;
        private bool _isVisible;
        private bool _isDisposed;

        /// <summary>
        /// Fails fast on any null dependency, then hooks language changes and template reloads;
        /// both hooks stay in place until Dispose. The visual tree is built only when Rebind runs.
        /// </summary>
        public RunOverviewView(
            AppUiRootView appUiRootView,
            IUiTemplateFactory templateFactory,
            RunCardPresentationCatalog runPresentationCatalog,
            RunCardCatalog runCardCatalog,
            CreatureEffectCatalog effectCatalog,
            MetaCardPresentationCatalog metaPresentationCatalog,
            MetaCardCatalog metaCardCatalog,
            ILocalization localization,
            ILocalizationTextLoader localizationTextLoader)
        {
            _appUiRootView = appUiRootView ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory ?? throw new ArgumentNullException(nameof(templateFactory));
            _runPresentationCatalog = runPresentationCatalog ??
                                      throw new ArgumentNullException(nameof(runPresentationCatalog));
            _runCardCatalog = runCardCatalog ?? throw new ArgumentNullException(nameof(runCardCatalog));
            _effectCatalog = effectCatalog ?? throw new ArgumentNullException(nameof(effectCatalog));
            _metaPresentationCatalog = metaPresentationCatalog ??
                                       throw new ArgumentNullException(nameof(metaPresentationCatalog));
            _metaCardCatalog = metaCardCatalog ?? throw new ArgumentNullException(nameof(metaCardCatalog));
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            _localizationTextLoader = localizationTextLoader ??
                                      throw new ArgumentNullException(nameof(localizationTextLoader));

            _localization.LanguageChanged += OnLanguageChanged;
            _appUiRootView.RegisterReloadCallback(Rebind);
        }

        /// <summary>Запрашивает закрытие модального окна пользовательским действием.</summary>
        public event Action CloseRequested;

        /// <summary>
        /// Reports the requested state, which can be true while no template instance is bound.
        /// </summary>
        public bool IsVisible => _isVisible;

        /// <summary>
        /// Throws on a null snapshot before any state changes. The version is bumped before drawing
        /// so a refresh started by an earlier Show is discarded; the synchronous fill means rows
        /// appear immediately, and the async refresh is fire-and-forget because it catches and logs
        /// its own exceptions.
        /// </summary>
        public void Show(RunOverviewSnapshot snapshot)
        {
            EnsureNotDisposed();
            _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _isVisible = true;
            int version = ++_presentationVersion;
            ApplyStaticLocalization();
            ApplySnapshotImmediate(snapshot);
            ApplyVisibility();
            _ = RefreshLocalizedCardsGuardedAsync(snapshot, version);
        }

        /// <summary>
        /// Does nothing after Dispose instead of throwing. The template instance stays in the modal
        /// layer and is only hidden; clearing the snapshot and bumping the version makes any
        /// pending refresh drop its results.
        /// </summary>
        public void Hide()
        {
            if (_isDisposed)
            {
                return;
            }

            _isVisible = false;
            _snapshot = null;
            _presentationVersion++;
            ApplyVisibility();
        }

        /// <summary>
        /// Idempotent. Event hooks are removed before the tree is dropped so no callback runs
        /// against null elements, and CloseRequested subscribers are released.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _presentationVersion++;
            _localization.LanguageChanged -= OnLanguageChanged;
            _appUiRootView.UnregisterReloadCallback(Rebind);
            UnbindVisualTree();
            _snapshot = null;
            CloseRequested = null;
        }

        /// <summary>
        /// Discards any previous instance and builds a fresh one from the template, then redraws
        /// from the stored snapshot. The version bump stops a refresh still targeting the old
        /// elements from writing into the new ones.
        /// </summary>
        private void Rebind()
        {
            EnsureNotDisposed();
            _presentationVersion++;
            UnbindVisualTree();

            _instanceRoot = _templateFactory.Create(UiAssetId.RunOverview);
            if (_instanceRoot == null)
            {
                throw new InvalidOperationException("Run Overview template factory вернул пустой экземпляр.");
            }

            _appUiRootView.ModalLayer.Add(_instanceRoot);
            _overview = RequireElement<VisualElement>(_instanceRoot, OverviewName);
            _title = RequireElement<Label>(_overview, TitleName);
            _closeButton = RequireElement<Button>(_overview, CloseName);
            // Subscribed per instance and removed in UnbindVisualTree, so repeated rebinds leave
            // one handler on the current button.
            _closeButton.clicked += OnCloseClicked;
            _runTitle = RequireElement<Label>(_overview, RunTitleName);
            _metaTitle = RequireElement<Label>(_overview, MetaTitleName);
            _statsTitle = RequireElement<Label>(_overview, StatsTitleName);
            _runList = RequireElement<VisualElement>(_overview, RunListName);
            _metaList = RequireElement<VisualElement>(_overview, MetaListName);
            _statsList = RequireElement<VisualElement>(_overview, StatsListName);
            _metaSkillPoints = RequireElement<Label>(_overview, MetaSkillPointsName);

            ApplyStaticLocalization();
            if (_snapshot != null)
            {
                RunOverviewSnapshot snapshot = _snapshot;
                // Captured after the bump above, so this refresh is the current one unless another
                // event arrives first.
                int version = _presentationVersion;
                ApplySnapshotImmediate(snapshot);
                if (_isVisible)
                {
                    // Only started when visible, since IsPresentationCurrent would reject the
                    // results of a hidden panel anyway.
                    _ = RefreshLocalizedCardsGuardedAsync(snapshot, version);
                }
            }

            // Applied last so the new instance starts hidden or shown to match _isVisible.
            ApplyVisibility();
        }

        /// <summary>
        /// Unsubscribes from the button before forgetting it; removing the root detaches all
        /// generated rows with it, and the nulled fields turn later Apply calls into no-ops.
        /// </summary>
        private void UnbindVisualTree()
        {
            if (_closeButton != null)
            {
                _closeButton.clicked -= OnCloseClicked;
            }

            _instanceRoot?.RemoveFromHierarchy();
            _instanceRoot = null;
            _overview = null;
            _title = null;
            _closeButton = null;
            _runTitle = null;
            _metaTitle = null;
            _statsTitle = null;
            _runList = null;
            _metaList = null;
            _statsList = null;
            _metaSkillPoints = null;
        }

        /// <summary>
        /// Ignores clicks that arrive while hidden or after Dispose, so CloseRequested fires only
        /// for a shown panel.
        /// </summary>
        private void OnCloseClicked()
        {
            if (_isDisposed || !_isVisible)
            {
                return;
            }

            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Section titles are relocalized even without a snapshot. With one, the rows are redrawn
        /// at once in the new language and, when visible, reloaded asynchronously under a fresh
        /// version, so an older refresh in the previous language is dropped.
        /// </summary>
        private void OnLanguageChanged()
        {
            if (_isDisposed)
            {
                return;
            }

            int version = ++_presentationVersion;
            ApplyStaticLocalization();
            if (_snapshot == null)
            {
                return;
            }

            RunOverviewSnapshot snapshot = _snapshot;
            ApplySnapshotImmediate(snapshot);
            if (_isVisible)
            {
                _ = RefreshLocalizedCardsGuardedAsync(snapshot, version);
            }
        }

        /// <summary>
        /// Uses _overview as the marker that the template is bound; titles use the "UI" table via
        /// T.
        /// </summary>
        private void ApplyStaticLocalization()
        {
            if (_overview == null)
            {
                return;
            }

            _title.text = T("run_overview.title", "Прогрессия");
            _runTitle.text = T("run_overview.run", "RUN");
            _metaTitle.text = T("run_overview.meta", "META");
            _statsTitle.text = T("run_overview.stats", "ХАРАКТЕРИСТИКИ");
        }

        /// <summary>
        /// Passing null prepared texts makes both card lists use synchronous _localization.Get.
        /// Skill points render as used over capacity, e.g. 3 and 5 give "3 / 5 SP" with the
        /// fallback suffix.
        /// </summary>
        private void ApplySnapshotImmediate(RunOverviewSnapshot snapshot)
        {
            if (_overview == null)
            {
                return;
            }

            ApplyRunCards(snapshot, null);
            ApplyMetaCards(snapshot, null);
            ApplyPlayerStats(snapshot.PlayerStats);
            _metaSkillPoints.text = $"{snapshot.UsedMetaSkillPoints} / " +
                              $"{snapshot.MetaSkillCapacity} " +
                              T("run_overview.skill_points_short", "SP");
        }

        /// <summary>
        /// Both preparations start before either is awaited, so run and meta texts load
        /// concurrently. Currency is rechecked after the await because Show, Hide, Rebind or a
        /// language change may have happened meanwhile; if either task faults, WhenAll throws,
        /// neither list is updated and the synchronous texts stay. Exceptions from stale refreshes
        /// are dropped silently, current ones are logged.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshLocalizedCardsGuardedAsync(
            RunOverviewSnapshot snapshot,
            int version)
        {
            try
            {
                var runTask = PrepareRunCardTextsAsync(snapshot);
                var metaTask = PrepareMetaCardTextsAsync(snapshot);
                await System.Threading.Tasks.Task.WhenAll(runTask, metaTask);
                if (!IsPresentationCurrent(snapshot, version))
                {
                    return;
                }

                ApplyRunCards(snapshot, runTask.Result);
                ApplyMetaCards(snapshot, metaTask.Result);
            }
            catch (Exception exception)
            {
                if (!IsPresentationCurrent(snapshot, version))
                {
                    return;
                }

                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Produces one entry per slot index so positions line up with ApplyRunCards; empty slots
        /// keep the default struct, which ApplyRunCards never reads because it skips prepared texts
        /// for empty slots. Cards are loaded one after another, with each card's title and
        /// description in parallel.
        /// </summary>
        private async System.Threading.Tasks.Task<PreparedRunCardText[]> PrepareRunCardTextsAsync(
            RunOverviewSnapshot snapshot)
        {
            var result = new PreparedRunCardText[RunCardSlotRules.SlotCount];
            for (int index = 0; index < RunCardSlotRules.SlotCount; index++)
            {
                RunCardSlot slot = RunCardSlotRules.GetAt(index);
                if (!snapshot.RunProgression.TryGetCard(slot, out RunCardId cardId))
                {
                    continue;
                }

                RunCardPresentationDefinition presentation = _runPresentationCatalog.Get(cardId);
                RunCardDefinition definition = _runCardCatalog.Get(cardId);
                // The card id value is the fallback title and the description falls back to empty,
                // matching the synchronous path in ApplyRunCards.
                var titleTask = _localizationTextLoader.LoadAsync(
                    "Content",
                    presentation.TitleLocalizationKey,
                    cardId.Value);
                var descriptionTask = _localizationTextLoader.LoadAsync(
                    "Content",
                    presentation.DescriptionLocalizationKey,
                    string.Empty);
                await System.Threading.Tasks.Task.WhenAll(titleTask, descriptionTask);
                // CurrentLanguage is read after the await; a language change during the load bumps
                // the version, so a mixed-language result is never applied.
                string description = RunCardTextFormatter.FormatDescription(
                    descriptionTask.Result,
                    definition,
                    _effectCatalog,
                    _localization.CurrentLanguage);
                result[index] = new PreparedRunCardText(
                    cardId,
                    UiRichTextFormatter.Format(titleTask.Result),
                    UiRichTextFormatter.Format(description));
            }

            return result;
        }

        /// <summary>
        /// Sized and indexed like GetActiveMetaCardAt so ApplyMetaCards can match entries by
        /// position; zero active cards give an empty array and no loads.
        /// </summary>
        private async System.Threading.Tasks.Task<PreparedMetaCardText[]> PrepareMetaCardTextsAsync(
            RunOverviewSnapshot snapshot)
        {
            PreparedMetaCardText[] result = new PreparedMetaCardText[snapshot.ActiveMetaCardCount];
            for (int index = 0; index < result.Length; index++)
            {
                MetaCardId cardId = snapshot.GetActiveMetaCardAt(index);
                MetaCardPresentationDefinition presentation = _metaPresentationCatalog.Get(cardId);
                var titleTask = _localizationTextLoader.LoadAsync(
                    "Content",
                    presentation.TitleLocalizationKey,
                    cardId.Value);
                var descriptionTask = _localizationTextLoader.LoadAsync(
                    "Content",
                    presentation.DescriptionLocalizationKey,
                    string.Empty);
                await System.Threading.Tasks.Task.WhenAll(titleTask, descriptionTask);
                MetaCardDefinition definition = _metaCardCatalog.Get(cardId);
                string description = MetaCardTextFormatter.FormatDescription(
                    descriptionTask.Result,
                    definition,
                    _localization.CurrentLanguage);
                result[index] = new PreparedMetaCardText(
                    cardId,
                    UiRichTextFormatter.Format(titleTask.Result),
                    UiRichTextFormatter.Format(description));
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the whole list on every call, one row per slot in slot order, empty slots
        /// included. Synchronous texts are always computed; a prepared entry replaces them only
        /// when the same index holds the same card id, e.g. a prepared entry for card A at index 2
        /// is ignored if the snapshot now has card B there.
        /// </summary>
        private void ApplyRunCards(
            RunOverviewSnapshot snapshot,
            PreparedRunCardText[] preparedTexts)
        {
            if (_runList == null)
            {
                return;
            }

            _runList.Clear();
            for (int index = 0; index < RunCardSlotRules.SlotCount; index++)
            {
                RunCardSlot slot = RunCardSlotRules.GetAt(index);
                string slotLabel = GetSlotLabel(slot);
                // An empty slot still shows its slot label, with no icon, a placeholder title and
                // the empty styling.
                if (!snapshot.RunProgression.TryGetCard(slot, out RunCardId cardId))
                {
                    AddCardRow(
                        _runList,
                        slotLabel,
                        true,
                        null,
                        T("run_overview.empty_slot", "Пусто"),
                        string.Empty,
                        true);
                    continue;
                }

                RunCardPresentationDefinition presentation = _runPresentationCatalog.Get(cardId);
                RunCardDefinition definition = _runCardCatalog.Get(cardId);
                string title = _localization.Get("Content", presentation.TitleLocalizationKey, cardId.Value);
                string description = _localization.Get(
                    "Content",
                    presentation.DescriptionLocalizationKey,
                    string.Empty);
                description = RunCardTextFormatter.FormatDescription(
                    description,
                    definition,
                    _effectCatalog,
                    _localization.CurrentLanguage);
                title = UiRichTextFormatter.Format(title);
                description = UiRichTextFormatter.Format(description);
                if (preparedTexts != null && preparedTexts.Length > index && preparedTexts[index].CardId == cardId)
                {
                    title = preparedTexts[index].Title;
                    description = preparedTexts[index].Description;
                }

                AddCardRow(
                    _runList,
                    slotLabel,
                    true,
                    presentation.Sprite,
                    title,
                    description,
                    false);
            }
        }

        /// <summary>
        /// Rebuilds the meta list; with no active cards it shows a single placeholder row instead.
        /// Passing showSlot false hides the slot label and adds the meta row class.
        /// </summary>
        private void ApplyMetaCards(
            RunOverviewSnapshot snapshot,
            PreparedMetaCardText[] preparedTexts)
        {
            if (_metaList == null)
            {
                return;
            }

            _metaList.Clear();
            if (snapshot.ActiveMetaCardCount == 0)
            {
                AddCardRow(
                    _metaList,
                    string.Empty,
                    false,
                    null,
                    T("run_overview.empty_meta", "Нет активных Meta-усилений"),
                    string.Empty,
                    true);
                return;
            }

            for (int index = 0; index < snapshot.ActiveMetaCardCount; index++)
            {
                MetaCardId cardId = snapshot.GetActiveMetaCardAt(index);
                MetaCardPresentationDefinition presentation = _metaPresentationCatalog.Get(cardId);
                string title = _localization.Get(
                    "Content",
                    presentation.TitleLocalizationKey,
                    cardId.Value);
                string description = _localization.Get(
                    "Content",
                    presentation.DescriptionLocalizationKey,
                    string.Empty);
                MetaCardDefinition definition = _metaCardCatalog.Get(cardId);
                description = MetaCardTextFormatter.FormatDescription(
                    description,
                    definition,
                    _localization.CurrentLanguage);

                title = UiRichTextFormatter.Format(title);
                description = UiRichTextFormatter.Format(description);
                if (preparedTexts != null && preparedTexts.Length > index && preparedTexts[index].CardId == cardId)
                {
                    title = preparedTexts[index].Title;
                    description = preparedTexts[index].Description;
                }

                AddCardRow(
                    _metaList,
                    string.Empty,
                    false,
                    presentation.Icon,
                    title,
                    description,
                    false);
            }
        }

        /// <summary>
        /// Rebuilds the stats list into three captioned groups. Values go through the invariant
        /// formatters, e.g. health 37.5 of 100 shows "37.5 / 100" and a damage-taken multiplier of
        /// 0.85 shows "85%"; the "HP" suffix is a fixed literal, not localized.
        /// </summary>
        private void ApplyPlayerStats(RunOverviewPlayerStatsSnapshot stats)
        {
            if (_statsList == null)
            {
                return;
            }

            _statsList.Clear();

            AddStatGroup(T("run_overview.stats.survivability", "ВЫЖИВАЕМОСТЬ"));
            AddStatRow(T("run_overview.stat.health", "Здоровье"),
                FormatNumber(stats.CurrentHealth) + " / " + FormatNumber(stats.MaxHealth));
            AddStatRow(T("run_overview.stat.damage_taken", "Получаемый урон"),
                FormatPercent(stats.DamageTakenMultiplier));
            AddStatRow(T("run_overview.stat.dodge", "Уклонение"),
                FormatPercent(stats.DodgeChance));
            AddStatRow(T("run_overview.stat.invulnerability", "Неуязвимость"),
                FormatNumber(stats.InvulnerabilityDuration) + " " +
                T("run_overview.unit.seconds", "с"));

            AddStatGroup(T("run_overview.stats.primary", "СГУСТОК КРОВИ"));
            AddStatRow(T("run_overview.stat.damage", "Урон"), FormatNumber(stats.PrimaryDamage));
            AddStatRow(T("run_overview.stat.cost", "Цена"),
                FormatNumber(stats.PrimaryHealthCost) + " HP");

            AddStatGroup(T("run_overview.stats.laser", "ПОТОК КРОВИ"));
            AddStatRow(T("run_overview.stat.damage_per_tick", "Урон / тик"),
                FormatNumber(stats.LaserDamagePerTick));
            AddStatRow(T("run_overview.stat.cost_per_tick", "Цена / тик"),
                FormatNumber(stats.LaserHealthCostPerTick) + " HP");
            AddStatRow(T("run_overview.stat.range", "Дальность"), FormatNumber(stats.LaserRange));
        }

        /// <summary>
        /// Builds a row of an icon and a text column holding slot label, title and description. The
        /// icon is hidden when null and the description when null or whitespace, so layout does not
        /// reserve space for them; title and description allow rich text, the slot label does not.
        /// </summary>
        private void AddCardRow(
            VisualElement parent,
            string slotLabel,
            bool showSlot,
            Sprite icon,
            string title,
            string description,
            bool isEmpty)
        {
            var row = new VisualElement();
            row.AddToClassList("run-overview-card");
            if (isEmpty)
            {
                row.AddToClassList("run-overview-card--empty");
            }
            if (!showSlot)
            {
                row.AddToClassList("run-overview-card--meta");
            }

            var iconElement = new Image
            {
                sprite = icon,
                scaleMode = ScaleMode.ScaleToFit
            };
            iconElement.AddToClassList("run-overview-card__icon");
            iconElement.style.display = icon != null
                ? DisplayStyle.Flex
                : DisplayStyle.None;

            var text = new VisualElement();
            text.AddToClassList("run-overview-card__text");

            var slotElement = new Label(slotLabel ?? string.Empty);
            slotElement.AddToClassList("run-overview-card__slot");
            slotElement.style.display = showSlot ? DisplayStyle.Flex : DisplayStyle.None;

            var titleElement = new Label(title ?? string.Empty) { enableRichText = true };
            titleElement.AddToClassList("run-overview-card__title");

            var descriptionElement = new Label(description ?? string.Empty) { enableRichText = true };
            descriptionElement.AddToClassList("run-overview-card__description");
            descriptionElement.style.display = string.IsNullOrWhiteSpace(description)
                ? DisplayStyle.None
                : DisplayStyle.Flex;

            text.Add(slotElement);
            text.Add(titleElement);
            text.Add(descriptionElement);
            row.Add(iconElement);
            row.Add(text);
            parent.Add(row);
        }

        /// <summary>
        /// Appends to _statsList without a null check, so it relies on ApplyPlayerStats having
        /// checked that the list is bound.
        /// </summary>
        private void AddStatGroup(string title)
        {
            var group = new VisualElement();
            group.AddToClassList("run-overview-stat-group");

            var titleElement = new Label(title ?? string.Empty);
            titleElement.AddToClassList("run-overview-stat-group__title");

            var line = new VisualElement();
            line.AddToClassList("run-overview-stat-group__line");

            group.Add(titleElement);
            group.Add(line);
            _statsList.Add(group);
        }

        /// <summary>
        /// Caption and value are separate labels so styles can align values; null strings become
        /// empty labels.
        /// </summary>
        private void AddStatRow(string caption, string value)
        {
            var row = new VisualElement();
            row.AddToClassList("run-overview-stat");

            var captionElement = new Label(caption ?? string.Empty);
            captionElement.AddToClassList("run-overview-stat__caption");
            var valueElement = new Label(value ?? string.Empty);
            valueElement.AddToClassList("run-overview-stat__value");

            row.Add(captionElement);
            row.Add(valueElement);
            _statsList.Add(row);
        }

        /// <summary>
        /// Display and picking mode are switched together, so while hidden neither the instance
        /// root nor the overview panel is a pointer target. Does nothing until a template instance
        /// exists.
        /// </summary>
        private void ApplyVisibility()
        {
            if (_instanceRoot == null)
            {
                return;
            }

            _instanceRoot.style.display = _isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            _instanceRoot.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;
            if (_overview != null)
            {
                _overview.pickingMode = _isVisible ? PickingMode.Position : PickingMode.Ignore;
            }
        }

        /// <summary>
        /// All four conditions must hold. Example: a refresh started with version 4, then Hide
        /// bumps it to 5 and clears the snapshot, so the refresh returns without touching the
        /// lists.
        /// </summary>
        private bool IsPresentationCurrent(RunOverviewSnapshot snapshot, int version)
        {
            return !_isDisposed &&
                   _isVisible &&
                   version == _presentationVersion &&
                   ReferenceEquals(_snapshot, snapshot);
        }

        /// <summary>
        /// Looks up keys in the "UI" table, passing the literal from the call site as the fallback
        /// argument.
        /// </summary>
        private string T(string key, string fallback)
        {
            return _localization.Get("UI", key, fallback);
        }

        /// <summary>
        /// Only the laser and ranged slots use localized labels; the other slots have fixed
        /// literals. An unhandled slot value throws, which aborts drawing the whole run list.
        /// </summary>
        private string GetSlotLabel(RunCardSlot slot)
        {
            switch (slot)
            {
                case RunCardSlot.Laser:
                    return T("meta_menu.branch.laser", "Поток крови");
                case RunCardSlot.Ranged:
                    return T("meta_menu.branch.ranged", "Сгусток крови");
                case RunCardSlot.Dash:
                    return "DASH";
                case RunCardSlot.Utility1:
                    return "U1";
                case RunCardSlot.Utility2:
                    return "U2";
                case RunCardSlot.Utility3:
                    return "U3";
                default:
                    throw new ArgumentOutOfRangeException(nameof(slot), slot, "Run-card slot не поддерживается.");
            }
        }

        /// <summary>
        /// Invariant culture with at most two decimals and no trailing zeros: 12.5 gives "12.5",
        /// 3.456 gives "3.46", 10 gives "10".
        /// </summary>
        private static string FormatNumber(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Treats the input as a fraction and keeps one decimal: 0.125 gives "12.5%", 1 gives
        /// "100%".
        /// </summary>
        private static string FormatPercent(float fraction)
        {
            return (fraction * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Queries by name and type and throws with both in the message, so a template mismatch
        /// fails in Rebind rather than as a null reference later.
        /// </summary>
        private static T RequireElement<T>(VisualElement root, string name)
            where T : VisualElement
        {
            T element = root.Q<T>(name);
            if (element == null)
            {
                throw new InvalidOperationException(
                    "Run Overview не содержит '" + name + "' (" + typeof(T).Name + ").");
            }
            return element;
        }

        /// <summary>
        /// Guards Show and Rebind; Hide and the event handlers return quietly after Dispose instead
        /// of calling this.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(RunOverviewView));
            }
        }

        /// <summary>
        /// Immutable result of one async run-card load; null strings become empty, and CardId lets
        /// ApplyRunCards check that the slot still holds this card.
        /// </summary>
        private readonly struct PreparedRunCardText
        {
            public PreparedRunCardText(
                RunCardId cardId,
                string title,
                string description)
            {
                CardId = cardId;
                Title = title ?? string.Empty;
                Description = description ?? string.Empty;
            }

            public RunCardId CardId { get; }
            public string Title { get; }
            public string Description { get; }
        }

        /// <summary>
        /// Meta-card counterpart of PreparedRunCardText, matched by position and CardId in
        /// ApplyMetaCards.
        /// </summary>
        private readonly struct PreparedMetaCardText
        {
            public PreparedMetaCardText(
                MetaCardId cardId,
                string title,
                string description)
            {
                CardId = cardId;
                Title = title ?? string.Empty;
                Description = description ?? string.Empty;
            }

            public MetaCardId CardId { get; }
            public string Title { get; }
            public string Description { get; }
        }
    }
}
