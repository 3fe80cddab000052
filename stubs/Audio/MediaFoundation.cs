// Stand-in, for the tests only, for NAudio.Wasapi's Media Foundation AAC encoder, which needs
// Windows: the audio is handed to Debian's ffmpeg, which writes a real AAC .m4a.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.MediaFoundation;

public static class MediaFoundationApi
{
    public static void Startup() { }
}

public static class MediaFoundationEncoder
{
    public static void EncodeToAac(IWaveProvider inputProvider, string outputFile, int desiredBitRate = 192000)
    {
        var wav = Path.Combine(Path.GetTempPath(), $"happyrec-aac-{Guid.NewGuid():N}.wav");
        try
        {
            WaveFileWriter.CreateWaveFile(wav, inputProvider);
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
                ["-y", "-loglevel", "error", "-i", wav, "-c:a", "aac", "-b:a", desiredBitRate.ToString(), "-f", "mp4", outputFile])
            {
                RedirectStandardError = true,
            })!;
            var error = ffmpeg.StandardError.ReadToEnd();
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0)
                throw new InvalidOperationException($"AAC encoding failed ({ffmpeg.ExitCode}): {error}");
        }
        finally { File.Delete(wav); }
    }
}
