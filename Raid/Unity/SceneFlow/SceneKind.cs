/*
 * Classifies scenes as none, application, gameplay or development.
 */
using Raid.Application.SceneFlow;
using UnityEngine;

namespace Raid.Unity.SceneFlow
{
    public enum SceneKind
    {
        None = 0,
        Application = 1,
        Gameplay = 2,
        Development = 3
    }
}
