using System;

namespace PlatinaLabMultiplayer.Desktop;

public sealed record CaptureRegion(double X, double Y, double Width, double Height)
{
    // Fractions increase from left to right and top to bottom. Ceiling on the
    // far side fully claims a fractional edge pixel.
    public bool TryPixels(
        int clientWidth,
        int clientHeight,
        int offsetX,
        int offsetY,
        int frameWidth,
        int frameHeight,
        out PixelRegion pixels)
    {
        pixels = default;
        // The small tolerance above 1 lets fractions that sum to one after rounding still pass;
        // NaN, infinite or non-positive values fail.
        if (!double.IsFinite(X) || !double.IsFinite(Y) ||
            !double.IsFinite(Width) || !double.IsFinite(Height) ||
            X < 0 || Y < 0 || Width <= 0 || Height <= 0 ||
            X + Width > 1.000001 || Y + Height > 1.000001 ||
            clientWidth <= 0 || clientHeight <= 0 ||
            frameWidth <= 0 || frameHeight <= 0)
            return false;

        // Offsets place the client area inside the frame, and clamping trims any part outside it.
        // Example: X 0.25, client width 800, offset 8 gives left 208.
        int left = Math.Clamp((int)Math.Floor(offsetX + X * clientWidth), 0, frameWidth);
        int top = Math.Clamp((int)Math.Floor(offsetY + Y * clientHeight), 0, frameHeight);
        int right = Math.Clamp((int)Math.Ceiling(offsetX + (X + Width) * clientWidth), 0, frameWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(offsetY + (Y + Height) * clientHeight), 0, frameHeight);
        // A region needs at least two visible pixels in both axes.
        if (right - left < 2 || bottom - top < 2) return false;

        pixels = new PixelRegion(left, top, right - left, bottom - top);
        return true;
    }
}

public readonly record struct PixelRegion(int X, int Y, int Width, int Height);

public sealed record FlyingComment(string Text, int Lane, double Started);
