using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace tabletka.Services;

/// <summary>
/// Short synthesized cues played on the default output device. Each plays on a pool thread
/// and never throws: a missing or busy device just stays silent.
/// </summary>
public static class SoundEffects
{
    public static void PlayBell() => Play(SignalGeneratorType.Sin, 1046, 1046, 0.45);

    public static void PlayClick() => Play(SignalGeneratorType.Square, 1800, 1800, 0.025);

    public static void PlayDefault() => Play(SignalGeneratorType.Sin, 660, 660, 0.12);

    public static void PlayFalling() => Play(SignalGeneratorType.Sweep, 880, 440, 0.18);

    public static void PlayRising() => Play(SignalGeneratorType.Sweep, 440, 880, 0.18);

    public static void PlaySweep() => Play(SignalGeneratorType.Sweep, 320, 1280, 0.35);

    private static void Play(SignalGeneratorType type, double frequency, double frequencyEnd, double seconds)
    {
        _ = Task.Run(() =>
        {
            try
            {
                // The tone is generated in the device's own mix format, so shared mode takes it
                // without conversion.
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var mix = device.AudioClient.MixFormat;

                var tone = new SignalGenerator(mix.SampleRate, mix.Channels)
                {
                    Type = type,
                    Frequency = frequency,
                    FrequencyEnd = frequencyEnd,
                    SweepLengthSecs = seconds,
                    Gain = 0.12
                }.Take(TimeSpan.FromSeconds(seconds));

                using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 50);
                output.Init(tone);
                output.Play();
                while (output.PlaybackState == PlaybackState.Playing)
                {
                    Thread.Sleep(15);
                }
            }
            catch
            {
            }
        });
    }
}
