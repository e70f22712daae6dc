/*
 * Runs real RoomClients, and one raw Peer, against a RoomServer on loopback, pumping every client
 * until a condition holds or ten seconds pass. The tests check that the server refuses a join with
 * the wrong code, another build, or a full room, giving a reason for each, and that it refuses a
 * load request from a player who is not the host.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PlatinaLabMultiplayer.Network;
using Xunit;

namespace PlatinaMultiplayer.Tests;

/// <summary>Real RoomClients against a real RoomServer on a free loopback port.</summary>
public class RoomServerTests
{
    /// <summary>
    /// P is a pattern identity in the same slash form as the plug-in's, and Build is the
    /// fingerprint every client uses unless a test passes another.
    /// </summary>
    const string P = "song1/0/4/0", Build = "build-1";

    /// <summary>Pumps the clients until the condition holds; fails after 10 s.</summary>
    static void Pump(Func<bool> until, params RoomClient[] clients) =>
        Assert.True(PluginFixture.Until(() => { foreach (var c in clients) c.Pump(); return until(); }, 10), "condition not reached");

    static RoomClient Join(RoomServer server, string name, string build = Build, string? code = null)
    {
        var c = new RoomClient();
        // The connect task is discarded; every step of the join happens in later Pump calls.
        _ = c.Connect("127.0.0.1", server.Port, code ?? server.Code, name, build);
        return c;
    }

    /// <summary>Joins and waits until the clock is usable.</summary>
    static RoomClient Joined(RoomServer server, string name)
    {
        var c = Join(server, name);
        Pump(() => c.Joined && c.ClockReady, c);
        return c;
    }

    [Fact]
    public void JoinsWithWrongCodeOtherBuildOrFullRoomAreRefused()
    {
        using var server = new RoomServer(0, "0123ABCD", null, 90000, false);
        // A second server on a port already in use throws a socket error rather than sharing it.
        Assert.ThrowsAny<SocketException>(() => new RoomServer(server.Port, null, null, 90000, false));
        // Eight members fill the room, so the listing must no longer offer it as joinable.
        var members = Enumerable.Range(0, 8).Select(i => Join(server, "P" + i)).ToArray();
        Pump(() => members.All(c => c.Joined && c.Members == 8), members);
        Assert.False(server.Listing().Joinable);
        foreach (var (code, build, reason) in new[] { ("FFFFFFFF", Build, "Wrong room code"), ("0123ABCD", "other", "Game build differs"), ("0123ABCD", Build, "Room is full") })
        {
            var errors = new List<string>();
            using var c = Join(server, "Late", build, code);
            // The handler is set after Join starts, which works because nothing is processed until
            // Pump runs.
            c.Event = (kind, data) => { if (kind == "network_error") errors.Add(data.ToString()!); };
            Pump(() => !c.Connecting && !c.Joined, c);
            // Each refusal gives exactly one network error, and it contains the expected reason.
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
        // After the refusal, nothing is loading on the host and the listing shows no round in
        // progress.
        Assert.False(host.Loading || server.Listing().InProgress);
    }
}
