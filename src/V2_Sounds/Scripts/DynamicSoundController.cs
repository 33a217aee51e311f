/*
 * A static toolkit that drives a vehicle's sound layers each frame: RPM loops, the rev limiter,
 * reverse gear and beeper, wind, valves and exhaust crackles, along with mixer parameters for
 * position-based equalising and off-load filtering. The caller first packs settings into arrays
 * with AudioValueControll, DynamicSoundValues and ValveValuesControll, gets a clip value from
 * DynamicEngineLoad or BasicClipsValue, and gets audibility from AudioDistanceOptimiser. It then
 * passes its current AudioSource to a layer method. That method sets volume and pitch and, by the
 * chosen optimisation mode, creates, plays, fades, pauses or destroys the source, then returns it.
 * The caller must store the returned reference, because creation and destruction only take effect
 * through it. Fade start times, shake progress, wind targets and mixing values live in static
 * fields, so every caller and every component shares them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace SoldaTec
{
    /// <summary>
    /// Controlls all Dynamic sounds like: RPM sound, Backfire crackles, off Load simulation, gear whine sound etc.
    /// </summary>
    public class DynamicSoundController : MonoBehaviour
    {
        /// <summary>
        /// Cached by DynamicSoundMixing: the listener's position in the engine object's local space
        /// and its world distance from that object. Being static, one copy serves every caller.
        /// </summary>
        private static Vector3 difference;
        private static float distance;
        /// <summary>
        /// Equaliser values start at 1, the neutral level that ResetDynamicSoundMixing also writes.
        /// medFreq keeps its last value across calls, because DynamicSoundMixing only overwrites it
        /// when lowFreq falls inside its accepted range.
        /// </summary>
        private static float highFreq = 1, lowFreq = 1, medFreq = 1;
        /// <summary>
        /// Set on every WindNoise call from the listener's distance to the wind emitter; it
        /// replaces the caller's audibility flag for the wind layer.
        /// </summary>
        private static bool isWindAudible;
        /// <summary>
        /// WindNoise resolves these on each enabled call: the object that hosts the wind source,
        /// falling back to audioObjects, and the mixer group, falling back to the general mixer.
        /// </summary>
        private static GameObject _windPosition;
        private static AudioMixerGroup _windMixer;
        /// <summary>
        /// Same four-slot layout as audioFloats (min distance, max distance, doppler level, spatial
        /// blend), rebuilt by WindNoise from the wind distances plus the caller's doppler and
        /// blend.
        /// </summary>
        private static float[] windAudioFloats = new float[4];
        /// <summary>
        /// Last oscillating clip value produced while a shake is running; it is copied into
        /// clipsValue only during the shake window.
        /// </summary>
        private static float shakenClipsValue = 1;

        /// <summary>
        /// Per-press flag for the shake logic: 0 after release, 1 once the gas is pressed, and 2
        /// once a random shake length has been drawn. This limits the draw to once per press.
        /// </summary>
        private static float randomShakeOnce = 0;
        /// <summary>
        /// Length budget that currentShakeLength is measured against. It is copied from shakeLength
        /// in Fix mode or drawn from 0.5 to 2 in Random mode.
        /// </summary>
        private static float shakeLengthInternal = 1;
        /// <summary>
        /// Grows by a random step on every call while a shake runs and is set back to 0 when the
        /// gas is released, so the shake ends after a number of calls rather than a number of
        /// seconds.
        /// </summary>
        private static float currentShakeLength = 0;
        /// <summary>
        /// Press state: 1 while released, 2 for the first pressed call, then 3 if speed or RPM was
        /// at or below the shake thresholds at that moment, or 4 if both were above. Only state 4
        /// allows a shake, and the state is held until release.
        /// </summary>
        private static int gasJustPressed = 1;
        /// <summary>
        /// In Random shake mode this value is drawn in [0.1, 1) once per press and compared against
        /// randomChance. A value of 0 means no draw has happened yet for the current press.
        /// </summary>
        private static float randomShakingValue = 0;
        private static float randomShakingValue2 = 0;

        /// <summary>
        /// Shared by both crackle methods and by every caller. It is set when an idle crackle
        /// source may be armed to loop, and cleared when the source is paused or destroyed.
        /// </summary>
        private static bool canBePlayed;
        /// <summary>
        /// Fade-out length in seconds before a Pause or Destroy mode layer is paused or removed.
        /// </summary>
        private static readonly float delay = 0.5f;
        // When each fading source began to fade out over delay.
        private static readonly Dictionary<AudioSource, float> fadeStartTimes = new Dictionary<AudioSource, float>();

        /// <summary>
        /// Default optimisation mode. Every layer method takes its own optimiseAudioSources
        /// parameter, which hides this field inside those methods.
        /// </summary>
        public static OptimiseAudioSources optimiseAudioSources = OptimiseAudioSources.Off;

        /// <summary>
        /// Inspector settings on the component. The static methods cannot read instance fields, so
        /// they receive the equivalent values as parameters.
        /// </summary>
        public SoundLevels soundLevels = SoundLevels.Three;
        public WindNoiseEnum windNoiseEnabled = WindNoiseEnum.Off;

        public EngineValve enableValves = EngineValve.Off;
        public EngineShake engineShakeSetting = EngineShake.Off;
        public ShakeRateType shakeRateSetting = ShakeRateType.Fix;
        public ShakeLengthType shakeLengthSetting = ShakeLengthType.Fix;

        /// <summary>
        /// Off keeps every source alive and playing. Pause fades and pauses sources that are out of
        /// range or too quiet, then resumes them later. Destroy fades and removes the component,
        /// then re-creates it once the layer is audible and loud enough again.
        /// </summary>
        public enum OptimiseAudioSources { Off, Pause, Destroy };
        /// <summary>
        /// Off never shakes. Random shakes only when the per-press draw falls below randomChance.
        /// AllwaysOn shakes on every press that starts above the speed and RPM thresholds.
        /// </summary>
        public enum EngineShake { Off, Random, AllwaysOn };
        /// <summary>
        /// Fix uses the caller's shakeRate as the oscillation frequency. Random draws an integer
        /// frequency from 10 to 99 on every call.
        /// </summary>
        public enum ShakeRateType { Fix, Random };
        /// <summary>
        /// Fix takes the caller's shakeLength as the budget. Random draws a budget from 0.5 to 2
        /// once per press.
        /// </summary>
        public enum ShakeLengthType { Fix, Random };
        public enum SoundLevels { Three, Seven };
        public enum WindNoiseEnum { Off, On };
        /// <summary>
        /// ValvesSFX silences and destroys its source whenever this is Off, even one it created in
        /// the same call.
        /// </summary>
        public enum EngineValve
        {
            Off, On
        }
        /// <summary>
        /// Runs one looping RPM layer. Volume is the clip curve times the master multiplier times
        /// the load curve times the gas state, all evaluated at the clip value in dynamicFloats[0].
        /// Pitch is the pitch curve times dynamicFloats[3]. Without a clip, nothing changes and the
        /// incoming source is returned as is. The caller must keep the returned reference, since
        /// this method may create or destroy the source.
        /// </summary>
        public static AudioSource DynamicSound(GameObject audioObjects,
                                               AudioSource audioSource,
                                               AudioSource maxRPM,
                                               AudioClip audioClip,
                                               AudioRolloffMode audioRolloffMode,
                                               float[] audioFloats,
                                               AudioMixerGroup audioMixer,
                                               AnimationCurve clipVolCurve,
                                               AnimationCurve clipPitchCurve,
                                               AnimationCurve loadAnimCurve,
                                               float[] dynamicFloats,
                                               OptimiseAudioSources optimiseAudioSources,
                                               bool isAudible,
                                               bool isOnload,
                                               bool isAgressivenessSFX)
        {
            if (audioClip)
            {

                float gasState;
                float volMultiplier;
                float revLimiterTweaker;
                bool rpmLimiterActive = false;

                float newTime = Time.time;

                // The gas value crossfades the on-load and off-load versions of a layer. For
                // example, gas 0.3 gives an on-load layer a weight of 0.3 and its off-load twin a
                // weight of 0.7.
                if (isOnload)
                {
                    gasState = dynamicFloats[2];
                }
                else
                {
                    gasState = 1 - dynamicFloats[2];
                }

                // Aggressiveness layers also scale by dynamicFloats[5] and use the second limiter
                // divisor in dynamicFloats[7]. Normal layers use the master volume alone and
                // dynamicFloats[6].
                if (isAgressivenessSFX)
                {
                    volMultiplier = (dynamicFloats[1] * dynamicFloats[5]);
                    revLimiterTweaker = dynamicFloats[7];
                }
                else
                {
                    volMultiplier = dynamicFloats[1];
                    revLimiterTweaker = dynamicFloats[6];
                }

                // Volume and pitch update only for an existing source. A source created further
                // down starts at volume 0 in CreateAudioSource and gets its level on the next
                // call.
                if (audioSource != null)
                {
                    if (maxRPM != null)
                    {
                        // Rev-limiter check: when the limiter source reaches 95% of its own
                        // expected level, this layer is divided by revLimiterTweaker. Example:
                        // master 1 and load curve 0.8 give a threshold of 0.76. A limiter volume
                        // of 0.8 passes it, so with a tweaker of 2 this layer plays at half its
                        // normal level. The divisor must not be zero.
                        if (maxRPM.volume < (0.95f * dynamicFloats[1] * loadAnimCurve.Evaluate(dynamicFloats[0])))
                        {
                            if (!rpmLimiterActive)
                            {
                                audioSource.volume = clipVolCurve.Evaluate(dynamicFloats[0]) * (volMultiplier) * (loadAnimCurve.Evaluate(dynamicFloats[0])) * (gasState);
                            }
                        }
                        else
                        {
                            if (!rpmLimiterActive)
                            {
                                audioSource.volume = clipVolCurve.Evaluate(dynamicFloats[0]) * (volMultiplier) * (loadAnimCurve.Evaluate(dynamicFloats[0])) * (gasState) / revLimiterTweaker;
                            }
                        }
                    }
                    else
                    {
                        if (!rpmLimiterActive)
                        {
                            audioSource.volume = clipVolCurve.Evaluate(dynamicFloats[0]) * (volMultiplier) * (loadAnimCurve.Evaluate(dynamicFloats[0])) * (gasState);
                        }
                    }
                    // Pitch ignores gas and load and follows only the RPM pitch curve and the
                    // global multiplier.
                    audioSource.pitch = clipPitchCurve.Evaluate(dynamicFloats[0]) * (dynamicFloats[3]);
                }

                /*==========OFF=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Off)
                {
                    // Off mode: the source is created if it is missing and kept playing whatever
                    // its distance or loudness.
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }

                    if (!audioSource.isPlaying)
                    {
                        audioSource.Play();
                    }
                }

                /*==========PAUSE=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Pause)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }

                    // Pause mode starts a fade when the playing source is out of range, or when
                    // its level leaves out the load curve (clip curve times gas times multiplier)
                    // and falls below the optimisation threshold in dynamicFloats[4].
                    if ((audioSource.isPlaying && !isAudible)
                        || (audioSource.isPlaying && ((clipVolCurve.Evaluate(dynamicFloats[0])) * gasState * volMultiplier < dynamicFloats[4])))
                    {
                        rpmLimiterActive = true;
                        // TryAdd records only the first frame of a fade. Later frames read back
                        // that same start time, so the fade keeps running against one fixed
                        // deadline.
                        fadeStartTimes.TryAdd(audioSource, newTime);
                        newTime = fadeStartTimes[audioSource];

                        // The volume set above is scaled by the square of the remaining fraction.
                        // Example: fade started at 10.0 and it is now 10.25, so t = (10.5 - 10.25)
                        // / 0.5 = 0.5, and the volume becomes a quarter of this frame's computed
                        // level.
                        if (Time.time < (newTime + delay))
                        {
                            float t = (newTime + delay - Time.time) / delay;
                            float vol = audioSource.volume;
                            t = t * t;
                            audioSource.volume = t * vol;
                        }

                        // After the half-second delay, or once silent, the entry is removed so
                        // that a later fade gets a new start time, and the source is paused,
                        // keeping its playback position.
                        if (audioSource.volume == 0 || Time.time >= (newTime + delay))
                        {
                            fadeStartTimes.Remove(audioSource);
                            audioSource.Pause();
                        }
                    }
                    else if ((!audioSource.isPlaying && isAudible) && ((clipVolCurve.Evaluate(dynamicFloats[0])) * gasState * volMultiplier > dynamicFloats[4]))

                    {
                        rpmLimiterActive = false;
                        audioSource.Play();
                    }
                    else
                    {
                        // Any other state clears a pending fade, so a fade interrupted by the
                        // layer becoming audible again begins from full length next time.
                        fadeStartTimes.Remove(audioSource);
                    }
                }

                /*==========DESTROY=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Destroy)
                {
                    // Destroy mode uses the same fade triggers as Pause, with null guards, because
                    // here the source may not exist.
                    if ((audioSource != null && !isAudible) || (audioSource != null && ((clipVolCurve.Evaluate(dynamicFloats[0])) * gasState * volMultiplier < dynamicFloats[4])))
                    {
                        rpmLimiterActive = true;
                        fadeStartTimes.TryAdd(audioSource, newTime);
                        newTime = fadeStartTimes[audioSource];

                        if (Time.time < (newTime + delay))
                        {
                            float t = (newTime + delay - Time.time) / delay;
                            float vol = audioSource.volume;
                            t = t * t;
                            audioSource.volume = t * vol;
                        }

                        if (audioSource.volume == 0 || Time.time >= (newTime + delay))
                        {
                            fadeStartTimes.Remove(audioSource);
                            // Unity removes the component at the end of the frame. After that the
                            // returned reference compares equal to null, so a later call takes the
                            // creation branch.
                            Destroy(audioSource);
                        }
                    }
                    else if (audioSource == null && isAudible)
                    {
                        rpmLimiterActive = false;
                        if ((clipVolCurve.Evaluate(dynamicFloats[0])) * gasState * volMultiplier > dynamicFloats[4])
                        {
                            audioSource = CreateAudioSource(audioObjects,
                                                            audioSource,
                                                            audioClip,
                                                            audioRolloffMode,
                                                            audioFloats,
                                                            audioMixer,
                                                            true,
                                                            true);
                        }
                    }
                    else if (audioSource != null)
                    {
                        // An existing source that is audible and loud enough cancels any fade in
                        // progress.
                        fadeStartTimes.Remove(audioSource);
                    }
                }
            }

            return audioSource;
        }

        /// <summary>
        /// Drives an off-load layer, with the same mode handling as DynamicSound. Volume uses a
        /// blend of the off-load and on-load curves by gas, instead of the load curve times gas.
        /// The limiter source comes before audioSource in the parameter list, unlike DynamicSound.
        /// idlePitchMultiplier decides whether dynamicFloats[3] scales the pitch.
        /// </summary>
        public static AudioSource DynamicSoundUnloaded(GameObject audioObjects,
                                                       AudioSource maxRPM,
                                                       AudioSource audioSource,
                                                       AudioClip audioClip,
                                                       AudioRolloffMode audioRolloffMode,
                                                       float[] audioFloats,
                                                       AudioMixerGroup audioMixer,
                                                       AnimationCurve clipVolCurve,
                                                       AnimationCurve clipPitchCurve,
                                                       AnimationCurve offLoadAnimCurve,
                                                       AnimationCurve onLoadAnimCurve,
                                                       float[] dynamicFloats,
                                                       OptimiseAudioSources optimiseAudioSources,
                                                       bool isAudible,
                                                       bool isAgressivenessSFX,
                                                       bool idlePitchMultiplier)
        {

            if (audioClip)
            {
                float offLoadState;
                float volMultiplier;
                float revLimiterTweaker;
                bool rpmLimiterActive = false;

                float newTime = Time.time;

                // The blend weight is the gas value in dynamicFloats[2]. Example: an off-load
                // curve of 0.2, an on-load curve of 1 and gas 0.5 give 0.2 + (1 - 0.2) × 0.5 =
                // 0.6. Mathf.Lerp clamps gas to [0, 1].
                offLoadState = Mathf.Lerp(offLoadAnimCurve.Evaluate(dynamicFloats[0]), onLoadAnimCurve.Evaluate(dynamicFloats[0]), dynamicFloats[2]);

                if (isAgressivenessSFX)
                {
                    volMultiplier = (dynamicFloats[1] * dynamicFloats[5]);
                    revLimiterTweaker = dynamicFloats[7];
                }
                else
                {
                    volMultiplier = dynamicFloats[1];
                    revLimiterTweaker = dynamicFloats[6];
                }

                if (audioSource != null)
                {
                    if (maxRPM != null)
                    {
                        // The limiter threshold here is 95% of the master volume alone, with no
                        // load curve in the comparison.
                        if (maxRPM.volume < 0.95f * dynamicFloats[1])
                        {
                            if (!rpmLimiterActive)
                            {
                                audioSource.volume = (clipVolCurve.Evaluate(dynamicFloats[0])) * (volMultiplier) * (offLoadState);
                            }
                        }
                        else
                        {
                            if (!rpmLimiterActive)
                            {
                                audioSource.volume = (clipVolCurve.Evaluate(dynamicFloats[0])) * (volMultiplier) * (offLoadState) / (revLimiterTweaker);
                            }
                        }
                    }
                    else
                    {
                        if (!rpmLimiterActive)
                        {
                            audioSource.volume = (clipVolCurve.Evaluate(dynamicFloats[0])) * (volMultiplier) * (offLoadState);
                        }
                    }

                    // When this flag is false, the global pitch multiplier is left out and the
                    // layer follows only its own pitch curve.
                    if (idlePitchMultiplier)
                    {
                        audioSource.pitch = (clipPitchCurve.Evaluate(dynamicFloats[0])) * (dynamicFloats[3]);
                    }
                    else
                    {
                        audioSource.pitch = (clipPitchCurve.Evaluate(dynamicFloats[0]));
                    }
                }

                /*==========OFF=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Off)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }

                    if (!audioSource.isPlaying)
                    {
                        audioSource.Play();
                    }
                }

                /*==========PAUSE=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Pause)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }

                    // The fade threshold here includes the load blend, so a layer fades out as its
                    // off-load weight drops.
                    if ((audioSource.isPlaying && !isAudible)
                        || (audioSource.isPlaying && (clipVolCurve.Evaluate(dynamicFloats[0]) * volMultiplier * offLoadState < dynamicFloats[4])))
                    {
                        rpmLimiterActive = true;
                        fadeStartTimes.TryAdd(audioSource, newTime);
                        newTime = fadeStartTimes[audioSource];

                        if (Time.time < (newTime + delay))
                        {
                            float t = (newTime + delay - Time.time) / delay;
                            float vol = audioSource.volume;
                            t = t * t;
                            audioSource.volume = t * vol;
                        }

                        if (audioSource.volume == 0 || Time.time >= (newTime + delay))
                        {
                            fadeStartTimes.Remove(audioSource);
                            audioSource.Pause();
                        }
                    }
                    else if ((!audioSource.isPlaying && isAudible) && ((clipVolCurve.Evaluate(dynamicFloats[0])) * volMultiplier * offLoadState > dynamicFloats[4]))
                    {
                        rpmLimiterActive = true;
                        audioSource.Play();
                    }
                    else
                    {
                        fadeStartTimes.Remove(audioSource);
                    }
                }

                /*==========DESTROY=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Destroy)
                {
                    // Same fade-then-destroy path as DynamicSound, with the threshold based on the
                    // blended off-load level.
                    if ((audioSource != null && !isAudible) || (audioSource != null && (clipVolCurve.Evaluate(dynamicFloats[0])) * volMultiplier * offLoadState < dynamicFloats[4]))
                    {
                        rpmLimiterActive = true;
                        fadeStartTimes.TryAdd(audioSource, newTime);
                        newTime = fadeStartTimes[audioSource];

                        if (Time.time < (newTime + delay))
                        {
                            float t = (newTime + delay - Time.time) / delay;
                            float vol = audioSource.volume;
                            t = t * t;
                            audioSource.volume = t * vol;
                        }

                        if (audioSource.volume == 0 || Time.time >= (newTime + delay))
                        {
                            fadeStartTimes.Remove(audioSource);
                            Destroy(audioSource);
                        }
                    }
                    else if (audioSource == null && isAudible)
                    {
                        rpmLimiterActive = false;
                        if (clipVolCurve.Evaluate(dynamicFloats[0]) * volMultiplier * offLoadState > dynamicFloats[4])
                        {
                            audioSource = CreateAudioSource(audioObjects,
                                                            audioSource,
                                                            audioClip,
                                                            audioRolloffMode,
                                                            audioFloats,
                                                            audioMixer,
                                                            true,
                                                            true);
                        }
                    }
                    else if (audioSource != null)
                    {
                        fadeStartTimes.Remove(audioSource);
                    }
                }
            }
            return audioSource;
        }

        /// <summary>
        /// Drives the rev-limiter layer when useRPMLimit is set. Volume is the clip curve times the
        /// master volume times the load curve, and pitch follows very_highPitchCurve times
        /// dynamicFloats[3]. DynamicSound and DynamicSoundUnloaded read this layer's volume to
        /// decide whether to apply their limiter divisors.
        /// </summary>
        public static AudioSource DynamicSoundMax(GameObject audioObjects,
                                                  AudioSource audioSource,
                                                  AudioClip audioClip,
                                                  AudioRolloffMode audioRolloffMode,
                                                  float[] audioFloats,
                                                  AudioMixerGroup audioMixer,
                                                  AnimationCurve clipVolCurve,
                                                  AnimationCurve very_highPitchCurve,
                                                  AnimationCurve loadAnimCurve,
                                                  float[] dynamicFloats,
                                                  OptimiseAudioSources optimiseAudioSources,
                                                  bool isAudible,
                                                  SoundLevels soundLevels,
                                                  bool useRPMLimit)
        {
            if (audioClip)
            {
                bool rpmLimiterActive = false;
                float newTime = Time.time;

                if (useRPMLimit)
                {
                    if (audioSource != null)
                    {
                        if (!rpmLimiterActive)
                        {
                            audioSource.volume = clipVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1] * loadAnimCurve.Evaluate(dynamicFloats[0]);
                        }
                        audioSource.pitch = very_highPitchCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[3];
                    }

                    if (audioSource != null)
                    {
                        if (audioSource.volume > (clipVolCurve.Evaluate(dynamicFloats[0])) * (dynamicFloats[1]) * (loadAnimCurve.Evaluate(dynamicFloats[0])))
                        {
                            if (!rpmLimiterActive)
                            {
                                audioSource.volume = (clipVolCurve.Evaluate(dynamicFloats[0])) * (dynamicFloats[1]) * (loadAnimCurve.Evaluate(dynamicFloats[0]));
                            }
                        }
                    }
                    /*==========OFF=========*/

                    if (optimiseAudioSources == OptimiseAudioSources.Off)
                    {
                        if (audioSource == null)
                        {
                            audioSource = CreateAudioSource(audioObjects,
                                                            audioSource,
                                                            audioClip,
                                                            audioRolloffMode,
                                                            audioFloats,
                                                            audioMixer,
                                                            true,
                                                            true);
                        }

                        if (!audioSource.isPlaying)
                        {
                            audioSource.Play();
                        }
                    }

                    /*==========PAUSE=========*/

                    if (optimiseAudioSources == OptimiseAudioSources.Pause)
                    {
                        if (audioSource == null)
                        {
                            audioSource = CreateAudioSource(audioObjects,
                                                            audioSource,
                                                            audioClip,
                                                            audioRolloffMode,
                                                            audioFloats,
                                                            audioMixer,
                                                            true,
                                                            true);
                        }

                        // The culling threshold for this layer uses the clip curve times the
                        // master volume, without the load curve.
                        if ((audioSource.isPlaying && !isAudible) || (audioSource.isPlaying && (clipVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1] < dynamicFloats[4])))
                        {
                            rpmLimiterActive = true;
                            fadeStartTimes.TryAdd(audioSource, newTime);
                            newTime = fadeStartTimes[audioSource];

                            if (Time.time < (newTime + delay))
                            {
                                float t = (newTime + delay - Time.time) / delay;
                                float vol = audioSource.volume;
                                t = t * t;
                                audioSource.volume = t * vol;
                            }

                            if (audioSource.volume == 0 || Time.time >= (newTime + delay))
                            {
                                fadeStartTimes.Remove(audioSource);
                                audioSource.Pause();
                            }
                        }
                        else if (!audioSource.isPlaying && isAudible && clipVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1] > dynamicFloats[4])
                        {
                            audioSource.Play();
                        }
                        else
                        {
                            fadeStartTimes.Remove(audioSource);
                        }
                    }

                    /*==========DESTROY=========*/

                    if (optimiseAudioSources == OptimiseAudioSources.Destroy)
                    {
                        // Destroy mode fades over the shared half-second delay before removing the
                        // component, using the same triggers as Pause.
                        if ((audioSource != null && !isAudible) || (audioSource != null && (clipVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1] < dynamicFloats[4])))
                        {
                            rpmLimiterActive = true;
                            fadeStartTimes.TryAdd(audioSource, newTime);
                            newTime = fadeStartTimes[audioSource];

                            if (Time.time < (newTime + delay))
                            {
                                float t = (newTime + delay - Time.time) / delay;
                                float vol = audioSource.volume;
                                t = t * t;
                                audioSource.volume = t * vol;
                            }

                            if (audioSource.volume == 0 || Time.time >= (newTime + delay))
                            {
                                fadeStartTimes.Remove(audioSource);
                                Destroy(audioSource);
                            }
                        }
                        else if (audioSource == null && isAudible)
                        {
                            rpmLimiterActive = false;
                            if (clipVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1] > dynamicFloats[4])
                            {
                                audioSource = CreateAudioSource(audioObjects,
                                                                audioSource,
                                                                audioClip,
                                                                audioRolloffMode,
                                                                audioFloats,
                                                                audioMixer,
                                                                true,
                                                                true);
                            }
                        }
                        else if (audioSource != null)
                        {
                            fadeStartTimes.Remove(audioSource);
                        }
                    }
                }

                else
                {
                    // With the limiter switched off, any existing limiter source is silenced and
                    // removed immediately, without a fade.
                    if (audioSource != null)
                    {
                        rpmLimiterActive = true;
                        audioSource.volume = 0;
                        Destroy(audioSource);
                    }
                }
            }
            else
            {
                useRPMLimit = false;
                // The error passes audioObjects as context, so selecting the message in the Unity
                // console highlights that object.
                Debug.LogError("R.E.S. ERROR! RPM Limiter audio clip is missing! Due to this Rev limiter SFX got disabled automatically.", audioObjects);
            }

            return audioSource;
        }

        /// <summary>
        /// Writes the same off-load or on-load blend used by DynamicSoundUnloaded to the exposed
        /// mixer parameter "OffLoadSimulation". Mathf.Lerp(0, 1, x) clamps the blend to [0, 1], so
        /// a curve value of 1.3 is written as 1. Nothing is written when no mixer group is given.
        /// </summary>
        public static void OffLoadSimulator(float[] dynamicFloats, AudioMixerGroup audioMixer, AnimationCurve offLoadAnimCurve, AnimationCurve onLoadAnimCurve)
        {
            float offLoadValues = Mathf.Lerp(offLoadAnimCurve.Evaluate(dynamicFloats[0]), onLoadAnimCurve.Evaluate(dynamicFloats[0]), dynamicFloats[2]);

            if (audioMixer != null)
            {
                audioMixer.audioMixer.SetFloat("OffLoadSimulation", Mathf.Lerp(0, 1, offLoadValues));
            }
        }

        /// <summary>
        /// Drives the reverse-gear whine. Volume and pitch come from the car speed divided by 55:
        /// at a speed of 27.5 both curves are read at 0.5, and at 55 or more they are read at 1 or
        /// beyond. The source plays only while isReversing is true. When the feature is disabled or
        /// the clip is missing, any existing source is destroyed.
        /// </summary>
        public static AudioSource DynamicSoundReverseGear(GameObject audioObjects,
                                                          AudioSource audioSource,
                                                          AudioClip audioClip,
                                                          AudioRolloffMode audioRolloffMode,
                                                          float[] audioFloats,
                                                          AudioMixerGroup audioMixer,
                                                          AnimationCurve clipVolCurve,
                                                          AnimationCurve clipPitchCurve,
                                                          float[] dynamicFloats,
                                                          OptimiseAudioSources optimiseAudioSources,
                                                          bool isAudible,
                                                          bool enableReverseGear,
                                                          bool isReversing,
                                                          float carCurrentSpeed)
        {

            if (enableReverseGear && audioClip)
            {
                if (audioSource != null)
                {
                    audioSource.volume = clipVolCurve.Evaluate((carCurrentSpeed / 55)) * (dynamicFloats[1]);
                    audioSource.pitch = clipPitchCurve.Evaluate(carCurrentSpeed / 55);
                }

                /*==========OFF=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Off)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }

                    // Off mode keeps the source but silences and pauses it while not reversing.
                    // Playback then resumes from the paused position on the next reverse.
                    if (isReversing)
                    {
                        if (!audioSource.isPlaying)
                        {
                            audioSource.Play();
                        }
                    }
                    else
                    {
                        audioSource.volume = 0;
                        audioSource.Pause();
                    }
                }

                /*==========PAUSE=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Pause)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }

                    // Unlike the engine layers, this layer pauses immediately at volume 0 with no
                    // fade when it is out of range, below the threshold, or no longer reversing.
                    if ((audioSource.isPlaying && !isAudible)
                        || (audioSource.isPlaying && ((clipVolCurve.Evaluate(dynamicFloats[0])) * dynamicFloats[1] < dynamicFloats[4]))
                        || (audioSource.isPlaying && !isReversing))
                    {
                        audioSource.volume = 0;
                        audioSource.Pause();
                    }
                    else if ((!audioSource.isPlaying && isAudible)
                             && ((clipVolCurve.Evaluate(dynamicFloats[0])) * dynamicFloats[1] > dynamicFloats[4])
                             && (isReversing))
                    {
                        audioSource.Play();
                    }
                }

                /*==========DESTROY=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Destroy)
                {
                    // Destroy mode removes the source at once, with no fade, under the same three
                    // conditions.
                    if ((audioSource != null && !isAudible)
                        || (audioSource != null && (clipVolCurve.Evaluate(dynamicFloats[0])) * dynamicFloats[1] < dynamicFloats[4])
                        || (audioSource != null && !isReversing))
                    {
                        audioSource.volume = 0;
                        Destroy(audioSource);
                    }
                    else if (audioSource == null && isAudible && isReversing)
                    {
                        // Re-creation also requires the car to be reversing, so a new source never
                        // starts while driving forward.
                        if (clipVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1] > dynamicFloats[4])
                        {
                            audioSource = CreateAudioSource(audioObjects,
                                                            audioSource,
                                                            audioClip,
                                                            audioRolloffMode,
                                                            audioFloats,
                                                            audioMixer,
                                                            true,
                                                            true);
                        }
                    }
                }
            }
            else
            {
                // Feature switched off or clip missing: the component is removed and the reference
                // is returned for the caller to store.
                if (audioSource != null)
                {
                    Destroy(audioSource);
                }
            }
            return audioSource;
        }

        /// <summary>
        /// Drives the reverse beeper at a fixed volume of beepMasterVolume and a pitch of 1. The
        /// beeper plays only while reversing and in range. Its culling ignores loudness thresholds
        /// because its volume does not depend on RPM.
        /// </summary>
        public static AudioSource DynamicSoundReverseBeep(GameObject audioObjects, AudioSource audioSource, AudioClip audioClip, AudioRolloffMode audioRolloffMode, float[] audioFloats, float beepMasterVolume, AudioMixerGroup audioMixer, OptimiseAudioSources optimiseAudioSources, bool isAudible, bool enableReverseBeep, bool isReversing)
        {

            if (enableReverseBeep && audioClip)
            {
                if (audioSource != null)
                {
                    audioSource.volume = beepMasterVolume;
                    audioSource.pitch = 1;
                }
                /*==========OFF=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Off)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }

                    // In Off mode the beeper source is never destroyed. It stays paused at volume
                    // 0 until the next reverse.
                    if (isReversing)
                    {
                        if (!audioSource.isPlaying)
                        {
                            audioSource.Play();
                        }
                    }
                    else
                    {
                        audioSource.volume = 0;
                        audioSource.Pause();
                    }
                }

                /*==========PAUSE=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Pause)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }

                    // Pause mode stops the beeper as soon as it leaves range or the car stops
                    // reversing, then resumes it once both conditions hold again.
                    if ((audioSource.isPlaying && !isAudible) || (audioSource.isPlaying && !isReversing))
                    {
                        audioSource.volume = 0;
                        audioSource.Pause();
                    }
                    else if ((!audioSource.isPlaying && isAudible) && (isReversing))
                    {
                        audioSource.Play();
                    }
                }

                /*==========DESTROY=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Destroy)
                {
                    // Destroy mode removes the beeper under the same conditions and re-creates it
                    // only when it is in range and reversing.
                    if ((audioSource != null && !isAudible) || (audioSource != null && !isReversing))
                    {
                        audioSource.volume = 0;
                        Destroy(audioSource);
                    }
                    else if (audioSource == null && isAudible && isReversing)
                    {
                        audioSource = CreateAudioSource(audioObjects,
                                                        audioSource,
                                                        audioClip,
                                                        audioRolloffMode,
                                                        audioFloats,
                                                        audioMixer,
                                                        true,
                                                        true);
                    }
                }
            }
            else
            {
                if (audioSource != null)
                {
                    audioSource.volume = 0;
                    Destroy(audioSource);
                }
            }
            return audioSource;
        }

        /// <summary>
        /// Drives the wind noise on the object given in windPosition, or on audioObjects if none is
        /// given. It routes through windMixer if one is given, otherwise through the general mixer.
        /// Audibility is measured here against windMaxDistance rather than taken from the caller.
        /// Volume and pitch follow currentSpeed / maxSpeed: for example, a speed of 60 out of 240
        /// reads both curves at 0.25, and the volume is then scaled by windMasterVolume.
        /// </summary>
        public static AudioSource WindNoise(GameObject windPosition,
                                            GameObject audioObjects,
                                            AudioSource audioSource,
                                            AudioClip windClip,
                                            AnimationCurve volCurve,
                                            AnimationCurve pitchCurve,
                                            WindNoiseEnum windNoiseEnabled,
                                            AudioRolloffMode audioRolloffMode,
                                            AudioMixerGroup windMixer,
                                            AudioMixerGroup audioMixer,
                                            OptimiseAudioSources optimiseAudioSources,
                                            AudioListener audioListener,
                                            float[] dynamicFloats,
                                            float windMasterVolume,
                                            float windMinDistance,
                                            float windMaxDistance,
                                            float[] audioFloats,
                                            float currentSpeed,
                                            float maxSpeed)
        {
            if (windNoiseEnabled == WindNoiseEnum.On && windClip)
            {
                // Wind keeps its own distance range but shares the caller's doppler level and
                // spatial blend.
                windAudioFloats[0] = windMinDistance;
                windAudioFloats[1] = windMaxDistance;
                windAudioFloats[2] = audioFloats[2];
                windAudioFloats[3] = audioFloats[3];

                if (windPosition != null)
                {
                    _windPosition = windPosition;
                }
                else
                {
                    _windPosition = audioObjects;
                }

                if (windMixer != null)
                {
                    _windMixer = windMixer;
                }
                else
                {
                    _windMixer = audioMixer;
                }

                // Strict comparison: a listener exactly at windMaxDistance counts as out of range.
                if (Vector3.Distance(audioListener.transform.position, _windPosition.transform.position) < windMaxDistance)
                {
                    isWindAudible = true;
                }
                else
                {
                    isWindAudible = false;
                }

                // A missing source is created here before any mode check, so in every mode the
                // first enabled call produces a wind source. Destroy mode can then remove it in
                // the same call if the wind is out of range or too quiet.
                if (audioSource != null)
                {
                    audioSource.volume = volCurve.Evaluate(currentSpeed / maxSpeed) * windMasterVolume;
                    audioSource.pitch = pitchCurve.Evaluate(currentSpeed / maxSpeed);
                }
                else
                {
                    audioSource = CreateAudioSource(_windPosition,
                                                    audioSource,
                                                    windClip,
                                                    audioRolloffMode,
                                                    windAudioFloats,
                                                    _windMixer,
                                                    true,
                                                    true);
                }

                /*==========OFF=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Off)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(_windPosition,
                                                        audioSource,
                                                        windClip,
                                                        audioRolloffMode,
                                                        windAudioFloats,
                                                        _windMixer,
                                                        true,
                                                        true);
                    }

                    if (!audioSource.isPlaying)
                    {
                        audioSource.Play();
                    }
                }

                /*==========PAUSE=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Pause)
                {
                    if (audioSource == null)
                    {
                        audioSource = CreateAudioSource(_windPosition,
                                                        audioSource,
                                                        windClip,
                                                        audioRolloffMode,
                                                        windAudioFloats,
                                                        _windMixer,
                                                        true,
                                                        true);
                    }

                    // Pause mode silences and pauses the wind at once, with no fade, when it is
                    // out of range or its level falls below the threshold in dynamicFloats[4].
                    if ((audioSource.isPlaying && !isWindAudible)
                        || (audioSource.isPlaying && (volCurve.Evaluate(currentSpeed / maxSpeed) * windMasterVolume < dynamicFloats[4])))
                    {
                        audioSource.volume = 0;
                        audioSource.Pause();
                    }
                    else if ((!audioSource.isPlaying && isWindAudible) && ((volCurve.Evaluate(currentSpeed / maxSpeed) * windMasterVolume > dynamicFloats[4])))
                    {
                        audioSource.Play();
                    }
                }

                /*==========DESTROY=========*/

                if (optimiseAudioSources == OptimiseAudioSources.Destroy)
                {
                    // Destroy mode removes the wind source at once under the same conditions, then
                    // re-creates it only when it is in range and strictly louder than the
                    // threshold.
                    if ((audioSource != null && !isWindAudible) || (audioSource != null && volCurve.Evaluate(currentSpeed / maxSpeed) * windMasterVolume < dynamicFloats[4]))
                    {
                        audioSource.volume = 0;
                        Destroy(audioSource);
                    }
                    else if (audioSource == null && isWindAudible)
                    {
                        if (volCurve.Evaluate(currentSpeed / maxSpeed) * windMasterVolume > dynamicFloats[4])
                        {
                            audioSource = CreateAudioSource(_windPosition,
                                                            audioSource,
                                                            windClip,
                                                            audioRolloffMode,
                                                            windAudioFloats,
                                                            _windMixer,
                                                            true,
                                                            true);
                        }
                    }
                }
            }
            else
            {
                // With wind disabled or no clip, any existing wind source is silenced and removed.
                if (audioSource != null)
                {
                    audioSource.volume = 0;
                    Destroy(audioSource);
                }
            }
            return audioSource;
        }

        /// <summary>
        /// Plays short valve clicks. On a call where the source is missing or disabled, a
        /// non-looping source is added to valvePosition, or to audioObjects if none is given, and
        /// configured without playing anything. Each later call fires one random clip as a one-shot
        /// when the listener is within valveFloats[3], so the caller's call rate sets the click
        /// rate. Volume is valveFloats[0] times the RPM curve, and pitch is valveFloats[1].
        /// </summary>
        public static AudioSource ValvesSFX(GameObject valvePosition,
                                            GameObject audioObjects,
                                            AudioSource audioSource,
                                            AudioClip[] valveClips,
                                            AudioRolloffMode audioRolloffMode,
                                            EngineValve enableValves,
                                            AudioMixerGroup audioMixer,
                                            AnimationCurve valvesRPMVolume,
                                            AudioListener audioListener,
                                            float[] valveFloats,
                                            float[] audioFloats,
                                            float[] dynamicFloats)
        {
            if (valveClips != null)
            {
                if (audioSource != null && audioSource.enabled)
                {
                    if (Vector3.Distance(audioListener.transform.position, audioSource.transform.position) < valveFloats[3])
                    {
                        // The integer overload of Random.Range excludes its upper bound, so any
                        // index from 0 to Length - 1 can be picked. The array must not be empty.
                        audioSource.PlayOneShot(valveClips[Random.Range(0, valveClips.Length)]);
                    }
                    audioSource.volume = valveFloats[0] * valvesRPMVolume.Evaluate(dynamicFloats[0]);
                    audioSource.pitch = valveFloats[1];
                }
                else
                {

                    if (valvePosition == null)
                    {
                        audioSource = audioObjects.AddComponent<AudioSource>();
                    }
                    else
                    {
                        audioSource = valvePosition.AddComponent<AudioSource>();

                        // The host object is switched on if it is inactive, since a component on
                        // an inactive object produces no sound.
                        if (!valvePosition.activeSelf)
                        {
                            valvePosition.SetActive(true);
                        }
                    }

                    // Spatial blend and doppler come from the shared audioFloats, while the
                    // distance range comes from the valve-specific valveFloats[2] and
                    // valveFloats[3].
                    audioSource.spatialBlend = audioFloats[3];
                    audioSource.rolloffMode = audioRolloffMode;
                    audioSource.dopplerLevel = audioFloats[2];
                    audioSource.volume = valveFloats[0] * valvesRPMVolume.Evaluate(dynamicFloats[0]);
                    audioSource.pitch = valveFloats[1];
                    audioSource.minDistance = valveFloats[2];
                    audioSource.maxDistance = valveFloats[3];
                    audioSource.loop = false;

                    if (audioMixer != null)
                    {
                        audioSource.outputAudioMixerGroup = audioMixer;
                    }
                }
            }
            // Runs even when valveClips is null, so switching valves off always removes an
            // existing source.
            if (enableValves == EngineValve.Off && audioSource != null)
            {
                audioSource.volume = 0;
                Destroy(audioSource);
            }

            return audioSource;
        }

        /// <summary>
        /// Drives exhaust crackles from a clip picked at random when the source is created; that
        /// pick is not changed on later calls. Sources are created paused at volume 0, and this
        /// method never calls Play. It only sets the crackle up to loop, with its pitch and volume,
        /// when the gas is released, the level is above 0.09 and oneShotController equals 2.
        /// canBePlayed decides whether an idle source may be switched to looping.
        /// </summary>
        public static AudioSource MufflerCrackleRandom(GameObject gameObject,
                                                       AudioSource audioSource,
                                                       AudioClip[] crackleClips,
                                                       AudioRolloffMode audioRolloffMode,
                                                       AudioMixerGroup audioMixer,
                                                       AnimationCurve crackleVolCurve,
                                                       OptimiseAudioSources optimiseAudioSources,
                                                       float[] dynamicFloats,
                                                       float[] audioFloats,
                                                       bool playDuringShifting,
                                                       bool isGasPedalPressing,
                                                       bool isShifting,
                                                       bool isAudible,
                                                       int oneShotController)
        {

            // Off mode creates the source when it is missing and allows it to loop whenever it is
            // idle.
            if (optimiseAudioSources == OptimiseAudioSources.Off)
            {
                if (audioSource == null)
                {
                    audioSource = CreateAudioSource(gameObject,
                                                    audioSource,
                                                    crackleClips[Random.Range(0, crackleClips.Length)],
                                                    audioRolloffMode,
                                                    audioFloats,
                                                    audioMixer,
                                                    false,
                                                    false);
                }

                if (audioSource != null && !audioSource.isPlaying)
                {
                    canBePlayed = true;
                }
            }

            if (optimiseAudioSources == OptimiseAudioSources.Pause)
            {
                if (audioSource == null)
                {
                    audioSource = CreateAudioSource(gameObject,
                                                    audioSource,
                                                    crackleClips[Random.Range(0, crackleClips.Length)],
                                                    audioRolloffMode,
                                                    audioFloats,
                                                    audioMixer,
                                                    false,
                                                    false);
                }

                // The Pause threshold compares the crackle curve alone with dynamicFloats[4],
                // without the master volume. A paused source is also blocked from being switched
                // to looping.
                if ((audioSource != null && audioSource.isPlaying && !isAudible)
                    || (audioSource != null && audioSource.isPlaying && (crackleVolCurve.Evaluate(dynamicFloats[0]) < dynamicFloats[4])))
                {
                    audioSource.volume = 0;
                    audioSource.Pause();
                    canBePlayed = false;
                }

                // An idle source in range that is above the threshold may loop again.
                if (audioSource != null && !audioSource.isPlaying && isAudible && crackleVolCurve.Evaluate(dynamicFloats[0]) > dynamicFloats[4])
                {
                    canBePlayed = true;
                }
            }

            if (optimiseAudioSources == OptimiseAudioSources.Destroy)
            {
                // Destroy mode creates a source only when it is in range, above the threshold, and
                // oneShotController equals 2. It destroys a source only when it is out of range;
                // loudness is not checked here.
                if (audioSource == null && isAudible
                        && crackleVolCurve.Evaluate(dynamicFloats[0]) > dynamicFloats[4]
                        && oneShotController == 2)
                {
                    audioSource = CreateAudioSource(gameObject,
                                                    audioSource,
                                                    crackleClips[Random.Range(0, crackleClips.Length)],
                                                    audioRolloffMode,
                                                    audioFloats,
                                                    audioMixer,
                                                    false,
                                                    false);
                    canBePlayed = true;
                }
                if (audioSource != null && !isAudible)
                {
                    audioSource.volume = 0;
                    Destroy(audioSource);
                    canBePlayed = false;
                }
            }

            // The crackle level is the curve times the master volume. For example, a curve of 0.2
            // with master 0.5 gives 0.1 and passes, while master 0.4 gives 0.08 and is skipped.
            if (!isGasPedalPressing)
            {
                if (crackleVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1] > 0.09f)
                {
                    // With playDuringShifting off, this release branch updates the source only
                    // while isShifting is true. With it on, the else branch updates on any
                    // release, whether or not a shift is in progress.
                    if (!playDuringShifting)
                    {
                        if (oneShotController == 2 && audioSource != null)
                        {
                            if (isShifting)
                            {
                                if (!audioSource.isPlaying && canBePlayed)
                                {
                                    audioSource.loop = true;
                                }
                                audioSource.pitch = dynamicFloats[3];
                                audioSource.volume = crackleVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1];
                            }
                        }
                    }
                    else
                    {
                        if (oneShotController == 2 && audioSource != null)
                        {
                            if (!audioSource.isPlaying && canBePlayed)
                            {
                                audioSource.loop = true;
                            }
                            audioSource.pitch = dynamicFloats[3];
                            audioSource.volume = crackleVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1];
                        }
                    }
                }
            }
            // While shifting with playDuringShifting on, the source is updated even with the gas
            // pressed, below the 0.09 level, or with any oneShotController value.
            if (isShifting)
            {
                if (playDuringShifting)
                {
                    if (audioSource != null)
                    {
                        if (!audioSource.isPlaying && canBePlayed)
                        {
                            audioSource.loop = true;
                        }
                        audioSource.pitch = dynamicFloats[3];
                        audioSource.volume = crackleVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1];
                    }
                }
            }
            return audioSource;
        }

        /// <summary>
        /// Single-clip version of MufflerCrackleRandom, with the same creation, Pause and Destroy
        /// rules. Looping, pitch and volume are updated only when the gas is released, the curve
        /// times the master volume is above 0.09, and oneShotController equals 2. Shifting is not
        /// considered.
        /// </summary>
        public static AudioSource MufflerCrackleSimple(GameObject gameObject,
                                                       AudioSource audioSource,
                                                       AudioClip crackleClip,
                                                       AudioRolloffMode audioRolloffMode,
                                                       AudioMixerGroup audioMixer,
                                                       AnimationCurve crackleVolCurve,
                                                       OptimiseAudioSources optimiseAudioSources,
                                                       float[] dynamicFloats,
                                                       float[] audioFloats,
                                                       bool isGasPedalPressing,
                                                       bool isAudible,
                                                       int oneShotController)
        {

            if (optimiseAudioSources == OptimiseAudioSources.Off)
            {
                if (audioSource == null)
                {
                    audioSource = CreateAudioSource(gameObject,
                                                    audioSource,
                                                    crackleClip,
                                                    audioRolloffMode,
                                                    audioFloats,
                                                    audioMixer,
                                                    false,
                                                    false);
                }

                if (audioSource != null && !audioSource.isPlaying)
                {
                    canBePlayed = true;
                }
            }

            if (optimiseAudioSources == OptimiseAudioSources.Pause)
            {
                if (audioSource == null)
                {
                    audioSource = CreateAudioSource(gameObject,
                                                    audioSource,
                                                    crackleClip,
                                                    audioRolloffMode,
                                                    audioFloats,
                                                    audioMixer,
                                                    false,
                                                    false);
                }

                if ((audioSource != null && audioSource.isPlaying && !isAudible)
                    || (audioSource != null && audioSource.isPlaying && (crackleVolCurve.Evaluate(dynamicFloats[0]) < dynamicFloats[4])))
                {
                    audioSource.volume = 0;
                    audioSource.Pause();
                    canBePlayed = false;
                }

                if (audioSource != null && !audioSource.isPlaying && isAudible && crackleVolCurve.Evaluate(dynamicFloats[0]) > dynamicFloats[4])
                {
                    canBePlayed = true;
                }
            }

            if (optimiseAudioSources == OptimiseAudioSources.Destroy)
            {
                // As in the random version, Destroy mode creates the source only when
                // oneShotController equals 2, and removes it only when it is out of range.
                if (audioSource == null && isAudible
                        && crackleVolCurve.Evaluate(dynamicFloats[0]) > dynamicFloats[4]
                        && oneShotController == 2)
                {
                    audioSource = CreateAudioSource(gameObject,
                                                    audioSource,
                                                    crackleClip,
                                                    audioRolloffMode,
                                                    audioFloats,
                                                    audioMixer,
                                                    false,
                                                    false);
                    canBePlayed = true;
                }
                if (audioSource != null && !isAudible)
                {
                    audioSource.volume = 0;
                    Destroy(audioSource);
                    canBePlayed = false;
                }
            }

            // Example: a curve of 0.3 with master volume 0.4 gives a level of 0.12, which is above
            // 0.09, so the source is set to loop at that volume and at the global pitch
            // multiplier.
            if (!isGasPedalPressing)
            {
                if ((crackleVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1]) > 0.09f)
                {
                    if (oneShotController == 2)
                    {
                        if (audioSource != null)
                        {
                            if (!audioSource.isPlaying && canBePlayed)
                            {
                                audioSource.loop = true;
                            }
                            audioSource.pitch = dynamicFloats[3];
                            audioSource.volume = crackleVolCurve.Evaluate(dynamicFloats[0]) * dynamicFloats[1];
                        }
                    }
                }
            }
            return audioSource;
        }

        /// <summary>
        /// Every call with a clip adds a new AudioSource to audioObjects. The incoming audioSource
        /// argument is overwritten rather than reused, so callers only invoke this when they hold
        /// no source. Distances, doppler and spatial blend come from audioFloats slots 0 to 3. The
        /// new source starts at volume 0 and pitch 1, and its output is routed to audioMixer when
        /// one is given. Without a clip, the passed reference is returned unchanged.
        /// </summary>
        public static AudioSource CreateAudioSource(GameObject audioObjects, AudioSource audioSource, AudioClip audioClip, AudioRolloffMode audioRolloffMode, float[] audioFloats, AudioMixerGroup audioMixer, bool isPlay, bool isLoop)
        {
            if (audioClip)
            {
                audioSource = audioObjects.AddComponent<AudioSource>();
                audioSource.spatialBlend = audioFloats[3];
                audioSource.rolloffMode = audioRolloffMode;
                audioSource.dopplerLevel = audioFloats[2];
                audioSource.minDistance = audioFloats[0];
                audioSource.maxDistance = audioFloats[1];
                audioSource.volume = 0;
                audioSource.pitch = 1;
                audioSource.clip = audioClip;
                if (isLoop)
                {
                    audioSource.loop = true;
                }
                else
                {
                    audioSource.loop = false;
                }

                // With isPlay set, playback starts at volume 0, and the calling layer method
                // raises the volume on its next call. Otherwise the source is paused and stays
                // silent until something else starts it.
                if (isPlay)
                {
                    audioSource.Play();
                }
                else
                {
                    audioSource.volume = 0;
                    audioSource.Pause();
                }

                if (audioMixer != null)
                {
                    audioSource.outputAudioMixerGroup = audioMixer;
                }
            }

            return audioSource;
        }

        /// <summary>
        /// Sets the equaliser parameters HighFrequency, LowFrequency and MedFrequency from the
        /// listener's direction relative to the engine object. Nothing is written while the RPM is
        /// 1 or less. With unit scale, difference.z / distance is the cosine of the angle between
        /// the object's forward axis and the listener direction, ranging from 1 straight ahead to
        /// -1 straight behind.
        /// </summary>
        public static void DynamicSoundMixing(float currentRPM, bool dynamicMedBoost, float maximumMedBoost, float highFreqMin, AudioListener audioListener, AudioMixerGroup audioMixer, GameObject gameObject)
        {
            if (currentRPM > 1)
            {
                {
                    difference = gameObject.transform.InverseTransformPoint(audioListener.transform.position);
                    distance = Vector3.Distance(audioListener.transform.position, gameObject.transform.position);
                    // Ahead (cosine 1) this gives 1 + 0.25 = 1.25, and behind (cosine -1) it gives
                    // 0.75. Values below highFreqMin are raised to it. If the listener sits
                    // exactly on the object, 0/0 gives NaN, the comparison fails, and highFreqMin
                    // is written.
                    highFreq = Mathf.LerpUnclamped(1f, 2f, difference.z / distance / 4);

                    if (highFreq > highFreqMin)
                    {
                        audioMixer.audioMixer.SetFloat("HighFrequency", highFreq);
                    }
                    else
                    {
                        audioMixer.audioMixer.SetFloat("HighFrequency", highFreqMin);
                    }
                }

                {
                    // lowFreq is 1 - cosine / 2, and it is only written between 0.75 and 1.1. That
                    // range corresponds to cosines between -0.2 and 0.5, so when the listener is
                    // well ahead or behind the parameter keeps its previous value.
                    lowFreq = Mathf.LerpUnclamped(1f, 0f, difference.z / distance / 2);
                    if (lowFreq > 0.75f && lowFreq < 1.1f)
                    {
                        audioMixer.audioMixer.SetFloat("LowFrequency", lowFreq);
                    }
                }
                if (dynamicMedBoost)
                {
                    // medFreq only follows lowFreq when lowFreq lies between 1 and
                    // maximumMedBoost. For example, with a maximum of 1.2, a lowFreq of 1.05 is
                    // copied while 1.4 is not, and the previous medFreq stays in place.
                    if (lowFreq >= 1 && lowFreq <= maximumMedBoost)
                    {
                        medFreq = lowFreq;
                    }
                    if (medFreq <= maximumMedBoost)
                    {
                        audioMixer.audioMixer.SetFloat("MedFrequency", medFreq);
                    }
                    else
                    {
                        // This caps the value sent to the mixer at maximumMedBoost; the stored
                        // medFreq itself is not changed.
                        audioMixer.audioMixer.SetFloat("MedFrequency", maximumMedBoost);
                    }
                }
                else
                {
                    // With the dynamic boost off, the mid band is held at the neutral value 1.
                    audioMixer.audioMixer.SetFloat("MedFrequency", 1);
                }
            }
        }

        /// <summary>
        /// Sets the three equaliser parameters back to the neutral value 1. OffLoadSimulation is
        /// left unchanged. The mixer group must be non-null.
        /// </summary>
        public static void ResetDynamicSoundMixing(AudioMixerGroup audioMixer)
        {
            audioMixer.audioMixer.SetFloat("HighFrequency", 1f);
            audioMixer.audioMixer.SetFloat("LowFrequency", 1f);
            audioMixer.audioMixer.SetFloat("MedFrequency", 1f);
        }

        /// <summary>
        /// Returns the clip value, normally the current RPM divided by the RPM limit, and a
        /// smoothed gas value. During a shake, both are replaced by oscillating values. Gas moves
        /// toward 1 or 0 by Lerp with a step of deltaTime times gasPedalSimSpeed: for example, 0.02
        /// × 5 = 0.1 closes 10% of the remaining gap each frame. The shake state lives in static
        /// fields, so all callers share it.
        /// </summary>
        public static (float clipsValue, float gasPedalValue) DynamicEngineLoad(EngineShake engineShakeSetting,
                                                                                ShakeLengthType shakeLengthSetting,
                                                                                ShakeRateType shakeRateSetting,
                                                                                bool gasPedalPressing,
                                                                                float gasPedalValue,
                                                                                float maxRPMLimit,
                                                                                float engineCurrentRPM,
                                                                                float clipsValue,
                                                                                float gasPedalSimSpeed,
                                                                                float carCurrentSpeed,
                                                                                float shakeVolumeChange,
                                                                                float shakeCarMinSpeed,
                                                                                float shakeCarMinRPM,
                                                                                float shakeLength,
                                                                                float shakeRate,
                                                                                float _oscillateRange,
                                                                                float randomChance)
        {
            // Off mode never touches the static shake state. It returns only the plain RPM ratio
            // and the smoothed gas value.
            if (engineShakeSetting == EngineShake.Off)
            {
                clipsValue = engineCurrentRPM / maxRPMLimit;
                if (gasPedalPressing)
                {
                    gasPedalValue = Mathf.Lerp(gasPedalValue, 1f, Time.deltaTime * gasPedalSimSpeed);
                }
                else
                {
                    gasPedalValue = Mathf.Lerp(gasPedalValue, 0f, Time.deltaTime * gasPedalSimSpeed);
                }
            }

            /*==========ALLWAYS_ON=========*/

            if (engineShakeSetting == EngineShake.AllwaysOn)
            {
                if (gasPedalPressing)
                {
                    if (randomShakeOnce != 1)
                    {
                        randomShakeOnce = 1;
                    }
                    // On the first pressed call the state moves from 1 to 2 and is resolved to 3
                    // or 4 within the same call. It then stays there until release, so whether a
                    // shake happens depends only on speed and RPM at the moment of the press.
                    if (gasJustPressed == 1)
                    {
                        gasJustPressed = 2;
                    }
                    if (gasJustPressed == 2)
                    {
                        if (carCurrentSpeed > shakeCarMinSpeed && engineCurrentRPM > shakeCarMinRPM)
                        {
                            gasJustPressed = 4;
                        }
                        else
                        {
                            gasJustPressed = 3;
                        }
                    }

                    if (shakeLengthSetting == ShakeLengthType.Fix)
                    {
                        shakeLengthInternal = shakeLength;
                    }

                    // In Random length mode, a budget is drawn once per press, when
                    // randomShakeOnce is 1, and then marked as drawn. Fix mode copies shakeLength
                    // again on every call.
                    if (shakeLengthSetting == ShakeLengthType.Random)
                    {
                        if (randomShakeOnce == 1)
                        {
                            shakeLengthInternal = Random.Range(0.5f, 2);
                            randomShakeOnce = 2;
                        }
                    }

                    if (carCurrentSpeed > shakeCarMinSpeed && engineCurrentRPM > shakeCarMinRPM && gasJustPressed == 4)
                    {
                        if (currentShakeLength < shakeLengthInternal)
                        {
                            // Mathf.Lerp clamps sin(time - π) + 1 to [0, 1], so during half of
                            // each sine period the gas value equals the RPM ratio, and during the
                            // other half it moves toward 1 - shakeVolumeChange. Example: a change
                            // of 0.3, a ratio of 0.6 and a sine of -0.5 give Lerp(0.7, 0.6, 0.5) =
                            // 0.65.
                            gasPedalValue = Mathf.Lerp((1f - shakeVolumeChange), (engineCurrentRPM / maxRPMLimit), Mathf.Sin(Time.time - Mathf.PI) + 1f);

                            if (shakeRateSetting == ShakeRateType.Fix)
                            {
                                // The clip value swings around the RPM ratio by _oscillateRange /
                                // 10. Example: a range of 1 and a ratio of 0.6 give values between
                                // 0.5 and 0.7.
                                shakenClipsValue = engineCurrentRPM / maxRPMLimit - Mathf.Sin(Time.time * (shakeRate)) * (_oscillateRange / 10);
                            }
                            if (shakeRateSetting == ShakeRateType.Random)
                            {
                                // The integer overload draws a new frequency from 10 to 99 on
                                // every call, which makes the oscillation irregular.
                                shakenClipsValue = engineCurrentRPM / maxRPMLimit - Mathf.Sin(Time.time * (Random.Range(10, 100))) * (_oscillateRange / 10);
                            }
                            // Steps average about 0.05, so a budget of 1 lasts roughly 20 calls
                            // before the plain RPM ratio and gas smoothing return.
                            currentShakeLength += Random.Range(0.001f, 0.1f);
                            clipsValue = shakenClipsValue;
                        }
                        else
                        {
                            gasPedalValue = Mathf.Lerp(gasPedalValue, 1f, Time.deltaTime * gasPedalSimSpeed);
                            clipsValue = (engineCurrentRPM / maxRPMLimit);
                        }
                    }
                    else
                    {
                        gasPedalValue = Mathf.Lerp(gasPedalValue, 1f, Time.deltaTime * gasPedalSimSpeed);
                        clipsValue = (engineCurrentRPM / maxRPMLimit);
                    }
                }
                else
                {
                    // Releasing the gas resets the shake progress and the press state, so the next
                    // press is judged afresh.
                    gasPedalValue = Mathf.Lerp(gasPedalValue, 0f, Time.deltaTime * gasPedalSimSpeed);
                    clipsValue = (engineCurrentRPM / maxRPMLimit);
                    currentShakeLength = 0;
                    randomShakeOnce = 0;
                    gasJustPressed = 1;
                }
            }

            /*==========RANDOM=========*/
            if (engineShakeSetting == EngineShake.Random)
            {
                if (gasPedalPressing)
                {
                    if (randomShakeOnce != 1)
                    {
                        randomShakeOnce = 1;
                    }
                    if (gasJustPressed == 1)
                    {
                        gasJustPressed = 2;
                    }

                    if (gasJustPressed == 2)
                    {
                        if (carCurrentSpeed > shakeCarMinSpeed && engineCurrentRPM > shakeCarMinRPM)
                        {
                            gasJustPressed = 4;
                        }
                        else
                        {
                            gasJustPressed = 3;
                        }
                    }

                    if (shakeLengthSetting == ShakeLengthType.Fix)
                    {
                        shakeLengthInternal = shakeLength;
                    }

                    if (shakeLengthSetting == ShakeLengthType.Random)
                    {
                        if (randomShakeOnce == 1)
                        {
                            shakeLengthInternal = Random.Range(0.5f, 2);
                            randomShakeOnce = 2;
                        }
                    }
                    randomShakingValue2 = 0;
                    // Draws once per press. With randomChance 0.5, a draw in [0.1, 1) is below it
                    // with a probability of about 0.4 / 0.9 ≈ 44%. A chance of 0.1 or less never
                    // shakes, and a chance of 1 or more always does.
                    if (randomShakingValue == 0)
                    {
                        randomShakingValue = Random.Range(0.1f, 1);
                    }
                    if (randomShakingValue < randomChance)
                    {
                        if (carCurrentSpeed > shakeCarMinSpeed && engineCurrentRPM > shakeCarMinRPM && gasJustPressed == 4)
                        {
                            if (currentShakeLength < shakeLengthInternal)
                            {
                                gasPedalValue = Mathf.Lerp((1f - shakeVolumeChange), (engineCurrentRPM / maxRPMLimit), Mathf.Sin(Time.time - Mathf.PI) + 1f);

                                if (shakeRateSetting == ShakeRateType.Fix)
                                {
                                    shakenClipsValue = engineCurrentRPM / maxRPMLimit - Mathf.Sin(Time.time * (shakeRate)) * (_oscillateRange / 10);
                                }
                                if (shakeRateSetting == ShakeRateType.Random)
                                {
                                    shakenClipsValue = engineCurrentRPM / maxRPMLimit - Mathf.Sin(Time.time * (Random.Range(10, 100))) * (_oscillateRange / 10);
                                }
                                // Random mode uses larger steps, averaging about 0.065, so a
                                // budget of 1 lasts roughly 15 calls.
                                currentShakeLength += Random.Range(0.01f, 0.12f);
                                clipsValue = shakenClipsValue;
                            }
                            else
                            {
                                gasPedalValue = Mathf.Lerp(gasPedalValue, 1f, Time.deltaTime * gasPedalSimSpeed);
                                clipsValue = (engineCurrentRPM / maxRPMLimit);
                            }
                        }
                        else
                        {
                            gasPedalValue = Mathf.Lerp(gasPedalValue, 1f, Time.deltaTime * gasPedalSimSpeed);
                            clipsValue = engineCurrentRPM / maxRPMLimit;
                        }
                    }
                    else
                    {
                        gasPedalValue = Mathf.Lerp(gasPedalValue, 1f, Time.deltaTime * gasPedalSimSpeed);
                        clipsValue = engineCurrentRPM / maxRPMLimit;
                    }
                }
                else
                {
                    // On release, the clip value returns to the RPM ratio and the per-press draw
                    // and shake progress are cleared, so the next press rolls a new chance.
                    clipsValue = (engineCurrentRPM / maxRPMLimit);
                    randomShakeOnce = 0;
                    randomShakingValue = 0;
                    if (randomShakingValue2 == 0)
                    {
                        randomShakingValue2 = Random.Range(0.1f, 1);
                    }
                    currentShakeLength = 0;
                    gasPedalValue = Mathf.Lerp(gasPedalValue, 0f, Time.deltaTime * gasPedalSimSpeed);
                    gasJustPressed = 1;
                }
            }
            return (clipsValue, gasPedalValue);
        }

        /// <summary>
        /// Plain clip value without shaking. For example, 3500 out of a 7000 limit gives 0.5. Float
        /// division by a zero limit returns infinity or NaN rather than throwing.
        /// </summary>
        public static float BasicClipsValue(float engineCurrentRPM, float maxRPMLimit)
        {
            return engineCurrentRPM / maxRPMLimit;
        }

        /// <summary>
        /// The result depends only on distance: it is true when the listener is strictly closer
        /// than maxDistance. The incoming isAudible value is replaced either way.
        /// </summary>
        public static bool AudioDistanceOptimiser(bool isAudible, AudioListener audioListener, GameObject gameObject, float maxDistance)
        {
            if (Vector3.Distance(audioListener.transform.position, gameObject.transform.position) < maxDistance)
            {
                isAudible = true;
            }
            else
            {
                isAudible = false;
            }
            return isAudible;
        }

        /// <summary>
        /// Fills the four-slot layout that CreateAudioSource reads: 0 is the minimum distance, 1
        /// the maximum distance, 2 the doppler level and 3 the spatial blend. The array must hold
        /// at least four elements.
        /// </summary>
        public static void AudioValueControll(float[] audioFloats, float minDistance, float maxDistance, float dopplerLevel, float spatialBlend)
        {
            audioFloats[0] = minDistance;
            audioFloats[1] = maxDistance;
            audioFloats[2] = dopplerLevel;
            audioFloats[3] = spatialBlend;
        }

        /// <summary>
        /// Fills the eight-slot layout that every layer method reads: 0 is the clip value, 1 the
        /// master volume, 2 gas, 3 the pitch multiplier, 4 the culling threshold, 5 the
        /// aggressiveness volume, and 6 and 7 the normal and aggressive limiter divisors.
        /// </summary>
        public static void DynamicSoundValues(float[] dynamicFloats, float clipsValue, float masterVol, float gasValue, float pitchMultiplier, float optimisationLevel, float aggressivnessMaster, float revLimiterTweaker, float revLimiterAggressTweaker)
        {
            dynamicFloats[0] = clipsValue;
            dynamicFloats[1] = masterVol;
            dynamicFloats[2] = gasValue;
            dynamicFloats[3] = pitchMultiplier;
            dynamicFloats[4] = optimisationLevel;
            dynamicFloats[5] = aggressivnessMaster;
            dynamicFloats[6] = revLimiterTweaker;
            dynamicFloats[7] = revLimiterAggressTweaker;
        }

        /// <summary>
        /// Fills the layout that ValvesSFX reads: 0 is the volume, 1 the pitch, 2 the minimum
        /// distance and 3 the maximum distance, which is also the audibility range for the
        /// one-shots.
        /// </summary>
        public static void ValveValuesControll(float[] valveFloats, float allValvesVolume, float valvesPitch, float valvesMinDistance, float valvesMaxDistance)
        {
            valveFloats[0] = allValvesVolume;
            valveFloats[1] = valvesPitch;
            valveFloats[2] = valvesMinDistance;
            valveFloats[3] = valvesMaxDistance;
        }
    }
}
