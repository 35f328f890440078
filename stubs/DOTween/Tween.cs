// Stand-in for DOTween's tweens (DG.Tweening.Tween, Tweener, Sequence, Ease, LoopType and the settings
// extensions): a tween eases a value from where it stands when the tween starts to its end value over
// its duration, in the engine's Update phase by scaled Time.deltaTime; a sequence plays tweens one
// after another (Append) or alongside (Join). A finished tween calls OnComplete and is killed.
using System;
using System.Collections.Generic;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T value);

    public enum Ease
    {
        Linear = 1,
        InOutSine = 4,
        OutQuad = 6,
        InCubic = 8,
        OutCubic = 9,
        InOutCubic = 10
    }

    public enum LoopType
    {
        /// <summary>
        /// Only Yoyo is defined here. A tween's default kind, the unnamed value 0, plays each loop
        /// again from its start, as DOTween's Restart does.
        /// </summary>
        Yoyo = 1
    }

    public abstract class Tween
    {
        internal Ease EaseType = Ease.OutQuad;
        internal int Loops = 1;
        internal LoopType LoopKind;
        internal TweenCallback Completed;
        internal bool Active = true;
        internal bool InSequence;
        private bool _started;
        private bool _completed;
        private float _elapsed;

        internal abstract float Duration { get; }

        internal float FullDuration => Loops < 0 ? float.PositiveInfinity : Duration * Loops;

        /// <summary>Moves the tween to this time from its start; true once it has reached its end.</summary>
        internal bool GoTo(float time)
        {
            if (!_started)
            {
                _started = true;
                Start();
            }

            _elapsed = Math.Min(time, FullDuration);
            bool reachedEnd = _elapsed >= FullDuration;
            float progress;
            if (reachedEnd || Duration <= 0f)
            {
                progress = 1f;
            }
            else
            {
                int loop = (int)(_elapsed / Duration);
                progress = (_elapsed - loop * Duration) / Duration;
                if (LoopKind == LoopType.Yoyo && loop % 2 == 1)
                {
                    progress = 1f - progress;
                }
            }

            Apply(Evaluate(EaseType, progress));
            if (reachedEnd && !_completed)
            {
                _completed = true;
                Completed?.Invoke();
            }

            return reachedEnd;
        }

        internal bool Advance(float deltaTime)
        {
            return GoTo(_elapsed + deltaTime);
        }

        internal virtual void Start()
        {
        }

        internal abstract void Apply(float easedProgress);

        private static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear:
                    return t;
                case Ease.InOutSine:
                    return -((float)Math.Cos(Math.PI * t) - 1f) / 2f;
                case Ease.InCubic:
                    return t * t * t;
                case Ease.OutCubic:
                    return 1f - (1f - t) * (1f - t) * (1f - t);
                case Ease.InOutCubic:
                    return t < 0.5f ? 4f * t * t * t : 1f - (float)Math.Pow(-2f * t + 2f, 3d) / 2f;
                default:
                    return 1f - (1f - t) * (1f - t);
            }
        }
    }

    public class Tweener : Tween
    {
        private readonly float _duration;
        private readonly Action _start;
        private readonly Action<float> _apply;

        internal Tweener(float duration, Action start, Action<float> apply)
        {
            _duration = duration;
            _start = start;
            _apply = apply;
        }

        internal override float Duration => _duration;

        internal override void Start()
        {
            _start();
        }

        internal override void Apply(float easedProgress)
        {
            _apply(easedProgress);
        }
    }

    public sealed class Sequence : Tween
    {
        private readonly List<(float Start, Tween Tween)> _items = new List<(float, Tween)>();
        private float _lastStart;
        private float _duration;

        internal Sequence()
        {
            EaseType = Ease.Linear;
        }

        internal override float Duration => _duration;

        public Sequence Append(Tween tween)
        {
            return Insert(_duration, tween);
        }

        public Sequence Join(Tween tween)
        {
            return Insert(_lastStart, tween);
        }

        private Sequence Insert(float start, Tween tween)
        {
            TweenRunner.Adopt(tween);
            tween.InSequence = true;
            _items.Add((start, tween));
            _lastStart = start;
            _duration = Math.Max(_duration, start + tween.FullDuration);
            return this;
        }

        internal override void Apply(float easedProgress)
        {
            float time = easedProgress * _duration;
            foreach ((float start, Tween tween) in _items)
            {
                if (time >= start && tween.Active)
                {
                    tween.GoTo(time - start);
                }
            }
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T tween, Ease ease) where T : Tween
        {
            tween.EaseType = ease;
            return tween;
        }

        public static T SetLoops<T>(this T tween, int loops, LoopType loopType) where T : Tween
        {
            tween.Loops = loops;
            tween.LoopKind = loopType;
            return tween;
        }

        /// <summary>Nothing here looks tweens up by their target, so it is not kept.</summary>
        public static T SetTarget<T>(this T tween, object target) where T : Tween
        {
            // DOTween keeps the target so that calls such as DOTween.Kill(target) can find the
            // tween, but this stub ignores the argument.
            return tween;
        }

        public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.Completed = action;
            return tween;
        }
    }

    public static class TweenExtensions
    {
        public static bool IsActive(this Tween tween)
        {
            return tween != null && tween.Active;
        }

        /// <summary>Stops the tween for good; with complete it first jumps to its end (calling OnComplete).</summary>
        public static void Kill(this Tween tween, bool complete = false)
        {
            if (tween == null || !tween.Active)
            {
                return;
            }

            if (complete && tween.Loops >= 0)
            {
                tween.GoTo(tween.FullDuration);
            }

            tween.Active = false;
            TweenRunner.Adopt(tween);
        }
    }
}
