/*
 * Before the first scene loads, initializes DOTween with preallocated capacity for 500 tweeners
 * and 100 sequences.
 */
using DG.Tweening;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    internal static class DOTweenPresentationBootstrap
    {
        private const int TweenersCapacity = 500;
        private const int SequencesCapacity = 100;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            DOTween.Init()
                .SetCapacity(
                    TweenersCapacity,
                    SequencesCapacity);
        }
    }
}
