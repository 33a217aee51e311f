/*
 * Checks the mixer parameters for the off-load simulation and the High, Low and Med frequency
 * bands, read back through Scene.Mixer, which fails the test on an unset parameter. The listener
 * sits at x 5 and z ±1, so the expected band values follow from z over the distance √26.
 */
using System;
using Xunit;
using static SoldaTec.DynamicSoundController;
using static SoldaTec.Tests.Scene;

namespace SoldaTec.Tests
{
    public class MixerTests
    {
        [Fact]
        public void OffLoadSimulationBlendsOffLoadAndOnLoadCurvesByGas()
        {
            foreach (float gas in new[] { 0f, 1f })
            {
                // Gas is packed into dynamicFloats when the Scene is built, so each gas value
                // needs its own Scene.
                Scene scene = new Scene(gas: gas);
                OffLoadSimulator(scene.dynamicFloats, scene.mixerGroup, Curve(1, 0.6f), Curve(0.2f, 0.4f));
                // At clips value 0.5, Curve(1, 0.6) gives 0.8 and Curve(0.2, 0.4) gives 0.3. Gas 0
                // expects the first and gas 1 the second.
                Assert.Equal(gas == 0 ? 0.8f : 0.3f, scene.Mixer("OffLoadSimulation"), 4);
            }
        }

        [Fact]
        public void MixingFollowsTheListenersPositionAheadOrBehind()
        {
            foreach (float z in new[] { 1f, -1f })
            {
                Scene scene = new Scene(5, z);
                DynamicSoundMixing(3000, false, 1.2f, 0.5f, scene.listener, scene.mixerGroup, scene.car);

                // The listener's z over its distance: 1/4 of it raises the highs, 1/2 of it lowers the lows.
                float ahead = z / (float)Math.Sqrt(25 + z * z);
                Assert.Equal(1 + ahead / 4, scene.Mixer("HighFrequency"), 4);
                Assert.Equal(1 - ahead / 2, scene.Mixer("LowFrequency"), 4);
                Assert.Equal(1, scene.Mixer("MedFrequency"), 4);
            }
        }

        [Fact]
        public void MixingSetsNothingAtRPMOneOrLess()
        {
            Scene scene = new Scene(5, 1);
            DynamicSoundMixing(1, true, 1.2f, 0.5f, scene.listener, scene.mixerGroup, scene.car);
            // GetFloat is called directly because Scene.Mixer would fail the test on an unset
            // parameter.
            Assert.False(scene.mixer.GetFloat("HighFrequency", out _));
            Assert.False(scene.mixer.GetFloat("LowFrequency", out _));
            Assert.False(scene.mixer.GetFloat("MedFrequency", out _));
        }

        [Fact]
        public void MedBoostFollowsTheLowsAndStopsAtItsMaximum()
        {
            Scene scene = new Scene(5, -1);
            // At z −1 the lows come to 1 + 1/√26/2 ≈ 1.098. That is under the 1.2 maximum, so Med
            // matches it, while a 1.05 maximum stops Med at 1.05.
            float lows = 1 + 1 / (float)Math.Sqrt(26) / 2;
            DynamicSoundMixing(3000, true, 1.2f, 0.5f, scene.listener, scene.mixerGroup, scene.car);
            Assert.Equal(lows, scene.Mixer("MedFrequency"), 4);

            DynamicSoundMixing(3000, true, 1.05f, 0.5f, scene.listener, scene.mixerGroup, scene.car);
            Assert.Equal(1.05f, scene.Mixer("MedFrequency"), 4);
        }

        [Fact]
        public void ResetPutsAllThreeBandsBackToOne()
        {
            Scene scene = new Scene(5, -1);
            DynamicSoundMixing(3000, true, 1.2f, 0.5f, scene.listener, scene.mixerGroup, scene.car);
            ResetDynamicSoundMixing(scene.mixerGroup);
            Assert.Equal(1, scene.Mixer("HighFrequency"));
            Assert.Equal(1, scene.Mixer("LowFrequency"));
            Assert.Equal(1, scene.Mixer("MedFrequency"));
        }
    }
}
