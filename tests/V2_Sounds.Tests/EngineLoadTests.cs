/*
 * Checks DynamicEngineLoad's clips value and smoothed gas with engine shake off and always on, and
 * also checks BasicClipsValue and the listener distance test. new Scene() is built only to set
 * Time.time to 1 and Time.deltaTime to 0.1, which the expected numbers use.
 */
using UnityEngine;
using Xunit;
using static SoldaTec.DynamicSoundController;

namespace SoldaTec.Tests
{
    public class EngineLoadTests
    {
        // Max RPM 7000, gas simulation speed 5, shake: volume change 0.2, minimum speed 20 and RPM 3000, length 1, rate 2, range 1.
        private static (float clipsValue, float gasPedalValue) Load(EngineShake shake, bool pressing, float gas, float rpm)
        {
            return DynamicEngineLoad(shake, ShakeLengthType.Fix, ShakeRateType.Fix, pressing, gas, 7000, rpm, 0, 5, 50, 0.2f, 20, 3000, 1, 2, 1, 0.5f);
        }

        [Fact]
        public void WithShakeOffGasIsSmoothedAndClipsValueIsRPMOverMax()
        {
            new Scene();
            (float clipsValue, float gas) = Load(EngineShake.Off, true, 0.2f, 3500);
            Assert.Equal(0.5f, clipsValue, 4);
            // Gas moves 0.1 × 5, half of the way, from 0.2 toward 1, which gives 0.6. Released,
            // 0.6 moves half-way toward 0, which gives 0.3.
            Assert.Equal(0.2f + (1 - 0.2f) * 0.1f * 5, gas, 4);

            Assert.Equal(0.6f * (1 - 0.1f * 5), Load(EngineShake.Off, false, 0.6f, 3500).gasPedalValue, 4);
            Assert.Equal(0.5f, BasicClipsValue(3500, 7000), 4);
        }

        [Fact]
        public void WithShakeAllwaysOnClipsValueOscillatesAboveMinimumSpeedAndRPM()
        {
            new Scene();
            Load(EngineShake.AllwaysOn, false, 0, 3500);
            // At 3500 RPM, above the 3000 minimum, the value leaves the ratio 0.5 by sin(2) / 10.
            // At 2000 RPM no oscillation is expected.
            Assert.Equal(0.5f - Mathf.Sin(1 * 2) * (1 / 10f), Load(EngineShake.AllwaysOn, true, 0, 3500).clipsValue, 4);

            Load(EngineShake.AllwaysOn, false, 0, 2000);
            Assert.Equal(2000 / 7000f, Load(EngineShake.AllwaysOn, true, 0, 2000).clipsValue, 4);
        }

        [Fact]
        public void ListenerIsAudibleOnlyWithinMaxDistance()
        {
            Scene scene = new Scene(3, 4);
            // The listener at (3, 0, 4) is 5 from the car, so it is audible within 6 but not
            // within 4.
            Assert.True(AudioDistanceOptimiser(false, scene.listener, scene.car, 6));
            Assert.False(AudioDistanceOptimiser(true, scene.listener, scene.car, 4));
        }
    }
}
