using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PlatinaLabMultiplayer.Network;
using Xunit;

namespace PlatinaMultiplayer.Tests;

/// <summary>Real RoomClients against a real RoomServer on a free loopback port.</summary>
public class RoomServerTests
{
    const string P = "song1/0/4/0", Build = "build-1";

    /// <summary>Pumps the clients until the condition holds; fails after 10 s.</summary>
    static void Pump(Func<bool> until, params RoomClient[] clients) =>
        Assert.True(PluginFixture.Until(() => { foreach (var c in clients) c.Pump(); return until(); }, 10), "condition not reached");

    static RoomClient Join(RoomServer server, string name, string build = Build, string? code = null)
    {
        var c = new RoomClient();
        _ = c.Connect("127.0.0.1", server.Port, code ?? server.Code, name, build);
        return c;
    }

    /// <summary>Joins and waits until the clock is usable and everyone counts the newcomer.</summary>
    static RoomClient Joined(RoomServer server, string name, params RoomClient[] others)
    {
        var c = Join(server, name);
        var everyone = others.Append(c).ToArray();
        Pump(() => c.Joined && c.ClockReady && everyone.All(x => x.Members == everyone.Length), everyone);
        return c;
    }

    /// <summary>Host loads P, both accept and report their chart; returns once both hold a commit.</summary>
    static void Start(RoomClient host, RoomClient guest, string guestPattern = P)
    {
        Assert.True(host.RequestLoad(P));
        Pump(() => host.Loading && guest.Loading, host, guest);
        host.LoadAccepted(); host.Ready(P);
        guest.LoadAccepted(); guest.Ready(guestPattern);
        Pump(() => host.StartAtLocalMs != null && guest.StartAtLocalMs != null, host, guest);
    }

    static (RoomServer, RoomClient, RoomClient) Room(bool requireLobbyReady = false)
    {
        var server = new RoomServer(0, null, null, 90000, requireLobbyReady);
        var host = Joined(server, "Host");
        return (server, host, Joined(server, "Guest", host));
    }

    [Fact]
    public void RoundRunsFromSelectionToResults()
    {
        var (server, host, guest) = Room(requireLobbyReady: true);
        using var _s = server; using var _h = host; using var _g = guest;
        Assert.Matches("^[A-F0-9]{8}$", server.Code);
        Assert.True(host.IsHost && !guest.IsHost);
        Assert.Equal((2, Build, server.Port), (server.Listing().Members, server.Listing().Build, server.Listing().Score));

        host.Select(P);
        Pump(() => guest.Selection == P && guest.SelectionRevision == 1, host, guest);
        Assert.True(guest.SetLobbyReady(true));
        Pump(() => host.EveryoneLobbyReady && host.RequiredReadyMembers == 1, host, guest);

        Start(host, guest, "song1/2/6/0");
        Assert.InRange(host.StartAtLocalMs!.Value - host.LocalNowMs, 3000, 5000);
        // Both clients share one clock here, so their corrected start times must agree.
        Assert.InRange(Math.Abs(host.StartAtLocalMs.Value - guest.StartAtLocalMs!.Value), 0, 10);
        Assert.True(host.RoundActive && guest.RoundActive && server.Listing().InProgress);

        host.Score(1000, 10, 100, false, accuracy: "99.00%");
        Pump(() => guest.RemoteScores.ContainsKey(host.PlayerId), host, guest);
        var s = guest.RemoteScores[host.PlayerId];
        Assert.Equal(("Host", P, 1000, "99.00%"), (s.Name, s.Pattern, s.Score, s.Accuracy));

        guest.Score(2000, 20, 100, true);
        host.Score(1500, 15, 200, true);
        Pump(() => host.Round == 1 && guest.Round == 1 && !host.RoundActive && !guest.RoundActive, host, guest);
        var result = host.LastResults[guest.PlayerId];
        Assert.Equal(("Guest", "song1/2/6/0", 2000, true), (result.Name, result.Pattern, result.Score, result.Ended));
        Assert.False(server.Listing().InProgress);
    }

