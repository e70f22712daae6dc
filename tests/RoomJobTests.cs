/*
 * Drives the plug-in through a full multiplayer room, as a player would, using companion commands
 * and simulated game input, and checks the outcome in the game, the desktop state and a real peer
 * RoomClient. Hosted builds a server, the host client and its tunnel listing, and its Run pumps
 * frames while answering loads and feeding scores the way the plug-in would. GuestOfPlugin covers
 * the reverse case, where the plug-in hosts and a test client joins. Lobby, StartRound and
 * Released chain in that order: select and READY, request the load, then wait for the held native
 * start to be released.
 */
using System.Text.Json;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.InGame.Score.Schema;
using PlatinaLabMultiplayer;
using PlatinaLabMultiplayer.Desktop;
using PlatinaLabMultiplayer.Network;
using SkiaSharp;
using StandIn;
using Xunit;

namespace PlatinaMultiplayer.Tests;

/// <summary>
/// The room jobs 4-13 (JOBS.md), through the plug-in as a player drives it: companion commands and
/// game inputs. The other player is a real RoomClient here, behaving as the plug-in would for its role.
/// </summary>
[Collection("plugin")]
public sealed class RoomJobTests
{
    /// <summary>
    /// Pattern identities in the song/number/number/flag form that Selected returns; Me is the
    /// player name every command passes, so rows and chat lines can be matched by it.
    /// </summary>
    const string Dawn = "dawn/0/4/False", Ember = "ember/0/4/False", Tide = "tide/0/4/False", Me = "Tester";
    readonly PluginFixture fixture;

    /// <summary>Every test starts from a plain song selection with no room, the directory set.</summary>
    public RoomJobTests(PluginFixture fixture)
    {
        this.fixture = fixture;
        // The constructor runs before each test, so a test that turns the directory off or leaves
        // a room still hands the next test a listed directory and the selection screen.
        fixture.UseDirectory(true);
        fixture.ToSelection();
    }

    /// <summary>A room hosted in the test: server, the host's own client over TCP, listed through the tunnel.</summary>
    sealed class Hosted : IDisposable
    {
        /// <summary>
        /// Server, Host and Room are created in this order and disposed in reverse, so the listing
        /// goes before the client it lists and the server goes last.
        /// </summary>
        public readonly RoomServer Server = new(PluginFixture.FreePort(), null, "Room jobs", 90000d, true);
        public readonly RoomClient Host = new();
        public readonly InternetRoom Room;
        /// <summary>What the host plays once its own start is due (score, combo, accuracy).</summary>
        public (int Score, int Combo, string Accuracy)? Feed;
        /// <summary>
        /// Local time at which the next feed score may be sent; it starts at zero, so the first
        /// score goes out on the first frame after the start.
        /// </summary>
        double nextScore;

        public Hosted(string tunnel, string build)
        {
            // The connect task is discarded; progress comes only from Pump calls in the wait
            // below, which allows up to 30 seconds for the join and for the tunnel status to read
            // "Listed at".
            _ = Host.Connect("127.0.0.1", Server.Port, Server.Code, "Host", build);
            Room = new InternetRoom(Server, tunnel);
            Assert.True(PluginFixture.Until(() => { Host.Pump(); return Host.Joined && Room.Status?.StartsWith("Listed at") == true; }, 30),
                "not hosted: " + Host.Status + " / " + Room.Status);
        }

        /// <summary>Game frames until the condition holds; the host answers a load as the plug-in does and plays its feed.</summary>
        public bool Run(Func<bool> condition, double seconds = 20) => PluginFixture.Frames(() =>
        {
            AnswerLoad(Host);
            double now = Host.LocalNowMs;
            // Scores are sent only while a round is active and its committed start has passed, at
            // most once every 100 ms; for example, a send at 5000 blocks the next one until 5100.
            // The time argument is milliseconds since the start.
            if (Feed is { } f && Host.RoundActive && now >= Host.StartAtLocalMs && now >= nextScore)
            { nextScore = now + 100; Host.Score(f.Score, f.Combo, now - Host.StartAtLocalMs!.Value, false, false, f.Accuracy); }
            return condition();
        }, seconds, Host);

