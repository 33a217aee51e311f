// A stand-in for Unity's engine (AudioSource, AudioClip, AudioListener, AudioRolloffMode):
// there is no audio device here, so a source only keeps its settings and whether it plays.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        private float _volume = 1;

        // The engine keeps the volume within 0..1.
        public float volume
        {
            get { return _volume; }
            set { _volume = Mathf.Clamp01(value); }
        }

        public float pitch { get; set; } = 1;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // The clip that PlayOneShot was last given, as nothing can be heard here.
        public AudioClip lastOneShotClip { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
            lastOneShotClip = clip;
        }
    }
}
