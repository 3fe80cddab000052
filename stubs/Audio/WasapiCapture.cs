// Stand-in, for the tests only, for NAudio.Wasapi's WASAPI capture devices, which need Windows.
// WasapiCapture is the microphone: it plays the WAV file named by $HAPPYREC_MIC_WAV.
// WasapiLoopbackCapture is the system audio: it plays $HAPPYREC_LOOPBACK_WAV in that file's format.
// Both deliver DataAvailable buffers of 10 ms, paced in real time, until the file ends.
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Converts the WAV file to WaveFormat when recording starts and replays it from a background
/// thread, timing each buffer from one stopwatch so sleeps don't accumulate drift.
/// </summary>
public class WasapiCapture : IDisposable
{
    private readonly string _variable;
    private Thread? _thread;
    private volatile bool _stopping;

    public WasapiCapture() : this("HAPPYREC_MIC_WAV") { }

    protected WasapiCapture(string variable) => _variable = variable;

    /// <summary>
    /// Fixed at 48 kHz stereo float here, whereas NAudio defaults to the device's mix format.
    /// </summary>
    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    protected string DevicePath => Environment.GetEnvironmentVariable(_variable) is { Length: > 0 } path
        ? path : throw new InvalidOperationException($"No audio device: set {_variable} to a WAV file.");

    public void StartRecording()
    {
        if (_thread != null) throw new InvalidOperationException("Already recording.");
        var source = Convert(new WaveFileReader(DevicePath));
        _stopping = false;
        _thread = new Thread(() => Play(source)) { IsBackground = true };
        _thread.Start();
    }

    public void StopRecording()
    {
        _stopping = true;
        // Waits for the playback thread, whereas NAudio returns at once and raises
        // RecordingStopped later.
        if (_thread != Thread.CurrentThread) _thread?.Join();
        _thread = null;
    }

    /// <summary>The file's audio in this device's WaveFormat.</summary>
    private IWaveProvider Convert(WaveFileReader file)
    {
        if (file.WaveFormat.Equals(WaveFormat)) return file;
        ISampleProvider samples = file.ToSampleProvider();
        if (samples.WaveFormat.Channels == 2 && WaveFormat.Channels == 1) samples = samples.ToMono();
        else if (samples.WaveFormat.Channels == 1 && WaveFormat.Channels == 2) samples = samples.ToStereo();
        if (samples.WaveFormat.SampleRate != WaveFormat.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, WaveFormat.SampleRate);
        return WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat
            ? samples.ToWaveProvider() : samples.ToWaveProvider16();
    }

    private void Play(IWaveProvider source)
    {
        var clock = Stopwatch.StartNew();
        int bytes = source.WaveFormat.AverageBytesPerSecond / 100;
        for (int n = 1; !_stopping; n++)
        {
            var buffer = new byte[bytes];
            int read = source.Read(buffer);
            if (read == 0) break;
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
            var wait = TimeSpan.FromMilliseconds(10 * n) - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
        (source as IDisposable)?.Dispose();
    }

    public void Dispose() => StopRecording();
}

public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture() : base("HAPPYREC_LOOPBACK_WAV")
    {
        using var file = new WaveFileReader(DevicePath);
        WaveFormat = file.WaveFormat;
    }
}
