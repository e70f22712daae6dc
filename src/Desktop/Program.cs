using System.Net.Sockets;
using System.Text.Json;

namespace PlatinaLabMultiplayer.Desktop;

/// <summary>
/// Only Action is required; the other fields have defaults, and Port is kept as text.
/// </summary>
public sealed record DesktopCommand(
    string Action,
    string Value = "",
    string Name = "",
    string Address = "127.0.0.1",
    string Port = "27841",
    string Code = "");

#if DESKTOP_COMPANION
/// <summary>
/// The companion console program: prints state.json in the view SuggestedTab names, turns typed lines
/// into command files, writes capture frames when asked, reports remote frames, ends with the game.
/// </summary>
public static class Companion
{
    static long lastName;

    public static void Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[1], out var pid)) { Console.Error.WriteLine("usage: <session folder> <game pid>"); return; }
        var folder = args[0];
        var commands = Path.Combine(folder, "commands");
        Directory.CreateDirectory(commands);
        new Thread(() =>
        {
            for (string? line; (line = Console.ReadLine()) is not null;)
                try { if (Command(line) is { } command) Console.WriteLine("-> " + Path.GetFileName(WriteCommand(commands, command))); }
                catch (Exception error) { Console.WriteLine("command failed: " + error.Message); }
        }) { IsBackground = true }.Start();
        var changes = new ChangeBuffer();
        DesktopState? state = null;
        long remoteStamp = 0;
        string lastError = "";
        while (GameRunning(pid))
        {
            try
            {
                var statePath = Path.Combine(folder, "state.json");
                if (File.Exists(statePath))
                {
                    var bytes = File.ReadAllBytes(statePath);
                    if (changes.Changed(bytes))
                    {
                        changes.Commit(bytes);
                        state = JsonSerializer.Deserialize<DesktopState>(bytes);
                        if (state is not null) Console.Write(Show(state));
                    }
                }
                // One frame per pass of this 100 ms loop keeps capture at no more than 10 frames a second.
                if (state is not null) Capture(folder, state, pid);
                var remote = Path.Combine(folder, "remote.jpg");
                var stamp = File.Exists(remote) ? File.GetLastWriteTimeUtc(remote).Ticks : 0;
                if (stamp != 0 && stamp != remoteStamp)
                {
                    remoteStamp = stamp;
                    using var frame = FrameFile.Read(remote);
                    Console.WriteLine($"remote frame: {frame.Length} bytes");
                }
            }
            catch (Exception error)
            {
                // A failing file is retried on the next pass; the same message is printed once.
                if (error.Message != lastError) Console.WriteLine("error: " + (lastError = error.Message));
            }
            Thread.Sleep(100);
        }
        Console.WriteLine("game ended");
    }

    static bool GameRunning(int pid)
    {
        try { using var game = System.Diagnostics.Process.GetProcessById(pid); return !game.HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// "action [value]": host takes a name, joinCode a code and a name, joinRoom an index and a name; any
    /// other action keeps the rest of the line as its value. A blank line gives null.
    /// </summary>
    public static DesktopCommand? Command(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        var rest = parts.Length > 1 ? parts[1] : "";
        var pair = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
        var second = pair.Length > 1 ? pair[1] : "";
        return parts[0] switch
        {
            "host" => new(parts[0], Name: rest),
            "joinCode" => new(parts[0], Code: pair[0], Name: second),
            "joinRoom" => new(parts[0], pair[0], Name: second),
            _ => new(parts[0], rest)
        };
    }

    /// <summary>Writes a .tmp file and moves it to a .json name (zero-padded UTC ticks, always rising) that sorts
    /// after the previous one, so the plug-in reads commands in order and never half-written.</summary>
    public static string WriteCommand(string folder, DesktopCommand command)
    {
        lastName = Math.Max(DateTime.UtcNow.Ticks, lastName + 1);
        var path = Path.Combine(folder, lastName.ToString("D19"));
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(command));
        File.Move(path + ".tmp", path + ".json");
        return path + ".json";
    }

    /// <summary>When the state asks for capture, grabs the game's window, crops the note region, scales it and
    /// writes capture.jpg; gives the JPEG's size, or null when nothing was written.</summary>
    public static (uint Width, uint Height)? Capture(string folder, DesktopState state, int pid)
    {
        if (!state.Capture || state.NoteCaptureRegion is not { } region) return null;
        using var frame = WindowCapture.WindowFrame.Grab(pid);
        if (!region.TryPixels(WindowCapture.WindowFrame.ClientWidth, WindowCapture.WindowFrame.ClientHeight,
                WindowCapture.WindowFrame.OffsetX, WindowCapture.WindowFrame.OffsetY, frame.Width, frame.Height, out var pixels)) return null;
        var size = CaptureSizing.Fit(pixels.Width, pixels.Height, lightweight: state.AdditionalOptimizationActive, cropped: true);
        var jpeg = frame.Jpeg(pixels.X, pixels.Y, pixels.Width, pixels.Height, (int)size.Width, (int)size.Height);
        return FrameFile.TryWrite(Path.Combine(folder, "capture.jpg"), jpeg) ? size : null;
    }

    /// <summary>The state as text, in the view SuggestedTab names.</summary>
    public static string Show(DesktopState s)
    {
        var text = new System.Text.StringBuilder($"\n===== {s.SuggestedTab} =====\n");
        void Line(string line) => text.Append(line).Append('\n');
        void Chat() { Line("채팅:"); foreach (var chat in s.Chat) Line("  " + chat); }
        switch (s.SuggestedTab)
        {
            case "실시간 점수":
                foreach (var row in s.Players)
                {
                    var card = PlayerText.Create(row, s.RoundActive);
                    Line($"  {card.Heading}  {card.Score}  {card.Combo}  {card.Accuracy}  {card.Status}");
                }
                Chat();
                break;
            case "지난 결과":
                foreach (var r in s.Results)
                    Line($"  #{r.Round} {r.Name}  {r.Score:N0}점  {r.Combo}콤보  {r.Accuracy}  {r.Pattern}" +
                        (r.GameOver ? "  게임 오버" : "") + (r.Departure.Length > 0 ? "  " + r.Departure : ""));
                break;
            default:
                foreach (var status in s.Status.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Line(status);
                Line($"방: {(s.RoomCode.Length > 0 ? s.RoomCode : "-")} {s.RoomName}  인원 {s.Members}/{s.Capacity}" +
                    (s.Host ? "  방장" : "") + (s.Spectator ? "  관전" : "") + (s.LobbyReady ? "  READY" : "") +
                    $"  준비 {s.ReadyMembers}/{s.RequiredReadyMembers}");
                foreach (var p in s.RoomPlayers)
                    Line($"  [{p.Id}] {p.Name}" + (p.Host ? " 방장" : "") + (p.Spectator ? " 관전" : "") + (p.LobbyReady ? " READY" : ""));
                Line("방 목록: " + s.ScanStatus);
                for (var i = 0; i < s.Rooms.Length; i++)
                    Line($"  {i}. {s.Rooms[i].Name} {s.Rooms[i].Code} {s.Rooms[i].Members}/{s.Rooms[i].Capacity}" +
                        (s.Rooms[i].InProgress ? " 진행 중" : "") + (s.Rooms[i].Joinable ? "" : " 참가 불가"));
                Chat();
                break;
        }
        return text.ToString();
    }
}
#endif
