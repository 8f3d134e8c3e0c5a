// Stand-in for the Microsoft.Maui.Graphics.Skia package, which no NuGet source here serves.
// It holds only what src/szyfruj2/QrCodeService.cs calls, and draws for real on an SKCanvas.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Microsoft.Maui.Graphics.Skia
{
    public class SkiaCanvas
    {
        private float _displayScale = 1f;

        public SKCanvas Canvas { get; set; }

        public Color FillColor { get; set; } = Colors.White;

        public Color FontColor { get; set; } = Colors.Black;

        public IFont Font { get; set; } = Microsoft.Maui.Graphics.Font.Default;

        public float FontSize { get; set; } = 12f;

        public void SetDisplayScale(float scale)
        {
            _displayScale = scale;
        }

        public void FillRectangle(float x, float y, float width, float height)
        {
            using var paint = new SKPaint { Color = ToSKColor(FillColor), Style = SKPaintStyle.Fill };
            Canvas.DrawRect(Scaled(x, y, width, height), paint);
        }

        public void DrawImage(IImage image, float x, float y, float width, float height)
        {
            Canvas.DrawBitmap(((SkiaImage)image).Bitmap, Scaled(x, y, width, height));
        }

        public SizeF GetStringSize(string value, IFont font, float fontSize)
        {
            using var skFont = CreateFont(font, fontSize);
            return new SizeF(skFont.MeasureText(value), skFont.Spacing);
        }

        public void DrawString(string value, RectF bounds, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment)
        {
            using var skFont = CreateFont(Font, FontSize * _displayScale);
            using var paint = new SKPaint { Color = ToSKColor(FontColor), IsAntialias = true };
            var rect = Scaled(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            float width = skFont.MeasureText(value);
            var metrics = skFont.Metrics;

            float x = horizontalAlignment switch
            {
                HorizontalAlignment.Center => rect.Left + (rect.Width - width) / 2,
                HorizontalAlignment.Right => rect.Right - width,
                _ => rect.Left
            };
            float y = verticalAlignment switch
            {
                VerticalAlignment.Center => rect.Top + (rect.Height - metrics.Descent + metrics.Ascent) / 2 - metrics.Ascent,
                VerticalAlignment.Bottom => rect.Bottom - metrics.Descent,
                _ => rect.Top - metrics.Ascent
            };
            Canvas.DrawText(value, x, y, SKTextAlign.Left, skFont, paint);
        }

        private SKRect Scaled(float x, float y, float width, float height)
        {
            return SKRect.Create(x * _displayScale, y * _displayScale, width * _displayScale, height * _displayScale);
        }

        private static SKFont CreateFont(IFont font, float size)
        {
            return new SKFont(SKTypeface.FromFamilyName(font?.Name), size);
        }

        private static SKColor ToSKColor(Color color)
        {
            return new SKColor((byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255), (byte)(color.Alpha * 255));
        }
    }

    public class SkiaImage : IImage
    {
        public SkiaImage(SKBitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public SKBitmap Bitmap { get; }

        public float Width => Bitmap.Width;

        public float Height => Bitmap.Height;

        public IImage Downsize(float maxWidthOrHeight, bool disposeOriginal = false) => throw new NotSupportedException();

        public IImage Downsize(float maxWidth, float maxHeight, bool disposeOriginal = false) => throw new NotSupportedException();

        public IImage Resize(float width, float height, ResizeMode resizeMode = ResizeMode.Fit, bool disposeOriginal = false) => throw new NotSupportedException();

        public void Save(Stream stream, ImageFormat format = ImageFormat.Png, float quality = 1) => throw new NotSupportedException();

        public Task SaveAsync(Stream stream, ImageFormat format = ImageFormat.Png, float quality = 1) => throw new NotSupportedException();

        public IImage ToPlatformImage() => throw new NotSupportedException();

        public void Draw(ICanvas canvas, RectF dirtyRect) => throw new NotSupportedException();

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }
}
