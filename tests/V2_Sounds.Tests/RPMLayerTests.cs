/*
 * Checks the on-load, off-load and rev-limiter layers, each through a helper whose curves give
 * easy numbers at clips value 0.5. Expected volumes are products of a curve value, the scene's
 * master 0.8 and, depending on the layer, load or gas. Pitches are scaled by 1.2. The Pause and
 * Destroy tests move the static Time.time forward to step through the half-second fade out of
 * hearing, and each new Scene sets it back to 1.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;
using static SoldaTec.DynamicSoundController;
using static SoldaTec.Tests.Scene;

namespace SoldaTec.Tests
{
    public class RPMLayerTests
    {
        // At clips value 0.5: volume 0.6, pitch 1, load 0.8.
        private readonly AnimationCurve volume = Curve(0.2f, 1), pitch = Curve(0.5f, 1.5f), load = Curve(0.6f, 1);

        /// <summary>
        /// The maxRPM argument is the rev-limiter source whose volume can damp this layer. Null
        /// leaves the layer undamped.
        /// </summary>
        private AudioSource OnLoad(Scene scene, AudioSource source, AudioSource maxRPM, OptimiseAudioSources optimise, bool isAudible, bool aggressive = false)
        {
            return DynamicSound(scene.car, source, maxRPM, scene.clip, AudioRolloffMode.Logarithmic, scene.audioFloats, scene.mixerGroup,
                                volume, pitch, load, scene.dynamicFloats, optimise, isAudible, true, aggressive);
        }

        [Fact]
        public void OnLoadLayerFollowsCurvesMasterLoadAndGas()
        {
            Scene scene = new Scene();
            AudioSource source = OnLoad(scene, null, null, OptimiseAudioSources.Off, true);
            source = OnLoad(scene, source, null, OptimiseAudioSources.Off, true);

            Assert.True(source.isPlaying);
            Assert.Same(scene.clip, source.clip);
            Assert.Equal(50, source.maxDistance);
            // Volume curve 0.6 × master 0.8 × load curve 0.8 × gas 0.5 = 0.192. The maxDistance of
            // 50 comes from audioFloats.
            Assert.Equal(0.6f * 0.8f * 0.8f * 0.5f, source.volume, 4);
            Assert.Equal(1 * 1.2f, source.pitch, 4);
        }

        [Fact]
        public void OnLoadLayerIsDampedByLoudLimiterAndAggressivenessHasItsOwnMultipliers()
        {
            Scene scene = new Scene();
            AudioSource limiter = scene.car.AddComponent<AudioSource>();
            limiter.volume = 0.6f;
            AudioSource source = OnLoad(scene, null, limiter, OptimiseAudioSources.Off, true);

            // Loud from 0.95 x master x load = 0.608 on.
            Assert.Equal(0.6f * 0.8f * 0.8f * 0.5f, OnLoad(scene, source, limiter, OptimiseAudioSources.Off, true).volume, 4);
            // At limiter volume 1, above 0.608, the layer is divided by the scene's rev-limiter
            // tweaker of 4.
            limiter.volume = 1;
            Assert.Equal(0.6f * 0.8f * 0.8f * 0.5f / 4, OnLoad(scene, source, limiter, OptimiseAudioSources.Off, true).volume, 4);
            // Aggressive mode adds a factor of 0.5 and divides by 3, the aggressive tweaker,
            // instead of 4. Without a limiter source nothing is divided.
            Assert.Equal(0.6f * (0.8f * 0.5f) * 0.8f * 0.5f / 3, OnLoad(scene, source, limiter, OptimiseAudioSources.Off, true, true).volume, 4);
            Assert.Equal(0.6f * (0.8f * 0.5f) * 0.8f * 0.5f, OnLoad(scene, source, null, OptimiseAudioSources.Off, true, true).volume, 4);
        }

        [Fact]
        public void PauseSilencesAnInaudibleSourceAndPlaysItAgainOnceAudible()
        {
            // Gas 0 makes the layer's volume zero, so under Pause and out of hearing it does not
            // play.
            Scene scene = new Scene(gas: 0);
            AudioSource source = OnLoad(scene, null, null, OptimiseAudioSources.Pause, false);
            source = OnLoad(scene, source, null, OptimiseAudioSources.Pause, false);
            Assert.False(source.isPlaying);

            // Repacking with gas 0.5 makes the layer loud again; every other value matches the
            // Scene's.
            DynamicSoundValues(scene.dynamicFloats, 0.5f, 0.8f, 0.5f, 1.2f, 0.01f, 0.5f, 4, 3);
            source = OnLoad(scene, source, null, OptimiseAudioSources.Pause, true);
            Assert.True(source.isPlaying);

            // Out of hearing while still loud, it fades out over half a second, and starts over if heard again in between.
            OnLoad(scene, source, null, OptimiseAudioSources.Pause, false);
            Time.time = 1.25f;
            // A quarter second after the fade began at Time 1, the expected volume is a quarter of
            // the full 0.192.
            Assert.Equal(0.6f * 0.8f * 0.8f * 0.5f * 0.25f, OnLoad(scene, source, null, OptimiseAudioSources.Pause, false).volume, 4);
            // Being heard again restarts the fade, so the source still plays at 1.5 and has only
            // paused by 2.
            OnLoad(scene, source, null, OptimiseAudioSources.Pause, true);
            Time.time = 1.5f;
            Assert.True(OnLoad(scene, source, null, OptimiseAudioSources.Pause, false).isPlaying);
            Time.time = 2;
            Assert.False(OnLoad(scene, source, null, OptimiseAudioSources.Pause, false).isPlaying);
        }

        [Fact]
        public void DestroyRemovesASilentSourceAndCreatesANewOneOnceAudible()
        {
            Scene scene = new Scene();
            AudioSource first = OnLoad(scene, null, null, OptimiseAudioSources.Destroy, true);
            Assert.True(first != null && first.isPlaying);

            // Gas 0 silences the layer, and under Destroy that alone removes the source even while
            // it is audible.
            DynamicSoundValues(scene.dynamicFloats, 0.5f, 0.8f, 0, 1.2f, 0.01f, 0.5f, 4, 3);
            Assert.True(OnLoad(scene, first, null, OptimiseAudioSources.Destroy, true) == null);

            DynamicSoundValues(scene.dynamicFloats, 0.5f, 0.8f, 0.5f, 1.2f, 0.01f, 0.5f, 4, 3);
            AudioSource second = OnLoad(scene, first, null, OptimiseAudioSources.Destroy, true);
            Assert.True(second != null && second.isPlaying);
            // Coming back with gas restored gives a newly created source, not the removed one.
            Assert.NotSame(first, second);

            // Out of hearing while still loud, it is destroyed once faded out.
            Assert.True(OnLoad(scene, second, null, OptimiseAudioSources.Destroy, false) != null);
            Time.time = 1.5f;
            Assert.True(OnLoad(scene, second, null, OptimiseAudioSources.Destroy, false) == null);
        }

        private AudioSource OffLoad(Scene scene, AudioSource source, bool idlePitchMultiplier,
                                    OptimiseAudioSources optimise = OptimiseAudioSources.Off, bool isAudible = true)
        {
            return DynamicSoundUnloaded(scene.car, null, source, scene.clip, AudioRolloffMode.Logarithmic, scene.audioFloats, scene.mixerGroup,
                                        volume, pitch, Curve(1, 0.6f), Curve(0.2f, 0.4f), scene.dynamicFloats,
                                        optimise, isAudible, false, idlePitchMultiplier);
        }

        [Fact]
        public void OffLoadLayerBlendsOffLoadAndOnLoadCurvesByGas()
        {
            Scene scene = new Scene(gas: 0.25f);
            // 0.8 − 0.5 × 0.25 = 0.675 is multiplied by volume curve 0.6 and master 0.8. No load
            // factor is expected here.
            AudioSource source = OffLoad(scene, OffLoad(scene, null, true), true);

            // Off-load 0.8 and on-load 0.3 at clips value 0.5, a quarter of the way at gas 0.25.
            Assert.True(source.isPlaying);
            Assert.Equal(0.6f * 0.8f * (0.8f - 0.5f * 0.25f), source.volume, 4);
            Assert.Equal(1 * 1.2f, source.pitch, 4);
            // With idlePitchMultiplier false, the pitch stays at the curve's 1 instead of getting
            // 1.2.
            Assert.Equal(1, OffLoad(scene, source, false).pitch, 4);

            // Out of hearing under Pause, it pauses once faded out.
            OffLoad(scene, source, true, OptimiseAudioSources.Pause, false);
            Time.time = 1.5f;
            Assert.False(OffLoad(scene, source, true, OptimiseAudioSources.Pause, false).isPlaying);
        }

        private AudioSource Limiter(Scene scene, AudioSource source, AudioClip clip, bool useRPMLimit,
                                    OptimiseAudioSources optimise = OptimiseAudioSources.Off, bool isAudible = true)
        {
            // At clips value 0.5, volume Curve(0, 1) gives 0.5, pitch Curve(1, 1.2) gives 1.1, and
            // the shared load curve gives 0.8.
            return DynamicSoundMax(scene.car, source, clip, AudioRolloffMode.Logarithmic, scene.audioFloats, scene.mixerGroup,
                                   Curve(0, 1), Curve(1, 1.2f), load, scene.dynamicFloats, optimise, isAudible, SoundLevels.Three, useRPMLimit);
        }

        [Fact]
        public void RevLimiterFollowsItsCurvesOnlyWithUseRPMLimit()
        {
            Scene scene = new Scene();
            AudioSource source = Limiter(scene, Limiter(scene, null, scene.clip, true), scene.clip, true);
            Assert.True(source.isPlaying);
            // 0.5 × master 0.8 × load 0.8 = 0.32, with no gas factor. Pitch is 1.1 × 1.2.
            Assert.Equal(0.5f * 0.8f * 0.8f, source.volume, 4);
            Assert.Equal(1.1f * 1.2f, source.pitch, 4);

            // Without useRPMLimit the limiter gives no source back.
            Assert.True(Limiter(scene, source, scene.clip, false) == null);

            // Out of hearing under Destroy, it is destroyed once faded out.
            source = Limiter(scene, Limiter(scene, null, scene.clip, true), scene.clip, true, OptimiseAudioSources.Destroy, false);
            Time.time = 1.5f;
            Assert.True(Limiter(scene, source, scene.clip, true, OptimiseAudioSources.Destroy, false) == null);
        }

        [Fact]
        public void RevLimiterWithoutClipLogsAnErrorAndGivesNoSource()
        {
            // Console.Error is swapped for a StringWriter so the logged message can be read. It is
            // restored in finally so a failing assertion does not leave later tests writing into
            // it.
            TextWriter standardError = Console.Error;
            StringWriter error = new StringWriter();
            Console.SetError(error);
            try
            {
                Assert.Null(Limiter(new Scene(), null, null, true));
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.Contains("RPM Limiter audio clip is missing", error.ToString());
        }
    }
}
