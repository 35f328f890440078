/*
 * Abstract base for controllers attached to the player. PlayerRuntime calls ValidateConfiguration,
 * then Bind with itself, the input sink, the bindings and whichever pools the chosen overload
 * supplies (possibly null). It then calls ApplySimulationFrame after each applied frame and
 * LateTickPresentation each presentation tick; ResetForReuse is called on rollback and reuse.
 */
using UnityEngine;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Explosions;

namespace Raid.Gameplay.Unity.Runtime
{
    // Scene-local атака/action-адаптер Игрока. Он наблюдает локальное body-owned
    // состояние и передаёт только ядерные observation/pending input.
    public abstract class PlayerRuntimeController2D : MonoBehaviour
    {
        public abstract bool IsBound { get; }

        public abstract void ValidateConfiguration(PlayerRuntime ownerRuntime);

        public abstract void Bind(
            PlayerRuntime ownerRuntime,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles,
            ExplosiveProjectilePoolRuntime2D explosives);

        public abstract void ApplySimulationFrame(
            CreatureSimulationFrame frame);

        /// <summary>
        /// Default does nothing, for controllers without presentation work.
        /// </summary>
        public virtual void LateTickPresentation()
        {
        }

        public abstract void ResetForReuse();
    }
}
