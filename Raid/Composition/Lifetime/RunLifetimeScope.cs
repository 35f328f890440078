/*
 * Declares the run-wide container. Every registration is a singleton, so each RunLifetimeScope
 * instance, one per run generation, gets its own checkpoint, route, player, meta-progression and
 * combat-statistics state, together with the bridges and rules that work over that state.
 * RunScopeHost resolves these bridges and states to restore a candidate generation and to capture
 * or query the current one.
 */
using Raid.Application.Lifetime;
using Raid.Application.MetaProgression;
using Raid.Application.Save;
using Raid.Application.SceneFlow;
using Raid.Composition.MetaProgression;
using Raid.Composition.Save;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Player;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Statistics;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerRanged;
using VContainer;

namespace Raid.Composition.Lifetime
{
    using Lifetime = VContainer.Lifetime;

    public sealed class RunLifetimeScope : RaidLifetimeScope<RunLifetime>
    {
        protected override void Configure(IContainerBuilder builder)
        {
            // This RunLifetime is the object CaptureLifetimeContext later stores as the scope's
            // context.
            builder.Register<RunLifetime>(Lifetime.Singleton);
            builder.Register<RunCheckpointState>(Lifetime.Singleton);
            builder.Register<RunRouteState>(Lifetime.Singleton);
            builder.Register<PlayerRunState>(Lifetime.Singleton);
            builder.Register<PlayerRunProgressionState>(Lifetime.Singleton);
            builder.Register<RunMetaProgressionState>(Lifetime.Singleton);
            builder.Register<RunCombatStatisticsState>(Lifetime.Singleton);
            builder.Register<RunMetaExperienceRewardService>(Lifetime.Singleton);
            // The bridge interfaces map to concrete types here, so the host can resolve them by
            // interface without knowing the implementations.
            builder.Register<IRunMetaProgressionStateBridge, RunMetaProgressionStateBridge>(Lifetime.Singleton);
            builder.Register<IRunCombatStatisticsCheckpointBridge, RunCombatStatisticsCheckpointBridge>(Lifetime.Singleton);
            builder.Register<PlayerWeaponMetaProgressionRules>(Lifetime.Singleton);
            builder.Register<PlayerDashRunCardRules>(Lifetime.Singleton);
            builder.Register<PlayerAttackRunCardRules>(Lifetime.Singleton);
            builder.Register<PlayerRangedRunCardRules>(Lifetime.Singleton);
            builder.Register<IRunPlayerCheckpointBridge, RunPlayerCheckpointBridge>(Lifetime.Singleton);

            builder.Register<IRunCheckpointService, RunCheckpointService>(Lifetime.Singleton);
            // Called last; its callback fires only after the whole registration set has been built
            // into a container.
            CaptureLifetimeContext(builder);
        }
    }
}
