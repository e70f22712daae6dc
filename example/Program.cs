// Does the host's part for the plug-in, as BepInEx does inside the game: boots the stand-in game in a
// game folder, installs the plug-in's companion and tunnel programs, loads the plug-in, then runs the
// frame loop at about 60 frames a second and turns typed lines into the player's game inputs.
using System.Collections.Concurrent;
using System.Diagnostics;
using StandIn;

if (args.Length < 2) { Console.Error.WriteLine("usage: PlatinaMultiplayer.Example <gameFolder> <nickname>"); return 2; }
var (folder, nickname) = (Path.GetFullPath(args[0]), args[1]);
Game.Boot(folder, nickname);

var plugin = Path.Combine(folder, "BepInEx", "plugins", "PlatinaMultiplayer");
var companion = Path.Combine(plugin, "companion");
var built = Path.Combine(AppContext.BaseDirectory, "companion");
if (!Directory.Exists(built)) Console.Error.WriteLine($"companion build missing: {built}");
else foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
{
    var target = Path.Combine(companion, Path.GetRelativePath(built, file));
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.Copy(file, target, true);
}
var dll = Path.Combine(companion, "PlatinaMultiplayer.Desktop.dll");
// The plug-in starts this with the session folder and the game's process id; it must stay running
// as long as the companion does, so the tmux branch waits for the window's process.
Wrapper(Path.Combine(companion, "PlatinaMultiplayer.Desktop.exe"), $"""
    if [ -n "$TMUX" ]; then
      pane=$(tmux new-window -d -P -F '#{"{"}pane_pid{"}"}' -c "$PWD" -n {Q("companion-" + nickname)} dotnet {Q(dll)} "$@") || exit 1
      while kill -0 "$pane" 2>/dev/null; do sleep 1; done
    else
      exec dotnet {Q(dll)} "$@" < /dev/null >> "$1/companion.log" 2>&1
    fi
    """);
Wrapper(Path.Combine(plugin, "tools", "cloudflared.exe"),
    $"exec dotnet {Q(Path.Combine(AppContext.BaseDirectory, "tunnel", "Tunnel.dll"))} \"$@\"");

new PlatinaLabMultiplayer.Plugin().Load();

const string Commands = "commands: charts, pick <i>, start, confirm, cancel, pause, resume, leave, result, status, overlay, mouse <x> <y> down|up, quit";
var lines = new ConcurrentQueue<string>();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; lines.Enqueue("quit"); };
new Thread(() => { for (string? line; (line = Console.ReadLine()) != null;) lines.Enqueue(line); }) { IsBackground = true }.Start();
Console.WriteLine(Commands);

var clock = Stopwatch.StartNew();
var scene = "";
for (long frame = 1; ; frame++)
{
    while (lines.TryDequeue(out var line))
        if (!Handle(line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries))) { Game.Quit(); Environment.Exit(0); }
    Game.Frame();
    var now = Game.Status().Split(':')[0];
    if (now != scene) Console.WriteLine($"[game] {scene = now}");
    var wait = frame * 1000 / 60 - clock.ElapsedMilliseconds;
    if (wait > 0) Thread.Sleep((int)wait);
}

bool Handle(string[] words)
{
    switch (words.FirstOrDefault())
    {
        case null: break;
        case "charts":
            for (var i = 0; i < Game.Charts.Count; i++) Console.WriteLine($"{i}: {Game.Describe(Game.Charts[i])}");
            break;
        case "pick" when words.Length > 1 && int.TryParse(words[1], out var i) && i >= 0 && i < Game.Charts.Count:
            Console.WriteLine(Game.Pick(i) ? $"picked {Game.Describe(Game.Charts[i])}" : "pick refused");
            break;
        case "start": Game.PressStart(); Console.WriteLine("start pressed"); break;
        case "confirm" or "cancel": Console.WriteLine(Game.AnswerWarning(words[0] == "confirm") ? "answered the plus warning" : "no plus warning shown"); break;
        case "pause": Game.Pause(); break;
        case "resume": Game.Resume(); break;
        case "leave": Game.LeaveSong(); break;
        case "result": Game.LeaveResult(); break;
        case "status": Console.WriteLine(Game.Status()); break;
        case "overlay": foreach (var drawn in Game.Drawn) Console.WriteLine(drawn); break;
        // x and y as `overlay` prints them, from the top left; the Input System counts y from the bottom.
        case "mouse" when words.Length > 1 && words[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var x, var y, var button] && button is "down" or "up"
            && float.TryParse(x, out var mx) && float.TryParse(y, out var my):
            Game.SetMouse(mx, UnityEngine.Screen.height - my, button == "down");
            break;
        case "quit": return false;
        default: Console.WriteLine(Commands); break;
    }
    return true;
}

static string Q(string text) => "'" + text.Replace("'", "'\\''") + "'";

static void Wrapper(string path, string script)
{
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
}
