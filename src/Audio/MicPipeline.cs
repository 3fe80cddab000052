/*
 * Captures mono 48 kHz float audio from the default microphone through WASAPI and runs each buffer
 * through a fixed chain: an optional pitch/formant shift, then automatic or fixed gain, then peak
 * metering. SetVoice may run on another thread, but it changes the shift settings under the same
 * lock the capture callback holds while shifting. That way a buffer is never processed with
 * half-applied settings. Dispose unhooks the callback before releasing the device and the DSP.
 */
using HappyRec.Interop;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace HappyRec.Audio;

/// <summary>
/// Captures the microphone through WASAPI, applies voice DSP and explicit
/// gain in 32-bit float, and hands frames to a registered consumer.
/// </summary>
public sealed class MicPipeline : IDisposable
{
    public const int SampleRate = 48000;

    private readonly WasapiCapture _capture;
    private readonly VoiceDsp _dsp;
    private float _pitch;
    private float _formant;
    private bool _enabled;
    private readonly AutoGain _agc = new();

    public event Action<ReadOnlyMemory<float>>? FramesAvailable;
    public event Action<float>? LevelChanged;

    private readonly object _lock = new();
    /// <summary>
    /// Both work buffers start at 4096 samples and are replaced together when a callback delivers
    /// more, so they only grow and always match in length.
    /// </summary>
    private float[] _monoBuffer = new float[4096];
    private float[] _processed = new float[4096];

    public bool AutoLevel { get; set; } = true;
    public float Gain { get; set; } = 4f;

    public MicPipeline()
    {
        _dsp = new VoiceDsp(SampleRate);
        _capture = new WasapiCapture
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1),
        };
        _capture.DataAvailable += OnDataAvailable;
    }

    public int LatencySamples => _dsp.LatencySamples;

    /// <summary>Current gain applied to the signal (AGC reading when auto-level is on).</summary>
    public float CurrentGain => AutoLevel ? _agc.CurrentGain : Gain;

    public void Start() => _capture.StartRecording();

    public void Stop() => _capture.StopRecording();

    public void SetVoice(VoicePreset preset, float extraPitch = 0f, float extraFormant = 0f, bool enabled = true)
    {
        lock (_lock)
        {
            _enabled = enabled;
            _pitch = preset.PitchSemitones + extraPitch;
            _formant = preset.FormantSemitones + extraFormant;
            _dsp.Set(_pitch, _formant);
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // The capture format is mono float, so there is one sample per four bytes; a 1920-byte
        // callback yields 480 samples, 10 ms at 48 kHz.
        int frameCount = e.BytesRecorded / sizeof(float);
        if (frameCount == 0) return;

        if (_monoBuffer.Length < frameCount)
        {
            _monoBuffer = new float[frameCount];
            _processed = new float[frameCount];
        }

        // BlockCopy moves raw float bits; Buffer.BlockCopy on byte[] does not
        // decode, it copies onto the float[] directly.
        Buffer.BlockCopy(e.Buffer, 0, _monoBuffer, 0, e.BytesRecorded);

        lock (_lock)
        {
            // The shifter is skipped when voice is off or both shifts are zero; copying instead
            // means the later steps always read _processed.
            if (_enabled && (_pitch != 0f || _formant != 0f))
            {
                _dsp.Process(_monoBuffer.AsSpan(0, frameCount), _processed.AsSpan(0, frameCount));
            }
            else
            {
                Array.Copy(_monoBuffer, _processed, frameCount);
            }
        }

        var view = _processed.AsSpan(0, frameCount);
        // Auto-level uses the AGC with its soft limiter, while fixed gain hard-clamps instead. For
        // example, Gain 4 turns 0.3 into 1.2, which is clamped to 1.0; a gain of exactly 1 leaves
        // samples untouched.
        if (AutoLevel)
            _agc.Process(view);
        else if (Gain != 1f)
            for (int i = 0; i < frameCount; i++) view[i] = Math.Clamp(view[i] * Gain, -1f, 1f);

        float peak = 0f;
        for (int i = 0; i < frameCount; i++)
        {
            peak = Math.Max(peak, Math.Abs(view[i]));
        }
        LevelChanged?.Invoke(peak);
        // The memory views _processed, which the next callback overwrites, so a consumer that
        // keeps frames must copy them.
        FramesAvailable?.Invoke(_processed.AsMemory(0, frameCount));
    }

    public void Dispose()
    {
        _capture.DataAvailable -= OnDataAvailable;
        _capture.Dispose();
        _dsp.Dispose();
    }
}
