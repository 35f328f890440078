/*
 * Supplies an ExplosiveBarrelDefinition through a single creation call.
 */
using Raid.Gameplay.ExplosiveBarrels;

namespace Raid.Gameplay.Unity.ExplosiveBarrels
{
    public interface IExplosiveBarrelDefinitionProvider
    {
        ExplosiveBarrelDefinition CreateDefinition();
    }
}
