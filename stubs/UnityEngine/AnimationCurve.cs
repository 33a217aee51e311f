// A stand-in for Unity's engine (AnimationCurve, Keyframe): keys made from a time and a value have flat
// tangents, so between two keys the curve eases from one value to the next.
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time;
        public float value;
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0;
            }
            if (time <= keys[0].time)
            {
                return keys[0].value;
            }
            for (int i = 1; i < keys.Length; i++)
            {
                if (time < keys[i].time)
                {
                    float s = (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
                    return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * (3 * s * s - 2 * s * s * s);
                }
            }
            return keys[keys.Length - 1].value;
        }
    }
}
