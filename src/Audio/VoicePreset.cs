/*
 * Named voice settings: pitch and formant shifts in semitones, which MicPipeline.SetVoice adds to
 * any extra offsets, plus a NeedsEffects flag; All holds the eight built-in presets.
 */
namespace HappyRec.Audio;

public sealed record VoicePreset(string Name, float PitchSemitones, float FormantSemitones, bool NeedsEffects = false)
{
    public static readonly VoicePreset[] All =
    [
        new("Natural", 0f, 0f),
        new("Male", -4f, -3f),
        new("Female", 4.5f, 3.5f),
        new("Chipmunk", 9f, 7f),
        new("Robot", -2f, 0f, NeedsEffects: true),
        new("Anonymous", -5f, -4f, NeedsEffects: true),
        new("Cave", 0f, 0f, NeedsEffects: true),
        new("Radio", 0f, 0f, NeedsEffects: true),
    ];
}
