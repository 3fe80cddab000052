using System.Buffers.Binary;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using HappyRec.Audio;
using HappyRec.Camera;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace HappyRec.Capture;

/// <summary>The corner of the recording that holds the watermark text; the badge has the top right.</summary>
public enum WatermarkCorner
{
    TopLeft,
    BottomLeft,
    BottomRight,
}

/// <summary>
/// Records a display or a window with Windows.Graphics.Capture into an MP4 (H.264 and AAC). Each
/// frame is composed with Win2D before it is encoded: the captured image, the bubble, the
/// watermark and the badge. The audio is the microphone, mixed with the system audio when asked.
/// </summary>
public sealed partial class ScreenRecorder : IDisposable
{
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    [LibraryImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static partial nint MonitorFromWindow(nint hwnd, uint flags);

    [LibraryImport("user32.dll", EntryPoint = "FindWindowW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint FindWindow(string? className, string windowName);

    [LibraryImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint hwnd);

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow([In] nint window, [In] ref Guid iid);
        nint CreateForMonitor([In] nint monitor, [In] ref Guid iid);
    }

    private static readonly Guid GraphicsCaptureItemGuid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>Audio goes to the encoder in blocks of at least 10 ms.</summary>
    private const int AudioBlock = MicPipeline.SampleRate / 100;

    private readonly MicPipeline _mic;
    private readonly object _screenLock = new();
    private readonly object _audioLock = new();
    private readonly List<float> _audio = new();
    private readonly List<float> _systemPending = new();

    private GraphicsCaptureItem? _item;
    private CanvasDevice? _device;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private SizeInt32 _poolSize;
    private CanvasRenderTarget? _screen;
    private SystemAudioCapture? _systemAudio;
    private CanvasBitmap? _logo;
    private CanvasTextFormat? _watermarkFormat, _badgeFormat;
    private DispatcherQueueTimer? _centreTimer;
    private Vector2? _liveCentre;
    private IRandomAccessStream? _stream;
    private Task? _transcode;
    private readonly Stopwatch _clock = new();
    private uint _width, _height;
    private long _frameIndex;
    private long _audioSamplesSent;
    private volatile bool _stopping;
    private volatile bool _bubbleEnabled = true;

    public ScreenRecorder(MicPipeline mic)
    {
        _mic = mic;
    }

    public bool IncludeSystemAudio { get; set; }
    public string? WatermarkText { get; set; }
    public WatermarkCorner WatermarkCorner { get; set; } = WatermarkCorner.BottomLeft;
    public bool ShowBadge { get; set; }
    public CameraCapture? Camera { get; set; }
    public string? LogoPath { get; set; }
    public bool BubbleIsCircle { get; set; } = true;
    /// <summary>The bubble's height as a fraction of the frame's height.</summary>
    public float BubbleHeight { get; set; } = 0.2f;
    public float BubbleZoom { get; set; } = 1f;
    /// <summary>Where the bubble is centred, as a fraction of the screen, when the provider has no answer.</summary>
    public Vector2 BubbleCenter { get; set; } = new(0.14f, 0.84f);
    /// <summary>The bubble window's live centre, asked on the thread that started the recording.</summary>
    public Func<Vector2?>? BubbleCenterProvider { get; set; }
    public VideoEncodingQuality Quality { get; set; } = VideoEncodingQuality.HD1080p;
    public uint Bitrate { get; set; } = 20_000_000;
    public int FramesPerSecond { get; set; } = 30;

    /// <summary>Targets the primary display; false when it can't be captured.</summary>
    public bool TargetPrimaryDisplay()
    {
        var monitor = MonitorFromWindow(0, MONITOR_DEFAULTTOPRIMARY);
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        var guid = GraphicsCaptureItemGuid;
        var pointer = interop.CreateForMonitor(monitor, ref guid);
        if (pointer == 0) return false;
        _item = GraphicsCaptureItem.FromAbi(pointer);
        Marshal.Release(pointer);
        return _item != null;
    }

    /// <summary>Lets the user pick a display or a window; false when the picker is cancelled.</summary>
    public async Task<bool> PickTargetAsync(nint hwnd)
    {
        var picker = new GraphicsCapturePicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        _item = await picker.PickSingleItemAsync();
        return _item != null;
    }

    /// <summary>Brings a picked window to the foreground; a display has no window and needs nothing.</summary>
    public void BringTargetToFront()
    {
        if (_item == null) return;
        var window = FindWindow(null, _item.DisplayName);
        if (window != 0) SetForegroundWindow(window);
    }

    /// <summary>Stops drawing the bubble for the rest of the recording.</summary>
    public void DisableBubble() => _bubbleEnabled = false;

    public async Task StartAsync(string path)
    {
        if (_item == null) throw new InvalidOperationException("Choose what to record first.");
        _device = CanvasDevice.GetSharedDevice();
        if (LogoPath != null) _logo = await CanvasBitmap.LoadAsync(_device, LogoPath);

        var profile = MediaEncodingProfile.CreateMp4(Quality);
        profile.Video.Bitrate = Bitrate;
        profile.Video.FrameRate.Numerator = (uint)FramesPerSecond;
        profile.Video.FrameRate.Denominator = 1;
        profile.Audio = AudioEncodingProperties.CreateAac(MicPipeline.SampleRate, 1, 128_000);
        _width = profile.Video.Width;
        _height = profile.Video.Height;
        _watermarkFormat = new CanvasTextFormat
        {
            FontSize = _height / 30f,
            WordWrapping = CanvasWordWrapping.NoWrap,
            HorizontalAlignment = WatermarkCorner == WatermarkCorner.BottomRight
                ? CanvasHorizontalAlignment.Right : CanvasHorizontalAlignment.Left,
            VerticalAlignment = WatermarkCorner == WatermarkCorner.TopLeft
                ? CanvasVerticalAlignment.Top : CanvasVerticalAlignment.Bottom,
        };
        _badgeFormat = new CanvasTextFormat
        {
            FontSize = _height / 45f,
            HorizontalAlignment = CanvasHorizontalAlignment.Center,
            VerticalAlignment = CanvasVerticalAlignment.Center,
        };

        var source = new MediaStreamSource(
            new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, _width, _height)),
            new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(MicPipeline.SampleRate, 1, 16)))
        {
            BufferTime = TimeSpan.Zero,
        };
        source.Starting += (_, args) => args.Request.SetActualStartPosition(TimeSpan.Zero);
        source.SampleRequested += OnSampleRequested;

        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path));
        var file = await folder.CreateFileAsync(Path.GetFileName(path), CreationCollisionOption.ReplaceExisting);
        _stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
        var prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(source, _stream, profile);
        if (!prepared.CanTranscode)
            throw new InvalidOperationException($"The recording can't be encoded ({prepared.FailureReason}).");

        _poolSize = _item.Size;
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
        _framePool.FrameArrived += OnFrameArrived;
        _session = _framePool.CreateCaptureSession(_item);

        // The bubble window lives on this thread, so its centre is asked for here.
        _liveCentre = BubbleCenterProvider?.Invoke();
        _centreTimer = DispatcherQueue.GetForCurrentThread()?.CreateTimer();
        if (_centreTimer != null)
        {
            _centreTimer.Interval = TimeSpan.FromMilliseconds(100);
            _centreTimer.Tick += (_, _) => _liveCentre = BubbleCenterProvider?.Invoke();
            _centreTimer.Start();
        }

        _mic.FramesAvailable += OnMicFrames;
        if (IncludeSystemAudio)
        {
            _systemAudio = new SystemAudioCapture();
            _systemAudio.FramesAvailable += OnSystemFrames;
            _systemAudio.Start();
        }
        _clock.Start();
        _session.StartCapture();
        _mic.Start();
        _transcode = prepared.TranscodeAsync().AsTask();
    }

    /// <summary>Stops the microphone, the system audio and the capture, and finishes the file.</summary>
    public async Task StopAsync()
    {
        if (_stopping) return;
        _stopping = true;
        _centreTimer?.Stop();
        _mic.FramesAvailable -= OnMicFrames;
        _mic.Stop();
        _systemAudio?.Stop();
        _session?.Dispose();
        _session = null;
        // The encoder is now handed no more samples, which ends both streams and the file.
        if (_transcode != null) await _transcode;
        _stream?.Dispose();
        _stream = null;
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using var frame = sender.TryGetNextFrame();
        if (frame == null || _stopping) return;
        var size = frame.ContentSize;
        // Keep a copy of the latest image, so the frame goes straight back to the pool.
        using var bitmap = CanvasBitmap.CreateFromDirect3D11Surface(_device!, frame.Surface);
        lock (_screenLock)
        {
            if (_screen == null || _screen.Size.Width != size.Width || _screen.Size.Height != size.Height)
            {
                _screen?.Dispose();
                _screen = new CanvasRenderTarget(_device!, size.Width, size.Height, 96);
            }
            var bounds = new Rect(0, 0, size.Width, size.Height);
            using var ds = _screen.CreateDrawingSession();
            ds.DrawImage(bitmap, bounds, bounds);
        }
        // A window that changes size needs buffers of its new size.
        if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
        {
            _poolSize = size;
            sender.Recreate(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
        }
    }

    private void OnMicFrames(ReadOnlyMemory<float> frames)
    {
        // The microphone sets the audio's pace; whatever system audio has come is mixed into it.
        lock (_audioLock)
        {
            int start = _audio.Count;
            _audio.AddRange(frames.Span);
            int mixed = Math.Min(frames.Length, _systemPending.Count);
            for (int i = 0; i < mixed; i++)
                _audio[start + i] = Math.Clamp(_audio[start + i] + _systemPending[i], -1f, 1f);
            _systemPending.RemoveRange(0, mixed);
        }
    }

    private void OnSystemFrames(ReadOnlyMemory<float> frames)
    {
        lock (_audioLock)
        {
            _systemPending.AddRange(frames.Span);
            // System audio more than half a second ahead of the microphone is dropped.
            int excess = _systemPending.Count - MicPipeline.SampleRate / 2;
            if (excess > 0) _systemPending.RemoveRange(0, excess);
        }
    }

    private async void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
    {
        var request = args.Request;
        var deferral = request.GetDeferral();
        try
        {
            // A null sample ends the stream; that is how stopping finishes the file.
            request.Sample = request.StreamDescriptor is VideoStreamDescriptor
                ? await NextVideoSampleAsync()
                : await NextAudioSampleAsync();
        }
        catch (Exception ex)
        {
            App.Log(ex);
            request.Sample = null;
        }
        deferral.Complete();
    }

    /// <summary>Frames go out at FramesPerSecond, each composed from the latest capture; a late frame skips ahead.</summary>
    private async Task<MediaStreamSample?> NextVideoSampleAsync()
    {
        var interval = TimeSpan.FromSeconds(1.0 / FramesPerSecond);
        var wait = interval * _frameIndex - _clock.Elapsed;
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
        else _frameIndex = (long)(_clock.Elapsed / interval);
        if (_stopping) return null;

        var frame = Compose();
        var sample = MediaStreamSample.CreateFromDirect3D11Surface(frame, interval * _frameIndex++);
        sample.Duration = interval;
        sample.Processed += (_, _) => frame.Dispose();
        return sample;
    }

    private async Task<MediaStreamSample?> NextAudioSampleAsync()
    {
        float[] block;
        while (true)
        {
            if (_stopping) return null;
            lock (_audioLock)
            {
                if (_audio.Count >= AudioBlock)
                {
                    block = _audio.ToArray();
                    _audio.Clear();
                    break;
                }
            }
            await Task.Delay(5);
        }

        var bytes = new byte[block.Length * 2];
        for (int i = 0; i < block.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), (short)(Math.Clamp(block[i], -1f, 1f) * short.MaxValue));
        var sample = MediaStreamSample.CreateFromBuffer(bytes.AsBuffer(),
            TimeSpan.FromSeconds((double)_audioSamplesSent / MicPipeline.SampleRate));
        sample.Duration = TimeSpan.FromSeconds((double)block.Length / MicPipeline.SampleRate);
        _audioSamplesSent += block.Length;
        return sample;
    }

    /// <summary>One frame: the capture fitted to the frame, then the bubble, the watermark and the badge.</summary>
    private CanvasRenderTarget Compose()
    {
        var target = new CanvasRenderTarget(_device!, _width, _height, 96);
        using var ds = target.CreateDrawingSession();
        ds.Clear(Colors.Black);

        var content = new Rect(0, 0, _width, _height);
        lock (_screenLock)
        {
            if (_screen != null)
            {
                var size = _screen.Size;
                double scale = Math.Min(_width / size.Width, _height / size.Height);
                content = new Rect((_width - size.Width * scale) / 2, (_height - size.Height * scale) / 2,
                    size.Width * scale, size.Height * scale);
                ds.DrawImage(_screen, content, new Rect(0, 0, size.Width, size.Height));
            }
        }

        if (_bubbleEnabled && (Camera != null || _logo != null))
        {
            double height = BubbleHeight * content.Height;
            double width = BubbleIsCircle ? height : height * 1.5;
            var centre = _liveCentre ?? BubbleCenter;
            var bounds = new Rect(content.X + centre.X * content.Width - width / 2,
                content.Y + centre.Y * content.Height - height / 2, width, height);
            if (Camera != null)
            {
                using var frame = Camera.CreateBitmap(_device!);
                if (frame != null) DrawBubble(ds, frame, bounds, BubbleIsCircle, BubbleZoom);
            }
            else DrawBubble(ds, _logo!, bounds, BubbleIsCircle, 1f);
        }

        if (!string.IsNullOrEmpty(WatermarkText))
        {
            float margin = _watermarkFormat!.FontSize;
            var area = new Rect(content.X + margin, content.Y + margin,
                Math.Max(0, content.Width - 2 * margin), Math.Max(0, content.Height - 2 * margin));
            ds.DrawText(WatermarkText, new Rect(area.X + 2, area.Y + 2, area.Width, area.Height),
                Color.FromArgb(0x80, 0, 0, 0), _watermarkFormat);
            ds.DrawText(WatermarkText, area, Color.FromArgb(0xD0, 0xFF, 0xFF, 0xFF), _watermarkFormat);
        }

        if (ShowBadge)
        {
            float size = _badgeFormat!.FontSize;
            var badge = new Rect(content.Right - size * 7.5, content.Top + size, size * 6.5, size * 2);
            ds.FillRoundedRectangle(badge, size, size, Color.FromArgb(0xC0, 0x2F, 0x6B, 0xFF));
            ds.DrawText("\u25CF HappyRec", badge, Colors.White, _badgeFormat);
        }
        return target;
    }

    /// <summary>
    /// Draws an image into a circle or a card (corners rounded by a sixth of its height), covering
    /// it: cropped to the shape's aspect, then to 1/zoom of that around the centre, with a white rim.
    /// </summary>
    internal static void DrawBubble(CanvasDrawingSession ds, CanvasBitmap image, Rect bounds, bool circle, float zoom)
    {
        var size = image.Size;
        double aspect = bounds.Width / bounds.Height;
        double width = Math.Min(size.Width, size.Height * aspect) / zoom;
        double height = width / aspect;
        var source = new Rect((size.Width - width) / 2, (size.Height - height) / 2, width, height);

        float radius = (float)bounds.Height / 6;
        using var shape = circle
            ? CanvasGeometry.CreateEllipse(ds, (float)(bounds.X + bounds.Width / 2), (float)(bounds.Y + bounds.Height / 2),
                (float)bounds.Width / 2, (float)bounds.Height / 2)
            : CanvasGeometry.CreateRoundedRectangle(ds, bounds, radius, radius);
        using (ds.CreateLayer(1f, shape))
            ds.DrawImage(image, bounds, source);
        ds.DrawGeometry(shape, Colors.White, 3f);
    }

    public void Dispose()
    {
        _stopping = true;
        _centreTimer?.Stop();
        _mic.FramesAvailable -= OnMicFrames;
        _session?.Dispose();
        _framePool?.Dispose();
        _systemAudio?.Dispose();
        _stream?.Dispose();
        lock (_screenLock)
        {
            _screen?.Dispose();
            _screen = null;
        }
        _logo?.Dispose();
        _watermarkFormat?.Dispose();
        _badgeFormat?.Dispose();
    }
}
