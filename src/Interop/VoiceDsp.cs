namespace HappyRec.Interop;

/// <summary>
/// The voice changer's DSP: a streaming STFT phase vocoder that moves pitch and formants
/// independently. Each frame's magnitude spectrum is split into a smooth spectral envelope (the
/// formants) and what is left of it (the harmonics); the harmonics move by the pitch ratio, the
/// envelope by the formant ratio, and the two are multiplied back together.
/// </summary>
public sealed class VoiceDsp : IDisposable
{
    private const int FrameSize = 1024;
    private const int Overlap = 4;
    private const int Hop = FrameSize / Overlap;
    private const int Bins = FrameSize / 2 + 1;

    private readonly float[] _window = new float[FrameSize];
    private readonly float[] _input = new float[FrameSize];
    private readonly float[] _accumulator = new float[FrameSize];
    private readonly float[] _ready = new float[Hop];
    private readonly double[] _re = new double[FrameSize];
    private readonly double[] _im = new double[FrameSize];
    private readonly double[] _magnitude = new double[Bins];
    private readonly double[] _frequency = new double[Bins];
    private readonly double[] _cepstrumRe = new double[FrameSize];
    private readonly double[] _cepstrumIm = new double[FrameSize];
    private readonly double[] _envelope = new double[Bins];
    private readonly double[] _shiftedMagnitude = new double[Bins];
    private readonly double[] _shiftedFrequency = new double[Bins];
    private readonly double[] _lastPhase = new double[Bins];
    private readonly double[] _phaseSum = new double[Bins];
    /// <summary>Cepstral cut-off: 2 ms, below the pitch period of a voice (under 500 Hz).</summary>
    private readonly int _lifter;
    private int _position;
    private double _pitchRatio = 1, _formantRatio = 1;

    public VoiceDsp(int sampleRate)
    {
        _lifter = sampleRate / 500;
        for (int i = 0; i < FrameSize; i++)
            _window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / FrameSize));
    }

    /// <summary>A sample comes out one frame after it goes in.</summary>
    public int LatencySamples => FrameSize;

    public void Set(float pitchSemitones, float formantSemitones)
    {
        _pitchRatio = Math.Pow(2, pitchSemitones / 12.0);
        _formantRatio = Math.Pow(2, formantSemitones / 12.0);
    }

    /// <summary>Processes a block of mono samples of any length; output is as long as input.</summary>
    public void Process(ReadOnlySpan<float> input, Span<float> output)
    {
        for (int i = 0; i < input.Length; i++)
        {
            output[i] = _ready[_position];
            _input[FrameSize - Hop + _position] = input[i];
            if (++_position == Hop)
            {
                ProcessFrame();
                _position = 0;
            }
        }
    }

    private void ProcessFrame()
    {
        for (int i = 0; i < FrameSize; i++)
        {
            _re[i] = _input[i] * _window[i];
            _im[i] = 0;
        }
        Fft(_re, _im, false);

        // Analysis: each bin's magnitude and its true frequency (in bins) from the phase advance.
        double expected = 2 * Math.PI * Hop / FrameSize;
        for (int k = 0; k < Bins; k++)
        {
            _magnitude[k] = Math.Sqrt(_re[k] * _re[k] + _im[k] * _im[k]);
            double phase = Math.Atan2(_im[k], _re[k]);
            double delta = phase - _lastPhase[k] - k * expected;
            _lastPhase[k] = phase;
            delta -= 2 * Math.PI * Math.Round(delta / (2 * Math.PI));
            _frequency[k] = k + delta * Overlap / (2 * Math.PI);
        }

        // The envelope: the cepstrum of the log magnitudes, cut below the shortest pitch period,
        // keeps the resonances and drops the harmonics.
        for (int k = 0; k < FrameSize; k++)
        {
            _cepstrumRe[k] = Math.Log(_magnitude[k < Bins ? k : FrameSize - k] + 1e-9);
            _cepstrumIm[k] = 0;
        }
        Fft(_cepstrumRe, _cepstrumIm, true);
        for (int q = 0; q < FrameSize; q++)
        {
            bool keep = q <= _lifter || q >= FrameSize - _lifter;
            _cepstrumRe[q] = keep ? _cepstrumRe[q] / FrameSize : 0;
            _cepstrumIm[q] = keep ? _cepstrumIm[q] / FrameSize : 0;
        }
        Fft(_cepstrumRe, _cepstrumIm, false);
        for (int k = 0; k < Bins; k++)
            _envelope[k] = Math.Exp(_cepstrumRe[k]);

        // The harmonics, flattened by the envelope, move by the pitch ratio.
        Array.Clear(_shiftedMagnitude);
        Array.Clear(_shiftedFrequency);
        for (int k = 0; k < Bins; k++)
        {
            int target = (int)Math.Round(k * _pitchRatio);
            if (target >= Bins) break;
            _shiftedMagnitude[target] += _magnitude[k] / _envelope[k];
            _shiftedFrequency[target] = _frequency[k] * _pitchRatio;
        }

        // The envelope moves by the formant ratio and shapes them again; synthesis accumulates
        // each bin's phase at its new frequency.
        for (int k = 0; k < Bins; k++)
        {
            double source = k / _formantRatio;
            int low = (int)source;
            double envelope = low >= Bins - 1 ? 0
                : _envelope[low] + (_envelope[low + 1] - _envelope[low]) * (source - low);
            double magnitude = _shiftedMagnitude[k] * envelope;
            _phaseSum[k] += 2 * Math.PI * _shiftedFrequency[k] / Overlap;
            _re[k] = magnitude * Math.Cos(_phaseSum[k]);
            _im[k] = magnitude * Math.Sin(_phaseSum[k]);
        }
        for (int k = Bins; k < FrameSize; k++)
        {
            _re[k] = _re[FrameSize - k];
            _im[k] = -_im[FrameSize - k];
        }
        Fft(_re, _im, true);

        // Overlap-add: Hann analysis and synthesis windows at a quarter-frame hop sum to 1.5.
        double scale = 1.0 / (FrameSize * 1.5);
        for (int i = 0; i < FrameSize; i++)
            _accumulator[i] += (float)(_re[i] * _window[i] * scale);

        Array.Copy(_accumulator, _ready, Hop);
        Array.Copy(_accumulator, Hop, _accumulator, 0, FrameSize - Hop);
        Array.Clear(_accumulator, FrameSize - Hop, Hop);
        Array.Copy(_input, Hop, _input, 0, FrameSize - Hop);
    }

    /// <summary>In-place radix-2 complex FFT; the inverse is left unscaled.</summary>
    private static void Fft(double[] re, double[] im, bool inverse)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (int length = 2; length <= n; length <<= 1)
        {
            double angle = (inverse ? 2 : -2) * Math.PI / length;
            double wRe = Math.Cos(angle), wIm = Math.Sin(angle);
            for (int start = 0; start < n; start += length)
            {
                double uRe = 1, uIm = 0;
                for (int k = 0; k < length / 2; k++)
                {
                    int a = start + k, b = a + length / 2;
                    double tRe = re[b] * uRe - im[b] * uIm, tIm = re[b] * uIm + im[b] * uRe;
                    re[b] = re[a] - tRe; im[b] = im[a] - tIm;
                    re[a] += tRe; im[a] += tIm;
                    (uRe, uIm) = (uRe * wRe - uIm * wIm, uRe * wIm + uIm * wRe);
                }
            }
        }
    }

    public void Dispose() { }
}
