extern alias companion;
using System.Text.Json;
using PlatinaLabMultiplayer.Desktop;
using SkiaSharp;
using WindowCapture;
using Xunit;
using C = companion::PlatinaLabMultiplayer.Desktop;

/// <summary>The companion's steps as Main runs them, read back through the plug-in's own Desktop code.</summary>
public class CompanionTests
{
    static string NewFolder() => Directory.CreateTempSubdirectory("companion-").FullName;

    [Fact]
    public void TypedLinesBecomeCommandFilesTheInboxReadsInOrder()
    {
        var folder = NewFolder();
        C.Companion.WriteCommand(folder, C.Companion.Command("joinCode 1A2B3C4D Alice")!);
        C.Companion.WriteCommand(folder, C.Companion.Command("chat hello world")!);
        Assert.Null(C.Companion.Command("   "));
        using var inbox = new FileCommandInbox(folder);
        var taken = new List<DesktopCommand>();
        for (var i = 0; i < 300 && taken.Count < 2; i++)
        {
            inbox.Poll();
            Thread.Sleep(10);
            while (inbox.TryTake(out var command)) taken.Add(command);
        }
        Assert.Equal([new DesktopCommand("joinCode", Name: "Alice", Code: "1A2B3C4D"), new DesktopCommand("chat", "hello world")], taken);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void CaptureStateWritesAJpegOfTheMappedAndFittedSize()
    {
        var folder = NewFolder();
        var region = new CaptureRegion(.3, .05, .4, .9);
        // The state travels as state.json does: written by the plug-in's type, read by the companion's.
        var state = JsonSerializer.Deserialize<C.DesktopState>(JsonSerializer.SerializeToUtf8Bytes(
            new DesktopState { Capture = true, NoteCaptureRegion = region, AdditionalOptimizationActive = true }))!;
        Assert.True(region.TryPixels(WindowFrame.ClientWidth, WindowFrame.ClientHeight, WindowFrame.OffsetX, WindowFrame.OffsetY,
            WindowFrame.FrameWidth, WindowFrame.FrameHeight, out var pixels));
        var expected = CaptureSizing.Fit(pixels.Width, pixels.Height, lightweight: true, cropped: true);

        Assert.Equal(expected, C.Companion.Capture(folder, state, Environment.ProcessId));
        using var file = FrameFile.Read(Path.Combine(folder, "capture.jpg"));
        var info = SKBitmap.DecodeBounds(file.Bytes);
        Assert.Equal(((uint)info.Width, (uint)info.Height), expected);
        Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(new SKMemoryStream(file.Bytes.ToArray())).EncodedFormat);

        Assert.Null(C.Companion.Capture(NewFolder(), state with { Capture = false }, Environment.ProcessId));
    }
}
