/*
 * Runs a timed recording of the primary display, configured from command-line arguments, and saves
 * a status summary to LogPath. RunAsync optionally shows a logo or camera bubble window, builds a
 * ScreenRecorder over the microphone pipeline, records for the requested seconds, then stops and
 * reports the output file size. Status lines gather in memory and are written only in the finally
 * block, so a failure or early return still leaves a log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace HappyRec;

/// <summary>
/// Headless recorder used for regression testing.
/// Records the primary display with the voice filter on and writes a summary to
/// %TEMP%\happyrec-selftest.log.
/// </summary>
public static class SelfTest
{
    public const string Flag = "--selftest-overlay";
    /// <summary>
    /// Matches the flag exactly, anywhere among the arguments, including the executable path at
    /// index zero.
    /// </summary>
    public static bool Requested => Array.Exists(Environment.GetCommandLineArgs(), a => a == Flag);

    public static async Task RunAsync()
    {
        var log = new List<string>();
        void Say(string line) => log.Add(line);
        Camera.CameraCapture? camera = null;
        UI.BubbleWindow? window = null;
        Audio.MicPipeline? mic = null;
        Capture.ScreenRecorder? recorder = null;

        try
        {
            var args = Environment.GetCommandLineArgs();
            int idx = Array.IndexOf(args, Flag);
            // The argument after the flag sets the duration: "--selftest-overlay 10" records 10
            // seconds, while a missing or non-numeric next argument gives 4.
            int seconds = idx >= 0 && idx + 1 < args.Length && int.TryParse(args[idx + 1], out var s) ? s : 4;

            mic = new Audio.MicPipeline();

            bool wantBubble = Array.Exists(args, a => a == "--bubble");
            bool wantCard   = Array.Exists(args, a => a == "--card");
            int logoIndex = Array.IndexOf(args, "--logo");
            string? logoPath = logoIndex >= 0 && logoIndex + 1 < args.Length ? args[logoIndex + 1] : null;

            // A logo path wins over --bubble, so the camera is never started when --logo is given.
            if (logoPath != null)
            {
                window = new UI.BubbleWindow(null, logoPath);
                window.Configure(wantCard ? 390 : 259, !wantCard);
                window.PlaceAt(140, 780);
                window.Activate();
                Say("logo bubble shown: " + logoPath);
            }
            else if (wantBubble)
            {
                camera = new Camera.CameraCapture();
                // If the camera fails to start its error is logged and recording continues with no
                // bubble or camera.
                if (!await camera.StartAsync()) { Say("camera: " + camera.LastError); camera.Dispose(); camera = null; }
                else
                {
                    window = new UI.BubbleWindow(camera);
                    window.Configure(259, true);
                    window.PlaceAt(140, 780);
                    window.Activate();
                    Say("bubble window shown");
                }
            }

            recorder = new Capture.ScreenRecorder(mic)
            {
                IncludeSystemAudio = false,
                WatermarkText      = "Acme Corp - Q3 Demo",
                WatermarkCorner    = Capture.WatermarkCorner.BottomLeft,
                ShowBadge          = true,
                Camera             = camera,
                LogoPath           = logoPath,
                BubbleIsCircle     = !wantCard,
                BubbleCenterProvider = () => window?.NormalisedCentre(),
            };
            if (!recorder.TargetPrimaryDisplay()) { Say("FAIL: could not target the primary display"); return; }

            mic.SetVoice(Audio.VoicePreset.All[0], 0f, 0f, true);

            string path = Path.Combine(Path.GetTempPath(), "happyrec-overlay-test.mp4");
            Say($"recording {seconds}s to {path}");
            await recorder.StartAsync(path);
            await Task.Delay(seconds * 1000);
            await recorder.StopAsync();
            recorder.Dispose();
            mic.Dispose();

            if (camera != null) { await camera.StopAsync(); camera.Dispose(); }

            // If no file was written, reading Length throws and the catch records FAIL instead of
            // OK.
            var fi = new FileInfo(path);
            Say($"OK: {fi.Length:N0} bytes");
        }
        catch (Exception ex)
        {
            Say("FAIL: " + ex);
        }
        finally
        {
            // Failure to write the log is ignored so the cleanup below still runs.
            try { File.WriteAllLines(LogPath, log); } catch { }
            // Releases what an early return or an exception left running; a second Dispose after
            // the success path's does nothing.
            recorder?.Dispose();
            mic?.Dispose();
            camera?.Dispose();
        }
    }

    public static string LogPath { get; } = Path.Combine(Path.GetTempPath(), "happyrec-selftest.log");
}