        /// <summary>The host's chart ends; waits for the round to complete on both sides.</summary>
        public void Finish(int score = 250000)
        {
            // Clearing Feed first stops Run from sending a live score after the final one, which
            // carries the end flag and a fixed combo, time and accuracy.
            Feed = null;
            Host.Score(score, 30, 4000, true, false, "97.0000%");
            Assert.True(Run(() => !Host.RoundActive && Plugin.Client?.RoundActive != true), "round not complete: " + Host.Status);
        }

        /// <summary>
        /// The host's own record of the plug-in's player, found by the plug-in's player id; it
        /// throws if the plug-in has no client or the host has not listed it.
        /// </summary>
        public PlayerInfo Guest => Host.Players.First(p => p.Id == Plugin.Client!.PlayerId);
        public void Dispose() { Room.Dispose(); Host.Dispose(); Server.Dispose(); }
    }

    /// <summary>The plug-in hosts through the companion's `host`; a test-side guest joins it from the directory's listing.</summary>
    RoomClient GuestOfPlugin()
    {
        fixture.Command("host", name: Me, port: PluginFixture.FreePort().ToString());
        DiscoveredRoom? found = null;
        // The scan runs again on every frame, and its result is stored in found only once the
        // plug-in is host, joined and listed, and the directory returns a room with the plug-in's
        // code.
        Assert.True(PluginFixture.Frames(() => Plugin.Client is { Joined: true, IsHost: true } && Plugin.Internet?.Status?.StartsWith("Listed") == true
            && (found = InternetRoom.Scan(Plugin.BuildFingerprint).Result.FirstOrDefault(r => r.Room.Code == Plugin.RoomCode)) != null, 30), "not hosted: " + Why());
        var guest = new RoomClient();
        // Joins through the address the directory returned rather than loopback, so the listing
        // itself is what leads the guest to the room.
        _ = guest.ConnectInternet(found!.Address, found.Room.Code, "Guest", Plugin.BuildFingerprint);
        // Also waits for ClockReady, because the start tests compare committed times that depend
        // on the guest's clock.
        Assert.True(PluginFixture.Frames(() => guest is { Joined: true, Members: 2, ClockReady: true } && Plugin.Client!.Members == 2, 20, guest), "guest: " + guest.Status);
        return guest;
    }

    /// <summary>A test-side performer answers a load as the plug-in does: accepts it and reports the chart ready.</summary>
    static void AnswerLoad(RoomClient client)
    {
        // Loading alone is not enough: a pending load must also be present, and that same load is
        // the one reported ready.
        if (client.Loading && client.PendingLoad is { } load) { client.LoadAccepted(); client.Ready(load); }
    }

    Hosted HostInTest(string? build = null) => new(fixture.TunnelPath, build ?? Plugin.BuildFingerprint);
    DesktopState State() => fixture.State();
    static string Selected() => Game.Identity(SongSelectDirector.Instance!.PatternListManager.SelectedPatternInfo);
    static bool AtSelection() => Game.Status().StartsWith("selection");
    static string Why() => $"{Game.Status()} / {Plugin.Status} / {Plugin.Client?.Status}";

    void JoinPluginByCode(Hosted h)
    {
        fixture.Command("joinCode", name: Me, code: h.Server.Code);
        Assert.True(h.Run(() => Plugin.Client is { Joined: true, Members: 2 } && h.Host.Members == 2), "plug-in did not join: " + Why());
    }

    /// <summary>The host selects; the plug-in has the selection and is READY (pressed only when it is not).</summary>
    void Lobby(Hosted h, string pattern)
    {
        int revision = h.Host.SelectionRevision;
        // The revision must rise only when the song changes; a chart of the song already selected,
        // or the same pattern again, may leave the revision unchanged and is accepted once the
        // plug-in shows it.
        bool newSong = !SongIdentity.Same(h.Host.Selection, pattern);
        h.Host.Select(pattern);
        Assert.True(h.Run(() => AtSelection() && Plugin.Client!.Selection == pattern && (!newSong || Plugin.Client.SelectionRevision > revision)), Why());
        // READY is sent only when the plug-in is not already ready, so a second Lobby call in the
        // same room does not send the command again.
        if (!Plugin.Client!.LobbyReady) fixture.Command("lobbyReady");
        // Before returning, the host must see everyone ready, with exactly one member counted as
        // required to be ready.
        Assert.True(h.Run(() => h.Host.EveryoneLobbyReady && h.Host.RequiredReadyMembers == 1), "host did not see READY: " + Why());
    }

