namespace PlatinaLabMultiplayer.Desktop;

/// <summary>
/// A profile photo is base64 JPEG small enough for the 8 KiB profile message: at most 6,800
/// characters, decoding to bytes that start with FF D8. Never throws.
/// </summary>
public static class ProfileImage
{
    public const int MaxChars = 6800;

    public static bool Valid(string image)
    {
        if (string.IsNullOrEmpty(image) || image.Length > MaxChars || image.Length % 4 != 0) return false;
        var bytes = new byte[image.Length / 4 * 3];
        return Convert.TryFromBase64String(image, bytes, out int length) && length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;
    }
}
