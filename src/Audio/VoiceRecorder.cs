using NAudio.MediaFoundation;
using NAudio.Wave;

namespace HappyRec.Audio;

/// <summary>
/// Records the live mic stream to disk. M4A output is produced with Media
/// Foundation AAC encoding; WAV output is raw 48k float.
/// </summary>
public sealed class VoiceRecorder : IDisposable
{
    public enum Format { M4a, Wav }

    private readonly MicPipeline _mic;
    private WaveFileWriter? _wavWriter;
    private string? _tempWavPath;
    private string? _finalPath;
    private Format _format;
    private bool _recording;
    private readonly object _lock = new();

    public VoiceRecorder(MicPipeline mic)
    {
        _mic = mic;
    }

    public void Start(string outputPath, Format format)
    {
        if (_recording) return;
        _format = format;
        _finalPath = outputPath;

        // WAV writes straight to the destination; M4A first writes a temporary WAV that is encoded
        // when recording stops.
        _tempWavPath = format == Format.Wav
            ? outputPath
            : Path.Combine(Path.GetTempPath(), $"happyrec-{Guid.NewGuid():N}.wav");

        // Matches the mic pipeline's mono 48 kHz float output, so frames are written without
        // conversion.
        _wavWriter = new WaveFileWriter(_tempWavPath, WaveFormat.CreateIeeeFloatWaveFormat(MicPipeline.SampleRate, 1));
        _mic.FramesAvailable += OnFrames;
        _recording = true;
    }

    public string? Stop()
    {
        if (!_recording) return null;
        _recording = false;
        // Unsubscribed, and the writer disposed under the lock, so a frame callback already
        // running finishes its write first and no late frame writes to a closed file.
        _mic.FramesAvailable -= OnFrames;

        lock (_lock)
        {
            _wavWriter?.Dispose();
            _wavWriter = null;
        }

        if (_format == Format.M4a && _tempWavPath is not null && _finalPath is not null)
        {
            MediaFoundationApi.Startup();
            using (var reader = new WaveFileReader(_tempWavPath))
            {
                // Encodes AAC at 128 kbps. If encoding throws, the temporary WAV is not deleted.
                MediaFoundationEncoder.EncodeToAac(reader, _finalPath, 128_000);
            }
            File.Delete(_tempWavPath);
        }
        return _finalPath;
    }

    private void OnFrames(ReadOnlyMemory<float> frames)
    {
        // Copied because the span points at the mic's reused buffer.
        lock (_lock) _wavWriter?.WriteSamples(frames.Span.ToArray(), 0, frames.Length);
    }

    public void Dispose() => Stop();
}
