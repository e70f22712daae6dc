// Stand-in for the room directory service that lists internet rooms; it is NOT a real service,
// only exactly the API that InternetRoom uses, kept in memory:
//   POST   /rooms         {"Room": {...Wire...}, "Address": "wss://..."} adds or refreshes the listing
//                         keyed by Room.Code; it expires 30 s after its last refresh
//   DELETE /rooms/{code}  removes it
//   GET    /rooms         the live listings, a JSON array of the same shape
// Usage: RoomDirectory [port] (default 8787); listens on http://127.0.0.1:<port>/ until killed.
using System.Net;
using System.Text;
using System.Text.Json;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8787;
var listings = new Dictionary<string, (JsonElement Listing, DateTime Expires)>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Room directory listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() =>
    {
        try { Handle(context); }
        catch (Exception e) { Reply(context, 400, JsonSerializer.Serialize(new { Error = e.Message })); }
    });
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    string path = request.Url!.AbsolutePath.TrimEnd('/');
    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    lock (listings)
    {
        var now = DateTime.UtcNow;
        foreach (var old in listings.Where(l => l.Value.Expires <= now).Select(l => l.Key).ToList()) listings.Remove(old);
        if (path == "/rooms" && request.HttpMethod == "GET")
            Reply(context, 200, JsonSerializer.Serialize(listings.Values.Select(l => l.Listing)));
        else if (path == "/rooms" && request.HttpMethod == "POST")
        {
            var listing = JsonDocument.Parse(body).RootElement.Clone();
            if (listing.ValueKind != JsonValueKind.Object
                || !listing.TryGetProperty("Room", out var room) || room.ValueKind != JsonValueKind.Object
                || !room.TryGetProperty("Code", out var code) || code.GetString() is not { Length: > 0 } key
                || !listing.TryGetProperty("Address", out var address) || address.ValueKind != JsonValueKind.String)
            { Reply(context, 400, JsonSerializer.Serialize(new { Error = "expected {Room: {Code, ...}, Address}" })); return; }
            // Only the two known properties are kept, as received.
            var kept = JsonSerializer.SerializeToElement(new Dictionary<string, JsonElement> { ["Room"] = room, ["Address"] = address });
            listings[key.ToUpperInvariant()] = (kept, now.AddSeconds(30));
            Reply(context, 204, null);
        }
        else if (path.StartsWith("/rooms/", StringComparison.Ordinal) && request.HttpMethod == "DELETE")
            Reply(context, listings.Remove(Uri.UnescapeDataString(path[7..]).ToUpperInvariant()) ? 204 : 404, null);
        else Reply(context, 404, null);
    }
}

static void Reply(HttpListenerContext context, int status, string? json)
{
    var response = context.Response;
    response.StatusCode = status;
    if (json != null)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
    response.Close();
}
