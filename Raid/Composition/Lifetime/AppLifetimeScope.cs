/*
 * Builds the application-wide dependency container: the Configure override first checks the
 * serialized asset and scene references, then registers input, freeze, time scale, scene flow,
 * compiled content catalogs, UI views, audio, saves, meta progression, narrative, settings and
 * localization as singletons or instances. Content catalogs and the run route definition are
 * produced eagerly during Configure, while most services come from factory lambdas that read the
 * serialized fields only when first resolved. Several concrete singletons are also exposed under
 * one or more interfaces, so every consumer of those types shares one instance. RunScopeHost is
 * handed this scope together with the run scope prefab.
 */
using System;
using System.IO;
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.Localization;
using Raid.Application.MetaProgression;
using Raid.Application.Narrative;
using Raid.Application.Progress;
using Raid.Application.Run;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Application.Settings;
using Raid.Application.Time;
using Raid.Composition.SceneFlow;
using Raid.Composition.Startup;
using Raid.Content.Compilation.Gameplay;
using Raid.Content.Compilation.Gameplay.Narrative;
using Raid.Content.Gameplay.Effects;
using Raid.Content.Gameplay.MetaProgression;
using Raid.Content.Gameplay.Narrative;
using Raid.Content.Gameplay.RunProgression;
using Raid.Gameplay.Effects;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Narrative;
using Raid.Gameplay.RunProgression;
using Raid.Infrastructure.MetaProgression;
using Raid.Infrastructure.Save;
using Raid.Infrastructure.Settings;
using Raid.Unity.Audio;
using Raid.Unity.Input;
using Raid.Unity.Lifetime;
using Raid.Unity.Localization;
using Raid.Unity.SceneFlow;
using Raid.Unity.Time;
using Raid.UI.Assets;
using Raid.UI.Confirm;
using Raid.UI.Feedback;
using Raid.UI.Hud;
using Raid.UI.Localization;
using Raid.UI.MainMenu;
using Raid.UI.MetaProgression;
using Raid.UI.Narrative;
using Raid.UI.Navigation;
using Raid.UI.PauseMenu;
using Raid.UI.PlayerDeath;
using Raid.UI.RunProgression;
using Raid.UI.Settings;
using Raid.UI.Shell;
using Raid.UI.StaticInfo;
using Raid.UI.Templates;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace Raid.Composition.Lifetime
{
    using Lifetime = VContainer.Lifetime;

    /// <summary>
    /// Composition root for the AppLifetime level; every Lifetime.Singleton here resolves to
    /// VContainer's Lifetime enum through the alias, because the enclosing namespace also ends in
    /// Lifetime.
    /// </summary>
    public sealed class AppLifetimeScope : RaidLifetimeScope<AppLifetime>
    {
        /// <summary>
        /// Registered both as its own SceneCatalogSO type and as ISceneCatalog, and also passed to
        /// the run route config during validation.
        /// </summary>
        [Header("Scene Flow")]
        [SerializeField] private SceneCatalogSO _sceneCatalog;
        private RunRouteDefinition _runRoute;
        /// <summary>
        /// Validated against the scene catalog, then turned into a definition once via
        /// CreateDefinition inside Configure; only that definition is registered.
        /// </summary>
        [SerializeField] private RunRouteConfigSO _runRouteConfig;
        /// <summary>
        /// Compiled once during Configure; only the compiled result is registered, not this asset.
        /// </summary>
        [SerializeField] private CreatureEffectCatalogSO _creatureEffectCatalog;
        /// <summary>
        /// Registered twice: as the asset itself, which feeds RunCardPresentationCatalog, and as
        /// its compiled form.
        /// </summary>
        [SerializeField] private RunCardCatalogSO _runCardCatalog;
        /// <summary>
        /// Like the run card catalog, registered both raw and compiled, with
        /// MetaCardPresentationCatalog built from the raw asset.
        /// </summary>
        [SerializeField] private MetaCardCatalogSO _metaCardCatalog;
        /// <summary>
        /// Null-checked and self-validated in ValidateDialogueCatalogConfiguration, then registered
        /// raw and compiled in ConfigureNarrative.
        /// </summary>
        [SerializeField] private DialogueCatalogSO _dialogueCatalog;
        /// <summary>
        /// Must be assigned and active on its own flag; passed with this scope into RunScopeHost.
        /// </summary>
        [SerializeField] private RunLifetimeScope _runScopePrefab;
        /// <summary>
        /// Shared UI root handed directly to every view factory; validation requires it inside this
        /// object's hierarchy, active and enabled.
        /// </summary>
        [SerializeField] private AppUiRootView _appUiRootView;
        /// <summary>
        /// One asset backs three registrations: the UiTemplateFactory source, IUiSpriteProvider and
        /// IUiMaterialProvider.
        /// </summary>
        [SerializeField] private UiAssetRegistrySO _uiAssetRegistry;
        /// <summary>
        /// The same routing asset feeds the cue player, the track service and the audio settings
        /// output.
        /// </summary>
        [SerializeField] private AudioMixerRoutingSO _audioMixerRouting;
        [SerializeField] private AudioCueRegistrySO _audioCueRegistry;
        [SerializeField] private AudioTrackListSO _baseAudioTrackList;
        /// <summary>
        /// Validated against this scope's transform before it is handed to AppAudioTrackService.
        /// </summary>
        [SerializeField] private AppAudioTrackPlayerMB _audioTrackPlayer;

        /// <summary>
        /// Defaults to a new instance; unlike the other references it is checked in ConfigureCursor
        /// rather than ValidateConfiguration.
        /// </summary>
        [Header("Cursor")]
        [SerializeField] private AppCursorConfiguration _cursorConfiguration = new AppCursorConfiguration();

        /// <summary>
        /// Validation comes first, then core registrations, then the grouped Configure* helpers.
        /// Registration order between groups does not affect resolution, since factory lambdas run
        /// only when resolved, after all registrations exist.
        /// </summary>
        protected override void Configure(IContainerBuilder builder)
        {
            // Any missing or invalid reference throws InvalidOperationException here, before a
            // single service is registered.
            ValidateConfiguration();

            builder.Register<AppLifetime>(Lifetime.Singleton);
            builder.Register<IInputGate, InputGate>(Lifetime.Singleton);
            builder.Register<IGameFreeze, GameFreeze>(Lifetime.Singleton);
            builder.Register<IGameplayTimeScale, GameplayTimeScale>(Lifetime.Singleton);
            builder.Register<IApplicationExit, UnityApplicationExit>(Lifetime.Singleton);
            builder.Register<UnityUiInputSource>(Lifetime.Singleton);
            // Resolving IUiCancelInput returns the UnityUiInputSource singleton registered above
            // rather than creating a second input source.
            builder.Register<IUiCancelInput>(resolver => resolver.Resolve<UnityUiInputSource>(), Lifetime.Singleton);
            builder.Register<IUiCancelRouter, UiCancelRouter>(Lifetime.Singleton);
            builder.Register<UnityTimeScaleOutput>(Lifetime.Singleton);
            // Entry points are resolved and started by VContainer once the container is built, so
            // these run without any other code requesting them.
            builder.RegisterEntryPoint<UiInputStartup>(Lifetime.Singleton);
            builder.RegisterEntryPoint<GameFreezeOutputStartup>(Lifetime.Singleton);

            builder.RegisterInstance(_sceneCatalog);
            // Maps ISceneCatalog to the exact SceneCatalogSO instance registered just above.
            builder.Register<ISceneCatalog>(resolver => resolver.Resolve<SceneCatalogSO>(), Lifetime.Singleton);
            // CreateDefinition runs now, so the route definition is fixed for the container's
            // lifetime; RunRouteFactory later resolves it as RunRouteDefinition.
            builder.RegisterInstance(_runRouteConfig.CreateDefinition());
            builder.RegisterInstance(CreatureEffectCatalogCompiler.Compile(_creatureEffectCatalog));
            builder.RegisterInstance(_runCardCatalog);
            // The compiled catalog is what RunCardSelectionView resolves as RunCardCatalog, while
            // the raw asset stays registered for presentation.
            builder.RegisterInstance(RunCardCatalogCompiler.Compile(_runCardCatalog));
            builder.Register<RunCardProgressionEvaluator>(Lifetime.Singleton);
            builder.Register<RunCardOfferGenerator>(Lifetime.Singleton);
            // The presentation catalog is built from the raw asset on first resolve, not from the
            // compiled catalog.
            builder.Register(_ => new RunCardPresentationCatalog(_runCardCatalog), Lifetime.Singleton);
            // Combines the shared UI root, the raw-based presentation catalog and the compiled run
            // card and creature effect catalogs; As<IUiLocalizationTarget> adds it to the set of
            // views registered under that interface.
            builder.Register(resolver => new RunCardSelectionView(_appUiRootView,
                resolver.Resolve<IUiTemplateFactory>(), resolver.Resolve<RunCardPresentationCatalog>(), resolver.Resolve<RunCardCatalog>(),
                resolver.Resolve<CreatureEffectCatalog>(), resolver.Resolve<IUiMaterialProvider>(), resolver.Resolve<ILocalizationTextLoader>()), Lifetime.Singleton)
                .AsSelf().As<IUiLocalizationTarget>();
            // NarrativeInteractionState is registered later in ConfigureMetaProgression; this
            // works because the lambda runs only on resolve, and as a singleton the same state
            // object is shared with MetaProgressionCoordinator.
            builder.Register<IRunRouteFactory>(resolver =>
                new RunRouteFactory(resolver.Resolve<RunRouteDefinition>(), resolver.Resolve<NarrativeInteractionState>()), Lifetime.Singleton);
            builder.Register<UnitySceneRegistry>(Lifetime.Singleton);
            // ApplicationSceneId is read from the catalog when AppSceneHost is first resolved, not
            // during Configure.
            builder.Register(_ => new AppSceneHost(_sceneCatalog.ApplicationSceneId), Lifetime.Singleton);
            builder.Register<ISceneScopeParentContext, RunSceneScopeParentContext>(Lifetime.Singleton);
            builder.Register<ISceneBackend, UnitySceneBackend>(Lifetime.Singleton);
            builder.Register<ISceneBootstrapBarrier, VContainerSceneBootstrapBarrier>(Lifetime.Singleton);

            ConfigureLocalization(builder);
            // Registers the existing AppUiRootView component from the hierarchy instead of
            // creating a new one.
            builder.RegisterComponent(_appUiRootView);
            builder.Register<IUiTemplateFactory>(_ => new UiTemplateFactory(_uiAssetRegistry), Lifetime.Singleton);
            // Both provider interfaces resolve to the same registry asset that UiTemplateFactory
            // also receives.
            builder.Register<IUiSpriteProvider>(_ => _uiAssetRegistry, Lifetime.Singleton);
            builder.Register<IUiMaterialProvider>(_ => _uiAssetRegistry, Lifetime.Singleton);
            builder.Register(resolver => new PauseMenuView(_appUiRootView, resolver.Resolve<IUiTemplateFactory>()), Lifetime.Singleton)
                .AsSelf().As<IUiLocalizationTarget>();
            builder.Register<IUiConfirmDialogView, UiConfirmDialogView>(Lifetime.Singleton);
            builder.Register<IUiConfirmService, UiConfirmService>(Lifetime.Singleton);
            builder.Register<PauseMenuController>(Lifetime.Singleton);
            builder.RegisterEntryPoint<PauseMenuStartup>(Lifetime.Singleton);
            // One TransitionOverlayView instance serves as itself, ITransitionOverlay and
            // IUiLocalizationTarget; its IAudioCuePlayer dependency comes from ConfigureAudioCues.
            builder.Register(resolver => new TransitionOverlayView(_appUiRootView, resolver.Resolve<IGameFreeze>(),
                resolver.Resolve<IAudioCuePlayer>(), resolver.Resolve<IUiSpriteProvider>()), Lifetime.Singleton)
                .AsSelf().As<ITransitionOverlay, IUiLocalizationTarget>();
            builder.Register<ISceneFlow, SceneFlowOrchestrator>(Lifetime.Singleton);
            // RunScopeHost receives this scope instance and the prefab validated in
            // ValidateRunScopeConfiguration.
            builder.Register(_ => new RunScopeHost(this, _runScopePrefab), Lifetime.Singleton);

            // ConfigureCursor can still throw InvalidOperationException after the registrations
            // above have been made.
            ConfigureCursor(builder);
            ConfigureSave(builder);
            ConfigureMetaProgression(builder);
            ConfigureNarrative(builder);
            ConfigureSettings(builder);
            ConfigureStaticInfo(builder);
            ConfigureAudioCues(builder);
            ConfigureAppRun(builder);
            ConfigureAudioTracks(builder);
            ConfigureMainMenu(builder);
            ConfigureGameplayHud(builder);
            ConfigurePlayerDeath(builder);
            ConfigureLocalizationUi(builder);
            // Runs last, after every other registration in this scope has been added.
            CaptureLifetimeContext(builder);
        }

        /// <summary>
        /// The scene catalog check precedes the run route check, so _sceneCatalog is known to be
        /// non-null when it is passed to the route config's validation.
        /// </summary>
        private void ValidateConfiguration()
        {
            ValidateRunScopeConfiguration();
            ValidateUiConfiguration();
            ValidateAudioConfiguration();
            ValidateSceneCatalogConfiguration();
            ValidateRunRouteConfiguration();
            ValidateCreatureEffectCatalogConfiguration();
            ValidateRunCardCatalogConfiguration();
            ValidateMetaCardCatalogConfiguration();
            ValidateDialogueCatalogConfiguration();
        }

        /// <summary>
        /// Only a null check; the meta card catalog gets no further validation here.
        /// </summary>
        private void ValidateMetaCardCatalogConfiguration()
        {
            if (_metaCardCatalog == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на MetaCardCatalogSO.");
            }
        }

        /// <summary>
        /// The null check comes first so the activeSelf access below cannot throw
        /// NullReferenceException.
        /// </summary>
        private void ValidateRunScopeConfiguration()
        {
            if (_runScopePrefab == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на prefab Run Scope.");
            }

            // activeSelf reads only the prefab root's own flag; an inactive root is rejected
            // because, as the error states, its container would otherwise not be built.
            if (!_runScopePrefab.gameObject.activeSelf)
            {
                throw new InvalidOperationException("Prefab Run Scope должен быть активным, иначе его контейнер не будет построен.");
            }
        }

        /// <summary>
        /// Null check first, then the catalog's own ValidateConfiguration.
        /// </summary>
        private void ValidateDialogueCatalogConfiguration()
        {
            if (_dialogueCatalog == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на DialogueCatalogSO.");
            }

            _dialogueCatalog.ValidateConfiguration();
        }
        /// <summary>
        /// Registers the dialogue catalog raw and compiled, a presentation catalog over the raw
        /// asset, and DialogueView, which also resolves the text loader and cue player from other
        /// groups.
        /// </summary>
        private void ConfigureNarrative(IContainerBuilder builder)
        {
            builder.RegisterInstance(_dialogueCatalog);
            builder.RegisterInstance(DialogueCatalogCompiler.Compile(_dialogueCatalog));
            builder.Register(_ => new DialoguePresentationCatalog(_dialogueCatalog), Lifetime.Singleton);
            builder.Register(resolver => new DialogueView(_appUiRootView, resolver.Resolve<IUiTemplateFactory>(),
                resolver.Resolve<DialogueCatalog>(), resolver.Resolve<DialoguePresentationCatalog>(),
                resolver.Resolve<ILocalizationTextLoader>(), resolver.Resolve<IAudioCuePlayer>()), Lifetime.Singleton)
                .AsSelf().As<IUiLocalizationTarget>();
        }

        /// <summary>
        /// Checks run in order: null, hierarchy membership, active flag, enabled flag, then the
        /// asset registry; the null check keeps the later member accesses from throwing
        /// NullReferenceException.
        /// </summary>
        private void ValidateUiConfiguration()
        {
            if (_appUiRootView == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на AppUiRootView.");
            }

            // IsChildOf is true for this transform itself and for any descendant, so the root view
            // may sit on this object or below it.
            if (!_appUiRootView.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException("AppUiRootView должен принадлежать иерархии Application prefab.");
            }

            // activeSelf ignores parents, so an inactive ancestor would not be caught by this
            // check.
            if (!_appUiRootView.gameObject.activeSelf)
            {
                throw new InvalidOperationException("AppUiRootView должен находиться на активном GameObject.");
            }

            if (!_appUiRootView.enabled)
            {
                throw new InvalidOperationException("AppUiRootView должен быть включён.");
            }

            if (_uiAssetRegistry == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на UiAssetRegistrySO.");
            }

            _uiAssetRegistry.ValidateConfiguration();
        }

        /// <summary>
        /// Null check first, then the scene catalog's own ValidateConfiguration.
        /// </summary>
        private void ValidateSceneCatalogConfiguration()
        {
            if (_sceneCatalog == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на SceneCatalogSO.");
            }

            _sceneCatalog.ValidateConfiguration();
        }

        /// <summary>
        /// Only a null check before the catalog is compiled in Configure.
        /// </summary>
        private void ValidateCreatureEffectCatalogConfiguration()
        {
            if (_creatureEffectCatalog == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на CreatureEffectCatalogSO.");
            }
        }

        /// <summary>
        /// Only a null check; compilation in Configure is the first use of its contents.
        /// </summary>
        private void ValidateRunCardCatalogConfiguration()
        {
            if (_runCardCatalog == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на RunCardCatalogSO.");
            }
        }

        /// <summary>
        /// Relies on ValidateSceneCatalogConfiguration having already run, since _sceneCatalog is
        /// passed in here.
        /// </summary>
        private void ValidateRunRouteConfiguration()
        {
            if (_runRouteConfig == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на RunRouteConfigSO.");
            }

            _runRouteConfig.ValidateConfiguration(_sceneCatalog);
        }

        /// <summary>
        /// Each audio asset is null-checked immediately before its own ValidateConfiguration call,
        /// so no validation runs on a missing reference.
        /// </summary>
        private void ValidateAudioConfiguration()
        {
            if (_audioMixerRouting == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на AudioMixerRoutingSO.");
            }

            _audioMixerRouting.ValidateConfiguration();
            if (_audioCueRegistry == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит ссылку на AudioCueRegistrySO.");
            }

            _audioCueRegistry.ValidateConfiguration();

            if (_baseAudioTrackList == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит базовый AudioTrackListSO.");
            }

            _baseAudioTrackList.ValidateConfiguration();
            // The base track list must include the Menu track type even after passing its own
            // validation.
            if (!_baseAudioTrackList.Contains(AudioTrackType.Menu))
            {
                throw new InvalidOperationException("Базовый App track list должен содержать Menu.");
            }

            if (_audioTrackPlayer == null)
            {
                throw new InvalidOperationException("AppLifetimeScope не содержит AppAudioTrackPlayerMB.");
            }

            _audioTrackPlayer.ValidateConfiguration(transform);
        }

        /// <summary>
        /// AppAudioTrackService is built from the base track list, track player and mixer routing;
        /// IAppAudioTrackService resolves to that same instance, and the startup entry point runs
        /// once the container is built.
        /// </summary>
        private void ConfigureAudioTracks(IContainerBuilder builder)
        {
            builder.Register<AppAudioTrackService>(_ =>
                new AppAudioTrackService(_baseAudioTrackList, _audioTrackPlayer, _audioMixerRouting), Lifetime.Singleton);
            builder.Register<IAppAudioTrackService>(
                resolver => resolver.Resolve<AppAudioTrackService>(), Lifetime.Singleton);
            builder.RegisterEntryPoint<AppAudioTrackStartup>(Lifetime.Singleton);
        }

        /// <summary>
        /// The routing and cue registry are exposed through lambdas returning the serialized
        /// assets, so resolvers receive those exact instances.
        /// </summary>
        private void ConfigureAudioCues(IContainerBuilder builder)
        {
            builder.Register<AudioMixerRoutingSO>(_ => _audioMixerRouting, Lifetime.Singleton);
            builder.Register<AudioCueRegistrySO>(_ => _audioCueRegistry, Lifetime.Singleton);
            // A single voice pool, built with this scope's transform, is shared through its
            // singleton registration.
            builder.Register<AudioVoicePool>(_ => new AudioVoicePool(transform, 8, 16), Lifetime.Singleton);
            builder.Register<IAudioCuePlayer>(resolver => new UnityAudioCuePlayer(
                _audioCueRegistry, _audioMixerRouting, resolver.Resolve<AudioVoicePool>()), Lifetime.Singleton);
            builder.Register<UiButtonFeedbackService>(Lifetime.Singleton);
            builder.RegisterEntryPoint<UiButtonFeedbackStartup>(Lifetime.Singleton);
        }

        /// <summary>
        /// Registers the meta card catalog raw and compiled, rules and validators, shared state
        /// objects, file persistence, the coordinator, the menu view and controller, and two
        /// startup entry points.
        /// </summary>
        private void ConfigureMetaProgression(IContainerBuilder builder)
        {
            builder.RegisterInstance(_metaCardCatalog);
            builder.RegisterInstance(MetaCardCatalogCompiler.Compile(_metaCardCatalog));
            builder.Register<MetaCardProgressionEvaluator>(Lifetime.Singleton);
            builder.Register<MetaCardLoadoutRules>(Lifetime.Singleton);
            // Registered as itself and as IMetaProgressionSnapshotValidator, so the repository
            // below receives this same validator instance.
            builder.Register<Raid.Composition.Gameplay.MetaProgression.MetaProgressionSnapshotValidator>(Lifetime.Singleton)
                .AsSelf().As<IMetaProgressionSnapshotValidator>();
            builder.Register<MetaProgressionState>(Lifetime.Singleton);
            builder.Register<NarrativeInteractionState>(Lifetime.Singleton);
            // The repository receives persistentDataPath itself, whereas settings and saves
            // receive Raid subfolders built in this class.
            builder.Register<IMetaProgressionRepository>(resolver =>
                new FileMetaProgressionRepository(UnityEngine.Application.persistentDataPath, resolver.Resolve<IMetaProgressionSnapshotValidator>()), Lifetime.Singleton);
            // Takes the same MetaProgressionState and NarrativeInteractionState singletons that
            // other services in this container resolve.
            builder.Register(resolver => new MetaProgressionCoordinator(resolver.Resolve<MetaProgressionState>(),
                resolver.Resolve<NarrativeInteractionState>(), resolver.Resolve<IMetaProgressionRepository>()), Lifetime.Singleton);
            builder.Register<Raid.Composition.Gameplay.MetaProgression.MetaCardLoadoutService>(Lifetime.Singleton);
            builder.Register(_ => new MetaCardPresentationCatalog(_metaCardCatalog), Lifetime.Singleton);
            builder.Register(resolver => new MetaMenuView(_appUiRootView, resolver.Resolve<IUiTemplateFactory>(),
                resolver.Resolve<MetaCardCatalog>(), resolver.Resolve<MetaCardPresentationCatalog>(), resolver.Resolve<IUiMaterialProvider>(), resolver.Resolve<ILocalizationTextLoader>()), Lifetime.Singleton)
                .AsSelf().As<IUiLocalizationTarget>();
            // One controller instance serves both as itself and as IMetaMenuService.
            builder.Register<Raid.Composition.Gameplay.MetaProgression.MetaMenuController>(Lifetime.Singleton)
                .AsSelf().As<IMetaMenuService>();
            builder.RegisterEntryPoint<MetaProgressionStartup>(Lifetime.Singleton);
            builder.RegisterEntryPoint<MetaMenuStartup>(Lifetime.Singleton);

        }

        /// <summary>
        /// The static info view is added to the IUiLocalizationTarget set, and the dialog service
        /// is registered behind its interface.
        /// </summary>
        private void ConfigureStaticInfo(IContainerBuilder builder)
        {
            builder.Register(resolver => new StaticInfoDialogView(_appUiRootView, resolver.Resolve<IUiTemplateFactory>()), Lifetime.Singleton)
                .AsSelf().As<IUiLocalizationTarget>();
            builder.Register<IStaticInfoDialogService, StaticInfoDialogService>(Lifetime.Singleton);
        }

        private void ConfigureSettings(IContainerBuilder builder)
        {
            // Path.Combine with a persistent data path P yields P/Raid/Settings with the platform
            // separator; the path is computed once here and captured by the lambda.
            string settingsDirectoryPath = Path.Combine(UnityEngine.Application.persistentDataPath, "Raid", "Settings");
            builder.Register<IAppSettingsRepository>(_ => new FileAppSettingsRepository(settingsDirectoryPath), Lifetime.Singleton);
            builder.Register<IAudioSettingsOutput>(
                _ => new UnityAudioMixerSettingsOutput(_audioMixerRouting), Lifetime.Singleton);
            builder.Register<AppSettingsCoordinator>(Lifetime.Singleton);
            builder.RegisterEntryPoint<AppSettingsStartup>(Lifetime.Singleton);
            builder.Register<ProgressDataWipeService>(Lifetime.Singleton);
            // One SettingsDialogView instance serves four registrations: itself,
            // ISettingsDialogView, IUiLocalizationTarget and IUiLanguageToggleSource.
            builder.Register(resolver => new SettingsDialogView(_appUiRootView, resolver.Resolve<IUiTemplateFactory>()), Lifetime.Singleton)
                .AsSelf().As<ISettingsDialogView, IUiLocalizationTarget, IUiLanguageToggleSource>();
            builder.Register<ISettingsDialogService, SettingsDialogService>(Lifetime.Singleton);
        }

        private void ConfigureCursor(IContainerBuilder builder)
        {
            // Null check first, then the configuration's own validation, and only then is it
            // registered as an instance.
            if (_cursorConfiguration == null)
            {
                throw new InvalidOperationException("App cursor configuration не назначена.");
            }

            _cursorConfiguration.ValidateConfiguration();
            builder.RegisterInstance(_cursorConfiguration);
            builder.RegisterEntryPoint<AppCursorStartup>(Lifetime.Singleton);
        }

        private void ConfigureSave(IContainerBuilder builder)
        {
            // Like the settings path: with persistent data path P this yields P/Raid/Saves, fixed
            // when Configure runs.
            string saveDirectoryPath = Path.Combine(UnityEngine.Application.persistentDataPath, "Raid", "Saves");
            builder.Register<IRunSaveStore>(_ => new FileRunSaveStore(saveDirectoryPath), Lifetime.Singleton);
            builder.Register<IRunSaveSerializer, NewtonsoftRunSaveSerializer>(Lifetime.Singleton);
            builder.Register<IRunPlayerEffectSaveCatalog, Raid.Composition.Save.RunPlayerEffectSaveCatalogAdapter>(Lifetime.Singleton);
            builder.Register<IRunPlayerCardSaveCatalog, Raid.Composition.Save.RunPlayerCardSaveCatalogAdapter>(Lifetime.Singleton);
            // The validator combines the scene catalog with the two save catalog adapters
            // registered just above.
            builder.Register<IRunSaveValidator>(resolver => new RunSaveValidator(resolver.Resolve<ISceneCatalog>(), resolver.Resolve<IRunPlayerEffectSaveCatalog>(), resolver.Resolve<IRunPlayerCardSaveCatalog>()), Lifetime.Singleton);
            builder.Register<RunSaveRepository>(Lifetime.Singleton);
            builder.Register<RunSaveOperationGate>(Lifetime.Singleton);
            // IRunSaveStatusQuery resolves to the RunSaveRepository singleton rather than a
            // separate repository.
            builder.Register<IRunSaveStatusQuery>(resolver =>
                resolver.Resolve<RunSaveRepository>(), Lifetime.Singleton);
            builder.Register<ICurrentRunCheckpointGateway, Raid.Composition.Save.CurrentRunCheckpointGateway>(Lifetime.Singleton);
            builder.Register<ICurrentRunCombatStatisticsReader, Raid.Composition.Save.CurrentRunCombatStatisticsReader>(Lifetime.Singleton);
            // Wires save storage, the operation gate, scene flow, the run scope host, route
            // creation and meta progression into one coordinator.
            builder.Register(resolver => new RunSessionCoordinator(
                resolver.Resolve<RunSaveRepository>(),
                resolver.Resolve<RunSaveOperationGate>(),
                resolver.Resolve<ISceneFlow>(),
                resolver.Resolve<RunScopeHost>(),
                resolver.Resolve<IRunRouteFactory>(),
                resolver.Resolve<MetaProgressionCoordinator>()), Lifetime.Singleton);
            // Both IRunSessionLoader and IStoredRunSettlementPlanProvider resolve to the single
            // RunSessionCoordinator instance.
            builder.Register<IRunSessionLoader>(
                resolver => resolver.Resolve<RunSessionCoordinator>(), Lifetime.Singleton);
            builder.Register<IStoredRunSettlementPlanProvider>(
                resolver => resolver.Resolve<RunSessionCoordinator>(), Lifetime.Singleton);
        }

        private void ConfigureAppRun(IContainerBuilder builder)
        {
            // All ten dependencies come from other groups; resolving them in the lambda means the
            // group order in Configure does not matter.
            builder.Register(resolver => new AppRunCoordinator(
                resolver.Resolve<ISceneCatalog>(),
                resolver.Resolve<IRunRouteFactory>(),
                resolver.Resolve<ISceneFlow>(),
                resolver.Resolve<ISceneBackend>(),
                resolver.Resolve<AppSceneHost>(),
                resolver.Resolve<RunScopeHost>(),
                resolver.Resolve<IRunSessionLoader>(),
                resolver.Resolve<IStoredRunSettlementPlanProvider>(),
                resolver.Resolve<ICurrentRunCheckpointGateway>(),
                resolver.Resolve<MetaProgressionCoordinator>()),
                Lifetime.Singleton);
        }

        private void ConfigureGameplayHud(IContainerBuilder builder)
        {
            // The HUD view uses sprite and material providers, which both resolve to the UI asset
            // registry.
            builder.Register(resolver => new PlayerHudView(_appUiRootView, resolver.Resolve<IUiTemplateFactory>(),
                resolver.Resolve<IUiSpriteProvider>(), resolver.Resolve<IUiMaterialProvider>()), Lifetime.Singleton)
                .AsSelf().As<IUiLocalizationTarget>();
            builder.RegisterEntryPoint<PlayerHudStartup>(Lifetime.Singleton);
        }

        private void ConfigurePlayerDeath(IContainerBuilder builder)
        {
            // The death view is added to the localization target set alongside its controller and
            // startup entry point.
            builder.Register(resolver => new PlayerDeathView(_appUiRootView, resolver.Resolve<IUiTemplateFactory>(),
                resolver.Resolve<IUiSpriteProvider>()), Lifetime.Singleton)
                .AsSelf().As<IUiLocalizationTarget>();
            builder.Register<PlayerDeathController>(Lifetime.Singleton);
            builder.RegisterEntryPoint<PlayerDeathStartup>(Lifetime.Singleton);
        }

        private void ConfigureLocalizationUi(IContainerBuilder builder)
        {
            // Only registers the localization UI startup entry point; no services are added here.
            builder.RegisterEntryPoint<LocalizationUiStartup>(Lifetime.Singleton);
        }

        private void ConfigureMainMenu(IContainerBuilder builder)
        {
            // The main menu view joins the IUiLocalizationTarget set; its controller and startup
            // entry point are registered right after it.
            builder.Register(resolver => new MainMenuView(_appUiRootView, resolver.Resolve<IUiTemplateFactory>(),
                resolver.Resolve<IUiSpriteProvider>()), Lifetime.Singleton)
                .AsSelf().As<IUiLocalizationTarget>();
            builder.Register<MainMenuController>(Lifetime.Singleton);
            builder.RegisterEntryPoint<MainMenuStartup>(Lifetime.Singleton);
        }

        private void ConfigureLocalization(IContainerBuilder builder)
        {
            // ILocalization resolves to this UnityLocalizationService singleton; the text loader
            // is a separate singleton.
            builder.Register<UnityLocalizationService>(Lifetime.Singleton);
            builder.Register<ILocalization>(resolver => resolver.Resolve<UnityLocalizationService>(), Lifetime.Singleton);
            builder.Register<ILocalizationTextLoader, UnityLocalizationTextLoader>(Lifetime.Singleton);
            builder.RegisterEntryPoint<LocalizationStartup>(Lifetime.Singleton);
        }
    }
}
