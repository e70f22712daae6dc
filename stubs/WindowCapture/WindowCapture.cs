// Stands in for the OS's window capture (for the companion); not the real thing: every window is the same
// generated picture.
using SkiaSharp;

namespace WindowCapture;

/// <summary>One grabbed window: the whole frame, its client area's size and offset inside it, and its pixels.</summary>
public sealed class WindowFrame : IDisposable
{
    public const int FrameWidth = 1296, FrameHeight = 759, ClientWidth = 1280, ClientHeight = 720, OffsetX = 8, OffsetY = 31, Quality = 70;
    public int Width => Image.Width;
    public int Height => Image.Height;
    public SKImage Image { get; }
    WindowFrame(SKImage image) => Image = image;

    /// <summary>The main window of process <paramref name="pid"/>: a border and title bar around a client area
    /// with a gradient whose colours turn with time and a bar that falls through it.</summary>
    public static WindowFrame Grab(int pid)
    {
        using var surface = SKSurface.Create(new SKImageInfo(FrameWidth, FrameHeight));
        var canvas = surface.Canvas;
        canvas.Clear(new SKColor(40, 40, 48));
        var t = Environment.TickCount64 / 1000.0;
        var hue = (float)(t * 40 % 360);
        var client = SKRect.Create(OffsetX, OffsetY, ClientWidth, ClientHeight);
        using var shader = SKShader.CreateLinearGradient(new(client.Left, client.Top), new(client.Right, client.Bottom),
            [SKColor.FromHsv(hue, 70, 90), SKColor.FromHsv((hue + 140) % 360, 70, 40)], SKShaderTileMode.Clamp);
        using (var paint = new SKPaint { Shader = shader }) canvas.DrawRect(client, paint);
        using (var bar = new SKPaint { Color = SKColors.White })
            canvas.DrawRect(SKRect.Create(client.Left + ClientWidth * .3f, client.Top + (float)(t % 1) * ClientHeight, ClientWidth * .4f, 12), bar);
        return new(surface.Snapshot());
    }

    /// <summary>Crops (x, y, width, height) of the frame, scales it to outWidth x outHeight and encodes a JPEG.</summary>
    public byte[] Jpeg(int x, int y, int width, int height, int outWidth, int outHeight)
    {
        using var surface = SKSurface.Create(new SKImageInfo(outWidth, outHeight));
        surface.Canvas.DrawImage(Image, SKRect.Create(x, y, width, height), SKRect.Create(outWidth, outHeight),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), null);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, Quality);
        return data.ToArray();
    }

    public void Dispose() => Image.Dispose();
}
