namespace PlatinaLabMultiplayer.Network;

/// <summary>
/// A chart identity is "song/pattern/line/plus". Rooms agree on the song; key count and difficulty
/// stay each player's own choice.
/// </summary>
public static class SongIdentity
{
    public static string Song(string identity)
    {
        int slash = identity.IndexOf('/');
        return slash < 0 ? identity : identity[..slash];
    }

    /// <summary>Same song, compared ordinally; a missing or empty song never matches.</summary>
    public static bool Same(string? a, string? b)
    {
        if (a is null || b is null) return false;
        var song = Song(a);
        return song.Length > 0 && song == Song(b);
    }
}
