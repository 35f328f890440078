/*
 * Contract for an enemy controller: it returns a motion intent on each fixed tick and builds a
 * creature simulation frame from a frame context.
 */
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Motion;

namespace Raid.Gameplay.Enemies.Controllers;

public interface IEnemySimulationController
{
    MotionIntent FixedTick(
        EnemySimulationControllerContext context);

    CreatureSimulationFrame CreateSimulationFrame(
        EnemySimulationFrameContext context);
}
