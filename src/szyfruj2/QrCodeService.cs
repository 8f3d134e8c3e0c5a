/*
 * Renders and edits QR code images using SkiaSharp surfaces driven through the MAUI Graphics
 * SkiaCanvas wrapper. GenerateQrCode turns a payload into a module matrix with QRCoder and paints
 * it onto a square image. ResizePng stretches an encoded image to a given size, and
 * AddLabelToQrCode adds a white band with centred text below an existing image. Each method
 * decodes or builds its own surface, takes a snapshot and returns newly encoded bytes, so the
 * methods can be chained on byte arrays without any shared state.
 */
using System.IO;
using KSeF.Client.Api.Services;
using SkiaSharp;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Skia;
using QRCoder;

namespace szyfruj2
{
    public class QrCodeService : IQrCodeService
    {
        public byte[] GenerateQrCode(string payloadUrl, int pixelsPerModule = 20, int qrCodeSize = 300)
        {
            using QRCodeGenerator qrGenerator = new QRCodeGenerator();
            using QRCodeData qrCodeData = qrGenerator.CreateQrCode(payloadUrl, QRCodeGenerator.ECCLevel.Default);

            var moduleSize = qrCodeData.ModuleMatrix.Count;
            // Modules are scaled with a float so the matrix fills the whole side exactly. For
            // example, 300 pixels over a 29-module matrix gives about 10.34 pixels per module.
            var scale = (float)qrCodeSize / moduleSize;

            var info = new SKImageInfo(qrCodeSize, qrCodeSize);
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;

            var skiaCanvas = new SkiaCanvas 
            { 
                Canvas = canvas 
            };
            // A display scale of 1 keeps drawing coordinates equal to pixels.
            skiaCanvas.SetDisplayScale(1f);

            skiaCanvas.FillColor = Colors.White;
            skiaCanvas.FillRectangle(0, 0, qrCodeSize, qrCodeSize);

            skiaCanvas.FillColor = Colors.Black;
            for (int y = 0; y < moduleSize; y++)
            {
                for (int x = 0; x < moduleSize; x++)
                {
                    // ModuleMatrix is indexed row first, so y selects the row and x the column.
                    // Each true module is painted black over the white background.
                    if (qrCodeData.ModuleMatrix[y][x])
                    {
                        skiaCanvas.FillRectangle(x * scale, y * scale, scale, scale);
                    }
                }
            }

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 100);
            return data.ToArray();
        }

        public byte[] ResizePng(byte[] pngBytes, int targetWidth, int targetHeight)
        {
            using var bitmap = SKBitmap.Decode(pngBytes);
            var info = new SKImageInfo(targetWidth, targetHeight);
            using var surface = SKSurface.Create(info);
            
            var skiaCanvas = new SkiaCanvas { Canvas = surface.Canvas };
            skiaCanvas.SetDisplayScale(1f);

            IImage mauiImage = new SkiaImage(bitmap);

            // Draws the whole source into the target rectangle, so the aspect ratio follows
            // targetWidth and targetHeight rather than the original image.
            skiaCanvas.DrawImage(mauiImage, 0, 0, targetWidth, targetHeight);

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 100);
            return data.ToArray();
        }

        public byte[] AddLabelToQrCode(byte[] qrPng, string label, int fontSizePx = 14)
        {
            using var bitmap = SKBitmap.Decode(qrPng);
            IImage iimage = new SkiaImage(bitmap);

            int width = bitmap.Width;
            int height = bitmap.Height;

            var font = new Microsoft.Maui.Graphics.Font("Arial", fontSizePx);
            // A 1x1 surface is enough here because GetStringSize only needs a canvas with the same
            // font settings, not room to draw.
            using var measureSurface = SKSurface.Create(new SKImageInfo(1, 1));
            var measureCanvas = new SkiaCanvas { Canvas = measureSurface.Canvas };
            measureCanvas.SetDisplayScale(1f);
            measureCanvas.Font = font;
            measureCanvas.FontSize = fontSizePx;
            var textSize = measureCanvas.GetStringSize(label, font, fontSizePx);
            // Four pixels of padding are added to the text height. The (int) cast below truncates
            // it, so text 16.4 high gives a band of 20.4 and an image 20 pixels taller.
            float textHeight = textSize.Height + 4; 

            var info = new SKImageInfo(width, height + (int)textHeight);
            using var surface = SKSurface.Create(info);
            
            var skiaCanvas = new SkiaCanvas { Canvas = surface.Canvas };
            skiaCanvas.SetDisplayScale(1f);

            skiaCanvas.FillColor = Colors.White;
            skiaCanvas.FillRectangle(0, 0, width, height + textHeight);

            // The original image is drawn at its own size in the top part, leaving the added strip
            // at the bottom white.
            skiaCanvas.DrawImage(iimage, 0, 0, width, height);
            
            skiaCanvas.Font = font;
            skiaCanvas.FontSize = fontSizePx;
            skiaCanvas.FontColor = Colors.Black;
            var rect = new RectF(0, height, width, textHeight);
            // The label is centred both ways in the strip below the original image.
            skiaCanvas.DrawString(label, rect, HorizontalAlignment.Center, VerticalAlignment.Center);

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 100);
            return data.ToArray();
        }
    }
}