    /// <summary>READY, the host's start and the plug-in's load up to its released native start; the
    /// plug-in's and the host's committed local start times.</summary>
    (double Plugin, double Host) StartRound(Hosted h)
    {
        Lobby(h, Dawn);
        Assert.True(h.Host.RequestLoad(Dawn), h.Host.Status);
        // Released gets 30 seconds here; the host's start time is read only after Released
        // returns, when it must be set.
        return (Released(condition => h.Run(condition, 30), h.Host), h.Host.StartAtLocalMs!.Value);
    }

    /// <summary>Frames (through run) up to the plug-in's native start: it was held for the room and released
    /// on the first frame that found the committed moment passed, however long frames take, and never
    /// before. The plug-in's committed local start, once the other player has one too.</summary>
    static double Released(Func<Func<bool>, bool> run, RoomClient other)
    {
        // calls is the start count before the wait; due counts frames that found the committed
        // moment passed while no native start had happened yet.
        int calls = Plugin.StartCalls, due = 0;
        bool held = false;
        double at = 0;
        Assert.True(run(() =>
        {
            // held records whether a pending start was seen on any frame, not only on the last
            // one.
            held |= Plugin.HasPending;
            at = Plugin.Client?.StartAtLocalMs ?? at;
            // Once the start has happened, the wait also needs the other player's committed start,
            // so both times can be compared.
            if (Plugin.StartCalls > calls) return other.StartAtLocalMs != null;
            // A second frame past the committed moment without a start ends the wait with due at
            // 2, which the range check below then rejects; the start must come on the first such
            // frame.
            return at > 0 && Plugin.Client!.LocalNowMs >= at && ++due > 1;
        }), "no start: " + Why());
        Assert.True(held, "the native start was not held");
        // Exactly one native start: a repeated release would raise the count by more than one.
        Assert.Equal(calls + 1, Plugin.StartCalls);
        Assert.InRange(due, 0, 1);
        var start = PluginFixture.LastEvent("native_start");
        Assert.True(start.GetProperty("data").GetProperty("wasHeldForNetwork").GetBoolean());
        // The event's elapsed value is multiplied by 1000 to be compared with the committed start
        // in milliseconds, and it must not come before it.
        Assert.True(start.GetProperty("elapsed").GetDouble() * 1000 >= at, "released before the committed moment");
        Assert.StartsWith("playing: dawn", Game.Status());
        return at;
    }

    [Fact]
    public void Job04ScanListsRoomsOfTheSameBuildOnly()
    {
        using var same = HostInTest();
        // A second room with a different build fingerprint, to show that the scan filters by
        // build.
        using var other = HostInTest("0.4.12/OTHERBUILD");
        fixture.Command("scan");
        Assert.True(PluginFixture.Frames(() => State().Rooms.Any(r => r.Code == same.Server.Code)), "not listed: " + State().ScanStatus);
        var rooms = State().Rooms;
        var row = rooms.Single(r => r.Code == same.Server.Code);
        // The listing row shows the room alone with its host: one member of eight, on the server's
        // port.
        Assert.Equal((1, 8, same.Server.Port), (row.Members, row.Capacity, row.Port));
        Assert.StartsWith("wss://", row.Address);
        Assert.DoesNotContain(rooms, r => r.Code == other.Server.Code);
        // The room is disposed early so that a fresh directory scan can show its listing has gone.
        same.Dispose();
        Assert.DoesNotContain(InternetRoom.Scan(Plugin.BuildFingerprint).Result, r => r.Room.Code == same.Server.Code);
    }

