/*
 * A borderless, always-on-top window previews the camera, or else the logo, through
 * ScreenRecorder.DrawBubble, so the preview is cropped and shaped as the recording draws it.
 * Configure sets the size and clips the window to a GDI region of the same shape. Pointer handlers
 * move the window by the cursor's travel in screen pixels, and NormalisedCentre reports where the
 * bubble sits. With a camera, the canvas redraws on every composition frame; after Closed, the
 * centre is null and redrawing stops.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using HappyRec.Camera;
using HappyRec.Capture;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;

namespace HappyRec.UI;

/// <summary>
/// The bubble: a borderless, always-on-top window showing the camera or the logo, as a circle or
/// a card, that the user drags to where the recording should draw it.
/// </summary>
public sealed partial class BubbleWindow : Window
{
    [LibraryImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static partial int GetSystemMetrics(int nIndex);

    [LibraryImport("user32.dll", EntryPoint = "GetCursorPos")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetCursorPos(out POINT point);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowRgn")]
    private static partial int SetWindowRgn(nint hwnd, nint region, [MarshalAs(UnmanagedType.Bool)] bool redraw);

    [LibraryImport("gdi32.dll", EntryPoint = "CreateEllipticRgn")]
    private static partial nint CreateEllipticRgn(int left, int top, int right, int bottom);

    [LibraryImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
    private static partial nint CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

    private readonly CameraCapture? _camera;
    private readonly string? _logoPath;
    private readonly CanvasControl _canvas = new() { ClearColor = Microsoft.UI.Colors.Black };
    private CanvasBitmap? _logo;
    private bool _circle = true;
    private bool _closed;

    // The cursor and the window where a drag began, in screen pixels.
    private POINT _dragCursor;
    private PointInt32 _dragWindow;
    private bool _dragging;

    public event EventHandler? CloseRequested;

    /// <summary>How far the camera image is zoomed in; 1 shows the whole frame.</summary>
    public float Zoom { get; set; } = 1f;

    public BubbleWindow(CameraCapture? camera, string? logoPath = null)
    {
        _camera = camera;
        _logoPath = logoPath;
        Title = "HappyRec bubble";

        AppWindow.IsShownInSwitchers = false;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            // With no border or title bar there is no system drag area, so the pointer handlers
            // below move the window.
            presenter.SetBorderAndTitleBar(false, false);
        }

        _canvas.CreateResources += OnCreateResources;
        _canvas.Draw += OnDraw;

        var close = new Button
        {
            Content = "\uE711",
            Style = (Style)Application.Current.Resources["HRIconButton"],
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, 0, 0, 0)),
            CornerRadius = new CornerRadius(17),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 0, 0),
        };
        ToolTipService.SetToolTip(close, "Close");
        // The button only raises CloseRequested; the window stays open until whoever handles the
        // event closes it.
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        var root = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Black) };
        root.Children.Add(_canvas);
        root.Children.Add(close);
        root.PointerPressed += OnPointerPressed;
        root.PointerMoved += OnPointerMoved;
        root.PointerReleased += OnPointerReleased;
        Content = root;

        // The camera's frames keep coming, so the preview redraws with the display.
        if (_camera != null) CompositionTarget.Rendering += OnRendering;
        // Setting _closed makes NormalisedCentre return null, and ScreenRecorder falls back to
        // BubbleCenter when its provider gives null.
        Closed += (_, _) =>
        {
            _closed = true;
            CompositionTarget.Rendering -= OnRendering;
            _logo?.Dispose();
        };
    }

    /// <summary>Sizes the bubble: a circle is height by height, a card 1.5 times as wide with rounded corners.</summary>
    public void Configure(int height, bool circle)
    {
        _circle = circle;
        // For example, height 240 gives a 240 by 240 circle, or a 360 by 240 card.
        int width = circle ? height : (int)(height * 1.5);
        AppWindow.Resize(new SizeInt32(width, height));
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // The card's corners are rounded by a sixth of its height, as ScreenRecorder draws them.
        int diameter = height / 3;
        // The region arguments are ellipse diameters, so a third of the height gives a corner
        // radius of a sixth (240 gives 80, radius 40). The +1 is needed because a region leaves
        // out its right and bottom edges. The system owns the region once it is set.
        SetWindowRgn(hwnd, circle
            ? CreateEllipticRgn(0, 0, width + 1, height + 1)
            : CreateRoundRectRgn(0, 0, width + 1, height + 1, diameter, diameter), true);
        // Without a camera nothing else redraws the canvas, so the new shape is drawn here.
        _canvas.Invalidate();
    }

    /// <summary>Moves the bubble's top-left corner to a point in physical screen pixels.</summary>
    public void PlaceAt(int x, int y) => AppWindow.Move(new PointInt32(x, y));

    /// <summary>The bubble's centre as a fraction of the primary screen; null once it is closed.</summary>
    public Vector2? NormalisedCentre()
    {
        if (_closed) return null;
        var position = AppWindow.Position;
        var size = AppWindow.Size;
        // Indices 0 and 1 are the primary screen's width and height in pixels. A 240 by 240 window
        // at (100, 800) on a 1920 by 1080 screen has its centre at (220, 920), which gives (0.115,
        // 0.852). On another monitor the values fall outside 0 to 1.
        return new Vector2(
            (position.X + size.Width / 2f) / GetSystemMetrics(0),
            (position.Y + size.Height / 2f) / GetSystemMetrics(1));
    }

    private void OnCreateResources(CanvasControl sender, CanvasCreateResourcesEventArgs args)
    {
        // The canvas waits for the tracked load before it draws, and OnDraw draws nothing while
        // _logo is null.
        if (_logoPath != null) args.TrackAsyncAction(LoadLogoAsync(sender).AsAsyncAction());
    }

    private async Task LoadLogoAsync(CanvasControl sender)
    {
        _logo = await CanvasBitmap.LoadAsync(sender, _logoPath!);
    }

    private void OnRendering(object? sender, object e) => _canvas.Invalidate();

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var bounds = new Rect(0, 0, sender.ActualWidth, sender.ActualHeight);
        if (_camera != null)
        {
            // When the camera has no frame yet, nothing is drawn over the black clear colour.
            using var frame = _camera.CreateBitmap(sender);
            if (frame != null) ScreenRecorder.DrawBubble(args.DrawingSession, frame, bounds, _circle, Zoom);
        }
        else if (_logo != null)
        {
            ScreenRecorder.DrawBubble(args.DrawingSession, _logo, bounds, _circle, 1f);
        }
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Screen coordinates stay fixed while the window moves beneath the cursor, unlike pointer
        // positions relative to the window.
        if (!GetCursorPos(out _dragCursor)) return;
        _dragWindow = AppWindow.Position;
        // A drag starts only if capture succeeds; capture keeps moves arriving when the cursor
        // leaves the window.
        _dragging = ((UIElement)sender).CapturePointer(e.Pointer);
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging || !GetCursorPos(out var cursor)) return;
        // If the drag began with the cursor at (500, 400) and the window at (420, 300), a cursor
        // at (530, 390) moves the window to (450, 290).
        AppWindow.Move(new PointInt32(
            _dragWindow.X + cursor.X - _dragCursor.X,
            _dragWindow.Y + cursor.Y - _dragCursor.Y));
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _dragging = false;
        ((UIElement)sender).ReleasePointerCapture(e.Pointer);
    }

    /// <summary>
    /// Matches the Win32 POINT that GetCursorPos fills: two 32-bit ints, X then Y, laid out in
    /// order.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }
}
