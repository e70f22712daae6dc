// Stand-in for the tunnel program that InternetRoom starts (tools/cloudflared.exe); it is NOT the
// real program, only what the plug-in's callers need from it on this machine:
//   Tunnel tunnel --url http://127.0.0.1:<port>
// It listens on 127.0.0.1 (a free port) with TLS for the name localhost, prints a box announcing
// https://localhost:<its port>, and copies bytes both ways between each accepted connection and the
// origin (plain TCP). Certificate and key are PEM files: $TUNNEL_CERT and $TUNNEL_KEY, by default
// cert.pem and key.pem next to Tunnel.dll. Make them with
//   openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 \
//     -subj /CN=localhost -addext subjectAltName=DNS:localhost
// and let clients trust it with SSL_CERT_FILE=<cert.pem>. Ends when killed.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

int at = Array.IndexOf(args, "--url");
if (args.FirstOrDefault() != "tunnel" || at < 0 || at + 1 >= args.Length
    || !Uri.TryCreate(args[at + 1], UriKind.Absolute, out var origin) || origin.Scheme != "http")
{
    Console.Error.WriteLine("usage: Tunnel tunnel --url http://127.0.0.1:<port>");
    return 2;
}
string Setting(string name, string file) =>
    Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : Path.Combine(AppContext.BaseDirectory, file);
X509Certificate2 certificate;
try
{
    using var pem = X509Certificate2.CreateFromPemFile(Setting("TUNNEL_CERT", "cert.pem"), Setting("TUNNEL_KEY", "key.pem"));
    // Exported and reloaded so SslStream can use the key on every platform.
    certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
}
catch (Exception e)
{
    Console.Error.WriteLine("failed to load the TLS certificate: " + e.Message);
    return 1;
}
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
int port = ((IPEndPoint)listener.LocalEndpoint).Port;
string address = "https://localhost:" + port;
string[] box = ["Your quick Tunnel has been created! Visit it at (it may take some time to be reachable):", address];
int width = box.Max(l => l.Length) + 2;
Console.Error.WriteLine("INF Requesting new quick Tunnel (stand-in) for " + origin);
Console.Error.WriteLine("INF +" + new string('-', width + 2) + "+");
foreach (var line in box) Console.Error.WriteLine("INF |  " + line.PadRight(width) + "|");
Console.Error.WriteLine("INF +" + new string('-', width + 2) + "+");
Console.Error.Flush();

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Relay(client);
}

async Task Relay(TcpClient client)
{
    using var tls = new SslStream(client.GetStream(), false);
    using var upstream = new TcpClient();
    try
    {
        using var handshake = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, handshake.Token);
        await upstream.ConnectAsync(origin.Host, origin.Port, handshake.Token);
        upstream.NoDelay = client.NoDelay = true;
        var plain = upstream.GetStream();
        // Whichever direction ends first closes both connections.
        await Task.WhenAny(Copy(tls, plain), Copy(plain, tls));
    }
    catch (Exception e) { Console.Error.WriteLine("ERR connection: " + e.Message); }
    finally { client.Dispose(); }
}

static async Task Copy(Stream from, Stream to)
{
    try { await from.CopyToAsync(to); } catch (Exception) { }
}
