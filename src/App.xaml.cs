using Microsoft.UI.Xaml;

namespace HappyRec;

/// <summary>
/// Starts the headless self-test when asked for on the command line, else the main window.
/// </summary>
public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (SelfTest.Requested)
        {
            await SelfTest.RunAsync();
            Exit();
            return;
        }
        _window = new MainWindow();
        _window.Activate();
    }

    private static readonly object LogLock = new();

    /// <summary>Appends the exception to %LOCALAPPDATA%\HappyRec\happyrec.log; never throws.</summary>
    public static void Log(Exception ex)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HappyRec");
            Directory.CreateDirectory(folder);
            lock (LogLock)
                File.AppendAllText(Path.Combine(folder, "happyrec.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
