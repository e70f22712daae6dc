/*
 * Covers the small rules the room and the overlay depend on: how song identity is compared,
 * length-prefixed framing and its size limit, card layout in any area, profile image checks, and
 * snapshot writes that skip unchanged data but try again after a failed write.
 */
using System.Buffers.Binary;
using System.Text.Json;
using PlatinaLabMultiplayer.Desktop;
using PlatinaLabMultiplayer.Network;
using Xunit;

namespace PlatinaMultiplayer.Tests;

/// <summary>The rules the jobs rest on, where one wrong branch breaks a room or the overlay.</summary>
public class RulesTests
{
    [Fact]
    public void ChartsOfOneSongAreTheSameSongAndNothingMatchesAMissingOne()
    {
        Assert.True(SongIdentity.Same("dawn/0/4/False", "dawn/1/6/True"));
        Assert.False(SongIdentity.Same("dawn/0/4/False", "dusk/0/4/False"));
        // A null or empty identity never matches anything, not even another empty one.
        Assert.False(SongIdentity.Same(null, "dawn/0/4/False"));
        Assert.False(SongIdentity.Same("", ""));
        Assert.Equal("dawn", SongIdentity.Song("dawn/0/4/False"));
    }

    [Fact]
    public void FramesUpToTheVideoLimitGoOutWholeAndLargerOnesAreRefused()
    {
        using var frame = new FrameBuffer();
        var writer = new Utf8JsonWriter(frame);
        // 98304 bytes encode to 131072 base64 characters, and one copy of that must still fit in a
        // frame.
        var image = Convert.ToBase64String(Enumerable.Range(0, 98304).Select(i => (byte)(i * 7)).ToArray());
        frame.Reset(); writer.Reset(frame);
        JsonSerializer.Serialize(writer, new Wire { Kind = "video", Image = image });
        writer.Flush();
        var bytes = frame.Frame;
        // A frame starts with a 4-byte big-endian length equal to the number of payload bytes
        // after it.
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32BigEndian(bytes.Span));
        Assert.Equal(image, JsonSerializer.Deserialize<Wire>(bytes.Span[4..])!.Image);
        frame.Reset(); writer.Reset(frame);
        // Twice the image exceeds the limit, so serializing throws before any partial frame is
        // used.
        var error = Assert.Throws<InvalidOperationException>(() => { JsonSerializer.Serialize(writer, new Wire { Image = image + image }); writer.Flush(); });
        Assert.Equal("frame too large", error.Message);
    }

    [Fact]
    public void TheCardGridAlwaysHasACellForEveryPlayer()
    {
        // A zero width and a negative height still give one cell for each player.
        Assert.Equal(5, CardLayout.Arrange(5, 0, -3).Length);
        var cells = CardLayout.Arrange(4, 800, 200);
        Assert.Equal(4, cells.Length);
        // Cells stay inside the 800 by 200 area within 0.01 for float rounding, with a font size
        // of at least 1.
        Assert.All(cells, c => Assert.True(c.X + c.Width <= 800.01f && c.Y + c.Height <= 200.01f && c.FontSize >= 1));
    }

    [Fact]
    public void AnEmptyOrMalformedBase64TextIsNoProfilePhoto()
    {
        Assert.False(ProfileImage.Valid(""));
        Assert.False(ProfileImage.Valid("/9j/@@@="));
    }

    [Fact]
    public void AnUnchangedSnapshotIsNotWrittenAgainAndAFailedWriteIsRetried()
    {
        var folder = Directory.CreateTempSubdirectory("snapshot-").FullName;
        var path = Path.Combine(folder, "state.json");
        using var writer = new AtomicSnapshotWriter<PlayerRow>(path);
        var row = new PlayerRow(1, "A", false, false, false, 10, 1, "", false, false, 0);
        writer.Write(row);
        File.Delete(path);
        // The row is unchanged, so the writer does not write it again even though the file was
        // deleted.
        writer.Write(row);
        Assert.False(File.Exists(path));
        // A directory at the temporary path makes the next write fail.
        Directory.CreateDirectory(path + ".tmp");
        Assert.ThrowsAny<Exception>(() => writer.Write(row with { Score = 20 }));
        Directory.Delete(path + ".tmp");
        // After the failure, the changed row is written, so a failed write is not recorded as
        // done.
        writer.Write(row with { Score = 20 });
        Assert.Equal(20, JsonSerializer.Deserialize<PlayerRow>(File.ReadAllText(path))!.Score);
    }
}
