using PlatinaLabMultiplayer;
using StandIn;
using Xunit;

namespace PlatinaMultiplayer.Tests;

/// <summary>One test a job (JOBS.md), through the plug-in as the host runs it.</summary>
[Collection("plugin")]
public sealed class JobTests(PluginFixture fixture)
{
    [Fact]
    public void Job01LoadInstallsEveryHookAndReachesSongSelection()
    {
        Assert.True(Directory.Exists(Plugin.DataDir));
        Assert.Equal(1, PluginFixture.Logged("loaded"));
        Assert.Equal(1, PluginFixture.Logged("hooks_installed"));
        Assert.Equal(0, PluginFixture.Logged("load_error"));
        Assert.Matches("^0\\.4\\.12/[0-9A-F]{64}$", Plugin.BuildFingerprint);
        Assert.True(PluginFixture.Frames(() => Game.Status().StartsWith("selection")), Game.Status());
        Assert.True(PluginFixture.Frames(() => File.Exists(Path.Combine(fixture.Session, "state.json")), 5));
    }
}