    [Fact]
    public void WithoutADirectoryScanFailsAndHostingStillWorks()
    {
        fixture.UseDirectory(false);
        try
        {
            fixture.Command("scan");
            // Without a directory the scan reports a status that names the directory file instead
            // of listing rooms.
            Assert.True(PluginFixture.Frames(() => State().ScanStatus.Contains("room-directory.txt")), State().ScanStatus);
            fixture.Command("host", name: Me, port: PluginFixture.FreePort().ToString());
            Assert.True(PluginFixture.Frames(() => Plugin.Internet?.Status?.StartsWith("No room directory set") == true, 30), Why());
            // A tunnel path that does not exist yields a failed status as soon as the room is
            // built.
            using var broken = new InternetRoom(Plugin.Server!, Path.Combine(Path.GetTempPath(), "no-such-tunnel"));
            Assert.StartsWith("Tunnel failed", broken.Status);
        }
        finally { fixture.UseDirectory(true); fixture.ToSelection(); }
    }

    [Fact]
    public void Job05JoinByCodeAndFromTheList()
    {
        using var h = HostInTest();
        fixture.Command("joinCode", name: Me, code: "NOTACODE");
        // A malformed code is rejected before any connection, so no client object is ever created.
        Assert.True(PluginFixture.Frames(() => State().Status.Contains("8자리 코드"), 5), State().Status);
        Assert.Null(Plugin.Client);

        JoinPluginByCode(h);
        Assert.True(h.Run(() => State() is { Joined: true, Members: 2 }), State().Status);
        Assert.Contains(h.Host.Players, p => p.Name == Me && !p.Host);

        fixture.Command("leave");
        Assert.True(h.Run(() => Plugin.Client == null && h.Host.Members == 1), "leave: " + Why());
        fixture.Command("scan");
        int index = -1;
        // index is assigned inside the condition and keeps the position of the room in the scanned
        // rows, which joinRoom takes as text.
        Assert.True(PluginFixture.Frames(() => (index = Array.FindIndex(State().Rooms, r => r.Code == h.Server.Code)) >= 0), State().ScanStatus);
        fixture.Command("joinRoom", index.ToString(), Me);
        Assert.True(h.Run(() => Plugin.Client is { Joined: true, Members: 2 } && h.Host.Members == 2 && State().Members == 2), "joinRoom: " + Why());
        fixture.ToSelection();
    }

    [Fact]
    public void Job06LobbyFollowsTheHostGuardsTheSongAndSetsRoles()
    {
        // A pick made before joining must not stop the host from moving the selection later.
        Assert.True(Game.Pick(0)); // dawn 4K Easy, the player's own choice before joining
        using var h = HostInTest();
        JoinPluginByCode(h);
        h.Host.Select(Ember);
        Assert.True(h.Run(() => Selected() == Ember), "song select did not follow: " + Why());
        // Once in a room, a guest may not switch to another song and sees the guard's guest
        // message.
        Assert.False(Game.Pick(0)); // another song: refused
        Assert.Equal(HostSelectionGuard.GuestMessage, Plugin.Status);
        // Another chart of the selected song is allowed, so the guest may pick its own mode and
        // difficulty.
        Assert.True(Game.Pick(5)); // ember 6K Hard: same song, allowed
        Assert.Equal("ember/1/6/True", Selected());

        fixture.Command("lobbyReady");
        Assert.True(h.Run(() => h.Guest.LobbyReady && h.Host.EveryoneLobbyReady && State().LobbyReady), "READY: " + Why());
        fixture.Command("spectator", "true");
        Assert.True(h.Run(() => h.Guest.Spectator && State().Spectator), "spectator: " + Why());
        fixture.Command("spectator", "false");
        Assert.True(h.Run(() => !h.Guest.Spectator && !State().Spectator), "performer: " + Why());

        // Picking a song this profile does not own makes the plug-in a forced spectator, while the
        // game keeps its last playable chart.
        h.Host.Select(Tide); // not owned by this profile
        Assert.True(h.Run(() => h.Guest.Spectator && State() is { ForcedSpectator: true, Spectator: true, Selection: Tide }), "forced: " + Why());
        Assert.Equal("ember/1/6/True", Selected());
        fixture.ToSelection();
    }

    [Fact]
    public void Job07TheHeldStartIsReleasedAtTheCommittedMoment()
    {
        using var h = HostInTest();
        JoinPluginByCode(h);
        var (at, hostAt) = StartRound(h);
        // Both clocks follow the room's within their accuracy, so both players' committed moments are one.
        Assert.InRange(Math.Abs(at - hostAt), 0, 100);
        fixture.ToSelection();
    }

