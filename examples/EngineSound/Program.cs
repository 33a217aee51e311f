// Plays Unity's part with the stand-in in stubs/ and an engine-sound script's part: a few seconds of
// frames (idle, revving to the limit, off the gas, reversing, driving fast) through every call of
// DynamicSoundController, printing a row of what it set every tenth of a second.
using System;
using SoldaTec;
using UnityEngine;
using UnityEngine.Audio;
using static SoldaTec.DynamicSoundController;

// The scene: a car with the controller, a wind position object, a listener a few metres behind.
GameObject car = new GameObject("Car");
// Only the enum fields set below are read from this instance; every frame hands them on to the
// static methods of DynamicSoundController.
DynamicSoundController controller = car.AddComponent<DynamicSoundController>();
controller.engineShakeSetting = EngineShake.Off;
controller.shakeLengthSetting = ShakeLengthType.Fix;
controller.shakeRateSetting = ShakeRateType.Fix;
controller.windNoiseEnabled = WindNoiseEnum.On;
controller.enableValves = EngineValve.On;
controller.soundLevels = SoundLevels.Three;
// This setting is static, so it belongs to the class rather than to the controller above, and the
// loop reads it again each frame before the sound calls.
DynamicSoundController.optimiseAudioSources = OptimiseAudioSources.Pause;

GameObject windPosition = new GameObject("WindPosition");
windPosition.transform.position = new Vector3(0, 1, 1);
GameObject listenerObject = new GameObject("Listener");
listenerObject.transform.position = new Vector3(2, 1, -5);
AudioListener listener = listenerObject.AddComponent<AudioListener>();

AudioMixer mixer = new AudioMixer { name = "EngineMixer" };
AudioMixerGroup mixerGroup = new AudioMixerGroup(mixer) { name = "Engine" };

AudioClip onLoadClip = new AudioClip { name = "high_on" };
AudioClip offLoadClip = new AudioClip { name = "high_off" };
AudioClip limiterClip = new AudioClip { name = "limiter" };
AudioClip whineClip = new AudioClip { name = "reverse_whine" };
AudioClip beepClip = new AudioClip { name = "reverse_beep" };
AudioClip windClip = new AudioClip { name = "wind" };
AudioClip crackleClip = new AudioClip { name = "crackle" };
AudioClip[] valveClips = { new AudioClip { name = "valve_1" }, new AudioClip { name = "valve_2" } };

// Curves over RPM / max RPM (car speed / 55 for the whine, speed / max speed for the wind).
AnimationCurve layerVolume = new AnimationCurve(new Keyframe(0, 0.2f), new Keyframe(0.5f, 0.8f), new Keyframe(1, 1));
AnimationCurve layerPitch = new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(1, 1.6f));
AnimationCurve loadCurve = new AnimationCurve(new Keyframe(0, 0.8f), new Keyframe(1, 1));
AnimationCurve offLoadCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0.8f));
AnimationCurve onLoadCurve = new AnimationCurve(new Keyframe(0, 0.1f), new Keyframe(1, 0.2f));
AnimationCurve limiterVolume = new AnimationCurve(new Keyframe(0.9f, 0), new Keyframe(1, 1));
AnimationCurve limiterPitch = new AnimationCurve(new Keyframe(0.9f, 1), new Keyframe(1, 1.1f));
AnimationCurve whineVolume = new AnimationCurve(new Keyframe(0, 0.1f), new Keyframe(1, 0.8f));
AnimationCurve whinePitch = new AnimationCurve(new Keyframe(0, 0.5f), new Keyframe(1, 1.5f));
AnimationCurve windVolume = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
AnimationCurve windPitch = new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(1, 1.2f));
AnimationCurve crackleVolume = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.3f, 0.5f), new Keyframe(1, 1));
AnimationCurve valvesVolume = new AnimationCurve(new Keyframe(0, 0.3f), new Keyframe(1, 1));

