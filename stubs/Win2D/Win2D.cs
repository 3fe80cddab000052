// Compile-only stand-in for Win2D (the Microsoft.Graphics.Win2D package), which is not served off
// Windows: the Microsoft.Graphics.Canvas members that src/ calls, with the real package's
// signatures, so that the app type-checks here. Every member throws PlatformNotSupportedException;
// on Windows the csproj references the real package instead.
#pragma warning disable CS0067 // events are never raised
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.UI;

namespace Microsoft.Graphics.Canvas
{
    public interface ICanvasResourceCreator { }

    public interface ICanvasResourceCreatorWithDpi : ICanvasResourceCreator { }

    public interface ICanvasImage : IDisposable { }

    public sealed class CanvasDevice : ICanvasResourceCreatorWithDpi, IDirect3DDevice
    {
        private CanvasDevice() { }
        /// <summary>
        /// This stub throws here, unlike Win2D, which returns the shared device, so
        /// ScreenRecorder.StartAsync fails at its first Win2D call.
        /// </summary>
        public static CanvasDevice GetSharedDevice() => throw new PlatformNotSupportedException();
        public void Trim() => throw new PlatformNotSupportedException();
        public void Dispose() => throw new PlatformNotSupportedException();
    }

    public class CanvasBitmap : ICanvasImage, IDirect3DSurface, ICanvasResourceCreatorWithDpi
    {
        private protected CanvasBitmap() { }
        public static CanvasBitmap CreateFromDirect3D11Surface(ICanvasResourceCreator resourceCreator, IDirect3DSurface surface) => throw new PlatformNotSupportedException();
        public static CanvasBitmap CreateFromSoftwareBitmap(ICanvasResourceCreator resourceCreator, SoftwareBitmap sourceBitmap) => throw new PlatformNotSupportedException();
        public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, string fileName) => throw new PlatformNotSupportedException();
        public Size Size => throw new PlatformNotSupportedException();
        public Direct3DSurfaceDescription Description => throw new PlatformNotSupportedException();
        /// <summary>
        /// Disposing throws in this stub, while Win2D's Dispose releases the bitmap; any using
        /// block over these Win2D objects throws on exit here.
        /// </summary>
        public void Dispose() => throw new PlatformNotSupportedException();
    }

    public sealed class CanvasRenderTarget : CanvasBitmap
    {
        public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi) => throw new PlatformNotSupportedException();
        public CanvasDrawingSession CreateDrawingSession() => throw new PlatformNotSupportedException();
    }

    public sealed class CanvasDrawingSession : ICanvasResourceCreatorWithDpi, IDisposable
    {
        private CanvasDrawingSession() { }
        public void Clear(Color color) => throw new PlatformNotSupportedException();
        public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle) => throw new PlatformNotSupportedException();
        public CanvasActiveLayer CreateLayer(float opacity, CanvasGeometry clipGeometry) => throw new PlatformNotSupportedException();
        public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth) => throw new PlatformNotSupportedException();
        public void DrawText(string text, Rect layoutRectangle, Color color, CanvasTextFormat format) => throw new PlatformNotSupportedException();
        public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) => throw new PlatformNotSupportedException();
        public void Dispose() => throw new PlatformNotSupportedException();
    }

    public sealed class CanvasActiveLayer : IDisposable
    {
        private CanvasActiveLayer() { }
        public void Dispose() => throw new PlatformNotSupportedException();
    }
}

namespace Microsoft.Graphics.Canvas.Geometry
{
    public sealed class CanvasGeometry : IDisposable
    {
        private CanvasGeometry() { }
        public static CanvasGeometry CreateEllipse(ICanvasResourceCreator resourceCreator, float x, float y, float radiusX, float radiusY) => throw new PlatformNotSupportedException();
        public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator resourceCreator, Rect rect, float radiusX, float radiusY) => throw new PlatformNotSupportedException();
        public void Dispose() => throw new PlatformNotSupportedException();
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasHorizontalAlignment { Left, Right, Center, Justified }

    public enum CanvasVerticalAlignment { Top, Bottom, Center }

    public enum CanvasWordWrapping { Wrap, NoWrap, EmergencyBreak, WholeWord, Character }

    public sealed class CanvasTextFormat : IDisposable
    {
        public CanvasTextFormat() => throw new PlatformNotSupportedException();
        public float FontSize { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public CanvasHorizontalAlignment HorizontalAlignment { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public CanvasVerticalAlignment VerticalAlignment { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public CanvasWordWrapping WordWrapping { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public void Dispose() => throw new PlatformNotSupportedException();
    }
}

namespace Microsoft.Graphics.Canvas.UI
{
    public sealed class CanvasCreateResourcesEventArgs
    {
        private CanvasCreateResourcesEventArgs() { }
        public void TrackAsyncAction(IAsyncAction action) => throw new PlatformNotSupportedException();
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs
    {
        private CanvasDrawEventArgs() { }
        public CanvasDrawingSession DrawingSession => throw new PlatformNotSupportedException();
    }

    public sealed class CanvasControl : Microsoft.UI.Xaml.Controls.UserControl, ICanvasResourceCreatorWithDpi
    {
        /// <summary>
        /// Creating a CanvasControl throws here, unlike Win2D, which builds a control that can be
        /// drawn on.
        /// </summary>
        public CanvasControl() => throw new PlatformNotSupportedException();
        public Color ClearColor { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;
        public event TypedEventHandler<CanvasControl, Microsoft.Graphics.Canvas.UI.CanvasCreateResourcesEventArgs>? CreateResources;
        public void Invalidate() => throw new PlatformNotSupportedException();
    }
}
