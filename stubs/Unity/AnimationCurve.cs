// Stand-in for UnityEngine.AnimationCurve and Keyframe: a curve through keys; keys made from a time and
// a value have flat tangents, so each span eases between its two keys (Hermite with zero tangents).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float _time;
        [SerializeField] private float _value;

        public Keyframe(float time, float value)
        {
            _time = time;
            _value = value;
        }

        public float time => _time;

        public float value => _value;
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = (Keyframe[])keys.Clone();
            Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys => (Keyframe[])_keys.Clone();

        public int length => _keys.Length;

        public float Evaluate(float time)
        {
            if (_keys.Length == 0)
            {
                return 0f;
            }

            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }

            for (int index = 1; index < _keys.Length; index++)
            {
                Keyframe next = _keys[index];
                if (time <= next.time)
                {
                    Keyframe previous = _keys[index - 1];
                    float t = (time - previous.time) / (next.time - previous.time);
                    return previous.value + (next.value - previous.value) * t * t * (3f - 2f * t);
                }
            }

            return _keys[_keys.Length - 1].value;
        }
    }
}
