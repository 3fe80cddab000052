/*
 * Runs the first color camera through a MediaFrameReader and keeps only the newest frame,
 * converted to premultiplied BGRA8, for a Win2D renderer to pull on demand. StartAsync reports
 * failure through its return value and LastError rather than by throwing. The frame callback and
 * CreateBitmap share _latest under _lock, so a frame is never disposed while it is being copied.
 * StopAsync tears down the reader, the device and the stored frame; Dispose marks the object so
 * late frames are discarded, then starts StopAsync without waiting.
 */
using Microsoft.Graphics.Canvas;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace HappyRec.Camera;

public sealed class CameraCapture : IDisposable
{
    private readonly object _lock = new();
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private SoftwareBitmap? _latest;
    private bool _disposed;

    public bool IsRunning { get; private set; }
    public string? LastError { get; private set; }

    public async Task<bool> StartAsync()
    {
        try
        {
            var capture = new MediaCapture();
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            });
            // Stored before the source lookup so StopAsync can release the device even when a
            // later step fails.
            _capture = capture;

            var source = capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            if (source is null) { LastError = "No camera found."; return false; }

            // Prefers the format closest to 720 lines among those at most 1080 high, then the
            // highest frame rate. For example, 1080p30, 720p30 and 720p60 pick 720p60. With no
            // match the device default stays.
            var format = source.SupportedFormats
                .Where(f => f.VideoFormat.Height <= 1080)
                .OrderBy(f => Math.Abs((int)f.VideoFormat.Height - 720))
                .ThenByDescending(f => f.FrameRate.Numerator / Math.Max(1d, f.FrameRate.Denominator))
                .FirstOrDefault();
            if (format is not null)
            {
                await source.SetFormatAsync(format);
            }

            _reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            _reader.FrameArrived += OnFrameArrived;
            var status = await _reader.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                LastError = $"Camera failed to start ({status}).";
                return false;
            }

            IsRunning = true;
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            LastError = "Camera access is blocked. Settings > Privacy & security > Camera.";
            return false;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        using var frame = sender.TryAcquireLatestFrame();
        var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
        if (bitmap is null) return;

        var converted = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8 &&
                        bitmap.BitmapAlphaMode == BitmapAlphaMode.Premultiplied
            ? bitmap
            : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        lock (_lock)
        {
            // After Dispose a late frame is dropped, releasing only a copy made by conversion,
            // since the original still belongs to the frame.
            if (_disposed) { if (converted != bitmap) converted.Dispose(); return; }
            _latest?.Dispose();
            _latest = converted;
        }
        // When conversion made a copy the source bitmap is no longer needed; when it didn't,
        // _latest now owns it.
        if (!ReferenceEquals(converted, bitmap)) bitmap.Dispose();
    }

    public CanvasBitmap? CreateBitmap(ICanvasResourceCreator creator)
    {
        lock (_lock)
        {
            if (_latest is null) return null;
            // Copying under the lock keeps the callback from disposing _latest mid-copy; the
            // caller owns the returned CanvasBitmap.
            return CanvasBitmap.CreateFromSoftwareBitmap(creator, _latest);
        }
    }

    public async Task StopAsync()
    {
        IsRunning = false;
        if (_reader is not null)
        {
            // Unhooked before stopping so no frame callback runs against a reader being torn down.
            _reader.FrameArrived -= OnFrameArrived;
            try { await _reader.StopAsync(); } catch (Exception ex) { App.Log(ex); }
            _reader.Dispose();
            _reader = null;
        }
        _capture?.Dispose();
        _capture = null;
        lock (_lock)
        {
            _latest?.Dispose();
            _latest = null;
        }
    }

    public void Dispose()
    {
        lock (_lock) _disposed = true;
        _ = StopAsync();
    }
}