    [Fact]
    public void WithdrawIsRelayedAsDepartureThenRoundCompletes()
    {
        var (server, host, guest) = Room();
        using var _s = server; using var _h = host; using var _g = guest;
        Start(host, guest);
        guest.Withdraw("paused");
        Pump(() => host.LastResults.TryGetValue(guest.PlayerId, out var w) && w.Departure == "paused"
            && host.Players.Single(p => p.Id == guest.PlayerId).Waiting, host, guest);
        Assert.True(guest.Waiting && host.RoundActive);

        host.Score(1500, 15, 200, true);
        Pump(() => host.Round == 1 && guest.Round == 1 && !guest.Waiting && !host.RoundActive, host, guest);
    }

    [Fact]
    public void CancelDuringLoadCancelsTheRoundForOthers()
    {
        var (server, host, guest) = Room();
        using var _s = server; using var _h = host; using var _g = guest;
        Assert.True(host.RequestLoad(P));
        Pump(() => guest.Loading, host, guest);
        guest.Cancel("changed my mind");
        Pump(() => host.Cancelled && host.Round == 1 && guest.Round == 1, host, guest);
        Assert.Equal("Guest cancelled the start", host.Status);
        Assert.False(host.Loading || server.Listing().InProgress);
    }

    [Fact]
    public void JoinsWithWrongCodeOtherBuildOrFullRoomAreRefused()
    {
        using var server = new RoomServer(0, "0123ABCD", null, 90000, false);
        Assert.ThrowsAny<SocketException>(() => new RoomServer(server.Port, null, null, 90000, false));
        var members = Enumerable.Range(0, 8).Select(i => Join(server, "P" + i)).ToArray();
        Pump(() => members.All(c => c.Joined && c.Members == 8), members);
        Assert.False(server.Listing().Joinable);
        foreach (var (code, build, reason) in new[] { ("FFFFFFFF", Build, "Wrong room code"), ("0123ABCD", "other", "Game build differs"), ("0123ABCD", Build, "Room is full") })
        {
            var errors = new List<string>();
            using var c = Join(server, "Late", build, code);
            c.Event = (kind, data) => { if (kind == "network_error") errors.Add(data.ToString()!); };
            Pump(() => !c.Connecting && !c.Joined, c);
            Assert.Contains(reason, Assert.Single(errors));
        }
        foreach (var c in members) c.Dispose();
    }

    [Fact]
    public void LoadRequestFromNonHostIsRefused()
    {
        using var server = new RoomServer(0, null, null, 90000, false);
        using var host = Joined(server, "Host");
        // A raw peer, because RoomClient never sends a load request unless it is the host.
        var inbox = new ConcurrentQueue<Wire>();
        var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, server.Port);
        using var guest = new Peer(tcp) { Received = inbox.Enqueue };
        guest.Start();
        guest.Send(new Wire { Kind = "join", Code = server.Code, Name = "Guest", Build = Build });
        Pump(() => inbox.Any(w => w.Kind == "joined"), host);
        guest.Send(new Wire { Kind = "load_request", Round = 0, Pattern = P });
        Pump(() => inbox.Any(w => w.Kind == "error"), host);
        Assert.Equal("Only the host can start a round", inbox.First(w => w.Kind == "error").Message);
        Assert.DoesNotContain(inbox, w => w.Kind == "load");
        Assert.False(host.Loading || server.Listing().InProgress);
    }

    [Fact]
    public void LateJoinerWatchesTheRunningRound()
    {
        var (server, host, guest) = Room();
        using var _s = server; using var _h = host; using var _g = guest;
        Start(host, guest);
        using var late = Join(server, "Late");
        Pump(() => late.LateSpectator && host.RemoteSpectator, host, guest, late);
        Assert.True(late.Spectator && late.RoundActive && late.Round == 0);
        Assert.Equal(2, late.InformationPlayers.Length);
        Assert.Equal(host.PlayerId, host.VideoSourceId);

        host.Score(500, 5, 100, false);
        Pump(() => late.RemoteScores.ContainsKey(host.PlayerId), host, guest, late);
    }

    [Fact]
    public void KickedPlayerSeesTheReason()
    {
        var (server, host, guest) = Room();
        using var _s = server; using var _h = host; using var _g = guest;
        host.Kick(guest.PlayerId);
        Pump(() => !guest.Joined && !guest.Connecting && host.Members == 1, host, guest);
        Assert.Equal("Kicked by the host", guest.Status);
    }
}
