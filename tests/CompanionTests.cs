using System.Diagnostics;
using PlatinaLabMultiplayer.Desktop;
using Xunit;

namespace PlatinaMultiplayer.Tests;

/// <summary>The companion as the plug-in starts it: its own Main with a session folder and the game's process id.</summary>
public class CompanionTests
{
    [Fact]
    public void Job19TypedLinesBecomeCommandsAndTheCompanionEndsWithTheGame()
    {
        var folder = Directory.CreateTempSubdirectory("companion-").FullName;
        using var game = Process.Start("sleep", "60");
        using var companion = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PlatinaMultiplayer.Desktop"), [folder, game.Id.ToString()])
        { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        // A whitespace-only line comes first; Assert.Single below shows it produces no command.
        companion.StandardInput.WriteLine("   ");
        // The words map to the command in order: action, then Code, then Name.
        companion.StandardInput.WriteLine("joinCode 1A2B3C4D Alice");
        using var inbox = new FileCommandInbox(Path.Combine(folder, "commands"));
        var taken = new List<DesktopCommand>();
        Assert.True(PluginFixture.Until(() =>
        {
            inbox.Poll();
            while (inbox.TryTake(out var command)) taken.Add(command);
            return taken.Count > 0;
        }, 10), "no command file");
        Assert.Equal(new DesktopCommand("joinCode", Name: "Alice", Code: "1A2B3C4D"), Assert.Single(taken));
        Assert.False(companion.HasExited);
        game.Kill();
        // The companion must notice on its own that the game's process is gone.
        Assert.True(companion.WaitForExit(5000), "the companion outlived the game");
        Assert.Contains("game ended", companion.StandardOutput.ReadToEnd());
    }
}
