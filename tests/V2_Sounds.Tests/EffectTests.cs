/*
 * Exercises the reverse whine, reverse beep, wind, valve and muffler crackle effects through one
 * helper per effect, each fixing every argument except the switches under test. Every test builds
 * a fresh Scene with the car at the origin, the listener 5 away, master 0.8, gas 0.5 and pitch
 * multiplier 1.2. A helper is usually nested, so the inner call makes a source from null and the
 * outer call runs on it the way a later frame would. The test then checks the source's volume,
 * pitch, loop or last one-shot clip against numbers traced through Scene curves at 0.5.
 */
using UnityEngine;
using Xunit;
using static SoldaTec.DynamicSoundController;
using static SoldaTec.Tests.Scene;

namespace SoldaTec.Tests
{
    public class EffectTests
    {
        /// <summary>
        /// The returned source is what the caller must hand back on the next call. A null return
        /// means the source was removed or never made.
        /// </summary>
        private static AudioSource Whine(Scene scene, AudioSource source, bool enabled, bool isReversing, bool withClip = true)
        {
            // Car speed 27.5 over 55: volume 0.4, pitch 1.
            return DynamicSoundReverseGear(scene.car, source, withClip ? scene.clip : null, AudioRolloffMode.Logarithmic, scene.audioFloats, scene.mixerGroup,
                                           Curve(0, 0.8f), Curve(0.5f, 1.5f), scene.dynamicFloats, OptimiseAudioSources.Off, true, enabled, isReversing, 27.5f);
        }

        /// <summary>
        /// The beep takes a fixed volume of 0.7 instead of curves and gets no speed argument.
        /// </summary>
        private static AudioSource Beep(Scene scene, AudioSource source, bool enabled, bool isReversing, bool withClip = true)
        {
            return DynamicSoundReverseBeep(scene.car, source, withClip ? scene.clip : null, AudioRolloffMode.Logarithmic, scene.audioFloats, 0.7f, scene.mixerGroup,
                                           OptimiseAudioSources.Off, true, enabled, isReversing);
        }

        [Fact]
        public void ReverseWhineSoundsOnlyWhileReversing()
        {
            Scene scene = new Scene();
            // The inner call, given null, creates the source. The outer call updates that existing
            // source, and the asserts check that second result.
            AudioSource source = Whine(scene, Whine(scene, null, true, true), true, true);
            Assert.True(source.isPlaying);
            // 0.4 is the volume curve at 27.5 / 55 = 0.5, times master 0.8, which gives 0.32.
            // Pitch stays at the pitch curve's 1, with no 1.2 multiplier expected.
            Assert.Equal(0.4f * 0.8f, source.volume, 4);
            Assert.Equal(1, source.pitch, 4);

            // Leaving reverse keeps the source but stops it and zeroes its volume.
            source = Whine(scene, source, true, false);
            Assert.False(source.isPlaying);
            Assert.Equal(0, source.volume);

            // Enabled without a clip, it plays nothing.
            Assert.Null(Whine(scene, null, true, true, false));
        }

        [Fact]
        public void ReverseBeepSoundsOnlyWhileReversing()
        {
            Scene scene = new Scene();
            AudioSource source = Beep(scene, Beep(scene, null, true, true), true, true);
            Assert.True(source.isPlaying);
            // The expected volume is the 0.7 passed in, with no master factor.
            Assert.Equal(0.7f, source.volume, 4);

            source = Beep(scene, source, true, false);
            Assert.False(source.isPlaying);
            Assert.Equal(0, source.volume);

            // Enabled without a clip, it plays nothing.
            Assert.Null(Beep(scene, null, true, true, false));
        }

        [Fact]
        public void DisabledReverseWhineAndBeepDestroyTheirSources()
        {
            Scene scene = new Scene();
            // A source created while enabled comes back as null once it is passed back disabled,
            // for both whine and beep.
            Assert.True(Whine(scene, Whine(scene, null, true, true), false, true) == null);
            Assert.True(Beep(scene, Beep(scene, null, true, true), false, true) == null);
        }

        /// <summary>
        /// The 30 passed here, not the scene's 50, is what the test expects as maxDistance.
        /// </summary>
        private static AudioSource Wind(Scene scene, GameObject windPosition, AudioSource source, WindNoiseEnum enabled, bool withClip = true)
        {
            // Speed 125 over max speed 250: volume 0.5 x wind master 0.8, pitch 0.9.
            return WindNoise(windPosition, scene.car, source, withClip ? scene.clip : null, Curve(0, 1), Curve(0.6f, 1.2f), enabled, AudioRolloffMode.Linear,
                             null, scene.mixerGroup, OptimiseAudioSources.Off, scene.listener, scene.dynamicFloats, 0.8f, 2, 30, scene.audioFloats, 125, 250);
        }

        [Fact]
        public void WindFollowsSpeedOverMaxSpeedOnTheWindPosition()
        {
            Scene scene = new Scene();
            GameObject windPosition = new GameObject("WindPosition");
            AudioSource source = Wind(scene, windPosition, Wind(scene, windPosition, null, WindNoiseEnum.On), WindNoiseEnum.On);

            // The source is added to the wind-position object, not to the car.
            Assert.Same(windPosition, source.gameObject);
            Assert.True(source.isPlaying);
            Assert.Equal(0.5f * 0.8f, source.volume, 4);
            Assert.Equal(0.9f, source.pitch, 4);
            Assert.Equal(30, source.maxDistance);

            Assert.True(Wind(scene, windPosition, source, WindNoiseEnum.Off) == null);

            // Enabled without a clip, it plays nothing.
            Assert.Null(Wind(scene, windPosition, null, WindNoiseEnum.On, false));
        }

