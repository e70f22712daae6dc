namespace PlatinaLabMultiplayer.Network;

// Placeholder that compiles; the real server is being written.
public sealed class RoomServer : IDisposable
{
    public RoomServer(int port, string? code, string? name, double loadTimeoutMs, bool requireLobbyReady)
    { Port = port; Code = code ?? "00000000"; }
    public Action<string, object>? Event { get; set; }
    public string Code { get; }
    public int Port { get; }
    public void Accept(Peer peer) => peer.Dispose();
    public Wire Listing() => new() { Kind = "room", Code = Code, Score = Port };
    public void Dispose() { }
}
