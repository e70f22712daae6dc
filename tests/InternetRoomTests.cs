using System.Net.Http.Json;
using PlatinaLabMultiplayer.Network;
using Xunit;

namespace PlatinaMultiplayer.Tests;

[Collection("plugin")]
public sealed class InternetRoomTests(PluginFixture fixture)
{
    const string Build = "0.4.12/TESTBUILD";

    /// <summary>A hosted room: the server, the host's own client joined over TCP, and the internet room.</summary>
    sealed class Hosted : IDisposable
    {
        public readonly RoomServer Server = new(PluginFixture.FreePort(), null, "Internet test", 90000d, true);
        public readonly RoomClient Host = new();
        public readonly InternetRoom Room;

        public Hosted(string tunnelPath)
        {
            _ = Host.Connect("127.0.0.1", Server.Port, Server.Code, "Host", Build);
            Room = new InternetRoom(Server, tunnelPath);
            Assert.True(PluginFixture.Until(() => { Host.Pump(); return Host.Joined; }), "host did not join: " + Host.Status);
        }

        public void Dispose() { Room.Dispose(); Host.Dispose(); Server.Dispose(); }
    }

    static DiscoveredRoom? Find(string code, string build = Build)
    {
        try { return InternetRoom.Scan(build).Result.FirstOrDefault(r => r.Room.Code == code); }
        catch (AggregateException) { return null; }
    }

    static RoomClient JoinAsGuest(string address, string code, Hosted hosted)
    {
        var guest = new RoomClient();
        _ = guest.ConnectInternet(address, code, "Guest", Build);
        Assert.True(PluginFixture.Until(() => { guest.Pump(); hosted.Host.Pump(); return guest.Joined && guest.Members == 2; }),
            "guest did not join through the tunnel: " + guest.Status);
        Assert.True(PluginFixture.Until(() => { hosted.Host.Pump(); return hosted.Host.Members == 2; }), "host did not see the guest");
        return guest;
    }

    [Fact]
    public void HostedRoomIsListedForItsBuildOnly()
    {
        fixture.UseDirectory(true);
        using (var http = new HttpClient())
            http.PostAsJsonAsync(fixture.Base + "/rooms", new DiscoveredRoom(new Wire { Kind = "room", Code = "0BADC0DE", Name = "Other", Build = "other-build" }, "wss://localhost:1"), System.Text.Json.JsonSerializerOptions.Default).Result.EnsureSuccessStatusCode();
        DiscoveredRoom? found = null;
        using (var hosted = new Hosted(fixture.TunnelPath))
        {
            Assert.True(PluginFixture.Until(() => (found = Find(hosted.Server.Code)) != null, 30), "room not listed: " + hosted.Room.Status);
            Assert.StartsWith("Listed at wss://localhost:", hosted.Room.Status);
            Assert.Equal(hosted.Room.Address, found!.Address);
            var listing = hosted.Server.Listing();
            Assert.Equal(1, found.Room.Members);
            Assert.Equal(listing.Capacity, found.Room.Capacity);
            Assert.Equal(hosted.Server.Port, found.Room.Score);
            Assert.Matches("^[A-F0-9]{8}$", found.Room.Code);
            var rooms = InternetRoom.Scan(Build).Result;
            Assert.All(rooms, r => Assert.Equal(Build, r.Room.Build));
            Assert.DoesNotContain(rooms, r => r.Room.Code == "0BADC0DE");
            Assert.NotNull(Find("0BADC0DE", "other-build"));
        }
        Assert.Null(Find(found!.Room.Code));
    }

    [Fact]
    public void GuestJoinsThroughTheTunnelByTheScannedAddress()
    {
        fixture.UseDirectory(true);
        using var hosted = new Hosted(fixture.TunnelPath);
        DiscoveredRoom? found = null;
        Assert.True(PluginFixture.Until(() => (found = Find(hosted.Server.Code)) != null, 30), "room not listed: " + hosted.Room.Status);
        Assert.StartsWith("wss://", found!.Address);
        using var guest = JoinAsGuest(found.Address, found.Room.Code, hosted);
        Assert.True(PluginFixture.Until(() => Find(hosted.Server.Code)?.Room.Members == 2, 15), "listing did not follow the members");
    }

    [Fact]
    public void WithoutDirectoryScanFailsAndHostingStillWorks()
    {
        fixture.UseDirectory(false);
        var error = Assert.ThrowsAny<Exception>(() => InternetRoom.Scan(Build).GetAwaiter().GetResult());
        Assert.Contains("room-directory.txt", error.Message);
        using var hosted = new Hosted(fixture.TunnelPath);
        Assert.True(PluginFixture.Until(() => hosted.Room.Status?.StartsWith("No room directory set") == true, 30), "status: " + hosted.Room.Status);
        using var guest = JoinAsGuest(hosted.Room.Address!, hosted.Server.Code, hosted);
        using var broken = new InternetRoom(hosted.Server, Path.Combine(Path.GetTempPath(), "no-such-tunnel"));
        Assert.StartsWith("Tunnel failed", broken.Status);
    }
}
