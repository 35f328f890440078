/*
 * Declares a try-enter for a run scene parent, yielding a disposable context.
 */
using System;
using UnityEngine;
using Raid.Application.SceneFlow;

namespace Raid.Unity.SceneFlow
{
    public interface ISceneScopeParentContext
    {
        bool TryEnter(RunSceneParent runParent, out IDisposable parentContext);
    }
}