    [Fact]
    public void Job07AsHostThePickAndTheStartReachTheGuestAndBothStartTogether()
    {
        // A chart started before hosting (held at the plus warning) goes back to selection with the READY prompt.
        Assert.True(Game.Pick(5) && Game.PressStart());
        using var guest = GuestOfPlugin();
        // Local frame loop that, unlike Hosted.Run, pumps the test guest and answers its loads for
        // up to 30 seconds.
        bool Run(Func<bool> condition) => PluginFixture.Frames(() => { AnswerLoad(guest); return condition(); }, 30, guest);
        // Answering the warning returns the game to selection, and the status asks for READY
        // first.
        Assert.True(Game.AnswerWarning(true) && Run(() => AtSelection() && State().Status.Contains("READY를 눌러야")), Why());
        Assert.True(Game.Pick(1));
        // The plug-in's own pick is the selection it sends, and the guest must receive the same
        // identity.
        Assert.True(Run(() => guest.Selection == Selected() && Selected() == "dawn/1/6/False"), "the pick did not reach the guest: " + guest.Selection);
        Assert.True(guest.SetLobbyReady(true) && Run(() => Plugin.Client!.EveryoneLobbyReady), "READY: " + Why());
        Game.PressStart();
        // Both committed starts must agree within 100 ms, as for the guest case.
        Assert.InRange(Math.Abs(Released(Run, guest) - guest.StartAtLocalMs!.Value), 0, 100);
        fixture.ToSelection();
    }

    [Fact]
    public void Job11ThePerformersCompanionCapturesTheNotesAndTheSpectatorGetsTheFrame()
    {
        using var guest = GuestOfPlugin();
        // The guest watches, so the plug-in is the only performer and its capture is the frame
        // sent.
        guest.SetSpectator(true);
        Assert.True(PluginFixture.Frames(() => guest.Spectator, 10, guest), "spectator: " + guest.Status);
        Assert.True(Game.Pick(0));
        Game.PressStart();
        var capture = Path.Combine(fixture.Session, "capture.jpg");
        string? received = null;
        Assert.True(PluginFixture.Frames(() =>
        {
            // A spectator accepts the load as a spectator and never reports a chart ready.
            if (guest.Loading) guest.LoadAccepted(spectator: true);
            // The last frame received is kept, because later frames may bring none.
            received = guest.TakeVideo()?.Image ?? received;
            if (received == null || !File.Exists(capture)) return false;
            using var file = FrameFile.Read(capture);
            // The frame passes only when it is the base64 of the capture file's bytes, so what
            // arrives is the companion's capture.
            return Convert.ToBase64String(file.Bytes) == received;
        }, 20, guest), $"capture.jpg {File.Exists(capture)}, frame {received != null}: " + Why());
        fixture.ToSelection();
    }

    [Fact]
    public void Job08LiveScoresReachBothSides()
    {
        using var h = HostInTest();
        JoinPluginByCode(h);
        // The host's feed is set before the start, so Run sends it as soon as the round is live.
        h.Feed = (123456, 42, "98.7654%");
        StartRound(h);
        int me = Plugin.Client!.PlayerId, host = h.Host.PlayerId;
        // The host must receive the plug-in's live score while the round is still running, under
        // the plug-in's name, with a percent accuracy.
        Assert.True(h.Run(() => h.Host.RemoteScores.TryGetValue(me, out var s) && s is { Score: > 0, Ended: false, Name: Me }
            && s.Accuracy.EndsWith('%')), "host got no live score: " + Why());
        // The host's numbers must appear both in the state rows and in the overlay text, with the
        // score grouped by thousands.
        Assert.True(h.Run(() => State().Players.Any(r => r is { Score: 123456, Combo: 42, Accuracy: "98.7654%" } && r.Id == host)
            && Game.Gui.Any(g => g.Text == "123,456점") && Game.Gui.Any(g => g.Text == "42콤보")), "host score not shown: " + Why());
        fixture.ToSelection();
    }

