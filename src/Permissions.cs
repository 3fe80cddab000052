/*
 * Checks microphone or webcam access through AppCapability, asking the user only when Windows
 * reports a prompt is required, and folds the platform status into a PermissionResult;
 * OpenSettingsAsync opens the matching privacy settings page for a user who was denied.
 */
using System;
using System.Threading.Tasks;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace HappyRec;

public enum PermissionResult
{
    Allowed,
    DeniedForThisApp,
    DeniedForAllApps,
    Unknown
}

/// <summary>
/// Pre-flights microphone and camera permission *in the process that captures*.
/// </summary>
public static class Permissions
{
    public const string MicrophoneSettings = "ms-settings:privacy-microphone";
    public const string CameraSettings     = "ms-settings:privacy-webcam";

    public static Task<PermissionResult> EnsureMicrophoneAsync() => EnsureAsync("microphone");
    public static Task<PermissionResult> EnsureCameraAsync()     => EnsureAsync("webcam");

    private static async Task<PermissionResult> EnsureAsync(string capabilityName)
    {
        // Builds older than 10.0.18362 get Unknown without touching AppCapability, as does any
        // exception below.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362, 0)) return PermissionResult.Unknown;
        try
        {
            var cap = AppCapability.Create(capabilityName);
            var status = cap.CheckAccess();
            if (status == AppCapabilityAccessStatus.UserPromptRequired)
                status = await cap.RequestAccessAsync();

            // Any other status maps to DeniedForThisApp, so Unknown comes only from the version
            // check or an exception.
            return status switch
            {
                AppCapabilityAccessStatus.Allowed            => PermissionResult.Allowed,
                AppCapabilityAccessStatus.DeniedBySystem     => PermissionResult.DeniedForAllApps,
                AppCapabilityAccessStatus.DeniedByUser       => PermissionResult.DeniedForThisApp,
                _                                            => PermissionResult.DeniedForThisApp,
            };
        }
        catch { return PermissionResult.Unknown; }
    }

    public static async Task OpenSettingsAsync(bool camera)
    {
        // Launch failures are logged and swallowed, so callers never see an exception from here.
        try { await Windows.System.Launcher.LaunchUriAsync(new Uri(camera ? CameraSettings : MicrophoneSettings)); }
        catch (Exception ex) { App.Log(ex); }
    }
}
