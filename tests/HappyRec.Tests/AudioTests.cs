/*
 * Checks the audio capture path by writing generated signals to WAV files, pointing the test
 * devices at them through the HAPPYREC_MIC_WAV and HAPPYREC_LOOPBACK_WAV environment variables,
 * and inspecting what MicPipeline, VoiceRecorder and SystemAudioCapture produce. ThroughMic is the
 * shared driver: it sets the variable, lets the test configure the pipeline, gathers every
 * FramesAvailable buffer until the whole input has arrived, and then stops. Analysis helpers
 * measure frequency by zero crossings, loudness by RMS and single-frequency energy with Goertzel,
 * usually on the settled second half.
 */
using HappyRec.Audio;
using NAudio.Wave;
using Xunit;

// The stand-in devices read their WAV file from the environment, shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HappyRec.Tests;

public sealed class AudioTests : IDisposable
{
    private const int Rate = MicPipeline.SampleRate;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes into its own directory and
    /// Dispose removes it afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("happyrec-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void VoiceRecordingToWavHoldsTheMicrophoneAsMonoFloatAt48k()
    {
        var input = Tone(440, 0.3);
        var path = RecordVoice(input, VoiceRecorder.Format.Wav, "take.wav");

        using var reader = new WaveFileReader(path);
        Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1), reader.WaveFormat);
        var samples = new float[input.Length];
        // With unity gain and the first preset set in RecordVoice, the file must hold exactly the
        // input samples, no more and no fewer.
        Assert.Equal(input.Length, reader.ToSampleProvider().Read(samples));
        Assert.Equal(input, samples);
    }

    [Fact]
    public void VoiceRecordingToM4aIsEncodedAsAac()
    {
        // Counting happyrec-*.wav files before and after shows that an M4a recording leaves no
        // intermediate WAV behind.
        var leftovers = Directory.GetFiles(Path.GetTempPath(), "happyrec-*.wav").Length;
        var path = RecordVoice(Tone(440, 0.3), VoiceRecorder.Format.M4a, "take.m4a");

        var bytes = File.ReadAllBytes(path);
        // In an MP4 container, bytes 4 to 7 of the first box name its type, "ftyp"; an "mp4a"
        // sample entry anywhere in the file marks AAC audio.
        Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(bytes, 4, 4));
        Assert.Contains("mp4a", System.Text.Encoding.ASCII.GetString(bytes));
        Assert.Equal(leftovers, Directory.GetFiles(Path.GetTempPath(), "happyrec-*.wav").Length);
    }

    [Fact]
    public void PresetPitchShiftRaisesTheFundamentalOfATone()
    {
        var female = VoicePreset.All.Single(p => p.Name == "Female");
        var output = ThroughMic(Tone(220, 0.3, 1.0), mic => mic.SetVoice(female));

        // A shift of 12 semitones, for example, gives 220 × 2^(12/12) = 440 Hz; the check allows
        // ±3%.
        var expected = 220 * Math.Pow(2, female.PitchSemitones / 12);
        Assert.InRange(ZeroCrossingFrequency(Settled(output)), expected * 0.97, expected * 1.03);
    }

    [Fact]
    public void FormantShiftMovesTheResonanceAndKeepsTheFundamental()
    {
        // Harmonics of 200 Hz shaped by a resonance at 1000 Hz; six semitones up moves it to ~1414.
        var input = Harmonics(200, 1000);
        var output = Settled(ThroughMic(input, mic => mic.SetVoice(VoicePreset.All[0], 0f, 6f)));

        // This confirms the input really peaks at 1000 Hz: harmonic 5 has amplitude 0.05, while
        // harmonic 7 gets 0.05 / (1 + (400/150)²) ≈ 0.0062.
        Assert.True(Energy(Settled(input), 1000) > 4 * Energy(Settled(input), 1400));
        Assert.True(Energy(output, 1400) > 2 * Energy(output, 1000));
        // The partials still sit on multiples of 200 Hz, not between them.
        Assert.True(Energy(output, 200) > 10 * Energy(output, 300));
        Assert.True(Energy(output, 1400) > 10 * Energy(output, 1300));
    }

    [Theory]
    [InlineData("Natural", true)]
    [InlineData("Chipmunk", false)]
    public void NoShiftOrTheChangerOffLeavesTheSamplesAsTheyWere(string preset, bool enabled)
    {
        var input = Tone(300, 0.4);
        // Both cases must pass the samples through bit for bit: the Natural preset with zero extra
        // shifts, and Chipmunk with the changer switched off.
        var output = ThroughMic(input, mic => mic.SetVoice(VoicePreset.All.Single(p => p.Name == preset), 0f, 0f, enabled));
        Assert.Equal(input, output);
    }

    [Fact]
    public void AutoLevelRaisesAQuietInput()
    {
        // An amplitude of 0.01 gives an RMS of about 0.0071, so the output must exceed about
        // 0.071.
        var input = Tone(300, 0.01, 1.0);
        var output = ThroughMic(input, mic => mic.AutoLevel = true);

        Assert.True(Rms(Settled(output)) > 10 * Rms(Settled(input)));
        Assert.All(output, s => Assert.InRange(s, -1f, 1f));
    }

    [Fact]
    public void ManualGainScalesAndClampsAndTheLevelIsEachBuffersPeak()
    {
        var input = Tone(300, 0.4);
        var levels = new List<float>();
        var peaks = new List<float>();
        var output = ThroughMic(input, mic =>
        {
            mic.AutoLevel = false;
            mic.Gain = 4f;
            mic.LevelChanged += levels.Add;
            // Records each buffer's largest absolute sample, so the list can be compared in order
            // with the LevelChanged values.
            mic.FramesAvailable += f => peaks.Add(f.Span.ToArray().Max(Math.Abs));
        });

        // 0.4 × 4 = 1.6 clamps to 1, so the tone's peaks flatten while smaller samples scale by
        // exactly four.
        Assert.Equal(input.Select(s => Math.Clamp(s * 4f, -1f, 1f)), output);
        Assert.Equal(peaks, levels);
        Assert.Equal(1f, levels.Max());
    }

    [Fact]
    public void SystemAudioComesOutMonoAt48k()
    {
        // 16-bit stereo at 44.1 kHz: a 1 kHz tone at 0.6 on the left and 0.2 on the right.
        const int sourceRate = 44100;
        // The array holds sourceRate interleaved floats, which is half a second of stereo frames.
        var format = new WaveFormat(sourceRate, 16, 2);
        var stereo = new float[sourceRate];
        for (int i = 0; i < sourceRate / 2; i++)
        {
            var s = (float)Math.Sin(2 * Math.PI * 1000 * i / sourceRate);
            stereo[2 * i] = 0.6f * s;
            stereo[2 * i + 1] = 0.2f * s;
        }
        Environment.SetEnvironmentVariable("HAPPYREC_LOOPBACK_WAV", WriteWav("system.wav", format, stereo));

        var output = new List<float>();
        using var capture = new SystemAudioCapture();
        capture.FramesAvailable += f => { lock (output) output.AddRange(f.Span.ToArray()); };
        capture.Start();
        // Half a second at Rate comes to Rate/2 samples; the 100-sample margin allows for the
        // resampler's edges.
        WaitFor(() => output.Count >= Rate / 2 - 100);
        capture.Stop();

        Assert.InRange(output.Count, Rate / 2 - 100, Rate / 2);
        Assert.InRange(ZeroCrossingFrequency(output.ToArray()), 990, 1010);
        // The mono mix of 0.6 and 0.2 is expected to peak at their mean, 0.4.
        Assert.InRange(output.Max(), 0.39f, 0.41f);
    }

    /// <summary>Records the samples as MainWindow does: the microphone into a VoiceRecorder.</summary>
    private string RecordVoice(float[] input, VoiceRecorder.Format format, string name)
    {
        var path = Path.Combine(_dir, name);
        VoiceRecorder? recorder = null;
        string? saved = null;
        ThroughMic(input, mic =>
        {
            mic.AutoLevel = false;
            mic.Gain = 1f;
            mic.SetVoice(VoicePreset.All[0]);
            // The recorder is created and started inside setUp, so it is attached before the
            // microphone starts; Stop runs only after the microphone has stopped.
            recorder = new VoiceRecorder(mic);
            recorder.Start(path, format);
        }, () => saved = recorder!.Stop());
        recorder!.Dispose();
        Assert.Equal(path, saved);
        return path;
    }

    /// <summary>Plays the samples through the stand-in microphone and returns what MicPipeline hands on.</summary>
    private float[] ThroughMic(float[] input, Action<MicPipeline> setUp, Action? afterStop = null)
    {
        // The variable must be set before MicPipeline is constructed and started, since the device
        // reads its file from it.
        Environment.SetEnvironmentVariable("HAPPYREC_MIC_WAV",
            WriteWav("mic.wav", WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1), input));
        var output = new List<float>();
        using var mic = new MicPipeline();
        setUp(mic);
        // Subscribed after setUp, so any handlers the test added run first; buffers are appended
        // under a lock.
        mic.FramesAvailable += f => { lock (output) output.AddRange(f.Span.ToArray()); };
        mic.Start();
        WaitFor(() => output.Count >= input.Length);
        mic.Stop();
        afterStop?.Invoke();
        return output.ToArray();
    }

    private string WriteWav(string name, WaveFormat format, float[] samples)
    {
        var path = Path.Combine(_dir, name);
        // Disposing the writer when the method returns completes the WAV header before the path is
        // handed to a device.
        using var writer = new WaveFileWriter(path, format);
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    private static void WaitFor(Func<bool> done)
    {
        // Polls every 20 ms for up to ten seconds; if the device ran out of data first, the final
        // assertion fails.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(done(), "the stand-in device stopped early");
    }

    /// <summary>
    /// Produces Rate × seconds samples, half a second by default.
    /// </summary>
    private static float[] Tone(double hz, double amplitude, double seconds = 0.5) =>
        Enumerable.Range(0, (int)(Rate * seconds))
            .Select(i => (float)(amplitude * Math.Sin(2 * Math.PI * hz * i / Rate))).ToArray();

    /// <summary>One second of the harmonics of f0, each as loud as a resonance at that frequency makes it.</summary>
    private static float[] Harmonics(double f0, double resonance) =>
        Enumerable.Range(0, Rate).Select(i => (float)Enumerable.Range(1, 30).Sum(h =>
            0.05 / (1 + Math.Pow((h * f0 - resonance) / 150, 2)) * Math.Sin(2 * Math.PI * h * f0 * i / Rate))).ToArray();

    /// <summary>The second half, past the voice changer's latency and the auto level's settling.</summary>
    private static float[] Settled(float[] samples) => samples[(samples.Length / 2)..];

    private static double ZeroCrossingFrequency(float[] samples)
    {
        // Counts whole cycles between the first and last upward crossings. For example, crossings
        // at samples 0, 100, 200 and 300 give 3 × Rate / 300 Hz.
        int first = -1, last = -1, crossings = 0;
        for (int i = 1; i < samples.Length; i++)
            if (samples[i - 1] < 0 && samples[i] >= 0)
            {
                if (first < 0) first = i; else crossings++;
                last = i;
            }
        return crossings * (double)Rate / (last - first);
    }

    private static double Rms(float[] samples) => Math.Sqrt(samples.Average(s => (double)s * s));

    /// <summary>Energy at one frequency (Goertzel), over a Hann window.</summary>
    private static double Energy(float[] samples, double hz)
    {
        // The Goertzel recurrence uses coefficient 2cos(2π·hz/Rate); the Hann window reduces
        // leakage from neighbouring partials, and the return value is the squared magnitude at hz.
        double coefficient = 2 * Math.Cos(2 * Math.PI * hz / Rate), s1 = 0, s2 = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            double w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / samples.Length);
            (s1, s2) = (samples[i] * w + coefficient * s1 - s2, s1);
        }
        return s1 * s1 + s2 * s2 - coefficient * s1 * s2;
    }
}
