extern alias companion;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using PlatinaLabMultiplayer;
using PlatinaLabMultiplayer.Desktop;
using PlatinaLabMultiplayer.Network;
using StandIn;
using Xunit;
using C = companion::PlatinaLabMultiplayer.Desktop;

// The plug-in's collection and the other tests disturb each other's timing when run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlatinaMultiplayer.Tests;

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

/// <summary>
/// The plug-in loaded once, as the host loads it, in a game folder of its own (its classes are
/// static), with the room directory stand-in running, the tunnel stand-in where the plug-in looks for
/// it, and the tunnel's localhost certificate (the environment's, or one made here and trusted through
/// SSL_CERT_FILE for this process).
/// </summary>
public sealed class PluginFixture : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("plugin-tests-").FullName, Base, Session;
    public readonly string TunnelPath = Path.Combine(AppContext.BaseDirectory, "Tunnel");
    readonly Process directory;

    [DllImport("libc", EntryPoint = "setenv")] static extern int SetNative(string name, string value, int overwrite);

    public PluginFixture()
    {
        if (new[] { "TUNNEL_CERT", "TUNNEL_KEY", "SSL_CERT_FILE" }.Any(v => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(v))))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
            string cert = Path.Combine(Root, "cert.pem"), keyFile = Path.Combine(Root, "key.pem");
            File.WriteAllText(cert, certificate.ExportCertificatePem());
            File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
            Environment.SetEnvironmentVariable("TUNNEL_CERT", cert);
            Environment.SetEnvironmentVariable("TUNNEL_KEY", keyFile);
            // TLS reads SSL_CERT_FILE from the native environment when it first loads the trust store.
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", cert);
            SetNative("SSL_CERT_FILE", cert, 1);
        }
        Game.ChartSeconds = 4;
        // A game build of its own, so the fingerprint shows that it was read from this file.
        File.WriteAllText(Path.Combine(Root, "GameAssembly.dll"), Root);
        Game.Boot(Root, "Tester");
        // The programs the plug-in starts, where it looks for them; the companion logs what it shows.
        void Install(string name, string command)
        {
            var path = Path.Combine(BepInEx.Paths.PluginPath, "PlatinaMultiplayer", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "#!/bin/sh\nexec " + command + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Install("tools/cloudflared.exe", $"'{TunnelPath}' \"$@\"");
        Install("companion/PlatinaMultiplayer.Desktop.exe",
            $"'{Path.Combine(AppContext.BaseDirectory, "PlatinaMultiplayer.Desktop")}' \"$@\" < /dev/null > \"$1/companion.log\" 2>&1");
        int port = FreePort();
        Base = "http://127.0.0.1:" + port;
        directory = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RoomDirectory"), port.ToString())
        { RedirectStandardOutput = true })!;
        new Plugin().Load();
        UseDirectory(true);
        Session = Directory.GetDirectories(Path.Combine(Plugin.DataDir, "desktop")).Single();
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
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>Runs game frames (about 60 a second) until the condition holds, pumping the test-side clients too.</summary>
    public static bool Frames(Func<bool> condition, double seconds = 20, params RoomClient[] clients) => Until(() =>
    {
        Game.Frame();
        foreach (var client in clients) client.Pump();
        return condition();
    }, seconds);

    /// <summary>Back to a plain song selection with no room and no held start, as a test's starting point.</summary>
    public void ToSelection()
    {
        Command("leave");
        Assert.True(Frames(() =>
        {
            if (Game.Status().StartsWith("result")) Game.LeaveResult();
            else if (Game.Status().StartsWith("plus warning")) Game.AnswerWarning(false);
            else if (PlatinaLab.Main.Director.PlayDirector.Instance != null) Game.LeaveSong();
            return Plugin.Client == null && !Plugin.HasPending && Game.Status().StartsWith("selection");
        }, 30), "not back at selection: " + Game.Status() + " / " + Plugin.Status);
    }

    /// <summary>A command as the companion gives it: a JSON file in the session's commands folder.</summary>
    public void Command(string action, string value = "", string name = "", string code = "", string port = "27841") =>
        C.Companion.WriteCommand(Path.Combine(Session, "commands"), new C.DesktopCommand(action, value, name, Port: port, Code: code));

    public DesktopState State() => JsonSerializer.Deserialize<DesktopState>(File.ReadAllText(Path.Combine(Session, "state.json")))!;

    /// <summary>The plug-in's events.jsonl lines of this kind, oldest first.</summary>
    static IEnumerable<string> Events(string kind) =>
        File.ReadLines(Path.Combine(Plugin.DataDir, "events.jsonl")).Where(line => line.Contains($"\"kind\":\"{kind}\""));

    /// <summary>How many events of this kind the plug-in has logged so far.</summary>
    public static int Logged(string kind) => Events(kind).Count();

    /// <summary>The newest event of this kind, whole (timeUtc, elapsed, kind, data).</summary>
    public static JsonElement LastEvent(string kind) => JsonDocument.Parse(Events(kind).Last()).RootElement;

    public void Dispose() { try { directory.Kill(); directory.Dispose(); } catch (Exception) { } }
}
