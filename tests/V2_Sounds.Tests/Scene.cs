using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using static SoldaTec.DynamicSoundController;

// The script and Time hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldaTec.Tests
{
    // A small scene as a host sets it up: a car at the origin, a listener, a mixer, and the packed floats.
    public class Scene
    {
        public readonly GameObject car = new GameObject("Car");
        public readonly AudioListener listener;
        public readonly AudioMixer mixer = new AudioMixer();
        public readonly AudioMixerGroup mixerGroup;
        public readonly AudioClip clip = new AudioClip { name = "clip" };
        public readonly float[] audioFloats = new float[4];
        public readonly float[] dynamicFloats = new float[8];

        // clips value 0.5, master 0.8, gas 0.5, pitch multiplier 1.2, optimisation level 0.01,
        // aggressiveness 0.5, rev-limiter tweaker 4, aggressive rev-limiter tweaker 3.
        public Scene(float listenerX = 3, float listenerZ = 4, float gas = 0.5f)
        {
            // Time is static, so each scene puts it back: fades in the tests are timed from 1, and
            // smoothing steps are 0.1.
            Time.time = 1;
            Time.deltaTime = 0.1f;
            listener = new GameObject("Listener").AddComponent<AudioListener>();
            // At (3, 0, 4) by default, the listener is 5 from the car at the origin.
            listener.transform.position = new Vector3(listenerX, 0, listenerZ);
            mixerGroup = new AudioMixerGroup(mixer);
            // The 50 here becomes the sources' max distance.
            AudioValueControll(audioFloats, 1, 50, 0.5f, 1);
            DynamicSoundValues(dynamicFloats, 0.5f, 0.8f, gas, 1.2f, 0.01f, 0.5f, 4, 3);
        }

        // A curve from a at 0 to b at 1: (a + b) / 2 at 0.5.
        public static AnimationCurve Curve(float a, float b)
        {
            // The stub eases by 3s² - 2s³, which at s = 0.5 is 0.75 - 0.25 = 0.5, so at 0.5 the
            // ease lands on the plain midpoint.
            return new AnimationCurve(new Keyframe(0, a), new Keyframe(1, b));
        }

        public float Mixer(string name)
        {
            // A band never set fails here with its name, rather than reading as 0.
            Assert.True(mixer.GetFloat(name, out float value), name + " was not set");
            return value;
        }
    }
}
