using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PlatinaLabMultiplayer;
using PlatinaLabMultiplayer.Network;
using Xunit;

namespace PlatinaMultiplayer.Tests;

/// <summary>Starts the room directory stand-in on a free port and points the tunnel stand-in at a
/// certificate: the one the environment names (TUNNEL_CERT, TUNNEL_KEY, trusted via SSL_CERT_FILE),
/// or else one made here and trusted by setting SSL_CERT_FILE for this process.</summary>
public sealed class InternetRoomFixture : IDisposable
{
    public readonly string Base, TunnelPath = Path.Combine(AppContext.BaseDirectory, "Tunnel");
    readonly Process directory;

    [DllImport("libc", EntryPoint = "setenv")] static extern int SetNative(string name, string value, int overwrite);

    public InternetRoomFixture()
    {
        var root = Path.Combine(Path.GetTempPath(), "internet-room-tests-" + Environment.ProcessId);
        if (string.IsNullOrEmpty(BepInEx.Paths.BepInExRootPath))
        {
            BepInEx.Paths.GameRootPath = root;
            BepInEx.Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            BepInEx.Paths.PluginPath = Path.Combine(root, "BepInEx", "plugins");
        }
        Directory.CreateDirectory(Plugin.DataDir);
        Directory.CreateDirectory(root);
        if (new[] { "TUNNEL_CERT", "TUNNEL_KEY", "SSL_CERT_FILE" }.Any(v => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(v))))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            string cert = Path.Combine(root, "cert.pem"), keyFile = Path.Combine(root, "key.pem");
            File.WriteAllText(cert, certificate.ExportCertificatePem());
            File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
            Environment.SetEnvironmentVariable("TUNNEL_CERT", cert);
            Environment.SetEnvironmentVariable("TUNNEL_KEY", keyFile);
            // TLS reads SSL_CERT_FILE from the native environment when it first loads the trust store.
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", cert);
            SetNative("SSL_CERT_FILE", cert, 1);
        }
        int port = FreePort();
        Base = "http://127.0.0.1:" + port;
        directory = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RoomDirectory"), port.ToString())
        { RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        Assert.True(Until(() => { try { return http.GetAsync(Base + "/rooms").Result.IsSuccessStatusCode; } catch { return false; } }, 15),
            "room directory stand-in did not start");
    }

    public void UseDirectory(bool on)
    {
        if (on) File.WriteAllText(InternetRoom.SettingPath, Base + "\n");
        else File.Delete(InternetRoom.SettingPath);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static bool Until(Func<bool> condition, double seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    public void Dispose() { try { directory.Kill(); directory.Dispose(); } catch (Exception) { } }
}

public sealed class InternetRoomTests(InternetRoomFixture fixture) : IClassFixture<InternetRoomFixture>
{
    const string Build = "0.4.12/TESTBUILD";

    /// <summary>A hosted room: the server, the host's own client joined over TCP, and the internet room.</summary>
    sealed class Hosted : IDisposable
    {
        public readonly RoomServer Server = new(InternetRoomFixture.FreePort(), null, "Internet test", 90000d, true);
        public readonly RoomClient Host = new();
        public readonly InternetRoom Room;

        public Hosted(string tunnelPath)
        {
            _ = Host.Connect("127.0.0.1", Server.Port, Server.Code, "Host", Build);
            Room = new InternetRoom(Server, tunnelPath);
            Assert.True(InternetRoomFixture.Until(() => { Host.Pump(); return Host.Joined; }), "host did not join: " + Host.Status);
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
        Assert.True(InternetRoomFixture.Until(() => { guest.Pump(); hosted.Host.Pump(); return guest.Joined && guest.Members == 2; }),
            "guest did not join through the tunnel: " + guest.Status);
        Assert.True(InternetRoomFixture.Until(() => { hosted.Host.Pump(); return hosted.Host.Members == 2; }), "host did not see the guest");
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
            Assert.True(InternetRoomFixture.Until(() => (found = Find(hosted.Server.Code)) != null, 30), "room not listed: " + hosted.Room.Status);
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
        Assert.True(InternetRoomFixture.Until(() => (found = Find(hosted.Server.Code)) != null, 30), "room not listed: " + hosted.Room.Status);
        Assert.StartsWith("wss://", found!.Address);
        using var guest = JoinAsGuest(found.Address, found.Room.Code, hosted);
        Assert.True(InternetRoomFixture.Until(() => Find(hosted.Server.Code)?.Room.Members == 2, 15), "listing did not follow the members");
    }

    [Fact]
    public void WithoutDirectoryScanFailsAndHostingStillWorks()
    {
        fixture.UseDirectory(false);
        var error = Assert.ThrowsAny<Exception>(() => InternetRoom.Scan(Build).GetAwaiter().GetResult());
        Assert.Contains("room-directory.txt", error.Message);
        using var hosted = new Hosted(fixture.TunnelPath);
        Assert.True(InternetRoomFixture.Until(() => hosted.Room.Status?.StartsWith("No room directory set") == true, 30), "status: " + hosted.Room.Status);
        using var guest = JoinAsGuest(hosted.Room.Address!, hosted.Server.Code, hosted);
        using var broken = new InternetRoom(hosted.Server, Path.Combine(Path.GetTempPath(), "no-such-tunnel"));
        Assert.StartsWith("Tunnel failed", broken.Status);
    }
}
