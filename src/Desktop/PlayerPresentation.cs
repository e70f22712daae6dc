using System.Globalization;

namespace PlatinaLabMultiplayer.Desktop;

public static class PlayerPresentation
{
    /// <summary>Whole seconds, never below zero, so the state file changes at most once a second.</summary>
    public static double DisplayAge(double seconds) => Math.Max(0, Math.Floor(seconds));
}

/// <summary>The text of one player card.</summary>
public sealed record PlayerText(string Heading, string Score, string Combo, string Accuracy, string Status)
{
    public static PlayerText Create(PlayerRow row, bool roundStarted) => new(
        (row.Host ? "[방장] " : "") + row.Name + (row.Chart.Length > 0 ? " · " + row.Chart : ""),
        row.Score.ToString("N0", CultureInfo.InvariantCulture) + "점",
        row.Combo.ToString(CultureInfo.InvariantCulture) + "콤보",
        row.Accuracy.Length > 0 ? row.Accuracy : "—",
        StatusText(row, roundStarted));

    static string StatusText(PlayerRow row, bool roundStarted) => row.Departure switch
    {
        "paused" => "일시정지로 이탈",
        "left" => "곡에서 나감",
        "disconnected" => "연결 끊김",
        _ when row.Spectator => "관전",
        _ when row.GameOver => "게임 오버",
        _ when row.Ended => "완주",
        _ when row.Waiting => "대기중",
        _ when !roundStarted => row.Host ? "방장" : row.LobbyReady ? "READY" : "준비 전",
        _ when row.AgeSeconds >= 3 => row.AgeSeconds.ToString("0", CultureInfo.InvariantCulture) + "초 전 점수",
        _ => "연주 중"
    };
}

/// <summary>Keeps the last text per player id while its row is unchanged; bounded at 16 ids.</summary>
public sealed class PlayerTextCache
{
    readonly Dictionary<int, (PlayerRow Row, bool Started, PlayerText Text)> texts = [];
    public PlayerText Get(PlayerRow row, bool roundStarted)
    {
        if (texts.TryGetValue(row.Id, out var cached) && cached.Row == row && cached.Started == roundStarted) return cached.Text;
        if (texts.Count >= 16 && !texts.ContainsKey(row.Id)) texts.Clear();
        var text = PlayerText.Create(row, roundStarted);
        texts[row.Id] = (row, roundStarted, text);
        return text;
    }
}

/// <summary>Offsets inside a card: a square photo on the left when there is one, the text beside it.</summary>
public readonly record struct PlayerCardContent(float PhotoX, float PhotoY, float PhotoSize, float TextX, float TextWidth)
{
    public static PlayerCardContent Create(float cellWidth, float cellHeight, bool hasPhoto)
    {
        if (!hasPhoto) return new(0, 0, 0, 6, Math.Max(1, cellWidth - 12));
        var size = Math.Max(1, Math.Min(cellHeight - 12, cellWidth * .3f));
        return new(6, (cellHeight - size) / 2, size, size + 12, Math.Max(1, cellWidth - size - 18));
    }
}

public readonly record struct CardCell(float X, float Y, float Width, float Height, float FontSize);

public static class CardLayout
{
    /// <summary>A grid of at least count cells whose column count gives the largest cards.</summary>
    public static CardCell[] Arrange(int count, float width, float height)
    {
        count = Math.Max(1, count); width = Math.Max(1, width); height = Math.Max(1, height);
        int columns = 1; float best = -1;
        for (var c = 1; c <= count; c++)
        {
            var rows = (count + c - 1) / c;
            var fit = Math.Min(width / c / 1.6f, height / rows);
            if (fit > best) { best = fit; columns = c; }
        }
        int lines = (count + columns - 1) / columns;
        float w = width / columns, h = height / lines;
        return Enumerable.Range(0, count)
            .Select(i => new CardCell(i % columns * w, i / columns * h, w, h, Math.Max(1, Math.Min(18, h / 7.2f)))).ToArray();
    }
}