    [Fact]
    public void Job09RoundEndResultsAndAMenuFinish()
    {
        using var h = HostInTest();
        JoinPluginByCode(h);
        int me = Plugin.Client!.PlayerId, host = h.Host.PlayerId;
        // The plug-in's own row carries a suffix, and the host's row uses its name and player id.
        string mine = Me + " (나)", theirs = "Host #" + host;

        StartRound(h);
        int first = Plugin.Client.Round;
        Assert.True(h.Run(() => Game.Status().StartsWith("result") && State().Results.Any(r => r.Name == mine)), "no result: " + Why());
        // The host has not finished yet, so only the plug-in's own result may be listed.
        Assert.DoesNotContain(State().Results, r => r.Name == theirs);
        Assert.True(h.Run(() => h.Host.LastResults.ContainsKey(me)), "host got no final score");
        Assert.Equal(h.Host.LastResults[me].Score, State().Results.Single(r => r.Name == mine).Score);
        h.Finish(250000);
        // The host's result appears only after its final score, which Finish sends.
        Assert.True(h.Run(() => State().Results.Any(r => r.Name == theirs && r.Score == 250000)), "remote result missing: " + JsonSerializer.Serialize(State().Results));
        Assert.All(State().Results, r => Assert.Equal(first, r.Round));
        Game.LeaveResult();

        // The game's menu finish saves the result while the chart is still running.
        StartRound(h);
        // Ends the chart from inside the game's save path while it is still playing, as the menu
        // finish does.
        PlayDirector.Instance!.TrySaveScoreAndGameOver(new GameEndResult { FinalScore = 777777, MaxCombo = 7 });
        // A menu finish is sent as an ended score with an empty departure, unlike a pause or a
        // leave.
        Assert.True(h.Run(() => h.Host.RemoteScores.TryGetValue(me, out var s) && s is { Ended: true, Score: 777777, Departure: "" }), "menu result not sent");
        Game.LeaveSong();
        h.Finish(260000);
        // Only the latest round's results: both of round two, none of round one.
        Assert.True(h.Run(() => AtSelection() && State().Results is { Length: 2 } rows && rows.All(r => r.Round == first + 1)),
            Why() + JsonSerializer.Serialize(State().Results));
        Assert.Equal(777777, State().Results.Single(r => r.Name == mine).Score);
        Assert.Equal(260000, State().Results.Single(r => r.Name == theirs).Score);
        Assert.Equal("", h.Host.RemoteScores[me].Departure);
        fixture.ToSelection();
    }

    [Fact]
    public void Job10PauseLeaveCancelAndLeaveTheRoom()
    {
        using var h = HostInTest();
        JoinPluginByCode(h);
        int me = Plugin.Client!.PlayerId;
        // Each way out is checked in a fresh round; the host then finishes so the next round can
        // start.
        foreach (var (leave, departure) in new (Action, string)[] { (Game.Pause, "paused"), (Game.LeaveSong, "left") })
        {
            StartRound(h);
            leave();
            // The host must get an ended score tagged with the matching departure, while the
            // plug-in is back at selection and waiting.
            Assert.True(h.Run(() => h.Host.RemoteScores.TryGetValue(me, out var s) && s is { Ended: true } && s.Departure == departure
                && AtSelection() && State().Waiting), departure + ": " + Why());
            h.Finish();
        }

        // Both tell the room, which cancels the start for everyone and so brings this game back to song selection.
        foreach (var command in new[] { "solo", "cancel" })
        {
            Lobby(h, Dawn);
            Assert.True(h.Host.RequestLoad(Dawn), h.Host.Status);
            // Waits until the native start is held, so the command cancels a start in progress
            // rather than a lobby.
            Assert.True(h.Run(() => Plugin.HasPending), "no held start: " + Why());
            fixture.Command(command);
            // The host's status names the player who cancelled, and the held start is dropped with
            // a return to selection.
            Assert.True(h.Run(() => h.Host is { Cancelled: true, Status: Me + " cancelled the start" } && !Plugin.HasPending && AtSelection()),
                command + ": " + h.Host.Status + " / " + Why());
        }

        fixture.Command("leave");
        Assert.True(h.Run(() => Plugin.Client == null && h.Host.Members == 1 && !State().Joined), "leave: " + Why());
    }