        private static AudioSource Valves(Scene scene, AudioSource source, float[] valveFloats, EngineValve enabled, bool withClips = true)
        {
            // Two named clips let the test confirm that a valve clip was picked without depending
            // on which one the random choice takes.
            AudioClip[] clips = withClips ? new[] { new AudioClip { name = "valve_1" }, new AudioClip { name = "valve_2" } } : null;
            return ValvesSFX(null, scene.car, source, clips, AudioRolloffMode.Logarithmic, enabled, scene.mixerGroup, Curve(0.2f, 1),
                             scene.listener, valveFloats, scene.audioFloats, scene.dynamicFloats);
        }

        [Fact]
        public void ValvesPlayARandomClipWithinMaxDistance()
        {
            // The listener is 5 away: within 6.
            Scene scene = new Scene(3, 4);
            float[] valveFloats = new float[4];
            // A max distance of 6 is more than the listener's 5, so a valve may play. The 1.1 is
            // the pitch the test expects back.
            ValveValuesControll(valveFloats, 0.5f, 1.1f, 1, 6);
            AudioSource source = Valves(scene, Valves(scene, null, valveFloats, EngineValve.On), valveFloats, EngineValve.On);

            Assert.StartsWith("valve_", source.lastOneShotClip.name);
            // 0.6 is Curve(0.2, 1) at clips value 0.5, and it is scaled by 0.5.
            Assert.Equal(0.5f * 0.6f, source.volume, 4);
            Assert.Equal(1.1f, source.pitch, 4);
        }

        [Fact]
        public void ValvesBeyondMaxDistancePlayNothingAndValvesOffDestroyTheSource()
        {
            Scene scene = new Scene(3, 4);
            float[] valveFloats = new float[4];
            // A max distance of 4 is under the listener's 5, so no clip should be fired and
            // lastOneShotClip stays null.
            ValveValuesControll(valveFloats, 0.5f, 1.1f, 1, 4);
            AudioSource source = Valves(scene, Valves(scene, null, valveFloats, EngineValve.On), valveFloats, EngineValve.On);

            Assert.Null(source.lastOneShotClip);
            Assert.True(Valves(scene, source, valveFloats, EngineValve.Off) == null);
            Assert.Null(Valves(scene, null, valveFloats, EngineValve.Off, false));
        }

        private static AudioSource Crackle(Scene scene, AudioSource source, bool pressing, int oneShotController, bool withClip = true)
        {
            // The int is the one-shot controller. The tests pass 1 while the gas is held and 2
            // once it is released.
            return MufflerCrackleSimple(scene.car, source, withClip ? scene.clip : null, AudioRolloffMode.Logarithmic, scene.mixerGroup, Curve(0, 1),
                                        OptimiseAudioSources.Off, scene.dynamicFloats, scene.audioFloats, pressing, true, oneShotController);
        }

        [Fact]
        public void CrackleIsFlaggedOnceTheGasIsReleased()
        {
            Scene scene = new Scene();
            AudioSource source = Crackle(scene, null, true, 1);
            Assert.False(source.loop);
            Assert.False(source.isPlaying);

            // Releasing the gas sets loop, which these tests read as the crackle flag. Volume is
            // Curve(0, 1) at 0.5 times master 0.8, and pitch is the scene's 1.2.
            source = Crackle(scene, source, false, 2);
            Assert.True(source.loop);
            Assert.Equal(0.5f * 0.8f, source.volume, 4);
            Assert.Equal(1.2f, source.pitch, 4);

            // Without a clip, there is nothing to flag.
            Assert.Null(Crackle(scene, null, false, 2, false));
        }

        /// <summary>
        /// This helper takes pressing before playDuringShifting. MufflerCrackleRandom instead takes
        /// playDuringShifting, then pressing, then isShifting.
        /// </summary>
        private static bool RandomCrackleFlagged(Scene scene, bool pressing, bool playDuringShifting, bool isShifting)
        {
            AudioClip[] clips = { new AudioClip(), new AudioClip() };
            AudioSource source = MufflerCrackleRandom(scene.car, null, clips, AudioRolloffMode.Logarithmic, scene.mixerGroup, Curve(0, 1),
                                                      OptimiseAudioSources.Off, scene.dynamicFloats, scene.audioFloats,
                                                      playDuringShifting, pressing, isShifting, true, 2);
            // Whatever the flag, the source's clip must be one of the two given.
            Assert.Contains(source.clip, clips);
            return source.loop;
        }

        [Fact]
        public void RandomCrackleWaitsForShiftingUnlessPlayDuringShifting()
        {
            Scene scene = new Scene();
            // With the gas released, the crackle is flagged when shifting or when
            // playDuringShifting is set. With the gas pressed, it is flagged only when both hold.
            Assert.False(RandomCrackleFlagged(scene, false, false, false));
            Assert.True(RandomCrackleFlagged(scene, false, false, true));
            Assert.True(RandomCrackleFlagged(scene, false, true, false));
            Assert.False(RandomCrackleFlagged(scene, true, true, false));
            Assert.False(RandomCrackleFlagged(scene, true, false, true));
            Assert.True(RandomCrackleFlagged(scene, true, true, true));

            // Of clips left unassigned, there is nothing to flag.
            Assert.Null(MufflerCrackleRandom(scene.car, null, new AudioClip[2], AudioRolloffMode.Logarithmic, scene.mixerGroup, Curve(0, 1),
                                             OptimiseAudioSources.Off, scene.dynamicFloats, scene.audioFloats, false, false, true, true, 2));
        }
    }
}
