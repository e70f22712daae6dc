/*
 * Computes embed capture dimensions from one uniform scale factor capped at 1, so the source is
 * shrunk or kept as is, and its aspect ratio holds up to integer truncation.
 */
namespace PlatinaLabMultiplayer.Desktop;
/// <summary>Proportional embed downscale: never upscales and preserves every screen aspect ratio.</summary>
public static class CaptureSizing
{
    public static (uint Width, uint Height) Fit(int width, int height, bool lightweight, bool cropped)
    {
        // Non-positive sizes yield 1×1.
        if (width <= 0 || height <= 0) return (1, 1);
        // Cropped captures target a pixel area (360² lightweight, else 480²) within 640×720;
        // uncropped ones fit a 640×360 box, or 480×270 when lightweight. E.g. uncropped 1920×1080
        // gives 640×360; cropped 1000×1000 gives sqrt(230400/1000000)=0.48, so 480×480.
        var scale = cropped
            ? Math.Min(1, Math.Min(Math.Sqrt((lightweight ? 360.0 * 360.0 : 480.0 * 480.0) / ((double)width * height)), Math.Min(640.0 / width, 720.0 / height)))
            : Math.Min(1, Math.Min((lightweight ? 480.0 : 640.0) / width, (lightweight ? 270.0 : 360.0) / height));
        return ((uint)Math.Max(1, width * scale), (uint)Math.Max(1, height * scale));
    }
}
