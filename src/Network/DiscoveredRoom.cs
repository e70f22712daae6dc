namespace PlatinaLabMultiplayer.Network;

/// <summary>A listed internet room: the server's listing (its port carried in Score) and its wss:// address.</summary>
public sealed record DiscoveredRoom(Wire Room, string Address);