    [Fact]
    public void Job11SpectatorsSeeScoresAndVideo()
    {
        using var h = HostInTest();
        int host = h.Host.PlayerId;
        // A round already playing when the plug-in joins: it watches it (watch_round).
        h.Feed = (333333, 33, "99.0000%");
        h.Host.Select(Dawn);
        // RequestLoad runs only after the host sees its own selection, because of the
        // short-circuit.
        Assert.True(h.Run(() => h.Host.Selection == Dawn) && h.Host.RequestLoad(Dawn), h.Host.Status);
        Assert.True(h.Run(() => h.Host.RoundActive), "round did not start: " + h.Host.Status);
        JoinPluginByCode(h);
        // A late joiner is made a spectator of the active round and receives the host's current
        // score.
        Assert.True(h.Run(() => Plugin.Client is { LateSpectator: true, RoundActive: true, Spectator: true }
            && Plugin.Client.RemoteScores.TryGetValue(host, out var s) && s.Score == 333333
            && State().Players.Any(r => r.Id == host && r.Score == 333333)), "late spectator: " + Why());
        h.Finish();

        // Spectating by choice; the performer's video frame reaches remote.jpg.
        fixture.Command("spectator", "true");
        Assert.True(h.Run(() => h.Guest.Spectator && State().Spectator), Why());
        var remote = Path.Combine(fixture.Session, "remote.jpg");
        File.Delete(remote);
        // A small 16 by 16 teal JPEG at quality 80 serves as a known video frame to compare byte
        // for byte.
        using var bitmap = new SKBitmap(16, 16);
        bitmap.Erase(SKColors.Teal);
        using var image = SKImage.FromBitmap(bitmap);
        var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
        Assert.True(h.Host.RequestLoad(Dawn), h.Host.Status);
        Assert.True(h.Run(() => h.Host is { RoundActive: true, RemoteSpectator: true } && h.Host.VideoSourceId == host
            && Plugin.Client is { RoundActive: true, Spectator: true }), "spectated round: " + Why());
        Assert.True(h.Run(() =>
        {
            // The frame is sent on each frame until remote.jpg holds exactly these bytes, since a
            // single send may arrive before the plug-in is ready to write it.
            h.Host.Video(Convert.ToBase64String(jpeg));
            return File.Exists(remote) && File.ReadAllBytes(remote).SequenceEqual(jpeg);
        }, 10), "no remote.jpg");
        // Spectating does not start the chart in the game.
        Assert.Null(PlayDirector.Instance);
        h.Finish();
        fixture.ToSelection();
    }

    [Fact]
    public void Job12ChatReachesThePeerTheStateAndTheOverlay()
    {
        using var h = HostInTest();
        JoinPluginByCode(h);
        fixture.Command("chat", "hello");
        Assert.True(h.Run(() => h.Host.Chat.Any(m => m is { Name: Me, Message: "hello" }) && State().Chat.Contains(Me + ": hello")), Why());
        fixture.Command("overlayChatMode", "panel");
        // Panel mode shows the chat under a heading line.
        Assert.True(h.Run(() => Game.Gui.Any(g => g.Text == "채팅\n" + Me + ": hello"), 5), string.Join("\n", Game.Drawn));
        fixture.Command("overlayChatMode", "flow");
        Assert.True(h.Run(() => LiveOverlay.Settings.ChatMode == "flow") && h.Host.SendChat("wave"));
        // Flow mode shows the lines without that heading.
        Assert.True(h.Run(() => Game.Gui.Any(g => g.Text == "Host: wave") && !Game.Gui.Any(g => g.Text.StartsWith("채팅")), 5),
            string.Join("\n", Game.Drawn));
        fixture.ToSelection();
    }

    [Fact]
    public void Job13TheHostRenamesTheRoomAndKicksAGuest()
    {
        using var guest = GuestOfPlugin();
        fixture.Command("renameRoom", "Renamed room");
        Assert.True(PluginFixture.Frames(() => guest.RoomName == "Renamed room" && State().RoomName == "Renamed room", 10, guest), guest.RoomName);
        // The plug-in, as host, kicks the guest by the guest's player id.
        fixture.Command("kick", guest.PlayerId.ToString());
        // The guest is disconnected with a kick status, and the plug-in's state falls back to one
        // member.
        Assert.True(PluginFixture.Frames(() => guest is { Joined: false, Status: "Kicked by the host" } && State().Members == 1, 10, guest), guest.Status);
        fixture.ToSelection();
    }
}
