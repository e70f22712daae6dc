namespace PlatinaLabMultiplayer.Network;

/// <summary>
/// One room member as the server reports it in state, commit and watch_round. Name and Avatar are
/// never null because readers take their Length. Ready means the player sent ready for the current
/// round; LobbyReady is the READY pressed in the lobby.
/// </summary>
public sealed record PlayerInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public bool Host { get; init; }
    public bool Spectator { get; init; }
    public bool Ready { get; init; }
    public bool Waiting { get; init; }
    public string Avatar { get; init; } = "";
    public bool LobbyReady { get; init; }
}
