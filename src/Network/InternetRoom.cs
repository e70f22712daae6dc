using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PlatinaLabMultiplayer.Network;

/// <summary>
/// Puts a hosted room on the internet: a loopback origin that takes WebSocket upgrades for the
/// server, the tunnel program forwarding a public https address to it, and a listing with the room
/// directory refreshed every 5 s and withdrawn on Dispose. Tunnel and directory problems never
/// throw; each step and failure is one line in <see cref="Status"/>.
/// </summary>
public sealed class InternetRoom : IDisposable
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    readonly RoomServer server;
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource stop = new();
    readonly object gate = new();
    readonly Process? tunnel;
    Task listing = Task.CompletedTask;
    bool announced;
    string lastLine = "";
    volatile string? status, address;

    /// <summary>The latest step or failure, one line.</summary>
    public string? Status => status;

    /// <summary>The directory's base URL: the first non-blank line of room-directory.txt in the data folder.</summary>
    public static string SettingPath => Path.Combine(Plugin.DataDir, "room-directory.txt");

    public InternetRoom(RoomServer server, string cloudflaredPath)
    {
        this.server = server;
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptLoop();
        status = "Tunnel starting";
        try
        {
            var info = new ProcessStartInfo(cloudflaredPath)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "tunnel", "--url", "http://127.0.0.1:" + port }) info.ArgumentList.Add(argument);
            tunnel = new Process { StartInfo = info, EnableRaisingEvents = true };
            tunnel.OutputDataReceived += (_, e) => Read(e.Data);
            tunnel.ErrorDataReceived += (_, e) => Read(e.Data);
            tunnel.Exited += (_, _) => Exited();
            tunnel.Start();
            tunnel.BeginOutputReadLine();
            tunnel.BeginErrorReadLine();
        }
        catch (Exception e) { tunnel = null; status = "Tunnel failed: " + e.Message; }
    }

    /// <summary>The tunnel announces its address in a box: a line saying the quick tunnel has been
    /// created, then a line with the https:// address. URLs printed before the box are ignored.</summary>
    void Read(string? line)
    {
        if (line == null) return;
        lock (gate)
        {
            if (address != null || stop.IsCancellationRequested) return;
            if (line.Contains("tunnel has been created", StringComparison.OrdinalIgnoreCase)) announced = true;
            else if (line.Trim().Length > 0) lastLine = line.Trim();
            var found = Regex.Match(line, @"https://[A-Za-z0-9.\-]+(:\d+)?");
            if (!announced || !found.Success) return;
            address = "wss://" + found.Value.Substring("https://".Length);
            status = "Tunnel open at " + address;
            listing = List(address);
        }
    }

    void Exited()
    {
        if (stop.IsCancellationRequested) return;
        try { tunnel!.WaitForExit(); } catch (Exception) { }
        if (stop.IsCancellationRequested) return;
        int code = -1;
        try { code = tunnel!.ExitCode; } catch (Exception) { }
        status = address == null
            ? $"Tunnel failed: exited with code {code}" + (lastLine.Length > 0 ? ": " + lastLine : "")
            : $"Tunnel stopped (code {code}); room no longer reachable";
    }

    async Task List(string wss)
    {
        while (!stop.IsCancellationRequested && tunnel is { HasExited: false })
        {
            var room = server.Listing();
            // The room's build is known once its host has joined; until then it is not listed.
            if (room.Build.Length == 0)
            {
                try { await Task.Delay(100, stop.Token); } catch (OperationCanceledException) { return; }
                continue;
            }
            string? line;
            try
            {
                if (DirectoryBase() is not { } directory) line = "No room directory set; room not listed (" + wss + ")";
                else
                {
                    var body = JsonSerializer.Serialize(new DiscoveredRoom(room, wss));
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var response = await Http.PostAsync(directory + "/rooms", content, stop.Token);
                    response.EnsureSuccessStatusCode();
                    line = "Listed at " + wss;
                }
            }
            catch (Exception e) { line = "Listing failed: " + e.GetBaseException().Message; }
            if (stop.IsCancellationRequested || tunnel.HasExited) return;
            status = line;
            try { await Task.Delay(5000, stop.Token); } catch (OperationCanceledException) { return; }
        }
    }

    async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            try { _ = Upgrade(await listener.AcceptSocketAsync()); }
            catch (Exception) when (!stop.IsCancellationRequested) { await Task.Delay(100); }
            catch (Exception) { return; }
        }
    }

    /// <summary>Answers one HTTP upgrade by hand (any Host header, as a tunnel forwards the public
    /// one) and hands the WebSocket to the server as a Peer; anything else gets a 400.</summary>
    async Task Upgrade(Socket socket)
    {
        var stream = new NetworkStream(socket, true);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var buffer = new byte[8192];
            int count = 0, end;
            while ((end = buffer.AsSpan(0, count).IndexOf("\r\n\r\n"u8)) < 0)
            {
                if (count == buffer.Length) throw new IOException("request too large");
                int read = await stream.ReadAsync(buffer.AsMemory(count), timeout.Token);
                if (read == 0) throw new IOException("closed");
                count += read;
            }
            var head = Encoding.ASCII.GetString(buffer, 0, end);
            var key = Regex.Match(head, @"^Sec-WebSocket-Key:[ \t]*(\S+)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!head.StartsWith("GET ", StringComparison.Ordinal) || !key.Success || end + 4 != count
                || !Regex.IsMatch(head, @"^Upgrade:[ \t]*websocket\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), timeout.Token);
                stream.Dispose();
                return;
            }
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Groups[1].Value + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"), timeout.Token);
            server.Accept(new Peer(new WebSocketStream(WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(20)))));
        }
        catch (Exception) { stream.Dispose(); }
    }

    static string? DirectoryBase()
    {
        var path = SettingPath;
        return File.Exists(path) ? File.ReadLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0)?.TrimEnd('/') : null;
    }

    /// <summary>Asks the room directory for its live listings and keeps the rooms of this build with a
    /// valid code. Runs off the caller's thread; faults when no directory is set or it cannot be reached.</summary>
    public static Task<DiscoveredRoom[]> Scan(string buildFingerprint) => Task.Run(async () =>
    {
        var directory = DirectoryBase() ?? throw new InvalidOperationException("No room directory set: put its URL in " + SettingPath);
        var rooms = JsonSerializer.Deserialize<DiscoveredRoom?[]>(await Http.GetStringAsync(directory + "/rooms")) ?? [];
        return rooms.Where(r => r is { Room: { Code: { } code, Name: not null } room, Address: not null }
            && room.Build == buildFingerprint && Regex.IsMatch(code, "^[A-F0-9]{8}$")).ToArray()!;
    });

    /// <summary>Stops the origin and the tunnel, then withdraws the listing (waiting at most 2 s).</summary>
    public void Dispose()
    {
        Task withdrawn;
        lock (gate)
        {
            if (stop.IsCancellationRequested) return;
            stop.Cancel();
            withdrawn = listing;
        }
        try { listener.Stop(); } catch (Exception) { }
        try { if (tunnel is { HasExited: false }) tunnel.Kill(true); } catch (Exception) { }
        var directory = DirectoryBase();
        if (address != null && directory != null)
        {
            var code = Uri.EscapeDataString(server.Code);
            var delete = withdrawn.ContinueWith(_ => Http.DeleteAsync(directory + "/rooms/" + code), TaskScheduler.Default).Unwrap();
            try { delete.Wait(2000); } catch (Exception) { }
        }
        tunnel?.Dispose();
        status = "Room closed";
    }
}
