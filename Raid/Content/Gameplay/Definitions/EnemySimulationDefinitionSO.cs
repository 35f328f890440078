/*
 * Abstract asset base that the summoner and thrower enemy definitions derive from.
 */
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    public abstract class EnemySimulationDefinitionSO : ScriptableObject
    {
        protected EnemySimulationDefinitionSO()
        {
        }
    }
}
