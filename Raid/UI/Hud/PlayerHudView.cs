/*
 * Shows a gameplay HUD built from player-state snapshots that callers push in, and animates the
 * changes between snapshots. The constructor registers a reload callback and a tick callback with
 * the app UI root. On reload, the template is instantiated, every named element is looked up (any
 * missing one throws), sprites and materials are attached, and the cached state is written back,
 * so the data outlives template rebuilds. ApplyState compares each new snapshot with the previous
 * one to start shake and blood-spend animations; OnUiTick advances those animations and the
 * save-notification countdown. The Apply helpers skip unbound elements, and after Dispose most
 * public methods throw while Hide and ResetState do nothing.
 */
using System;
using System.Globalization;
using Raid.Application.Localization;
using Raid.UI.Assets;
using Raid.UI.Localization;
using Raid.UI.Motion;
using Raid.UI.Shell;
using Raid.UI.Templates;
using Raid.Core.Space;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Hud
{
    /// <summary>
    /// Игровой HUD поверх gameplay-сцены.
    /// </summary>
    public sealed class PlayerHudView : IUiLocalizationTarget, IDisposable
    {
        /// <summary>
        /// Element names looked up by RequireElement during binding; the template must contain each
        /// one with the expected element type, or binding throws and the reload fails.
        /// </summary>
        private const string RootName = "gameplay-hud";
        private const string HealthTargetName = "gameplay-hud-health-target";

        private const string HealthLagFillName = "gameplay-hud-health-lag";
        private const string HealthMainFillName = "gameplay-hud-health-main";
        private const string HealthTextName = "gameplay-hud-health-text";

        private const string LaserSlotName = "gameplay-hud-melee-slot";
        private const string LaserCooldownName = "gameplay-hud-melee-cooldown";
        private const string LaserMultiplierName = "gameplay-hud-melee-multiplier";

        private const string RangedSlotName = "gameplay-hud-ranged-slot";
        private const string RangedCooldownName = "gameplay-hud-ranged-cooldown";
        private const string RangedMultiplierName = "gameplay-hud-ranged-multiplier";
        private const string BurnEffectContentName = "gameplay-hud-burn-effect-content";
        private const string BurnEffectImageName = "gameplay-hud-burn-effect-image";
        private const string BurnEffectStackName = "gameplay-hud-burn-effect-stack";
        private const string BloodEffectContentName = "gameplay-hud-blood-effect-content";
        private const string BloodEffectImageName = "gameplay-hud-blood-effect-image";
        private const string BloodEffectStackName = "gameplay-hud-blood-effect-stack";
        private const string FreezeEffectContentName = "gameplay-hud-freeze-effect-content";
        private const string FreezeEffectImageName = "gameplay-hud-freeze-effect-image";
        private const string FreezeEffectStackName = "gameplay-hud-freeze-effect-stack";

        private const string SaveNotificationName = "gameplay-hud-save-notification";
        private Label _overviewHintLabel;
        private VisualElement _healthBloodVisual;
        private readonly IUiMaterialProvider _materialProvider;

        private const string EnemyCountName = "gameplay-hud-enemy-count";
        private const string ExitStatusName = "gameplay-hud-exit-status";

        /// <summary>
        /// USS class names switched on and off with EnableInClassList rather than by setting styles
        /// directly.
        /// </summary>
        private const string HiddenClass = "gameplay-hud--hidden";
        private const string ReadySlotClass = "gameplay-hud__weapon-slot--ready";
        private const string DamageLagClass = "gameplay-hud__health-fill--damage";
        private const string HealLagClass = "gameplay-hud__health-fill--heal";
        private const string LaserWeaponImageName = "gameplay-hud-laser-image";
        private const string RangedWeaponImageName = "gameplay-hud-ranged-image";
        private const string RangedResonanceName = "gameplay-hud-ranged-resonance";
        private const string LaserResonanceName = "gameplay-hud-melee-resonance";
        private const string BloodResonanceName = "gameplay-hud-blood-resonance";
        private const string HealthBloodVisualName = "gameplay-hud-health-blood-visual";
        private const string OverviewHintName = "gameplay-hud-overview-hint";

        private Label _enemyCountLabel;
        private Label _exitStatusLabel;
        /// <summary>
        /// The save notice lasts 2 s in total. It stays fully opaque until 0.35 s remain, then
        /// fades linearly to zero.
        /// </summary>
        private const float SaveNotificationDurationSeconds = 2.0f;
        private const float SaveNotificationFadeDurationSeconds = 0.35f;
        private const float ScaleShakeDurationSeconds = 0.18f;
        /// <summary>
        /// Absolute tolerance for ApproximatelyEqual, so float changes below 0.0001 do not count as
        /// a change and do not start a shake.
        /// </summary>
        private const float ValueComparisonEpsilon = 0.0001f;
        /// <summary>
        /// Passed to the HealthBarLagAnimator constructor in the order damage delay, damage
        /// catch-up, heal delay, heal catch-up.
        /// </summary>
        private const float DamageLagDelaySeconds = 0.2f;
        private const float DamageCatchUpDurationSeconds = 0.35f;
        private const float HealLagDelaySeconds = 0.2f;
        private const float HealCatchUpDurationSeconds = 0.35f;
        /// <summary>
        /// Room status cached by ApplyRoomStatus so it can be redrawn after a reload or
        /// relocalization; while _hasRoomStatus is false the count shows 0 and the exit text is
        /// hidden.
        /// </summary>
        private int _aliveEnemyCount;
        private RoomExitHudStatus _roomExitStatus;
        private bool _hasRoomStatus;
        private readonly AppUiRootView _appUiRootView;
        private readonly IUiTemplateFactory _templateFactory;
        private readonly IUiSpriteProvider _spriteProvider;
        private readonly HealthBarLagAnimator _healthAnimator;
        private readonly UiScaleShakeAnimator _healthScaleShake;
        private readonly UiScaleShakeAnimator _laserMultiplierScaleShake;
        private readonly UiScaleShakeAnimator _rangedMultiplierScaleShake;

        /// <summary>
        /// _instanceRoot is the template instance added to the screen layer, and _root is the named
        /// element found inside it. Both, like every element field below, are null while the HUD is
        /// unbound.
        /// </summary>
        private VisualElement _instanceRoot;
        private VisualElement _root;
        private VisualElement _healthTarget;
        private VisualElement _healthLagFill;
        private VisualElement _healthMainFill;
        private Label _healthText;
        private VisualElement _laserSlot;
        private RadialCooldownElement _laserCooldown;
        private Label _laserMultiplier;
        private VisualElement _rangedSlot;
        private RadialCooldownElement _rangedCooldown;
        private Label _rangedMultiplier;
        private VisualElement _burnEffectContent;
        private Image _burnEffectImage;
        private UiRadialFillMaterial _burnEffectMaterial;
        private Label _burnEffectStackLabel;
        private VisualElement _bloodEffectContent;
        private Image _bloodEffectImage;
        private Image _laserWeaponImage;
        private Image _rangedWeaponImage;
        private UiRadialFillMaterial _bloodEffectMaterial;
        private Label _bloodEffectStackLabel;
        private VisualElement _freezeEffectContent;
        private Image _freezeEffectImage;
        private UiRadialFillMaterial _freezeEffectMaterial;
        private Label _freezeEffectStackLabel;
        private Label _saveNotificationLabel;
        private VisualElement _rangedResonance;
        private VisualElement _laserResonance;
        private VisualElement _bloodResonance;
        private readonly UiLaserReadyBounceAnimator _laserReadyBounce;
        private UiBloodResonanceMaterial _rangedBloodResonanceMaterial;
        private UiBloodResonanceMaterial _laserBloodResonanceMaterial;
        private UiBloodResonanceMaterial _bloodResonanceMaterial;
        private readonly UiBloodFeedbackAnimator _bloodFeedback;
        private Raid.Application.Localization.ILocalization _localization;
        /// <summary>
        /// Seconds left on the save notice. It is zero when no notice is showing, and it only
        /// counts down while the HUD is visible.
        /// </summary>
        private float _saveNotificationRemainingSeconds;
        /// <summary>
        /// Last snapshot, meaningful only while _hasState is true; it is kept across Hide and
        /// reloads so the view can be redrawn without a new ApplyState.
        /// </summary>
        private PlayerHudViewState _state;
        private bool _hasState;
        private bool _isVisible;
        private bool _isDisposed;

        /// <summary>
        /// Elements are not bound here, only in OnUiReload. Until the reload callback runs, the
        /// Apply helpers find nothing to write to, and state, room status and localization are only
        /// cached.
        /// </summary>
        public PlayerHudView(
            AppUiRootView appUiRootView,
            IUiTemplateFactory templateFactory,
            IUiSpriteProvider spriteProvider,
            IUiMaterialProvider materialProvider)
        {
            _appUiRootView = appUiRootView
                ?? throw new ArgumentNullException(nameof(appUiRootView));
            _templateFactory = templateFactory
                ?? throw new ArgumentNullException(nameof(templateFactory));
            _spriteProvider = spriteProvider
                ?? throw new ArgumentNullException(nameof(spriteProvider));
            _materialProvider = materialProvider
                ?? throw new ArgumentNullException(nameof(materialProvider));
            // Each animator gets fixed timings from the constants above; all three scale shakes
            // share the same 0.18 s duration.
            _healthAnimator = new HealthBarLagAnimator(
                DamageLagDelaySeconds,
                DamageCatchUpDurationSeconds,
                HealLagDelaySeconds,
                HealCatchUpDurationSeconds);
            _healthScaleShake = new UiScaleShakeAnimator(
                ScaleShakeDurationSeconds);
            _laserMultiplierScaleShake = new UiScaleShakeAnimator(
                ScaleShakeDurationSeconds);
            _rangedMultiplierScaleShake = new UiScaleShakeAnimator(
                ScaleShakeDurationSeconds);
            _bloodFeedback = new UiBloodFeedbackAnimator();
            _laserReadyBounce = new UiLaserReadyBounceAnimator();

            // From here on the root view drives this object through OnUiReload and OnUiTick until
            // Dispose unregisters both.
            _appUiRootView.RegisterReloadCallback(OnUiReload);
            _appUiRootView.RegisterTickCallback(OnUiTick);
        }

        public bool IsVisible => _isVisible;

        /// <summary>
        /// Применяет готовое состояние HUD. View только отображает его.
        /// </summary>
        public void ApplyState(PlayerHudViewState state)
        {
            EnsureNotDisposed();

            // An uninitialized snapshot is rejected outright instead of being drawn as default
            // values.
            if (!state.IsInitialized)
            {
                throw new ArgumentException(
                    "Player HUD state должен быть инициализирован.",
                    nameof(state));
            }

            // These change flags must be computed before _state is overwritten, because they
            // compare against the previous snapshot. For the first snapshot _hasState is false, so
            // nothing shakes.
            bool healthChanged = _hasState &&
                                 !ApproximatelyEqual(
                                     _state.CurrentHealth,
                                     state.CurrentHealth);

            bool laserMultiplierChanged =
                _hasState &&
                !ApproximatelyEqual(
                    _state.LaserWeapon.HealthDamageMultiplier,
                    state.LaserWeapon.HealthDamageMultiplier);

            bool rangedMultiplierChanged =
                _hasState &&
                !ApproximatelyEqual(
                    _state.RangedWeapon.HealthDamageMultiplier,
                    state.RangedWeapon.HealthDamageMultiplier);

            // Spend feedback only fires when the snapshot reports a laser damage tick. The spent
            // amount is the drop in blood stacks, e.g. 5 before and 3 now gives 2; a rise gives a
            // negative number and is ignored.
            if (_hasState && state.HasLaserDamageTick)
            {
                int spentStacks =
                    _state.BloodEffect.StackCount
                    - state.BloodEffect.StackCount;

                if (spentStacks > 0)
                {
                    _bloodFeedback.TriggerSpend(spentStacks);
                }
            }

            _state = state;
            _hasState = true;
            // The bounce runs only while blood is ready and the laser weapon is ready at the same
            // time, and it is switched off as soon as either becomes false.
            _laserReadyBounce.SetActive(
                state.IsLaserBloodReady && state.LaserWeapon.IsReady);

            if (healthChanged)
            {
                _healthScaleShake.Trigger();
            }

            if (laserMultiplierChanged)
            {
                _laserMultiplierScaleShake.Trigger();
            }

            if (rangedMultiplierChanged)
            {
                _rangedMultiplierScaleShake.Trigger();
            }

            // The snapshot is cached whether or not elements are bound; if the template is not
            // bound yet this draws nothing and OnUiReload applies it later.
            ApplyStateToVisuals();
        }

        /// <summary>
        /// Plays the blood-gain pulse. A count of zero or less throws, but a valid call is silently
        /// dropped while the HUD is hidden or has no state, so gains are not replayed later.
        /// </summary>
        public void PlayBloodGainFeedback(int absorbedCount)
        {
            EnsureNotDisposed();

            if (absorbedCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(absorbedCount));
            }

            if (!_isVisible || !_hasState)
            {
                return;
            }

            _bloodFeedback.TriggerGain(absorbedCount);
            // Drawn immediately so the pulse starts this frame instead of waiting for the next
            // tick to report a change.
            ApplyBloodVisuals();
        }

        /// <summary>
        /// Показывает HUD.
        /// </summary>
        public void Show()
        {
            EnsureNotDisposed();
            // Visibility is stored even when unbound, so a later reload applies it through
            // ApplyVisibility.
            _isVisible = true;
            ApplyVisibility();
        }

        /// <summary>
        /// Скрывает HUD. Состояние сохраняется, чтобы после
        /// перезапуска боевой сцены View быстро восстановил последний snapshot.
        /// </summary>
        public void Hide()
        {
            if (_isDisposed)
            {
                return;
            }

            _isVisible = false;
            // Hiding cancels any save notice that is still showing, so it does not reappear on the
            // next Show.
            _saveNotificationRemainingSeconds = 0f;
            ApplyVisibility();
        }

        /// <summary>
        /// Сбрасывает кэшированное состояние перед возвращением в главное меню,
        /// чтобы повторная игра не начиналась со старого HP или оружия.
        /// </summary>
        public void ResetState()
        {
            if (_isDisposed)
            {
                return;
            }

            // Clears every cached value and animator so the next ApplyState is treated as the
            // first snapshot: no shakes and no spend feedback, computed against nothing.
            _hasState = false;
            _state = default;
            _hasRoomStatus = false;
            _aliveEnemyCount = 0;
            _roomExitStatus = RoomExitHudStatus.None;
            _saveNotificationRemainingSeconds = 0f;
            _healthAnimator.Clear();
            _healthScaleShake.Clear();
            _laserMultiplierScaleShake.Clear();
            _rangedMultiplierScaleShake.Clear();
            _bloodFeedback.Clear();
            _laserReadyBounce.Clear();
            // Clearing the animators does not touch the styles they last wrote, so the blood icon
            // and laser slot scales and the three resonance materials are reset by hand here.
            ApplyScale(_bloodEffectContent, 1f);
            ApplyScale(_laserSlot, 1f);
            _bloodResonanceMaterial?.Apply(0f, 0f, 0f);
            _rangedBloodResonanceMaterial?.Apply(0f, 0f, 0f);
            _laserBloodResonanceMaterial?.Apply(0f, 0f, 0f);
            // Only room status, shake scales and the save notice are redrawn; health fills, weapon
            // and effect visuals keep their last values until the next ApplyState.
            ApplyRoomStatusVisuals();
            ApplyScaleShakeVisuals();
            ApplySaveNotification();
        }

        /// <summary>
        /// Освобождает ссылки UI Toolkit и отписывается от жизненного цикла.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag is set first so that tick or reload callbacks arriving during teardown see
            // a disposed view.
            _isDisposed = true;
            _isVisible = false;
            _hasState = false;
            _healthAnimator.Clear();

            _healthScaleShake.Clear();
            _laserMultiplierScaleShake.Clear();
            _rangedMultiplierScaleShake.Clear();

            _appUiRootView.UnregisterTickCallback(OnUiTick);
            _appUiRootView.UnregisterReloadCallback(OnUiReload);

            // Removes the template instance from the screen layer, disposes the effect and
            // resonance material wrappers, and nulls every element reference.
            UnbindVisualElements();
        }

        /// <summary>
        /// Runs every frame while registered. Nothing advances while the HUD is hidden, so
        /// animations and the save countdown freeze rather than run unseen.
        /// </summary>
        private void OnUiTick(UiTickContext tickContext)
        {
            if (_isDisposed || !_isVisible)
            {
                return;
            }

            // The save countdown uses unscaled time, so it keeps running when the scaled delta is
            // zero, and it runs even before any state exists.
            TickSaveNotification(tickContext.UnscaledDeltaTime);

            if (!_hasState)
            {
                return;
            }

            // Blood feedback and the laser bounce also use unscaled time. Each is redrawn only
            // when its Tick returns true.
            if (_bloodFeedback.Tick(tickContext.UnscaledDeltaTime))
            {
                ApplyBloodVisuals();
            }

            if (_laserReadyBounce.Tick(tickContext.UnscaledDeltaTime))
            {
                ApplyLaserReadyBounceVisual();
            }

            float animationDeltaTime = tickContext.ScaledDeltaTime;

            // Health lag and the scale shakes use scaled time, so they hold their current frame
            // whenever the scaled delta is zero or negative.
            if (animationDeltaTime <= 0f)
            {
                return;
            }

            if (_healthAnimator.IsInitialized &&
                _healthAnimator.Tick(animationDeltaTime))
            {
                ApplyHealthVisuals();
            }

            // Uses |= rather than || so that all three shake animators are ticked every frame even
            // when an earlier one already asked for a redraw.
            bool requiresScaleVisualUpdate = _healthScaleShake.Tick(animationDeltaTime);
            requiresScaleVisualUpdate |= _laserMultiplierScaleShake.Tick(animationDeltaTime);
            requiresScaleVisualUpdate |= _rangedMultiplierScaleShake.Tick(animationDeltaTime);

            if (requiresScaleVisualUpdate)
            {
                ApplyScaleShakeVisuals();
            }
        }

        /// <summary>
        /// Rebuilds the HUD from its template. Existing state is kept, so a reload shows the same
        /// data on fresh elements.
        /// </summary>
        private void OnUiReload()
        {
            EnsureNotDisposed();

            // The previous instance is torn down first, so repeated reloads do not stack several
            // HUD copies in the screen layer.
            UnbindVisualElements();

            VisualElement createdRoot =
                _templateFactory.Create(UiAssetId.GameplayHud);
            // The instance is added before binding. If binding throws, UnbindVisualElements
            // removes it again and clears any half-set references, and the exception is rethrown.
            _appUiRootView.ScreenLayer.Add(createdRoot);
            _instanceRoot = createdRoot;

            try
            {
                BindVisualElements(createdRoot);
            }
            catch
            {
                UnbindVisualElements();
                throw;
            }

            // Cached visibility, state, localized text and the save notice are written to the new
            // elements in that order.
            ApplyVisibility();
            ApplyStateToVisuals();
            ApplyLocalization();
            ApplySaveNotification();
        }

        private void BindVisualElements(VisualElement instanceRoot)
        {
            // The root is found inside the template instance; every later lookup searches below
            // that root.
            _root = RequireElement<VisualElement>(
                instanceRoot,
                RootName);
            _healthTarget = RequireElement<VisualElement>(
                _root,
                HealthTargetName);

            _healthLagFill = RequireElement<VisualElement>(
                _root,
                HealthLagFillName);

            _healthMainFill = RequireElement<VisualElement>(
                _root,
                HealthMainFillName);
            _healthBloodVisual = RequireElement<VisualElement>(
                _root,
                HealthBloodVisualName);

            _healthText = RequireElement<Label>(
                _root,
                HealthTextName);

            _laserSlot = RequireElement<VisualElement>(
                _root,
                LaserSlotName);
            _laserWeaponImage = RequireElement<Image>(
                _root,
                LaserWeaponImageName);
            _laserCooldown = RequireElement<RadialCooldownElement>(
                _root,
                LaserCooldownName);

            _laserMultiplier = RequireElement<Label>(
                _root,
                LaserMultiplierName);
            _laserResonance = RequireElement<VisualElement>(_root, LaserResonanceName);

            _rangedSlot = RequireElement<VisualElement>(
                _root,
                RangedSlotName);
            _rangedWeaponImage = RequireElement<Image>(_root, RangedWeaponImageName);
            _rangedCooldown = RequireElement<RadialCooldownElement>(
                _root,
                RangedCooldownName);

            _rangedMultiplier = RequireElement<Label>(
                _root,
                RangedMultiplierName);
            _rangedResonance = RequireElement<VisualElement>(_root, RangedResonanceName);
            _burnEffectContent = RequireElement<VisualElement>(_root, BurnEffectContentName);
            _burnEffectImage = RequireElement<Image>(_root, BurnEffectImageName);
            _burnEffectStackLabel = RequireElement<Label>(_root, BurnEffectStackName);
            _bloodEffectContent = RequireElement<VisualElement>(_root, BloodEffectContentName);
            _bloodEffectImage = RequireElement<Image>(_root, BloodEffectImageName);
            _bloodEffectStackLabel = RequireElement<Label>(_root, BloodEffectStackName);
            _bloodResonance = RequireElement<VisualElement>(_root, BloodResonanceName);
            _freezeEffectContent = RequireElement<VisualElement>(_root, FreezeEffectContentName);
            _freezeEffectImage = RequireElement<Image>(_root, FreezeEffectImageName);
            _freezeEffectStackLabel = RequireElement<Label>(_root, FreezeEffectStackName);
            _saveNotificationLabel = RequireElement<Label>(
                _root,
                SaveNotificationName);
            _enemyCountLabel = RequireElement<Label>(
                _root,
                EnemyCountName);
            _exitStatusLabel = RequireElement<Label>(
                _root,
                ExitStatusName);
            _overviewHintLabel = RequireElement<Label>(_root, OverviewHintName);

            // The ranged image gets the BloodClot icon and the laser image the BloodFlow icon.
            ConfigureSpriteImage(_rangedWeaponImage, UiSpriteId.BloodClotWeaponIcon);
            ConfigureSpriteImage(_laserWeaponImage, UiSpriteId.BloodFlowWeaponIcon);
            ConfigureSpriteImage(_burnEffectImage, UiSpriteId.BurnEffectIcon);
            ConfigureSpriteImage(_bloodEffectImage, UiSpriteId.BloodEffectIcon);
            ConfigureSpriteImage(_freezeEffectImage, UiSpriteId.FreezeEffectIcon);
            // One radial-fill wrapper per effect image; they are disposed in
            // DisposeEffectMaterials on the next unbind.
            _burnEffectMaterial = new UiRadialFillMaterial(_burnEffectImage);
            _bloodEffectMaterial = new UiRadialFillMaterial(_bloodEffectImage);
            _freezeEffectMaterial = new UiRadialFillMaterial(_freezeEffectImage);

            // The health blood material is assigned as the element's style material directly and
            // is not wrapped, unlike the resonance materials.
            Material healthBloodMaterial = _materialProvider.GetRequired(UiMaterialId.HealthBlood);
            _healthBloodVisual.style.unityMaterial = new StyleMaterialDefinition(
                MaterialDefinition.FromMaterial(healthBloodMaterial));
            // The same BloodResonance material is handed to all three resonance wrappers, which
            // differ only in the numeric and boolean constructor arguments.
            Material bloodResonanceMaterial = _materialProvider.GetRequired(UiMaterialId.BloodResonance);
            _bloodResonanceMaterial = new UiBloodResonanceMaterial(
                _bloodResonance, bloodResonanceMaterial, 1f, true);
            _rangedBloodResonanceMaterial = new UiBloodResonanceMaterial(
                _rangedResonance, bloodResonanceMaterial, 0.28f, false);
            _laserBloodResonanceMaterial = new UiBloodResonanceMaterial(
                _laserResonance, bloodResonanceMaterial, 1.75f, false);
        }

        /// <summary>
        /// ScaleToFit keeps the sprite's aspect ratio while fitting it inside the image element.
        /// </summary>
        private void ConfigureSpriteImage(Image image, UiSpriteId spriteId)
        {
            image.sprite = _spriteProvider.GetRequired(spriteId);
            image.scaleMode = ScaleMode.ScaleToFit;
        }

        private void ApplyVisibility()
        {
            if (_root == null)
            {
                return;
            }

            // Hiding uses a USS class, so the elements stay bound and keep their values while
            // hidden.
            _root.EnableInClassList(HiddenClass, !_isVisible);
            // The save notice depends on visibility as well, so it is re-evaluated on every
            // visibility change.
            ApplySaveNotification();
        }

        private void ApplyStateToVisuals()
        {
            if (!_hasState || _root == null)
            {
                return;
            }

            // With no prior health value the bar jumps straight to the snapshot; after that
            // SetTarget lets the lag animator move from the old value to the new one.
            if (!_healthAnimator.IsInitialized)
            {
                _healthAnimator.SnapTo(_state.Health01);
            }
            else
            {
                _healthAnimator.SetTarget(_state.Health01);
            }

            ApplyHealthVisuals();

            // Uses the current culture and up to one decimal, e.g. 42.5 and 100 give "42.5 / 100".
            // The decimal separator may differ by locale, unlike FormatMultiplier.
            _healthText.text =
                $"{FormatHealth(_state.CurrentHealth)} / " +
                $"{FormatHealth(_state.MaximumHealth)}";

            ApplyWeaponState(
                _laserSlot,
                _laserCooldown,
                _laserMultiplier,
                _state.LaserWeapon);

            ApplyWeaponState(
                _rangedSlot,
                _rangedCooldown,
                _rangedMultiplier,
                _state.RangedWeapon);

            ApplyEffectState(_burnEffectContent, _burnEffectMaterial,
                _burnEffectStackLabel, _state.BurnEffect);
            ApplyEffectState(_bloodEffectContent, _bloodEffectMaterial,
                _bloodEffectStackLabel, _state.BloodEffect);
            ApplyEffectState(_freezeEffectContent, _freezeEffectMaterial,
                _freezeEffectStackLabel, _state.FreezeEffect);
            ApplyBloodVisuals();
            ApplyLaserReadyBounceVisual();
            ApplyScaleShakeVisuals();
        }

        /// <summary>
        /// The laser slot scale comes only from the bounce animator; ResetState sets it back to 1
        /// directly.
        /// </summary>
        private void ApplyLaserReadyBounceVisual()
        {
            ApplyScale(_laserSlot, _laserReadyBounce.ScaleMultiplier);
        }

        /// <summary>
        /// Blood level drives the icon opacity and all three resonance materials; pulse impulses
        /// reach only the main blood resonance.
        /// </summary>
        private void ApplyBloodVisuals()
        {
            if (!_hasState)
            {
                return;
            }

            // Level is clamped to 0..1. For example, 0.5 gives an icon opacity of 0.48 + 0.52 ×
            // 0.5 = 0.74.
            float level = Mathf.Clamp01(_state.BloodEffect.Stack01);

            if (_bloodEffectImage != null)
            {
                _bloodEffectImage.style.opacity =
                    Mathf.Lerp(0.48f, 1.0f, level);
            }
            ApplyScale(_bloodEffectContent, _bloodFeedback.ScaleMultiplier);
            _bloodResonanceMaterial?.Apply(
                level, _bloodFeedback.GainImpulse,
                _bloodFeedback.SpendImpulse);
            // The weapon resonances follow the blood level but always get zero impulses, so gain
            // and spend pulses show only on the blood indicator.
            _rangedBloodResonanceMaterial?.Apply(level, 0f, 0f);
            _laserBloodResonanceMaterial?.Apply(level, 0f, 0f);
        }
        /// <summary>
        /// Redraws both health fills from the animator and marks the lag fill as damage lag or heal
        /// lag. In any other mode neither class is set.
        /// </summary>
        private void ApplyHealthVisuals()
        {
            if (!_healthAnimator.IsInitialized ||
                _healthLagFill == null ||
                _healthMainFill == null)
            {
                return;
            }

            // Both fills are widths in percent of their parent, e.g. a fill value of 0.6 becomes
            // 60%.
            SetFillWidth(
                _healthLagFill,
                _healthAnimator.LagFill01 * 100f);

            SetFillWidth(
                _healthMainFill,
                _healthAnimator.MainFill01 * 100f);

            HealthBarLagMode mode = _healthAnimator.Mode;

            _healthLagFill.EnableInClassList(
                DamageLagClass,
                mode == HealthBarLagMode.Damage);

            _healthLagFill.EnableInClassList(
                HealLagClass,
                mode == HealthBarLagMode.Heal);
        }

        /// <summary>
        /// Ready state, cooldown and multiplier are written straight from the snapshot; the caller
        /// guarantees that all elements are bound.
        /// </summary>
        private static void ApplyWeaponState(
            VisualElement slot,
            RadialCooldownElement cooldownVisual,
            Label multiplierLabel,
            PlayerWeaponHudViewState state)
        {
            slot.EnableInClassList(
            ReadySlotClass,
            state.IsReady);

            cooldownVisual.Remaining01 = state.CooldownRemaining01;

        // Multiplier text uses the invariant culture: 1.5 gives "x 1.5", 2 gives "x 2", 1.256
        // gives "x 1.26".
        multiplierLabel.text =
            FormatMultiplier(
                state.HealthDamageMultiplier);
        }

        private static void ApplyEffectState(VisualElement content,
            UiRadialFillMaterial radialMaterial, Label stackLabel, PlayerEffectHudViewState state)
        {
            // visible hides the content without removing it from layout, so the effect icons do
            // not shift when one switches on or off.
            content.visible = state.IsActive;
            if (state.IsActive)
            {
                // The radial fill is updated only while the effect is active, so a hidden effect
                // keeps its last fill value.
                radialMaterial.Apply(state.Remaining01);
            }
            // Unlike the content, the stack label is taken out of layout with display None, e.g. 3
            // stacks show "x 3".
            if (!state.ShouldShowStackCount)
            {
                stackLabel.text = string.Empty;
                stackLabel.style.display = DisplayStyle.None;
                return;
            }
            stackLabel.text = $"x {state.StackCount}";
            stackLabel.style.display = DisplayStyle.Flex;
        }

        private static void SetFillWidth(
            VisualElement fill,
            float percent)
        {
            // Clamps to 0..100, e.g. 125 becomes 100 and -5 becomes 0.
            float clampedPercent =
                percent <= 0f
                    ? 0f
                    : percent >= 100f
                        ? 100f
                        : percent;

            fill.style.width = new StyleLength(
                new Length(
                    clampedPercent,
                    LengthUnit.Percent));
        }

        /// <summary>
        /// Counts down only while a notice is active and time moves, and redraws each such frame so
        /// the fade progresses.
        /// </summary>
        private void TickSaveNotification(
            float unscaledDeltaTime)
        {
            if (_saveNotificationRemainingSeconds <= 0f ||
                unscaledDeltaTime <= 0f)
            {
                return;
            }

            // Floored at zero so the last step cannot leave a negative remainder, e.g. 0.01 left
            // with a 0.02 delta ends at 0.
            _saveNotificationRemainingSeconds = Mathf.Max(
                0f,
                _saveNotificationRemainingSeconds - unscaledDeltaTime);

            ApplySaveNotification();
        }

        private void ApplySaveNotification()
        {
            if (_saveNotificationLabel == null)
            {
                return;
            }

            // A notice with time left stays invisible while the HUD is hidden, and shows again if
            // Show is called before it runs out.
            bool shouldShow =
                _isVisible && _saveNotificationRemainingSeconds > 0f;

            _saveNotificationLabel.style.display = shouldShow
                ? DisplayStyle.Flex
                : DisplayStyle.None;

            if (!shouldShow)
            {
                _saveNotificationLabel.style.opacity = 0f;
                return;
            }

            // Full opacity until the fade window begins, then remaining / 0.35, e.g. 0.175 s left
            // gives 0.5.
            float opacity =
                _saveNotificationRemainingSeconds >=
                SaveNotificationFadeDurationSeconds
                    ? 1f
                    : Mathf.Clamp01(
                        _saveNotificationRemainingSeconds /
                        SaveNotificationFadeDurationSeconds);

            _saveNotificationLabel.style.opacity = opacity;
        }


        /// <summary>
        /// Rewrites every localized label, including room status, so a language change or a reload
        /// updates all text at once.
        /// </summary>
        private void ApplyLocalization()
        {
            if (_saveNotificationLabel != null)
            {
                // The Russian text is used whenever no localization is set or the key lookup
                // returns null.
                _saveNotificationLabel.text = T("hud.game_saved", "Игра сохранена");
            }
            if (_overviewHintLabel != null)
            {
                _overviewHintLabel.text = T("hud.run_overview_hint", "ПРОГРЕССИЯ");
            }
            ApplyRoomStatusVisuals();
        }

        /// <summary>
        /// Looks the key up in the "UI" table and falls back both when _localization is null and
        /// when Get returns null.
        /// </summary>
        private string T(string key, string fallback)
        {
            return _localization?.Get("UI", key, fallback) ?? fallback;
        }

        private static string FormatHealth(float value)
        {
            return value.ToString("0.#");
        }

        /// <summary>
        /// Effect materials are disposed before the instance is removed. Every element reference is
        /// nulled afterwards, which is what the null checks in the Apply helpers rely on.
        /// </summary>
        private void UnbindVisualElements()
        {
            DisposeEffectMaterials();

            if (_instanceRoot != null)
            {
                _instanceRoot.RemoveFromHierarchy();
            }

            // Resonance wrappers are disposed and nulled so that ResetState and ApplyBloodVisuals
            // skip them through their null-conditional calls.
            _bloodResonanceMaterial?.Dispose();
            _rangedBloodResonanceMaterial?.Dispose();
            _laserBloodResonanceMaterial?.Dispose();
            _bloodResonanceMaterial = null;
            _rangedBloodResonanceMaterial = null;
            _laserBloodResonanceMaterial = null;
            _instanceRoot = null;
            _enemyCountLabel = null;
            _exitStatusLabel = null;
            _overviewHintLabel = null;
            _root = null;
            _healthTarget = null;

            _healthLagFill = null;
            _healthMainFill = null;
            _healthText = null;

            _laserSlot = null;
            _laserWeaponImage = null;
            _laserCooldown = null;
            _laserMultiplier = null;

            _rangedSlot = null;
            _rangedWeaponImage = null;
            _rangedCooldown = null;
            _rangedMultiplier = null;

            _burnEffectContent = null;
            _burnEffectImage = null;
            _burnEffectStackLabel = null;
            _bloodEffectContent = null;
            _bloodEffectImage = null;
            _bloodEffectStackLabel = null;
            _freezeEffectContent = null;
            _freezeEffectImage = null;
            _freezeEffectStackLabel = null;
            _saveNotificationLabel = null;
            _healthBloodVisual = null;
            _bloodResonance = null;
            _rangedResonance = null;
            _laserResonance = null;
        }

        private void DisposeEffectMaterials()
        {
            _burnEffectMaterial?.Dispose();
            _bloodEffectMaterial?.Dispose();
            _freezeEffectMaterial?.Dispose();
            _burnEffectMaterial = null;
            _bloodEffectMaterial = null;
            _freezeEffectMaterial = null;
        }

        /// <summary>
        /// Q returns the first descendant with that name and type; if there is none, the exception
        /// names both so the template can be corrected.
        /// </summary>
        private static TElement RequireElement<TElement>(
            VisualElement root,
            string elementName)
            where TElement : VisualElement
        {
            TElement element = root.Q<TElement>(elementName);

            if (element != null)
            {
                return element;
            }

            throw new InvalidOperationException(
                $"Gameplay HUD UXML не содержит обязательный элемент " +
                $"'{elementName}' типа {typeof(TElement).Name}.");
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(PlayerHudView));
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Gives the screen position of the health target's right edge at its vertical center.
        /// Returns false while disposed, hidden, unbound or detached from a panel.
        /// </summary>
        public bool TryGetHealthBarRightCenterScreenPoint(out ScreenPoint screenPoint)
        {
            screenPoint = default;

            if (_isDisposed || !_isVisible || _healthTarget == null ||
                _healthTarget.panel == null)
            {
                return false;
            }

            Rect worldBound = _healthTarget.worldBound;
            Vector2 panelPoint = new Vector2(worldBound.xMax, worldBound.center.y);

            // A zero-size or non-finite rectangle is rejected, which also covers elements whose
            // layout has not been computed yet.
            if (worldBound.width <= 0f || worldBound.height <= 0f ||
                !IsFinite(panelPoint.x) || !IsFinite(panelPoint.y))
            {
                return false;
            }

            return UiToolkitScreenPointAdapter.TryPanelPointToScreenPoint(
                _healthTarget.panel, panelPoint, out screenPoint);
        }
        /// <summary>
        /// Scales the health target and both multiplier labels from their own shake animators.
        /// </summary>
        private void ApplyScaleShakeVisuals()
        {
            ApplyScale(_healthTarget, _healthScaleShake.ScaleMultiplier);
            ApplyScale(_laserMultiplier, _laserMultiplierScaleShake.ScaleMultiplier);
            ApplyScale(_rangedMultiplier, _rangedMultiplierScaleShake.ScaleMultiplier);
        }

        /// <summary>
        /// Rejects negative counts and undefined enum values, e.g. an integer cast to
        /// RoomExitHudStatus. Valid values are cached and drawn now, or on the next reload if
        /// unbound.
        /// </summary>
        public void ApplyRoomStatus(int aliveEnemyCount, RoomExitHudStatus exitStatus)
        {
            EnsureNotDisposed();

            if (aliveEnemyCount < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(aliveEnemyCount), aliveEnemyCount,
                    "Количество живых врагов не может быть отрицательным.");
            }

            if (!Enum.IsDefined(typeof(RoomExitHudStatus), exitStatus))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(exitStatus), exitStatus,
                    "Неизвестное состояние Room Exit HUD.");
            }

            _aliveEnemyCount = aliveEnemyCount;
            _roomExitStatus = exitStatus;
            _hasRoomStatus = true;
            ApplyRoomStatusVisuals();
        }

        /// <summary>
        /// Redraws the room labels. For example, 3 enemies with no localization gives "ВРАГИ 3"; a
        /// None exit status yields empty text, which hides the exit label.
        /// </summary>
        private void ApplyRoomStatusVisuals()
        {
            if (_enemyCountLabel == null || _exitStatusLabel == null)
            {
                return;
            }

            // Before any room status arrives, or after ResetState, the count shows 0 and the exit
            // label is hidden.
            int count = _hasRoomStatus ? _aliveEnemyCount : 0;
            _enemyCountLabel.text = $"{T("hud.enemies_short", "ВРАГИ")} {count}";
            string status = _hasRoomStatus ? ResolveExitStatusText(_roomExitStatus) : string.Empty;
            _exitStatusLabel.text = status;
            _exitStatusLabel.style.display = string.IsNullOrEmpty(status)
                ? DisplayStyle.None
                : DisplayStyle.Flex;
        }

        /// <summary>
        /// Maps each exit status to a localized string; None maps to empty text so the label is
        /// hidden instead of blank.
        /// </summary>
        private string ResolveExitStatusText(RoomExitHudStatus status)
        {
            switch (status)
            {
                case RoomExitHudStatus.None: return string.Empty;
                case RoomExitHudStatus.LockedByRoomClear: return T("hud.exit.unlock_after_clear", "ВЫХОД ОТКРОЕТСЯ ПОСЛЕ ЗАЧИСТКИ");
                case RoomExitHudStatus.ApproachRequired: return T("hud.exit.approach", "ПОДОЙДИТЕ К ВЫХОДУ");
                case RoomExitHudStatus.Open: return T("hud.exit.open", "ВЫХОД ОТКРЫТ");
                case RoomExitHudStatus.Available: return T("hud.exit.available", "ВЫХОД ДОСТУПЕН");
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(status), status, "Неизвестное состояние Room Exit HUD.");
            }
        }
        /// <summary>
        /// Applies a uniform scale on both axes; a null element is skipped so the method is safe to
        /// call while unbound.
        /// </summary>
        private static void ApplyScale(VisualElement element, float multiplier)
        {
            if (element == null)
            {
                return;
            }

            element.style.scale = new StyleScale(new Scale(new Vector2(multiplier, multiplier)));
        }
        /// <summary>
        /// Null is rejected, so localization can be replaced but not cleared. The new source is
        /// applied to the bound labels at once.
        /// </summary>
        public void SetLocalization(Raid.Application.Localization.ILocalization localization)
        {
            EnsureNotDisposed();
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            ApplyLocalization();
        }

        /// <summary>
        /// Restarts the 2 s countdown even if a notice is already showing. The text is relocalized
        /// first in case the language changed since binding.
        /// </summary>
        public void ShowGameSavedNotification()
        {
            EnsureNotDisposed();
            _saveNotificationRemainingSeconds = SaveNotificationDurationSeconds;
            ApplyLocalization();
            ApplySaveNotification();
        }

        private static string FormatMultiplier(float value)
        {
            return "x " + value.ToString("0.##", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Uses an absolute tolerance, e.g. 1.00005 and 1.0 count as equal while 1.001 and 1.0 do
        /// not.
        /// </summary>
        private static bool ApproximatelyEqual(float left, float right)
        {
            return Mathf.Abs(left - right) <= ValueComparisonEpsilon;
        }

    }
}
