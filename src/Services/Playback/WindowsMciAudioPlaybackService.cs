/*
 * Plays audio through the Windows MCI string interface in winmm.dll. With no radio effect and no
 * chosen device, the original file goes straight to MCI's mpegvideo device, which applies the
 * volume itself. Otherwise NAudio decodes the file to mono, optionally band-passes it, scales it
 * by the volume and writes a temporary 16-bit WAV, which the waveaudio device plays on the chosen
 * output before the file is deleted. The intercom pickup and hangup sounds are synthesized the
 * same way. Every playback runs on its own worker thread and polls MCI until it stops or is
 * cancelled.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NorriLix.Desktop.Services.Playback;

/// <summary>
/// A negative deviceNumber means the default output, so no output command is sent; volume is
/// clamped to 0..1 wherever it is used.
/// </summary>
public sealed class WindowsMciAudioPlaybackService(float volume, bool enableHfEffects, int deviceNumber) : IAudioPlaybackService
{
    private const int EffectSampleRate = 22050;

    public async Task PlayAsync(string audioFilePath, CancellationToken cancellationToken = default)
    {
        // Direct path: nothing needs decoding, so the file plays as it is.
        if (!enableHfEffects && deviceNumber < 0)
        {
            await PlayMciAsync(audioFilePath, decodedWav: false, cancellationToken);
            return;
        }

        // Only MCI's waveaudio device can choose an output device, and it plays nothing but WAV and
        // has no volume command: a chosen device or the radio effect plays a decoded WAV copy.
        string wavPath;
        using (var reader = new AudioFileReader(audioFilePath))
        {
            // The band-pass filters keep state from sample to sample, so interleaved stereo would
            // pass both channels through one filter; mixing down to mono first avoids that.
            ISampleProvider mono = reader.WaveFormat.Channels > 1 ? reader.ToMono() : reader;
            // The whole WAV is written before playback starts, so the reader can be disposed here.
            wavPath = WriteTemporaryWav(enableHfEffects ? new RadioBandPassSampleProvider(mono) : mono);
        }

        await PlayTemporaryWavAsync(wavPath, cancellationToken);
    }

    public Task PlayCabinIntercomPickupEffectAsync(CancellationToken cancellationToken = default)
    {
        // Handset click, then the two-tone cabin chime.
        var sound = new ConcatenatingSampleProvider(
        [
            Tone(SignalGeneratorType.White, 0, 0.015),
            Tone(SignalGeneratorType.Sin, 0, 0.08), // a 0 Hz sine is silence
            Tone(SignalGeneratorType.Sin, 880, 0.22),
            Tone(SignalGeneratorType.Sin, 660, 0.35)
        ]);
        // The clip runs 0.015 + 0.08 + 0.22 + 0.35 = 0.665 s.
        return PlayTemporaryWavAsync(WriteTemporaryWav(sound), cancellationToken);
    }

    public Task PlayCabinIntercomHangupEffectAsync(CancellationToken cancellationToken = default)
    {
        // A falling tone, then the handset click.
        var fall = new SignalGenerator(EffectSampleRate, 1)
        {
            Type = SignalGeneratorType.Sweep, Frequency = 900, FrequencyEnd = 300, SweepLengthSecs = 0.3, Gain = 0.3
        }.Take(TimeSpan.FromSeconds(0.3));
        // The clip runs 0.3 + 0.015 = 0.315 s.
        var sound = new ConcatenatingSampleProvider([fall, Tone(SignalGeneratorType.White, 0, 0.015)]);
        return PlayTemporaryWavAsync(WriteTemporaryWav(sound), cancellationToken);
    }

    /// <summary>
    /// Take ends the otherwise endless generator, and the 0.3 gain keeps tones below full scale
    /// before the volume scales them again.
    /// </summary>
    private static ISampleProvider Tone(SignalGeneratorType type, double frequency, double seconds) =>
        new SignalGenerator(EffectSampleRate, 1) { Type = type, Frequency = frequency, Gain = 0.3 }.Take(TimeSpan.FromSeconds(seconds));

    private string WriteTemporaryWav(ISampleProvider samples)
    {
        // A fresh GUID name keeps overlapping playbacks from writing to the same file.
        var path = Path.Combine(Path.GetTempPath(), $"norrilix-{Guid.NewGuid():N}.wav");
        // Volume is clamped, so 1.5 writes at 1.0 and -0.2 writes silence.
        WaveFileWriter.CreateWaveFile16(path, new VolumeSampleProvider(samples) { Volume = Math.Clamp(volume, 0f, 1f) });
        return path;
    }

    private async Task PlayTemporaryWavAsync(string wavPath, CancellationToken cancellationToken)
    {
        try
        {
            await PlayMciAsync(wavPath, decodedWav: true, cancellationToken);
        }
        finally
        {
            // The temporary file is removed whether playback finished, failed or was cancelled.
            File.Delete(wavPath);
        }
    }

    /// <summary>
    /// Task.Run is given CancellationToken.None so the body always starts and its close always
    /// runs; cancellation is checked inside instead.
    /// </summary>
    private Task PlayMciAsync(string path, bool decodedWav, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // One thread opens, polls and closes, as MCI ties an open device to the thread that opened it.
        var alias = $"norrilix{Guid.NewGuid():N}";
        // A unique alias per call keeps concurrent devices apart.
        Send($"open \"{path}\" type {(decodedWav ? "waveaudio" : "mpegvideo")} alias {alias}");
        try
        {
            if (decodedWav && deviceNumber >= 0)
            {
                Send($"set {alias} output {deviceNumber}");
            }
            else if (!decodedWav)
            {
                // MCI volume runs 0..1000, so a volume of 0.6 sends 600.
                Send($"setaudio {alias} volume to {(int)(Math.Clamp(volume, 0f, 1f) * 1000)}");
            }

            Send($"play {alias}");
            // Cancellation is noticed within about 100 ms; the loop also ends once the mode is no
            // longer "playing".
            while (!cancellationToken.IsCancellationRequested && Send($"status {alias} mode") == "playing")
            {
                Thread.Sleep(100);
            }
        }
        finally
        {
            // Close also stops a cancelled playback.
            mciSendString($"close {alias}", null, 0, IntPtr.Zero);
        }

        // Thrown only after the device is closed, so a cancelled playback surfaces as an
        // OperationCanceledException rather than a normal finish.
        cancellationToken.ThrowIfCancellationRequested();
    }, CancellationToken.None);

    private static string Send(string command)
    {
        var result = new StringBuilder(256);
        // A nonzero result is an MCI error code; the exception names only the command's first
        // word, as in "MCI 'open' failed: …".
        var error = mciSendString(command, result, result.Capacity, IntPtr.Zero);
        if (error != 0)
        {
            var message = new StringBuilder(256);
            mciGetErrorString(error, message, message.Capacity);
            throw new InvalidOperationException($"MCI '{command.Split(' ')[0]}' failed: {message}");
        }

        return result.ToString();
    }

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder? returnString, int returnLength, IntPtr callback);

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool mciGetErrorString(int error, StringBuilder text, int length);

    /// <summary>
    /// High-pass at 300 Hz and low-pass at 3400 Hz: the narrow band of a radio or intercom line.
    /// </summary>
    private sealed class RadioBandPassSampleProvider(ISampleProvider source) : ISampleProvider
    {
        /// <summary>
        /// A Q of 0.707 gives a flat passband without a resonant peak at the cutoff.
        /// </summary>
        private readonly BiQuadFilter _highPass = BiQuadFilter.HighPassFilter(source.WaveFormat.SampleRate, 300, 0.707f);
        private readonly BiQuadFilter _lowPass = BiQuadFilter.LowPassFilter(source.WaveFormat.SampleRate, 3400, 0.707f);

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(Span<float> buffer)
        {
            var read = source.Read(buffer);
            // Only the samples actually read are filtered in place, so a short final read, or none
            // at all, is handled.
            _highPass.Transform(buffer[..read], buffer[..read]);
            _lowPass.Transform(buffer[..read], buffer[..read]);
            return read;
        }
    }
}
