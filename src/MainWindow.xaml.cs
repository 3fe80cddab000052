/*
 * Main window of a screen and voice recorder. It ties the XAML controls to one shared microphone
 * pipeline, to a screen recorder or a voice recorder, to an optional always-on-top bubble showing
 * the camera or a chosen image, and to a list of recent recordings. The Record button does three
 * jobs: it stops a running recording, cancels a running countdown, or starts one. A countdown runs
 * on a timer and completes a TaskCompletionSource that the click awaits; StartAsync then checks
 * permissions, builds exactly one recorder, shows the bubble if asked and starts the elapsed
 * timer, and StopAsync or SafeResetAsync tears it all down. Paired toggle buttons are kept to
 * exactly one checked by re-entrancy flags, and the bubble's centre is kept as a screen fraction
 * in a small text file, loaded at startup and used when the bubble is first placed.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Media.MediaProperties;
using Windows.Storage.Pickers;
using Windows.System;
using HappyRec.Audio;
using HappyRec.Camera;
using HappyRec.Capture;
using HappyRec.UI;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace HappyRec;

/// <summary>
/// HappyRec: record your screen together with your microphone, or record your
/// voice alone, optionally changing it and saving to a file.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Win32 flag for MonitorFromWindow: when the window lies on no monitor, the primary monitor is
    /// returned instead of null.
    /// </summary>
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    /// <summary>
    /// About links are built by appending page names to this base, so it must end with a slash.
    /// </summary>
    private const string SiteBase = "https://site.example/";

    /// <summary>
    /// GetDpiForWindow gives the window's DPI, where 96 means 100% scaling; it returns 0 for an
    /// invalid handle, which ResizeToDips treats as 100%.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static partial uint GetDpiForWindow(nint hwnd);

    [LibraryImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static partial nint MonitorFromWindow(nint hwnd, uint flags);

    /// <summary>
    /// The caller must set MONITORINFO.cbSize before this call; the Win32 BOOL result is marshalled
    /// to a bool.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// Called with index 0 and 1 to read the primary monitor's width and height in physical pixels.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static partial int GetSystemMetrics(int nIndex);

    // The microphone, with its meter and voice changer, shared by both recording modes.
    private readonly MicPipeline _mic = new();

    /// <summary>
    /// Five ticks a second keep the seconds display close to real time; each tick recomputes from
    /// _startedAt, so late or missed ticks never build up an error.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Each tick takes one second off _countdownRemaining.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Built once by BuildDotPulse, begun while recording and stopped when idle.
    /// </summary>
    private Storyboard? _dotPulse;

    // Exactly one of these is non-null between a Record and a Stop.
    private ScreenRecorder? _screenRecorder;
    private VoiceRecorder? _voiceRecorder;

    /// <summary>
    /// Set when a recording actually starts; UpdateElapsed subtracts it from the current time.
    /// </summary>
    private DateTime _startedAt;
    /// <summary>
    /// Seconds still to show in the countdown overlay; decremented by OnCountdownTick.
    /// </summary>
    private int _countdownRemaining;
    /// <summary>
    /// True from a successful StartAsync until StopAsync or SafeResetAsync; it decides whether a
    /// Record click means stop.
    /// </summary>
    private bool _recording;
    /// <summary>
    /// Completed with true when the countdown reaches zero and with false when a second click
    /// cancels it; OnRecordClicked awaits its task.
    /// </summary>
    private TaskCompletionSource<bool>? _countdownDone;

    // The camera is created on demand and shared between preview and recordings.
    private CameraCapture? _camera;

    // The separate always-on-top bubble window, live whenever the bubble is showing.
    private BubbleWindow? _bubbleWindow;

    // The image chosen with "Upload image…". Read by the bubble and the screen recorder.
    private string? _logoPath;

    // Suppresses re-entrant events while switching the segmented mode toggle.
    private bool _updatingMode, _updatingFormat;

    /// <summary>
    /// Same re-entrancy guard as _updatingMode, for the camera/logo source pair.
    /// </summary>
    private bool _updatingSource;

    // The bubble's last position, as a fraction of the screen, so it reopens where
    // the user left it.
    private Vector2? _lastBubbleCentre;

    // Whether the bubble has been placed since it opened; only the first placing moves it.
    private bool _bubblePlaced;
    /// <summary>
    /// Same re-entrancy guard, for the circle/card shape pair.
    /// </summary>
    private bool _updatingShape;

    /// <summary>
    /// Handlers below null-check the named controls they touch, so they tolerate being raised while
    /// the page is still being set up here.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Content draws into the title bar area, and TitleBarHost becomes the region the user
        // drags the window by.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarHost);
        SetWindowIcon();

        // The window is a fixed 1040x760, but that's device independent, so on a
        // display scaled to 150% on a 13-inch laptop it spills off the bottom.
        // Scale it to the device, and never let it overflow the screen.
        ResizeToDips(1040, 760);

        // Populate pickers.
        foreach (var preset in VoicePreset.All)
            PresetBox.Items.Add(preset.Name);
        // Selecting index 0 raises OnPresetChanged, so the first preset reaches the mic through
        // ApplyVoice.
        PresetBox.SelectedIndex = 0;

        // Entries follow the Qualities table's order, so a box index maps straight back to a table
        // row; index 1 is the 1080p row.
        foreach (var (label, _, _) in Qualities)
            QualityBox.Items.Add(label);
        QualityBox.SelectedIndex = 1;                   // 1080p

        FpsBox.Items.Add("30 fps");
        FpsBox.Items.Add("60 fps");
        // ApplyQuality treats index 1 as 60 fps and every other index as 30 fps, so the order of
        // these two entries matters.
        FpsBox.SelectedIndex = 0;

        foreach (var (label, _) in WatermarkCorners)
            CornerBox.Items.Add(label);
        // Index 1 is "Bottom Left" in the WatermarkCorners table.
        CornerBox.SelectedIndex = 1;

        CircleButton.IsChecked = true;                  // circle is the default
        CameraSourceButton.IsChecked = true;            // the camera is the default source
        // Loaded before any bubble can open, so the first placement can use the saved centre.
        LoadBubblePosition();
        SetUpAboutLinks();
        UpdateBubbleLabels();

        // The table 0, 3, 5 gives "No countdown", "Countdown: 3 s" and "Countdown: 5 s";
        // OnRecordClicked maps the selected index back into Countdowns.
        foreach (var seconds in Countdowns)
            CountdownBox.Items.Add(seconds == 0 ? "No countdown" : $"Countdown: {seconds} s");
        CountdownBox.SelectedIndex = 0;

        // Setting IsChecked raises the Checked handlers, so OnModeChanged and the other pair
        // handlers lay out the rows for these defaults.
        ScreenModeButton.IsChecked = true;              // screen recording is the default
        AutoLevelSwitch.IsChecked = true;               // auto level is on, as in MicPipeline
        VoiceChangerSwitch.IsChecked = true;            // the voice changer is on
        M4aButton.IsChecked = true;                     // compressed by default

        // The level is handed to the dispatcher queue so the meter control is only updated on the
        // UI thread.
        _mic.LevelChanged += level =>
            DispatcherQueue.TryEnqueue(() => LevelMeter.Level = level);
        _elapsedTimer.Tick += (_, _) => UpdateElapsed();
        _countdownTimer.Tick += OnCountdownTick;
        BuildDotPulse();
        UpdateVoiceLabels();
        // Pushes the slider's starting value to the mic and writes the dB label before any slider
        // event.
        ApplyGain();
        // Reading RecordingsFolder creates the folder if needed, so the list can load on first
        // run.
        RefreshRecordings();

        // Start with the bubble on when asked for on the command line.
        if (Environment.GetCommandLineArgs().Any(a => a == "--bubble"))
            BubbleSwitch.IsChecked = true;
    }

    private void SetWindowIcon()
    {
        // A missing icon file is skipped silently, and any failure is only logged, so the window
        // still opens.
        try
        {
            // Unpackaged, the taskbar reads the window icon rather than the executable's.
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "HappyRec.ico");
            if (File.Exists(icon)) AppWindow.SetIcon(icon);
        }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>
    /// Resize to a device-independent size, scaled by the display's DPI, clamped
    /// to the monitor's work area and centred on it.
    /// </summary>
    private void ResizeToDips(int width, int height)
    {
        // The HWND is needed for the Win32 DPI and monitor calls below.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var dpi = GetDpiForWindow(hwnd);
        // Example: at 144 DPI the scale is 1.5, so 1040x760 becomes 1560x1140 physical pixels.
        var scale = dpi == 0 ? 1.0 : dpi / 96.0;
        int w = (int)Math.Round(width * scale);
        int h = (int)Math.Round(height * scale);

        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTOPRIMARY);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (GetMonitorInfo(monitor, ref info))
        {
            int workW = info.rcWork.Right - info.rcWork.Left;
            int workH = info.rcWork.Bottom - info.rcWork.Top;
            // Capped to 92% of the work area: with a 1920x1032 work area the height cap is 949, so
            // 1140 shrinks to 949, while a 1560 width stays under its cap of 1766.
            w = Math.Min(w, (int)(workW * 0.92));
            h = Math.Min(h, (int)(workH * 0.92));
            AppWindow.Resize(new SizeInt32(w, h));
            // Centred in the work area: (1920 - 1560) / 2 = 180 from its left edge and (1032 -
            // 949) / 2 = 41 from its top.
            AppWindow.Move(new PointInt32(
                info.rcWork.Left + (workW - w) / 2,
                info.rcWork.Top + (workH - h) / 2));
        }
        else
        {
            // Without monitor information only the scaled size is applied, and the position is
            // left as it was.
            AppWindow.Resize(new SizeInt32(w, h));
        }
    }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected; the Max makes that fall back to the first
    /// preset.
    /// </summary>
    private VoicePreset SelectedPreset =>
        VoicePreset.All[Math.Max(0, PresetBox.SelectedIndex)];

    private bool ScreenMode => ScreenModeButton.IsChecked == true;

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Both mode buttons share this handler; while the flag is set, the Checked and Unchecked
        // events raised by the two assignments below are ignored.
        if (_updatingMode) return;
        _updatingMode = true;
        // Any sender other than ScreenModeButton counts as voice mode.
        bool screen = sender == ScreenModeButton;
        ScreenModeButton.IsChecked = screen;
        VoiceModeButton.IsChecked = !screen;
        _updatingMode = false;

        // Screen mode shows quality, system audio, watermark and bubble settings; voice mode shows
        // only the file format row.
        QualityRow.Visibility = screen ? Visibility.Visible : Visibility.Collapsed;
        VoiceFormatRow.Visibility = screen ? Visibility.Collapsed : Visibility.Visible;
        SystemAudioRow.Visibility = screen ? Visibility.Visible : Visibility.Collapsed;
        WatermarkSection.Visibility = screen ? Visibility.Visible : Visibility.Collapsed;
        BubbleSection.Visibility = screen ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnModeUnchecked(object sender, RoutedEventArgs e)
    {
        // Clicking the already-checked button unchecks it; checking it again keeps one mode
        // selected, and the resulting Checked event just reapplies the same mode.
        if (_updatingMode) return;
        ((ToggleButton)sender).IsChecked = true;       // never let both go off
    }

    private void OnFormatChanged(object sender, RoutedEventArgs e)
    {
        // Same one-of-two pattern as the mode pair; StartAsync reads WavButton to choose the
        // format.
        if (_updatingFormat) return;
        _updatingFormat = true;
        bool m4a = sender == M4aButton;
        M4aButton.IsChecked = m4a;
        WavButton.IsChecked = !m4a;
        _updatingFormat = false;
    }

    private void OnFormatUnchecked(object sender, RoutedEventArgs e)
    {
        if (_updatingFormat) return;
        ((ToggleButton)sender).IsChecked = true;       // never let both go off
    }

    private void OnQualityChanged(object sender, SelectionChangedEventArgs e)
    {
        // With no screen recorder, as during construction, the choice is only read when a
        // recording starts.
        if (_screenRecorder == null) return;
        ApplyQuality(_screenRecorder);
    }

    private void ApplyQuality(ScreenRecorder recorder)
    {
        // A row holds the label, the encoding quality and the bitrate value; for example, index 2
        // gives Uhd2160p with 60,000,000.
        var (_, quality, bitrate) = Qualities[Math.Max(0, QualityBox.SelectedIndex)];
        recorder.Quality = quality;
        recorder.Bitrate = bitrate;
        recorder.FramesPerSecond = FpsBox.SelectedIndex == 1 ? 60 : 30;
    }

    /// <summary>
    /// The null-conditional keeps this false, meaning camera mode, if it is read before the button
    /// exists.
    /// </summary>
    private bool LogoMode => LogoSourceButton?.IsChecked == true;

    /// <summary>Show or hide the picture bubble's size and shape controls.</summary>
    private void OnBubbleToggled(object sender, RoutedEventArgs e)
    {
        // Null when raised before the options panel has been created.
        if (BubbleOptions == null) return;
        BubbleOptions.Visibility = BubbleSwitch.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Exactly one of the camera and the logo is the bubble's source, so the two
    /// toggles read as one control rather than two checkboxes.
    /// </summary>
    private void OnSourceChanged(object sender, RoutedEventArgs e)
    {
        // Besides re-entrancy, it also returns while either button is still null during page
        // setup.
        if (_updatingSource || CameraSourceButton == null || LogoSourceButton == null) return;
        _updatingSource = true;
        bool camera = sender == CameraSourceButton;
        CameraSourceButton.IsChecked = camera;
        LogoSourceButton.IsChecked = !camera;
        _updatingSource = false;
        // Logo mode shows the upload row; camera mode shows the zoom row instead.
        LogoRow.Visibility = camera ? Visibility.Collapsed : Visibility.Visible;
        ZoomRow.Visibility = camera ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSourceUnchecked(object sender, RoutedEventArgs e)
    {
        // Re-checks a button the user tried to turn off, so one source stays selected.
        if (_updatingSource) return;
        ((ToggleButton)sender).IsChecked = true;       // never let both go off
    }

    /// <summary>Let the user choose the image the bubble shows in logo mode.</summary>
    private async void OnUploadLogo(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only these image extensions are offered in the picker.
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
            foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" })
                picker.FileTypeFilter.Add(type);
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // A desktop WinUI window has to hand its HWND to the picker, which otherwise has no
            // owner window and fails to open.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            // Null means the user cancelled, so any image chosen before is kept.
            if (file == null) return;
            // Only the path is stored; ShowBubbleAsync checks again that the file still exists
            // before using it.
            _logoPath = file.Path;
            LogoPathText.Text = file.Name;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Show the bubble, creating it - and, for the camera source, the camera - on
    /// first use. Returns false if it couldn't be shown.
    /// </summary>
    private async Task<bool> ShowBubbleAsync()
    {
        try
        {
            if (LogoMode)
            {
                // Checked on every show, because the file may have been moved or deleted since it
                // was picked.
                if (string.IsNullOrWhiteSpace(_logoPath) || !File.Exists(_logoPath))
                {
                    ShowError("Choose a logo image first (Upload image…).");
                    return false;
                }
                // The ??= keeps any bubble window that already exists, whichever source it was
                // made with.
                _bubbleWindow ??= NewBubbleWindow(
                    new BubbleWindow(null, _logoPath));
            }
            else
            {
                // The camera is created only once per bubble session: permission first, then
                // start; a camera that fails to start is disposed and not kept, so the next
                // attempt starts from scratch.
                if (_camera == null)
                {
                    if (!await EnsureCameraAsync()) return false;
                    var camera = new CameraCapture();
                    if (!await camera.StartAsync())
                    {
                        ShowError(camera.LastError ?? "The camera could not be started.");
                        camera.Dispose();
                        return false;
                    }
                    _camera = camera;
                }
                _bubbleWindow ??= NewBubbleWindow(new BubbleWindow(_camera));
            }

            // Size, shape and first placement are set before Activate, so the window first appears
            // as configured.
            ApplyBubbleShape();
            // Both branches above either assign _bubbleWindow or return, so it is non-null here.
            _bubbleWindow!.Activate();
            return true;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            ShowError(ex.Message);
            return false;
        }
    }

    private BubbleWindow NewBubbleWindow(BubbleWindow window)
    {
        // Closing the bubble from its own window goes through HideBubble, which also turns the
        // switch off; the same instance is returned so it can sit inside ??=.
        window.CloseRequested += (_, _) => HideBubble();
        return window;
    }

    /// <summary>Close the bubble at the user's request and take it out of the recording.</summary>
    private void HideBubble()
    {
        // The bubble is taken out of a running recording before CloseBubble disposes the camera
        // that recorder was given.
        _screenRecorder?.DisableBubble();
        CloseBubble();
        if (BubbleSwitch != null) BubbleSwitch.IsChecked = false;
    }

    /// <summary>Bring the preview in line with new bubble settings.</summary>
    private void ApplyBubbleShape()
    {
        // Does nothing while no bubble is open; the settings take effect when it next opens.
        if (_bubbleWindow == null) return;

        var screenHeight = GetPrimaryMonitorHeight();
        // Height is a percentage of the primary monitor's physical height, with a floor of 120
        // pixels: on a 1080-pixel screen 20% gives 216, while 5% gives 54, which becomes 120.
        var height = Math.Max(120, (int)(screenHeight * (BubbleSizeSlider.Value / 100.0)));
        var circle = CircleButton.IsChecked == true;

        _bubbleWindow.Zoom = (float)BubbleZoomSlider.Value;
        // Only the first call after a bubble opens moves it; later size or shape changes leave it
        // where the user dragged it.
        bool placeForFirstTime = !_bubblePlaced;
        _bubbleWindow.Configure(height, circle);

        if (placeForFirstTime)
        {
            // The last position, or the default near the bottom left.
            var centre = _lastBubbleCentre ?? DefaultBubbleCentre;
            // A card is 1.5 times as wide as it is tall: height 216 gives width 324, while a
            // circle is 216 square.
            var width = circle ? height : (int)(height * 1.5);
            var physicalScreenWidth = GetPrimaryMonitorWidth();
            // The stored centre is a fraction of the screen; subtracting half the size gives the
            // top-left. Example: the default centre (0.14, 0.84) on 1920x1080 with a 216 circle
            // gives 268 - 108 = 160 and 907 - 108 = 799.
            _bubbleWindow.PlaceAt(
                (int)(centre.X * physicalScreenWidth) - width / 2,
                (int)(centre.Y * screenHeight) - height / 2);
            _bubblePlaced = true;
        }
    }

    private static string BubblePosPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HappyRec", "bubble-pos.txt");

    /// <summary>Remember where the bubble is, so it reopens there next time.</summary>
    private void RememberBubblePosition()
    {
        // Null when no bubble is open; the last remembered value is then kept as it is.
        var centre = _bubbleWindow?.NormalisedCentre();
        if (centre == null) return;
        _lastBubbleCentre = centre;
        try
        {
            var path = BubblePosPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The invariant culture writes a dot as the decimal point, so the comma between the
            // two numbers stays unambiguous, as in "0.14,0.84", whatever the user's locale.
            File.WriteAllText(path,
                $"{centre.Value.X.ToString(CultureInfo.InvariantCulture)}," +
                $"{centre.Value.Y.ToString(CultureInfo.InvariantCulture)}");
        }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>Restore the last position, so the bubble reopens where it closed.</summary>
    private void LoadBubblePosition()
    {
        // Anything other than exactly two parseable numbers is ignored, leaving the default
        // centre; each value is clamped to 0..1, so an edited file cannot put the centre off
        // screen.
        try
        {
            if (!File.Exists(BubblePosPath)) return;
            var parts = File.ReadAllText(BubblePosPath).Split(',');
            if (parts.Length == 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                _lastBubbleCentre = new Vector2(
                    Math.Clamp(x, 0f, 1f), Math.Clamp(y, 0f, 1f));
        }
        catch (Exception ex) { App.Log(ex); }
    }

    private void CloseBubble()
    {
        // The position is read while the window still exists, before it is closed.
        RememberBubblePosition();
        _bubbleWindow?.Close();
        _bubbleWindow = null;
        // Reset so the next bubble is placed again from the remembered centre.
        _bubblePlaced = false;
        // The camera belongs to the bubble session, so the next bubble asks for permission and
        // starts a fresh camera.
        _camera?.Dispose();
        _camera = null;
    }

    private static int GetPrimaryMonitorWidth() => GetSystemMetrics(0);

    private static int GetPrimaryMonitorHeight() => GetSystemMetrics(1);

    private void OnShapeChanged(object sender, RoutedEventArgs e)
    {
        // Same one-of-two pattern; afterwards an open bubble is reconfigured with the new shape.
        if (_updatingShape || CircleButton == null || CardButton == null) return;
        _updatingShape = true;
        bool circle = sender == CircleButton;
        CircleButton.IsChecked = circle;
        CardButton.IsChecked = !circle;
        _updatingShape = false;
        ApplyBubbleShape();
    }

    private void OnShapeUnchecked(object sender, RoutedEventArgs e)
    {
        if (_updatingShape) return;
        ((ToggleButton)sender).IsChecked = true;       // exactly one shape at a time
    }

    private void OnBubbleSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Both bubble sliders share this handler: labels first, then the live bubble.
        UpdateBubbleLabels();
        ApplyBubbleShape();
    }

    private void UpdateBubbleLabels()
    {
        if (BubbleSizeValue == null || BubbleZoomValue == null) return;
        // Size shows as a whole percentage, such as "20%", and zoom with one decimal, such as
        // "1.5x".
        BubbleSizeValue.Text = $"{BubbleSizeSlider.Value:0}%";
        BubbleZoomValue.Text = $"{BubbleZoomSlider.Value:0.0}x";
    }

    /// <summary>Show or hide the watermark controls.</summary>
    private void OnWatermarkToggled(object sender, RoutedEventArgs e)
    {
        if (WatermarkOptions == null) return;
        WatermarkOptions.Visibility = WatermarkSwitch.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Show or hide the manual level when auto level changes.</summary>
    private void OnAutoLevelToggled(object sender, RoutedEventArgs e)
    {
        // Null while the page is still being set up; the auto flag goes to the mic, and the manual
        // slider is shown only when auto level is off.
        if (ManualGainRow == null) return;
        bool auto = AutoLevelSwitch.IsChecked == true;
        _mic.AutoLevel = auto;
        ManualGainRow.Visibility = auto ? Visibility.Collapsed : Visibility.Visible;
        MeterHint.Text = auto
            ? "Auto level is on - a quiet mic is boosted automatically."
            : "Set the boost by hand.";
        ApplyGain();
    }

    private void OnGainSliderChanged(object sender, RangeBaseValueChangedEventArgs e) => ApplyGain();

    private void ApplyGain()
    {
        // The slider value is a linear gain factor, and the label shows 20·log10 of it: 2.0 shows
        // "+6 dB", 1.0 shows "0 dB" and 0.5 shows "-6 dB". The 0.01 floor keeps a zero value from
        // taking the log of zero, so it shows "-40 dB".
        if (GainSlider == null || GainValue == null) return;
        _mic.Gain = (float)GainSlider.Value;
        GainValue.Text = $"{20 * Math.Log10(Math.Max(GainSlider.Value, 0.01)):+0;-0;0} dB";
    }

    private void OnPresetChanged(object sender, SelectionChangedEventArgs e) => ApplyVoice();

    private void OnVoiceSliderChanged(object sender, RangeBaseValueChangedEventArgs e) => ApplyVoice();

    private void OnVoiceToggled(object sender, RoutedEventArgs e)
    {
        // The options are dimmed and made unclickable rather than hidden; ApplyVoice passes the
        // on/off state to the mic as well.
        if (VoiceOptions == null) return;
        bool on = VoiceChangerSwitch.IsChecked == true;
        VoiceOptions.Opacity = on ? 1.0 : 0.4;
        VoiceOptions.IsHitTestVisible = on;
        ApplyVoice();
    }

    private void ApplyVoice()
    {
        // The sliders are offsets added to the selected preset, and the mic receives the preset,
        // both offsets and whether the changer is on.
        if (PresetBox == null || PitchSlider == null || FormantSlider == null) return;
        _mic.SetVoice(SelectedPreset,
            (float)PitchSlider.Value, (float)FormantSlider.Value,
            VoiceChangerSwitch?.IsChecked == true);
        UpdateVoiceLabels();
    }

    private void UpdateVoiceLabels()
    {
        var p = SelectedPreset;
        // Labels show the preset plus the offset: a preset pitch of 4 with the slider at -1.5
        // shows "+2.5", and exactly zero shows "0.0" without a sign.
        PitchValue.Text = $"{p.PitchSemitones + PitchSlider.Value:+0.0;-0.0;0.0}";
        FormantValue.Text = $"{p.FormantSemitones + FormantSlider.Value:+0.0;-0.0;0.0}";
        // The effects note appears only when the preset needs effects and the voice changer is on.
        EffectsNote.Visibility = p.NeedsEffects && VoiceChangerSwitch?.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------------ recording

    private static string RecordingsFolder
    {
        get
        {
            // The folder sits under the user's Videos folder and is created on every read, so
            // callers can enumerate it or write into it straight away.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "HappyRec");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    private async void OnRecordClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // One button does three jobs: it stops a running recording, cancels a running
            // countdown, or starts a new recording.
            if (_recording)
            {
                await StopAsync();
                return;
            }
            if (_countdownTimer.IsEnabled)          // a second click cancels the countdown
            {
                _countdownTimer.Stop();
                CountdownOverlay.Visibility = Visibility.Collapsed;
                StatusText.Text = "Ready";
                // Completing with false makes the countdown awaited by the earlier click return
                // false, so that click returns without starting.
                _countdownDone?.TrySetResult(false);
                return;
            }

            int seconds = Countdowns[Math.Max(0, CountdownBox.SelectedIndex)];
            if (seconds > 0)
            {
                if (!await RunCountdownAsync(seconds)) return;      // cancelled while counting down
                // State is checked again after the await, because it may have changed while the
                // countdown ran.
                if (_recording) return;
            }

            await StartAsync();
        }
        catch (Exception ex)
        {
            App.Log(ex);
            ShowError(ex.Message);
            // Any failure while starting or stopping returns everything to idle.
            await SafeResetAsync();
        }
    }

    private void SetUpAboutLinks()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version;
        // The assembly version is shown to three parts, such as 1.2.3, with a fixed fallback when
        // there is none.
        AboutText.Text = "HappyRec " + (version?.ToString(3) ?? "1.0.0");
        PrivacyLink.NavigateUri = new Uri($"{SiteBase}privacy-policy.html");
        TermsLink.NavigateUri = new Uri($"{SiteBase}terms-of-service.html");
        EulaLink.NavigateUri = new Uri($"{SiteBase}eula.html");
        CookiesLink.NavigateUri = new Uri($"{SiteBase}cookie-policy.html");
        WebsiteLink.NavigateUri = new Uri(SiteBase);
    }

    private async Task<bool> EnsureMicAsync()
    {
        // Without this the microphone is simply silent: the voice changer does
        // nothing, the meter stays on the floor, and the recording has no sound.
        var permission = await Permissions.EnsureMicrophoneAsync();
        // Unknown is let through so the system can ask the user when the device is opened.
        if (permission is PermissionResult.Allowed or PermissionResult.Unknown)
            return true;
        // Access was refused: the banner explains, the settings page opens, and false makes
        // StartAsync stop before any recorder is created.
        ShowError(permission == PermissionResult.DeniedForAllApps
            ? "Microphone access is turned off for all apps. Opening Settings…"
            : "HappyRec doesn't have microphone access. Opening Settings…");
        await Permissions.OpenSettingsAsync(false);
        return false;
    }

    private async Task<bool> EnsureCameraAsync()
    {
        // Without this the camera yields no frames at all. Ask for it before
        // touching the device.
        var access = await Permissions.EnsureCameraAsync();
        // As with the microphone, Unknown is let through.
        if (access is PermissionResult.Allowed or PermissionResult.Unknown)
            return true;
        // As for the microphone: the banner explains, the settings page opens, and false stops the
        // bubble from showing.
        ShowError(access == PermissionResult.DeniedForAllApps
            ? "Camera access is turned off for all apps. Opening Settings…"
            : "HappyRec doesn't have camera access. Opening Settings…");
        await Permissions.OpenSettingsAsync(true);
        return false;
    }

    // ------------------------------------------------------------------ start/stop

    /// <summary>Start a screen recording or a voice recording.</summary>
    private async Task StartAsync()
    {
        // Colons are not allowed in Windows file names, so the time uses dots, giving names of the
        // form "HappyRec yyyy-MM-dd HH.mm.ss.mp4".
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
        // The current voice settings reach the mic before any recorder reads from it.
        ApplyVoice();
        if (!await EnsureMicAsync()) return;

        if (ScreenMode)
        {
            // The watermark is null when its switch is off; bubble height is a fraction of the
            // screen, so 20% becomes 0.2; the centre provider lets the recorder follow the open
            // bubble and returns null when there is none.
            var recorder = new ScreenRecorder(_mic)
            {
                IncludeSystemAudio = SystemAudioSwitch.IsChecked == true,
                WatermarkText = WatermarkSwitch.IsChecked == true ? WatermarkTextBox.Text.Trim() : null,
                WatermarkCorner = WatermarkCorners[Math.Max(0, CornerBox.SelectedIndex)].Corner,
                BubbleIsCircle = CircleButton.IsChecked == true,
                BubbleHeight = (float)(BubbleSizeSlider.Value / 100.0),
                BubbleZoom = (float)BubbleZoomSlider.Value,
                BubbleCenter = _lastBubbleCentre ?? DefaultBubbleCentre,
                BubbleCenterProvider = () => _bubbleWindow?.NormalisedCentre(),
            };
            ApplyQuality(recorder);

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // The user chooses what to capture; on cancel the recorder is disposed and the window
            // stays idle.
            if (!await recorder.PickTargetAsync(hwnd))
            {
                recorder.Dispose();
                return;
            }
            // Stored before the later steps, so SafeResetAsync can stop and dispose it if one of
            // them throws.
            _screenRecorder = recorder;
            recorder.BringTargetToFront();

            bool bubble = BubbleSwitch.IsChecked == true;
            // If the bubble cannot be shown, the recording still goes ahead without it.
            if (bubble) bubble = await ShowBubbleAsync();
            if (bubble)
            {
                // The recorder is given the bubble source that matches the current mode.
                if (LogoMode) recorder.LogoPath = _logoPath;
                else recorder.Camera = _camera;
            }

            await recorder.StartAsync(Path.Combine(RecordingsFolder, $"HappyRec {stamp}.mp4"));
        }
        else
        {
            bool wav = WavButton.IsChecked == true;
            var format = wav ? VoiceRecorder.Format.Wav : VoiceRecorder.Format.M4a;
            string extension = wav ? "wav" : "m4a";
            // The voice file writer is started before the mic, and both stop in reverse order in
            // StopAsync.
            _voiceRecorder = new VoiceRecorder(_mic);
            _voiceRecorder.Start(Path.Combine(RecordingsFolder, $"HappyRec {stamp}.{extension}"), format);
            _mic.Start();
        }

        // Reached only once a recorder has started; every early return above leaves the window
        // idle.
        _recording = true;
        _startedAt = DateTime.Now;
        _elapsedTimer.Start();
        SetRecordingChrome(true, "Recording");
    }

    /// <summary>Stop whichever recording is running, then show the recordings list.</summary>
    private async Task StopAsync()
    {
        _elapsedTimer.Stop();
        string? saved = null;

        // A screen recording always reports "Saved"; a voice recording does so only when Stop
        // returns a path.
        if (_screenRecorder != null)
        {
            await _screenRecorder.StopAsync();
            _screenRecorder.Dispose();
            _screenRecorder = null;
            saved = "video";
        }

        if (_voiceRecorder != null)
        {
            _mic.Stop();
            var path = _voiceRecorder.Stop();
            _voiceRecorder.Dispose();
            _voiceRecorder = null;
            saved = path == null ? null : Path.GetFileName(path);
        }

        // The bubble belongs to the recording, so it closes with it.
        CloseBubble();
        _recording = false;
        SetRecordingChrome(false, saved == null ? "Ready" : "Saved");
        // The display is reset by hand, because the elapsed timer has already stopped.
        ElapsedText.Text = "00:00:00";
        RefreshRecordings();
    }

    /// <summary>Stop whatever was started and return to the idle state.</summary>
    private async Task SafeResetAsync()
    {
        // Each step has its own try, so one failure does not skip the rest; disposal and clearing
        // of the fields happen regardless.
        try { if (_screenRecorder != null) await _screenRecorder.StopAsync(); }
        catch (Exception ex) { App.Log(ex); }
        _screenRecorder?.Dispose();
        _screenRecorder = null;
        try { _voiceRecorder?.Stop(); } catch (Exception ex) { App.Log(ex); }
        _voiceRecorder?.Dispose();
        _voiceRecorder = null;
        try { _mic.Stop(); } catch (Exception ex) { App.Log(ex); }
        CloseBubble();
        _recording = false;
        _elapsedTimer.Stop();
        SetRecordingChrome(false, "Ready");
    }

    /// <summary>The recorder's buttons, status light and greyed-out controls.</summary>
    private void SetRecordingChrome(bool recording, string status)
    {
        RecordControl.IsRecording = recording;
        StatusText.Text = status;
        // Red with a pulse while recording; blue at a fixed 0.35 opacity, the pulse's low end,
        // when idle.
        StatusDot.Fill = (Brush)Application.Current.Resources[recording ? "HRRed" : "HRBlue"];
        if (recording) _dotPulse?.Begin();
        else { _dotPulse?.Stop(); StatusDot.Opacity = 0.35; }

        // Settings that are only read when a recording starts are locked while one runs.
        ScreenModeButton.IsEnabled = VoiceModeButton.IsEnabled = !recording;
        QualityBox.IsEnabled = FpsBox.IsEnabled = CountdownBox.IsEnabled = !recording;
        SystemAudioSwitch.IsEnabled = !recording;
        M4aButton.IsEnabled = WavButton.IsEnabled = !recording;

        MeterHint.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateElapsed()
    {
        // Example: 75 seconds after the start this shows "00:01:15".
        ElapsedText.Text = (DateTime.Now - _startedAt).ToString(@"hh\:mm\:ss");
    }

    private void BuildDotPulse()
    {
        // Fades from 1.0 to 0.35 in 0.7 s and back again, so one full pulse lasts 1.4 s, repeating
        // until stopped.
        var pulse = new DoubleAnimation
        {
            From = 1.0,
            To = 0.35,
            Duration = new Duration(TimeSpan.FromSeconds(0.7)),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(pulse, StatusDot);
        Storyboard.SetTargetProperty(pulse, nameof(StatusDot.Opacity));
        _dotPulse = new Storyboard();
        _dotPulse.Children.Add(pulse);
    }

    private Task<bool> RunCountdownAsync(int seconds)
    {
        // The first number shows at once and each tick lowers it: a 3-second countdown shows 3, 2,
        // 1 and then completes on the third tick.
        _countdownRemaining = seconds;
        CountdownText.Text = seconds.ToString();
        CountdownOverlay.Visibility = Visibility.Visible;
        StatusText.Text = "Starting…";
        // A fresh source for each countdown; OnCountdownTick or a cancelling click completes it.
        _countdownDone = new TaskCompletionSource<bool>();
        _countdownTimer.Start();
        return _countdownDone.Task;
    }

    private void OnCountdownTick(object? sender, object e)
    {
        _countdownRemaining--;
        if (_countdownRemaining > 0)
        {
            CountdownText.Text = _countdownRemaining.ToString();
            return;
        }
        // At zero the overlay closes and the awaiting click goes on to StartAsync.
        _countdownTimer.Stop();
        CountdownOverlay.Visibility = Visibility.Collapsed;
        _countdownDone?.TrySetResult(true);
    }

    // ------------------------------------------------------------------ recordings list

    private void OnRefreshRecordings(object sender, RoutedEventArgs e) => RefreshRecordings();

    /// <summary>Open the recordings folder in File Explorer.</summary>
    private async void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // A failure to open Explorer is only logged.
        try { await Launcher.LaunchFolderPathAsync(RecordingsFolder); }
        catch (Exception ex) { App.Log(ex); }
    }

    private void RefreshRecordings()
    {
        RecordingsList.Items.Clear();
        var folder = new DirectoryInfo(RecordingsFolder);
        // Only the eight most recently written .mp4, .m4a and .wav files are listed, newest first.
        var recent = folder.EnumerateFiles()
            .Where(f => f.Extension is ".mp4" or ".m4a" or ".wav")
            .OrderByDescending(f => f.LastWriteTime)
            .Take(8)
            .ToList();

        NoRecordingsText.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var file in recent)
            RecordingsList.Items.Add(BuildRecordingRow(file));
    }

    /// <summary>
    /// One recording: a thumbnail, its name and details, and its actions.
    /// Clicking the row opens the file.
    /// </summary>
    private UIElement BuildRecordingRow(FileInfo file)
    {
        // Audio files get a speaker glyph on the thumbnail and videos a play glyph.
        bool isVoice = file.Extension is ".m4a" or ".wav";

        var thumb = new Border
        {
            Width = 72, Height = 44, CornerRadius = new CornerRadius(6),
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = ColorFrom("HRBlueColor"), Offset = 0 },
                    new GradientStop { Color = ColorFrom("HRMidnightColor"), Offset = 1 },
                }
            },
            Child = new TextBlock
            {
                Text = isVoice ? "\uE767" : "\uE768",             // speaker : play
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 14, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }
        };

        var name = new TextBlock
        {
            Text = Path.GetFileNameWithoutExtension(file.Name),
            FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var details = new TextBlock
        {
            Text = $"{file.LastWriteTime:MMM d · HH:mm} · {FormatSize(file.Length)}",
            Style = (Style)Application.Current.Resources["HRRowSubLabel"],
        };
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(name);
        text.Children.Add(details);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Opens Explorer on the recordings folder with this file selected; failures are only
        // logged.
        var show = IconButton("\uE838", "Show in File Explorer", async () =>
        {
            try
            {
                var f = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(file.DirectoryName);
                var item = await f.GetFileAsync(file.Name);
                var options = new Windows.System.FolderLauncherOptions();
                options.ItemsToSelect.Add(item);
                await Launcher.LaunchFolderAsync(f, options);
            }
            catch (Exception ex)
            {
                App.Log(ex);
            }
        });
        // Deletes the file and rebuilds the list; a failure, such as a file in use, is shown in
        // the banner.
        var delete = IconButton("\uE74D", "Delete", () =>
        {
            try
            {
                File.Delete(file.FullName);
                RefreshRecordings();
            }
            catch (Exception ex)
            {
                App.Log(ex);
                ShowError($"Couldn't delete {file.Name}: {ex.Message}");
            }
        });
        actions.Children.Add(show);
        actions.Children.Add(delete);

        // Three columns: the thumbnail and the actions take their natural width, and the text
        // takes the rest.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(thumb, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(thumb);
        grid.Children.Add(text);
        grid.Children.Add(actions);

        var row = new Border
        {
            Background = (Brush)Application.Current.Resources["HRWhite05"],
            CornerRadius = new CornerRadius(10),
            Padding = new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10),
            Child = grid
        };
        row.PointerPressed += async (_, _) =>           // the whole row is the click target
        {
            // The file opens in its default app.
            try { await Launcher.LaunchFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(file.FullName)); }
            catch (Exception ex) { App.Log(ex); }
        };
        ToolTipService.SetToolTip(row, "Open");
        return row;
    }

    private Button IconButton(string glyph, string tooltip, Action action)
    {
        // The glyph string is the button's content, drawn in whatever font the button style
        // supplies.
        var b = new Button { Content = glyph, Style = (Style)Application.Current.Resources["HRIconButton"] };
        ToolTipService.SetToolTip(b, tooltip);
        // The tooltip also serves as the accessible name, since the button shows only an icon.
        AutomationProperties.SetName(b, tooltip);
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// The resource must be a Color, or the cast throws.
    /// </summary>
    private static Windows.UI.Color ColorFrom(string key) =>
        (Windows.UI.Color)Application.Current.Resources[key];

    private static string FormatSize(long bytes)
    {
        // Decimal units: 1,500,000 bytes shows "1.5 MB", 999 bytes rounds to "1 KB", and 0 shows
        // "0 KB".
        if (bytes >= 1_000_000_000) return $"{bytes / 1e9:0.0} GB";
        if (bytes >= 1_000_000) return $"{bytes / 1e6:0.0} MB";
        return $"{bytes / 1000.0:0} KB";
    }

    // ------------------------------------------------------------------ error banner

    private void ShowError(string message)
    {
        // A new message replaces the old one, and the banner stays until the user dismisses it.
        ErrorText.Text = message;
        ErrorBanner.Visibility = Visibility.Visible;
    }

    private void OnDismissError(object sender, RoutedEventArgs e) => ErrorBanner.Visibility = Visibility.Collapsed;

    // ------------------------------------------------------------------ tables

    private static readonly (string Label, VideoEncodingQuality Quality, uint Bitrate)[] Qualities =
    {
        ("720p", VideoEncodingQuality.HD720p, 10_000_000),
        ("1080p", VideoEncodingQuality.HD1080p, 20_000_000),
        ("4K", VideoEncodingQuality.Uhd2160p, 60_000_000),
    };

    /// <summary>
    /// Seconds of countdown; 0 starts at once, and the order matches the CountdownBox entries.
    /// </summary>
    private static readonly int[] Countdowns = { 0, 3, 5 };

    /// <summary>
    /// The order matches the CornerBox entries.
    /// </summary>
    private static readonly (string Label, WatermarkCorner Corner)[] WatermarkCorners =
    {
        ("Top Left", WatermarkCorner.TopLeft),
        ("Bottom Left", WatermarkCorner.BottomLeft),
        ("Bottom Right", WatermarkCorner.BottomRight),
    };

    /// <summary>
    /// By default the bubble's centre sits 14% from the left of the screen and 84% down from the
    /// top.
    /// </summary>
    private static readonly Vector2 DefaultBubbleCentre = new(0.14f, 0.84f);

    /// <summary>
    /// Mirrors the Win32 MONITORINFO layout field for field; rcWork is the monitor area minus the
    /// taskbar and other docked bars.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Win32 rectangle whose Right and Bottom are exclusive, so Right - Left is the width.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
