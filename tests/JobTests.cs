/*
 * Drives the single plug-in instance from PluginFixture, one test per job. Each test sends
 * commands, either as the companion's JSON files through fixture.Command or as text written to
 * command.txt in the data folder. It then runs game frames with Frames until a condition holds and
 * checks the plug-in's static state, the files it saves and the events it appends to events.jsonl.
 * The plug-in, its files and its log persist across the tests in the collection, so counts are
 * read before an action and compared after it. Most tests begin with fixture.ToSelection, and Play
 * and Leave move between song selection and playing.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PlatinaLabMultiplayer;
using PlatinaLabMultiplayer.Desktop;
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
        // Exactly one of each, because the fixture loads the plug-in once for the whole
        // collection.
        Assert.Equal(1, PluginFixture.Logged("loaded"));
        Assert.Equal(1, PluginFixture.Logged("hooks_installed"));
        // The fingerprint is the version, a slash, and the hex SHA-256 of the text formed by the
        // hex SHA-256 of GameAssembly.dll plus "/manual-ready-v1". The fixture filled that file
        // with its own folder path, so the hash differs from run to run.
        var build = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(fixture.Root, "GameAssembly.dll"))));
        Assert.Equal("0.4.12/" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(build + "/manual-ready-v1"))), Plugin.BuildFingerprint);
        Assert.True(PluginFixture.Frames(() => Game.Status().StartsWith("selection")), Game.Status());
        Assert.True(PluginFixture.Frames(() => File.Exists(Path.Combine(fixture.Session, "state.json")), 5));
    }

    static readonly string Events = Path.Combine(Plugin.DataDir, "events.jsonl");
    static bool Frames(Func<bool> condition, double seconds = 5) => PluginFixture.Frames(condition, seconds);
    static int Logged(string kind) => PluginFixture.Logged(kind);
    static string Data(string file) => File.ReadAllText(Path.Combine(Plugin.DataDir, file));
    static T Saved<T>(string file) => JsonSerializer.Deserialize<T>(Data(file))!;
    /// <summary>
    /// Index of the first events.jsonl line of this kind, or -1 when there is none; Job18 compares
    /// these indexes to check the order of events.
    /// </summary>
    static int First(string kind) => File.ReadLines(Events).ToList().FindIndex(l => l.Contains($"\"kind\":\"{kind}\""));
    /// <summary>
    /// Only the event's data object, not its time or kind.
    /// </summary>
    static JsonElement Last(string kind) => PluginFixture.LastEvent(kind).GetProperty("data");

    /// <summary>
    /// The condition turns true only once the stopwatch passes the given time, and the five extra
    /// seconds keep Frames from giving up first. The result is ignored, so this just runs frames
    /// for that long.
    /// </summary>
    static void Run(double seconds)
    {
        var watch = Stopwatch.StartNew();
        Frames(() => watch.Elapsed.TotalSeconds >= seconds, seconds + 5);
    }

    static void Play(int chart)
    {
        // Both calls must succeed, and the game must then reach playing.
        Assert.True(Game.Pick(chart) && Game.PressStart(), Game.Status());
        Assert.True(Frames(() => Game.Status().StartsWith("playing")), Game.Status());
    }

    static void Leave()
    {
        Game.LeaveSong();
        Assert.True(Frames(() => Game.Status().StartsWith("selection")), Game.Status());
    }

    [Fact]
    public void Job02ArmHoldsTheNextStartFiveSecondsAndDisarmLeavesItAlone()
    {
        fixture.ToSelection();
        // Baselines, because the event log and StartCalls carry over from earlier tests. due
        // counts frames that find the held start due.
        int held = Logged("start_delay_applied"), starts = Plugin.StartCalls, released = Logged("start_released"), due = 0;
        File.WriteAllText(Path.Combine(Plugin.DataDir, "command.txt"), "arm");
        Assert.True(Frames(() => Plugin.Armed));
        Assert.True(Game.Pick(0) && Game.PressStart());
        Assert.True(Frames(() => Plugin.HasPending), Game.Status());
        // Once held, the requested start lies four to five seconds ahead of the plug-in's clock.
        Assert.InRange(Plugin.RequestedStart!.Value - Plugin.Now, 4, 5);
        Run(1);
        Assert.StartsWith("waiting for start", Game.Status());
        Assert.Equal(held + 1, Logged("start_delay_applied"));
        // The game's own start has not been called yet.
        Assert.Equal(starts, Plugin.StartCalls);
        // Released on the first frame that finds it due, however long frames take, and never before.
        Assert.True(Frames(() => Plugin.StartCalls > starts || (Plugin.Now >= Plugin.RequestedStart && ++due > 1), 8), Plugin.Status);
        Assert.Equal(starts + 1, Plugin.StartCalls);
        Assert.Equal(released + 1, Logged("start_released"));
        // The hold lasted the full five seconds, and the native start came at or after the
        // requested time.
        Assert.True(Last("start_released").GetProperty("heldMs").GetDouble() >= 5000);
        Assert.True(Last("native_start").GetProperty("skewMs").GetDouble() >= 0);
        Assert.True(Frames(() => Game.Status().StartsWith("playing")), Game.Status());
        Leave();

        // Arming and then disarming before a start must let that start run at once, with no hold
        // and no new start_delay_applied event.
        File.WriteAllText(Path.Combine(Plugin.DataDir, "command.txt"), "arm");
        Assert.True(Frames(() => Plugin.Armed));
        File.WriteAllText(Path.Combine(Plugin.DataDir, "command.txt"), "disarm");
        Assert.True(Frames(() => !Plugin.Armed));
        Play(0);
        Assert.False(Plugin.HasPending);
        Assert.Equal(held + 1, Logged("start_delay_applied"));
        Leave();

        // "solo" turns a held start into a release one second later.
        File.WriteAllText(Path.Combine(Plugin.DataDir, "command.txt"), "arm");
        Assert.True(Frames(() => Plugin.Armed));
        Assert.True(Game.Pick(0) && Game.PressStart());
        Assert.True(Frames(() => Plugin.HasPending), Game.Status());
        File.WriteAllText(Path.Combine(Plugin.DataDir, "command.txt"), "solo");
        // Timed from the moment "solo" is written; playing must begin after at least one second
        // and within four.
        var watch = Stopwatch.StartNew();
        Assert.True(Frames(() => Game.Status().StartsWith("playing"), 4), Game.Status());
        Assert.True(watch.Elapsed.TotalSeconds >= 1, "solo released before a second");
        Leave();
    }

    [Fact]
    public void Job03HostsAListedInternetRoomAndRefusesBadRequests()
    {
        fixture.ToSelection();
        fixture.UseDirectory(true);
        // FreePort releases the port before returning, so the plug-in can bind it.
        var port = PluginFixture.FreePort().ToString();
        fixture.Command("host", name: "Alice", port: port);
        Assert.True(Frames(() => Plugin.Client?.Joined == true, 15), Plugin.Status);
        Assert.NotNull(Plugin.Server);
        Assert.Matches("^[A-F0-9]{8}$", Plugin.RoomCode);
        // Listing takes longer than joining. The saved state must show a joined host with the same
        // room code and a status naming the tunnel's wss address.
        Assert.True(Frames(() => fixture.State() is { Joined: true, Host: true } s && s.RoomCode == Plugin.RoomCode &&
            s.Status.Contains("Listed at wss://"), 30), Plugin.Internet?.Status);
        fixture.Command("leave");
        // Leaving tears down client, server and internet room together.
        Assert.True(Frames(() => Plugin.Client == null && Plugin.Server == null && Plugin.Internet == null && !fixture.State().Joined));

        // Each bad request sets the given status and creates neither a client nor a server.
        void Refused(string name, string port, string status)
        {
            fixture.Command("host", name: name, port: port);
            Assert.True(Frames(() => Plugin.Status == status), Plugin.Status);
            Assert.Null(Plugin.Client);
            Assert.Null(Plugin.Server);
        }
        Refused("", port, "Name must be 1..24 characters");
        // Port 80 is below the allowed 1024..65535 range; the name checks refuse both 0 and 25
        // characters.
        Refused("Bob", "80", "Port must be 1024..65535");
        Refused(new string('n', 25), port, "Name must be 1..24 characters");
        Play(0);
        // Hosting is refused while a song is playing.
        Refused("Bob", port, "Connect from song selection or main menu");
        Leave();
    }

    [Fact]
    public void Job14AvatarMustBeASmallJpegAndNicknameComesFromTheProfile()
    {
        fixture.ToSelection();
        // Just the JPEG start-of-image and end-of-image markers.
        var jpeg = Convert.ToBase64String([0xFF, 0xD8, 0xFF, 0xD9]);
        fixture.Command("avatar", jpeg);
        Assert.True(Frames(() => fixture.State().Avatar == jpeg));
        Assert.Equal(jpeg, Data("profile-avatar.txt"));
        // GIF header bytes, refused with the status below.
        fixture.Command("avatar", Convert.ToBase64String("GIF89a"u8.ToArray()));
        Assert.True(Frames(() => Plugin.Status == "지원하지 않는 프로필 사진"), Plugin.Status);
        // A name typed for hosting replaces the profile name for good.
        fixture.Command("host", name: "Custom", port: PluginFixture.FreePort().ToString());
        Assert.True(Frames(() => Plugin.Client?.Joined == true, 15), Plugin.Status);
        fixture.Command("leave");
        Assert.True(Frames(() => Plugin.Client == null), Plugin.Status);
        // Starts like a JPEG but is 5202 bytes long, so it is refused, and the avatar and its
        // saved file keep the earlier value.
        fixture.Command("avatar", Convert.ToBase64String([0xFF, 0xD8, .. new byte[5200]]));
        Assert.True(Frames(() => Plugin.Status == "지원하지 않는 프로필 사진"), Plugin.Status);
        Assert.Equal(jpeg, fixture.State().Avatar);
        Assert.Equal(jpeg, Data("profile-avatar.txt"));

        Run(1.2);
        Assert.True(Frames(() => fixture.State().DefaultNickname == "Custom"));
        var revision = fixture.State().NicknameRevision;
        fixture.Command("refreshNickname");
        // refreshNickname goes back to the profile name "Tester", which the fixture booted the
        // game with, and bumps the revision by one.
        Assert.True(Frames(() => fixture.State() is { DefaultNickname: "Tester" } s && s.NicknameRevision == revision + 1), Plugin.Status);
    }

    [Fact]
    public void Job15OverlaySettingsAreSanitizedSavedDraggableAndDrawn()
    {
        fixture.ToSelection();
        // Action and value pairs, sent in order. As the expected settings show, the chat mode
        // "bogus" ends as "off", scale 99 ends as 3, preset "left" sets X to 0 and mode "window"
        // sets Detached.
        string[] commands = ["overlayWindowBounds", "[11,22,333,444]", "overlayChatMode", "panel", "overlayChatMode", "bogus",
            "overlayMinimalInfo", "true", "overlayMode", "window", "overlayEnabled", "false", "overlayPreset", "left",
            "overlayOpacity", "0.5", "overlayOpacity", "NaN", "overlayScale", "99"];
        for (var i = 0; i < commands.Length; i += 2) fixture.Command(commands[i], commands[i + 1]);
        var expected = new OverlaySettings { WindowX = 11, WindowY = 22, WindowWidth = 333, WindowHeight = 444, ChatMode = "off",
            MinimalInfo = true, Detached = true, Enabled = false, X = 0, Scale = 3 };
        // Scale is set by the last command, so once it reads 3, every earlier command has been
        // handled.
        Assert.True(Frames(() => LiveOverlay.Settings.Scale == 3), LiveOverlay.Settings.ToString());
        Assert.Equal(expected, LiveOverlay.Settings);
        Assert.Equal(expected, Saved<OverlaySettings>("overlay.json"));
        // While Enabled is false, the panel text checked at the end of this test is not drawn.
        Assert.DoesNotContain(Game.Drawn, d => d.Contains("실시간 참가자 정보"));

        fixture.Command("overlayMode", "overlay");
        fixture.Command("overlayEdit", "true");
        fixture.Command("overlayReset");
        // Reset returns to the defaults but keeps Editing on, and the edit-mode text is drawn.
        Assert.True(Frames(() => LiveOverlay.Settings == new OverlaySettings { Editing = true } && Game.Drawn.Any(d => d.Contains("배치 편집"))),
            LiveOverlay.Settings.ToString());
        // The saved file holds the plain defaults, with Editing off.
        Assert.Equal(new OverlaySettings(), Saved<OverlaySettings>("overlay.json"));
        // The panel (360x300 at X 1, Y .2) spans 1552..1912 x 160.8..460.8; its title strip is 36 high.
        Game.SetMouse(1700, 1080 - 170, false);
        Run(.1);
        Game.SetMouse(1700, 1080 - 170, true);
        Run(.1);
        Game.SetMouse(1200, 1080 - 370, true);
        Run(.1);
        // A drag of 500 left and 200 down moves X by 500/1544 and Y by 200/764. These are the
        // spans left for the panel: 1920 - 360 - 16 and 1080 - 300 - 16. That puts X 1 at 8 + 1544
        // = 1552 and Y .2 at 8 + 152.8 = 160.8.
        Assert.Equal(1 - 500 / 1544.0, LiveOverlay.Settings.X, 3);
        Assert.Equal(.2 + 200 / 764.0, LiveOverlay.Settings.Y, 3);
        // Mid-drag the file still has the old X; it is saved on release below.
        Assert.Equal(1, Saved<OverlaySettings>("overlay.json").X);
        Game.SetMouse(1200, 1080 - 370, false);
        Run(.1);
        Assert.Equal(LiveOverlay.Settings with { Editing = false }, Saved<OverlaySettings>("overlay.json"));

        fixture.Command("overlayEdit", "false");
        fixture.Command("overlayReset");
        Assert.True(Frames(() => LiveOverlay.Settings == new OverlaySettings() && Game.Drawn.Any(d => d.Contains("실시간 참가자 정보"))),
            string.Join("\n", Game.Drawn));
    }

    [Fact]
    public void Job16GameSettingsAreSavedAndAppliedBetweenSongs()
    {
        fixture.ToSelection();
        // All four settings go to false first, to give a known baseline.
        foreach (var action in new[] { "gameRestoreOptimization", "gameOptimize", "gameNoBga", "gameNoLive2D" }) fixture.Command(action, "false");
        Assert.True(Frames(() => GameOptimization.Settings is { Optimize: false, NoBga: false, NoLive2D: false, AdditionalOptimize: false } &&
            !GameOptimization.Pending), GameOptimization.Settings.ToString());
        // With optimization off, anti-aliasing stays at 2.
        Assert.Equal(2, UnityEngine.QualitySettings.antiAliasing);
        int applied = Logged("game_settings_applied"), bga = Logged("bga_load_skipped"), live2d = Logged("live2d_load_skipped");

        Play(0);
        fixture.Command("gameNoBga", "true");
        fixture.Command("gameOptimize", "true");
        // Changes made during play are saved at once but stay pending; nothing is applied before
        // leaving the song.
        Assert.True(Frames(() => fixture.State() is { GameSettingsPending: true, GameSettings: { NoBga: true, Optimize: true } }));
        Assert.Equal(GameOptimization.Settings, Saved<GameSettings>("game-settings.json"));
        Run(.3);
        Assert.Equal(applied, Logged("game_settings_applied"));
        Assert.Equal(2, UnityEngine.QualitySettings.antiAliasing);
        Leave();
        Assert.True(Frames(() => !GameOptimization.Pending));
        Assert.Equal(applied + 1, Logged("game_settings_applied"));
        // Applied on leaving: optimization sets anti-aliasing to 0.
        Assert.Equal(0, UnityEngine.QualitySettings.antiAliasing);
        Play(0);
        // NoBga skips one background load, while Live2D still loads.
        Assert.Equal(bga + 1, Logged("bga_load_skipped"));
        Assert.Equal(live2d, Logged("live2d_load_skipped"));
        Leave();

        fixture.Command("gameAdditionalOptimize", "true");
        Assert.True(Frames(() => GameOptimization.AdditionalActive));
        // Additional optimization also turns NoLive2D on and keeps the earlier values in the
        // Previous fields.
        Assert.True(GameOptimization.Settings is { NoLive2D: true, PreviousOptimize: true, PreviousNoBga: true, PreviousNoLive2D: false });
        Play(0);
        Assert.Equal(live2d + 1, Logged("live2d_load_skipped"));
        Leave();
        fixture.Command("gameRestoreOptimization", "true");
        Assert.True(Frames(() => !GameOptimization.AdditionalActive && !GameOptimization.Pending));
        // Restoring puts back those earlier values and saves them.
        Assert.True(GameOptimization.Settings is { Optimize: true, NoBga: true, NoLive2D: false }, GameOptimization.Settings.ToString());
        Assert.Equal(GameOptimization.Settings, Saved<GameSettings>("game-settings.json"));
        fixture.Command("gameNoBga", "false");
        Assert.True(Frames(() => !GameOptimization.Settings.NoBga));
    }

    [Fact]
    public void Job17FontGaeguIsSavedAndTheOverlayLoadsTheBundledFont()
    {
        fixture.ToSelection();
        fixture.Command("font", "gaegu");
        Assert.True(Frames(() => Logged("overlay_font_loaded") == 1), Plugin.Status);
        Assert.Equal("gaegu", Saved<FontSettings>("font.json").Id);
        Assert.True(Frames(() => fixture.State().FontId == "gaegu"));
        Assert.Equal(0, Logged("overlay_font_error"));
        // The font name is the bundled asset path; an unknown id falls back to "malgun".
        Assert.Equal("Assets/Fonts/Gaegu-Regular.ttf", UiFont.Current().name);
        fixture.Command("font", "anything");
        Assert.True(Frames(() => UiFont.Settings.Id == "malgun"));
        Assert.Equal("malgun", Saved<FontSettings>("font.json").Id);
        Assert.Equal("Malgun Gothic", UiFont.Current().name);
    }

    [Fact]
    public void Job18DiagnosticsReportFramesSelectionLoadingPrewarmAndTelemetry()
    {
        fixture.ToSelection();
        // The boot (optimizing by default) prewarmed the covers in the main menu, before song selection showed.
        Assert.InRange(First("selection_prewarm_started"), 0, First("selection_prewarm_ready"));
        Assert.InRange(First("selection_prewarm_ready"), 0, First("selection_scene_visible"));
        Assert.True(Frames(() => Logged("selection_loading_profile") > 0));
        var stages = Last("selection_loading_profile").GetProperty("Stages").EnumerateArray().Select(s => s.GetProperty("Stage").GetString()).ToArray();
        Assert.Contains("SongListManager.CreateLogicalList", stages);
        Assert.Contains("SongSelectCarouselModel.BuildCarouselItems", stages);

        var telemetry = Path.Combine(Plugin.DataDir, "telemetry.jsonl");
        // Counts telemetry lines, treating a missing file as 0.
        int Lines() => File.Exists(telemetry) ? File.ReadLines(telemetry).Count() : 0;
        fixture.Command("gameRestoreOptimization", "true");
        fixture.Command("gameOptimize", "true");
        Assert.True(Frames(() => GameOptimization.Settings is { Optimize: true, AdditionalOptimize: false }));
        var before = Lines();
        Play(0);
        Run(.5);
        // With optimization on, playing writes no telemetry.
        Assert.Equal(before, Lines());
        Leave();
        fixture.Command("gameOptimize", "false");
        Assert.True(Frames(() => !GameOptimization.Settings.Optimize));
        Play(1);
        // With it off, playing chart 1 writes at least three lines, and latest.json names that
        // song and pattern as running.
        Assert.True(Frames(() => Lines() >= before + 3), "no telemetry");
        var latest = JsonDocument.Parse(Data("latest.json")).RootElement;
        Assert.Equal("dawn", latest.GetProperty("song").GetString());
        Assert.Equal(1, latest.GetProperty("pattern").GetInt32());
        Assert.True(latest.GetProperty("running").GetBoolean());
        Leave();
        before = Lines();
        Run(.3);
        // No more lines are written after leaving the song.
        Assert.Equal(before, Lines());
        fixture.Command("gameOptimize", "true");
        Assert.True(Frames(() => GameOptimization.Settings.Optimize));

        // Frame timings are reported every 10 s of frames.
        Assert.True(Frames(() => Logged("frame_performance") > 0, 12));
        // At about 60 frames a second, ten seconds is near 600 frames; the wide range allows for
        // slow or fast frames.
        Assert.InRange(Last("frame_performance").GetProperty("Frames").GetInt32(), 100, 5000);
    }

    [Fact]
    public void Job19ThePluginStartsTheCompanionWhichShowsTheState()
    {
        var log = Path.Combine(fixture.Session, "companion.log");
        // The fixture's wrapper script sends the companion's output to companion.log in the folder
        // given as its first argument; "===== " appears once it shows the state.
        Assert.True(Frames(() => File.Exists(log) && File.ReadAllText(log).Contains("===== "), 15), "companion shows nothing");
        Assert.True(DesktopBridge.Available);
    }
}
