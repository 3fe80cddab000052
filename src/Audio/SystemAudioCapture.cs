/*
 * Taps the render device's output through WASAPI loopback and turns each captured buffer into mono
 * 48 kHz float frames. Each callback decodes the device format into _scratch, averages channels
 * into _mono, and linearly resamples into _resampled when the device rate differs. It then applies
 * Gain and raises FramesAvailable with a fresh array. The three buffers grow on demand and are
 * reused across callbacks.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace HappyRec.Audio;

/// <summary>
/// Captures system audio via WASAPI loopback (the render endpoint's output),
/// mixed to mono and resampled to the app's 48kHz capture rate.
/// </summary>
public sealed class SystemAudioCapture : IDisposable
{
    private readonly WasapiLoopbackCapture _capture;
    public const int TargetSampleRate = 48000;

    public event Action<ReadOnlyMemory<float>>? FramesAvailable;
    public float Gain { get; set; } = 1f;
    private float[] _scratch = new float[8192];

    public SystemAudioCapture()
    {
        _capture = new WasapiLoopbackCapture();
        _capture.DataAvailable += OnDataAvailable;
    }

    public WaveFormat Format => _capture.WaveFormat;
    public int SampleRate => _capture.WaveFormat.SampleRate;
    public int Channels => _capture.WaveFormat.Channels;

    public void Start() => _capture.StartRecording();
    public void Stop() => _capture.StopRecording();

    private float[] _mono = new float[8192];
    private float[] _resampled = new float[8192];

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        var src = _capture.WaveFormat;
        int sampleCount;

        // Only 32-bit float and 16-bit samples are decoded; any other format returns without
        // raising the event. 16-bit values are divided by 32768 to land in [-1, 1).
        if (src.Encoding == WaveFormatEncoding.IeeeFloat && src.BitsPerSample == 32)
        {
            sampleCount = e.BytesRecorded / sizeof(float);
            EnsureScratch(sampleCount);
            Buffer.BlockCopy(e.Buffer, 0, _scratch, 0, e.BytesRecorded);
        }
        else if (src.BitsPerSample == 16)
        {
            sampleCount = e.BytesRecorded / 2;
            EnsureScratch(sampleCount);
            for (int i = 0; i < sampleCount; i++)
                _scratch[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
        }
        else return;

        if (sampleCount == 0) return;

        // Mix down to mono by averaging channels.
        int channels = src.Channels;
        // Integer division drops a trailing partial frame; with 2 channels and 7 samples, 3 frames
        // are mixed.
        int frameCount = sampleCount / channels;
        if (frameCount == 0) return;
        if (_mono.Length < frameCount) _mono = new float[frameCount];
        for (int f = 0; f < frameCount; f++)
        {
            float sum = 0;
            int baseIdx = f * channels;
            for (int c = 0; c < channels; c++) sum += _scratch[baseIdx + c];
            _mono[f] = sum / channels;
        }

        Span<float> outSpan = _mono.AsSpan(0, frameCount);
        int outLength = frameCount;

        // Resample to target rate if needed (linear interpolation).
        if (src.SampleRate != TargetSampleRate)
        {
            // For example, 441 frames at 44100 Hz give a ratio of about 1.088 and about 480 output
            // samples. Output 1 reads source position ≈ 0.919, blending frames 0 and 1 with
            // weights 0.081 and 0.919.
            double ratio = (double)TargetSampleRate / src.SampleRate;
            outLength = (int)(frameCount * ratio);
            if (_resampled.Length < outLength) _resampled = new float[outLength];
            for (int i = 0; i < outLength; i++)
            {
                double srcIdx = i / ratio;
                int idx = (int)srcIdx;
                // Clamping next keeps the last output samples from reading past frameCount - 1;
                // each buffer is resampled on its own with no state carried between callbacks.
                int next = Math.Min(idx + 1, frameCount - 1);
                float frac = (float)(srcIdx - idx);
                _resampled[i] = outSpan[idx] * (1f - frac) + outSpan[next] * frac;
            }
            outSpan = _resampled.AsSpan(0, outLength);
        }

        float gain = Gain;
        if (gain != 1f)
            for (int i = 0; i < outLength; i++) outSpan[i] *= gain;

        // ToArray gives each event its own copy, so handlers may keep the frames after the next
        // callback reuses the buffers.
        FramesAvailable?.Invoke(outSpan.ToArray().AsMemory(0, outLength));
    }

    private void EnsureScratch(int count)
    {
        if (_scratch.Length < count) _scratch = new float[count];
    }

    public void Dispose()
    {
        _capture.DataAvailable -= OnDataAvailable;
        _capture.Dispose();
    }
}
