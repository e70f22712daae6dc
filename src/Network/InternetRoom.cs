namespace PlatinaLabMultiplayer.Network;

// Placeholder that compiles; the real internet room is being written.
public sealed class InternetRoom : IDisposable
{
    public InternetRoom(RoomServer server, string cloudflaredPath) { }
    public string? Status { get; private set; }
    public static Task<DiscoveredRoom[]> Scan(string buildFingerprint) => Task.FromResult(Array.Empty<DiscoveredRoom>());
    public void Dispose() { }
}