// At 0.02 s per frame the 300 frames below make 6 s of play, split into the five phases by time.
const float maxRPMLimit = 7000, idleRPM = 800, maxSpeed = 250, step = 0.02f;
// Created once and reused every frame. Each frame passes audioFloats and dynamicFloats to
// AudioValueControll and DynamicSoundValues before any sound call, and passes valveFloats to
// ValveValuesControll just before ValvesSFX.
float[] audioFloats = new float[4], dynamicFloats = new float[8], valveFloats = new float[4];
// gas and clipsValue go into DynamicEngineLoad each frame and are replaced by the pair it returns,
// so they carry between frames, starting from 0; rpm starts at idle.
float rpm = idleRPM, speed = 0, gas = 0, clipsValue = 0, crackleStart = 0;
bool isAudible = false, wasPressing = false;
// Starts at 0 and stays there until the gas is first pressed, so the idle start is told apart from
// a release; once it is 1 or 2 it never returns to 0.
int oneShotController = 0;
// Each source starts null, goes back into its own call every frame and is replaced by what that
// call returns. The crackle check and the printed row read them unchecked, so those calls must
// return a source.
AudioSource onLoad = null, offLoad = null, limiter = null, whine = null, beep = null, wind = null, crackle = null, valves = null;

Console.WriteLine("time phase     rpm  gas  on vol/pitch off vol/pitch limit whine beep wind crackle valve   offload high");
for (int frame = 1; frame <= 300; frame++)
{
    // Time is set before any call of the frame. The time comes from the frame count rather than a
    // running sum of deltaTime, so no rounding error builds up.
    Time.deltaTime = step;
    Time.time = frame * step;
    float t = Time.time;

    // The driver: idle, gas to the limit, off the gas, reversing slowly, driving fast.
    string phase = t <= 0.5f ? "idle" : t <= 2.5f ? "rev up" : t <= 4 ? "off gas" : t <= 5 ? "reverse" : "fast";
    bool pressing = phase == "rev up" || phase == "reverse" || phase == "fast";
    bool isReversing = phase == "reverse";
    float targetRPM = phase == "rev up" ? maxRPMLimit : phase == "reverse" ? 2000 : phase == "fast" ? 5500 : idleRPM;
    // rpm moves toward the target by at most +80 (4000 × 0.02) or −60 (3000 × 0.02) a frame and
    // never past it. From 800 it reaches 7000 near 2.06 s; off the gas it only falls to about 2500
    // by 4 s.
    rpm = Math.Min(maxRPMLimit, rpm + Math.Clamp(targetRPM - rpm, -3000 * step, 4000 * step));
    // In rev up the speed is rpm / 200, so 35 at the limit, and it then falls 0.2 a frame to about
    // 20 by 4 s. In fast it jumps to 120 and gains 2 a frame, to about 218, below maxSpeed.
    speed = phase == "rev up" ? rpm / 200 : phase == "reverse" ? 8 : phase == "fast" ? Math.Max(120, speed + 100 * step) : Math.Max(0, speed - 10 * step);

    // 1 while the gas is pressed, 2 once it is released.
    oneShotController = pressing ? 1 : oneShotController == 1 ? 2 : oneShotController;

    (clipsValue, gas) = DynamicEngineLoad(controller.engineShakeSetting, controller.shakeLengthSetting, controller.shakeRateSetting,
                                          pressing, gas, maxRPMLimit, rpm, clipsValue, 5, speed, 0.2f, 20, 3000, 1, 40, 0.5f, 0.5f);
    AudioValueControll(audioFloats, 1, 50, 0.5f, 1);
    DynamicSoundValues(dynamicFloats, clipsValue, 1, gas, 1, 0.01f, 1, 4, 4);
    // isAudible goes back into the call that returns it, so that call sees the previous frame's
    // answer; it starts false.
    isAudible = AudioDistanceOptimiser(isAudible, listener, car, 50);

    OptimiseAudioSources optimise = DynamicSoundController.optimiseAudioSources;
    // limiter is still last frame's source here, and null on frame 1, because DynamicSoundMax only
    // replaces it two calls later.
    onLoad = DynamicSound(car, onLoad, limiter, onLoadClip, AudioRolloffMode.Logarithmic, audioFloats, mixerGroup,
                          layerVolume, layerPitch, loadCurve, dynamicFloats, optimise, isAudible, true, false);
    offLoad = DynamicSoundUnloaded(car, limiter, offLoad, offLoadClip, AudioRolloffMode.Logarithmic, audioFloats, mixerGroup,
                                   layerVolume, layerPitch, offLoadCurve, onLoadCurve, dynamicFloats, optimise, isAudible, false, true);
    limiter = DynamicSoundMax(car, limiter, limiterClip, AudioRolloffMode.Logarithmic, audioFloats, mixerGroup,
                              limiterVolume, limiterPitch, loadCurve, dynamicFloats, optimise, isAudible, controller.soundLevels, true);
    OffLoadSimulator(dynamicFloats, mixerGroup, offLoadCurve, onLoadCurve);
    DynamicSoundMixing(rpm, true, 1.3f, 0.5f, listener, mixerGroup, car);
    whine = DynamicSoundReverseGear(car, whine, whineClip, AudioRolloffMode.Logarithmic, audioFloats, mixerGroup,
                                    whineVolume, whinePitch, dynamicFloats, optimise, isAudible, true, isReversing, speed);
    beep = DynamicSoundReverseBeep(car, beep, beepClip, AudioRolloffMode.Logarithmic, audioFloats, 0.6f, mixerGroup,
                                   optimise, isAudible, true, isReversing);
    wind = WindNoise(windPosition, car, wind, windClip, windVolume, windPitch, controller.windNoiseEnabled, AudioRolloffMode.Linear,
                     null, mixerGroup, optimise, listener, dynamicFloats, 0.8f, 1, 30, audioFloats, speed, maxSpeed);

    // Crackles: the call sets loop to say "start now"; the script clears it and plays the clip once.
    crackle = MufflerCrackleSimple(car, crackle, crackleClip, AudioRolloffMode.Logarithmic, mixerGroup, crackleVolume,
                                   optimise, dynamicFloats, audioFloats, pressing, isAudible, oneShotController);
    if (crackle.loop)
    {
        crackle.loop = false;
        crackle.Play();
        // Noting the start lets the branch below pause the clip once more than 0.5 s, about 25
        // frames, has passed.
        crackleStart = t;
    }
    else if (crackle.isPlaying && t - crackleStart > 0.5f)
    {
        // No audio device ends the clip here: the host does so after its length.
        crackle.Pause();
    }

    // Valves click on the gas being pressed or released.
    if (pressing != wasPressing)
    {
        // pressing changes three times in this run: into rev up, into off gas and into reverse.
        // Going from reverse to fast keeps the gas pressed, so no valve call is made then. Before
        // the first change valves stays null and the row prints -.
        ValveValuesControll(valveFloats, 0.5f, 1, 1, 20);
        valves = ValvesSFX(null, car, valves, valveClips, AudioRolloffMode.Logarithmic, controller.enableValves, mixerGroup,
                           valvesVolume, listener, valveFloats, audioFloats, dynamicFloats);
        wasPressing = pressing;
    }

    if (frame % 5 == 0)
    {
        // GetFloat only reads the mixer's own table: a parameter no call has set yet leaves the
        // value at 0 and returns false, which goes unchecked.
        mixer.GetFloat("OffLoadSimulation", out float offLoadSimulation);
        mixer.GetFloat("HighFrequency", out float highFrequency);
        Console.WriteLine($"{t,4:0.0} {phase,-7} {rpm,5:0} {gas,4:0.00}  {Heard(onLoad),4:0.00} {onLoad.pitch,4:0.00}   {Heard(offLoad),4:0.00} {offLoad.pitch,4:0.00}    "
                          + $"{Heard(limiter),4:0.00}  {Heard(whine),4:0.00}  {Heard(beep),4:0.00} {Heard(wind),4:0.00} {(crackle.isPlaying ? "plays" : "-"),-7} "
                          + $"{(valves == null ? "-" : valves.lastOneShotClip?.name ?? "-"),-7} {offLoadSimulation,4:0.00}    {highFrequency,4:0.00}");
    }
}

// A paused source is silent, whatever volume it keeps.
static float Heard(AudioSource source)
{
    return source.isPlaying ? source.volume : 0;
}
