namespace HappyRec.Audio;

/// <summary>
/// Light automatic gain control. Measures short-term level and smoothly gains
/// the signal toward a target so a quiet mic reads at a healthy volume.
/// </summary>
public sealed class AutoGain
{
    /// <summary>Target RMS.</summary>
    public float TargetRms { get; set; } = 0.22f;
    /// <summary>
    /// Caps the boost at 128x so near-silence above NoiseFloor cannot be amplified without limit.
    /// </summary>
    public float MaxGain { get; set; } = 128f;
    /// <summary>Floor of 1 means the gain stage never attenuates.</summary>
    public float MinGain { get; set; } = 1f;
    /// <summary>
    /// Buffers with RMS at or below this leave the gain unchanged, so silence does not push it up.
    /// </summary>
    public float NoiseFloor { get; set; } = 0.0008f;
    /// <summary>Soft-limit threshold; samples above are compressed smoothly instead of hard-clipping.</summary>
    public float LimitThreshold { get; set; } = 0.9f;

    private float _gain = 1f;
    public float CurrentGain => _gain;

    public void Reset() => _gain = 1f;

    /// <summary>Applies gain in place, with a soft limiter on the output.</summary>
    public void Process(Span<float> buffer)
    {
        if (buffer.Length == 0) return;

        // RMS over the buffer.
        double sum = 0;
        for (int i = 0; i < buffer.Length; i++) sum += (double)buffer[i] * buffer[i];
        // Example: a buffer at RMS 0.011 gives a target gain of 0.22 / 0.011 = 20.
        float rms = (float)Math.Sqrt(sum / buffer.Length);

        if (rms > NoiseFloor)
        {
            // Gain that maps the measured level onto TargetRms,
            // clamped to MinGain / MaxGain.
            float target = Math.Clamp(TargetRms / rms, MinGain, MaxGain);
            // Asymmetric smoothing: attack quickly when the target gain drops
            // but release slowly when increasing, so pauses
            // don't cause pumping.
            float coeff = target < _gain ? 0.4f : 0.08f;
            // Starting at gain 1 with target 20, one buffer moves gain to 1 + 19 * 0.08 = 2.52.
            _gain += (target - _gain) * coeff;
        }

        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = Limit(buffer[i] * _gain);
    }

    /// <summary>Smooth soft-knee limiter: linear below threshold, asymptotic to ±1 above.</summary>
    private float Limit(float v)
    {
        float a = Math.Abs(v);
        if (a <= LimitThreshold) return v;
        // Compress the excess: maps [LimitThreshold, ∞) into [LimitThreshold, 1).
        float sign = v < 0 ? -1 : 1;
        float excess = a - LimitThreshold;
        float range = 1f - LimitThreshold;
        // Example with threshold 0.9: input 1.5 has excess 0.6 and maps to 0.9 + 0.1 * 0.6 / 0.7 ≈
        // 0.986.
        float compressed = LimitThreshold + range * (excess / (excess + range));
        return sign * Math.Min(compressed, 1f);
    }
}
