/*
 * Declares the per-scene container under a run. It checks the serialized SceneRefs, registers it
 * and its camera rig as components, builds the player input chain and the run overview view, and
 * starts the dialogue controller and the scene orchestrator as entry points. Types resolved here
 * but not registered here, such as IGameFreeze, IInputGate, ILocalization and the UI catalogs,
 * must come from a parent scope.
 */
using System;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Application.Localization;
using Raid.Composition.Gameplay.Narrative;
using Raid.Composition.Gameplay.RunOverview;
using Raid.Composition.Scene;
using Raid.Gameplay.Player;
using Raid.Gameplay.Unity.Input;
using Raid.UI.RunOverview;
using Raid.Unity.Space;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace Raid.Composition.Lifetime
{
    using Lifetime = VContainer.Lifetime;

    public sealed class SceneLifetimeScope : RaidLifetimeScope<SceneLifetime>
    {
        [SerializeField] private SceneRefs _sceneRefs;

        protected override void Configure(IContainerBuilder builder)
        {
            // Runs before any registration, so a missing SceneRefs fails the build instead of
            // leaving a partly configured container.
            ValidateConfiguration();

            builder.Register<SceneLifetime>(Lifetime.Singleton);
            builder.RegisterComponent(_sceneRefs);
            builder.RegisterComponent(_sceneRefs.CameraRig);
            // One instance per scene. The restricted input source below reads it to decide which
            // player actions pass through.
            builder.Register<PlayerInputRestrictionState>(Lifetime.Singleton);

            // Registered only as itself, not as IPlayerInputSource, so player code receives the
            // restricted wrapper and not raw Unity input.
            builder.Register(
                    resolver => new UnityGameplayInputSource(
                        resolver.Resolve<IGameFreeze>(),
                        resolver.Resolve<IInputGate>()),
                    Lifetime.Singleton)
                .AsSelf();
            // The wrapper takes the scene's single raw source and the shared restriction state, so
            // a change to the restrictions affects every IPlayerInputSource consumer.
            builder.Register<IPlayerInputSource>(
                resolver => new RestrictedPlayerInputSource(
                    resolver.Resolve<UnityGameplayInputSource>(),
                    resolver.Resolve<PlayerInputRestrictionState>()),
                Lifetime.Singleton);
            // One singleton answers both as itself and as IPlayerAimSource.
            builder.Register<UnityMouseAimSource>(Lifetime.Singleton)
                .AsSelf()
                .As<IPlayerAimSource>();
            builder.Register<RunOverviewSnapshotBuilder>(Lifetime.Singleton);

            builder.Register(
                    resolver => new RunOverviewView(
                        resolver.Resolve<Raid.UI.Shell.AppUiRootView>(),
                        resolver.Resolve<Raid.UI.Templates.IUiTemplateFactory>(),
                        resolver.Resolve<Raid.UI.RunProgression.RunCardPresentationCatalog>(),
                        resolver.Resolve<Raid.Gameplay.RunProgression.RunCardCatalog>(),
                        resolver.Resolve<Raid.Gameplay.Effects.CreatureEffectCatalog>(),
                        resolver.Resolve<Raid.UI.MetaProgression.MetaCardPresentationCatalog>(),
                        resolver.Resolve<Raid.Gameplay.MetaProgression.MetaCardCatalog>(),
                        resolver.Resolve<ILocalization>(),
                        resolver.Resolve<ILocalizationTextLoader>()),
                    Lifetime.Singleton);
            // Entry points are created when the container builds, not on first request, so both
            // controllers start with the scene scope.
            builder.RegisterEntryPoint<DialogueSceneController>(Lifetime.Singleton);
            builder.RegisterEntryPoint<SceneOrchestrator>(Lifetime.Singleton);

            CaptureLifetimeContext(builder);
        }

        private void ValidateConfiguration()
        {
            if (_sceneRefs == null)
            {
                throw new InvalidOperationException(
                    "SceneLifetimeScope не содержит ссылку на SceneRefs.");
            }

            _sceneRefs.ValidateConfiguration(transform);
        }
    }
}
