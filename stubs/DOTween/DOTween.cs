// Stand-in for DOTween's entry points (DG.Tweening.DOTween: To, Sequence, Init) and the shortcuts the
// game calls (Transform.DOScale, SpriteRenderer.DOFade). Tweens play from the frame they are made in:
// the engine's Update phase advances every tween not inside a sequence (see Tween.cs).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public interface IDOTweenInit
    {
        IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity);
    }

    public static class DOTween
    {
        private sealed class Settings : IDOTweenInit
        {
            public IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity)
            {
                return this;
            }
        }

        public static IDOTweenInit Init()
        {
            return new Settings();
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            float startValue = 0f;
            return TweenRunner.Play(new Tweener(
                duration,
                () => startValue = getter(),
                t => setter(startValue + (endValue - startValue) * t)));
        }

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            Color startValue = default;
            return TweenRunner.Play(new Tweener(
                duration,
                () => startValue = getter(),
                t => setter(Color.Lerp(startValue, endValue, t))));
        }

        public static Sequence Sequence()
        {
            return TweenRunner.Play(new Sequence());
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 startValue = default;
            return TweenRunner.Play(new Tweener(
                duration,
                () => startValue = target.localScale,
                t => target.localScale = startValue + (endValue - startValue) * t));
        }

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
        {
            float startValue = 0f;
            return TweenRunner.Play(new Tweener(
                duration,
                () => startValue = target.color.a,
                t =>
                {
                    Color color = target.color;
                    color.a = startValue + (endValue - startValue) * t;
                    target.color = color;
                }));
        }
    }

    /// <summary>Part of the stand-in: the playing tweens, advanced in the engine's Update phase.</summary>
    internal static class TweenRunner
    {
        private static readonly List<Tween> Playing = new List<Tween>();
        private static readonly (LoopPhase, Func<bool>) LoopItem = (LoopPhase.Update, Update);

        internal static T Play<T>(T tween) where T : Tween
        {
            // An engine reset drops the loop item; the tweens of the old world go with it.
            if (!EngineWorld.LoopItems.Contains(LoopItem))
            {
                Playing.Clear();
                EngineWorld.LoopItems.Add(LoopItem);
            }

            Playing.Add(tween);
            return tween;
        }

        /// <summary>A tween put in a sequence, or killed, is no longer advanced on its own.</summary>
        internal static void Adopt(Tween tween)
        {
            Playing.Remove(tween);
        }

        private static bool Update()
        {
            foreach (Tween tween in Playing.ToArray())
            {
                if (tween.Active && !tween.InSequence && tween.Advance(Time.deltaTime))
                {
                    tween.Active = false;
                    Playing.Remove(tween);
                }
            }

            return true;
        }
    }
}
