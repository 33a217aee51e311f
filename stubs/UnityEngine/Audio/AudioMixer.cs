// A stand-in for Unity's engine (UnityEngine.Audio.AudioMixer, AudioMixerGroup):
// the mixer keeps the values of its exposed parameters by name.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            return parameters.TryGetValue(name, out value);
        }
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(AudioMixer audioMixer)
        {
            this.audioMixer = audioMixer;
        }

        public AudioMixer audioMixer { get; }
    }
}
