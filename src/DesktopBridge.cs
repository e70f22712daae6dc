/*
 * Connects the game plugin to a separate desktop companion process through files in a folder that
 * is unique to each launch. Initialize creates the folder's commands directory and starts the
 * companion with that folder and the game's process id. Tick is called repeatedly and throttles
 * three jobs: host song-selection sync every 50 ms, video frame exchange every 25 ms, and a core
 * pass every 150 ms. The core pass drains companion commands, finishes room scans, reconciles
 * spectator and selection state, and posts a DesktopState snapshot to a background writer. Static
 * fields hold the state shared by these passes and by the Started, Sample and Withdrawn play
 * hooks.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using PlatinaLab.Common.Singleton;
using PlatinaLab.Main.Catalog;
using PlatinaLab.Main.Catalog.Scheme.Song;
using PlatinaLab.Main.Director;
using PlatinaLabMultiplayer.Desktop;
using PlatinaLabMultiplayer.Lifecycle;
using PlatinaLabMultiplayer.Network;

namespace PlatinaLabMultiplayer;

internal static class DesktopBridge
{
    /// <summary>
    /// Formatted with "N", so it is 32 hex digits with no dashes. It names the folder and is also
    /// copied into every state snapshot.
    /// </summary>
    private static readonly string Session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// A new Guid on each launch gives a fresh folder, so commands and state from an earlier run
    /// are not picked up.
    /// </summary>
    private static readonly string Folder = Path.Combine(Plugin.DataDir, "desktop", Session);
    /// <summary>
    /// Kept outside the session folder so the chosen avatar survives restarts; Tick reads it lazily
    /// on its first call.
    /// </summary>
    private static readonly string AvatarPath = Path.Combine(Plugin.DataDir, "profile-avatar.txt");
    private static bool avatarLoaded;
    private static string avatar = "";
    private static RoomClient? avatarClient;
    private static double nextAvatarSync;
    private static string selected = "";
    /// <summary>
    /// The tab suggested to the companion. ShowTab bumps revision each time, so a repeated request
    /// for the same tab still counts as a new request.
    /// </summary>
    private static string tab = "방 설정";
    private static Process? process;
    private static double nextTick, nextError;
    /// <summary>
    /// localRound is captured in Started, so the result row carries the round the play began in
    /// even if the client's round changes later.
    /// </summary>
    private static int revision, maxCombo, localRound;
    /// <summary>
    /// The client's spectator flag is kept equal to manualSpectator OR forcedSpectator.
    /// forcedSpectator is set when the room's selection cannot be played locally.
    /// </summary>
    private static bool manualSpectator, forcedSpectator;
    /// <summary>
    /// Previous-pass values used to detect transitions, so tabs switch only on a change and not on
    /// every pass.
    /// </summary>
    private static bool wasActive, wasResult;
    /// <summary>
    /// The client seen by the last core pass; when Plugin.Client is a different object, the
    /// per-room state is reset.
    /// </summary>
    private static RoomClient? observed;
    private static Task<DiscoveredRoom[]>? scan;
    /// <summary>
    /// A code join does not connect directly. It waits for a fresh scan and then looks the code up
    /// in the new room list.
    /// </summary>
    private static string? pendingJoinCode;
    private static string pendingJoinName = "";
    private static string scanStatus = "새로고침으로 방 찾기";
    private static DiscoveredRoom[] rooms = [];
    private static PlayerRow? localSample;
    private static ResultRow? localResult;
    private static readonly Dictionary<string, PatternInfo> patternCache = new();
    /// <summary>
    /// Write-time ticks of the last capture file handled, so an unchanged frame is not sent again.
    /// </summary>
    private static long lastVideoFile;
    private static readonly AtomicSnapshotWriter<DesktopState> stateWriter = new(Path.Combine(Folder, "state.json"));
    /// <summary>
    /// Snapshots are handed to this worker instead of being written on the tick path. Write errors
    /// are reported at most once every 10 seconds.
    /// </summary>
    private static readonly LatestValueWorker<DesktopState> stateWorker = new(
        stateWriter.Write,
        error =>
        {
            if (Plugin.Now >= nextWriteError)
            {
                nextWriteError = Plugin.Now + 10.0;
                Plugin.Event("desktop_write_error", new { error = error.ToString() });
            }
        });
    private static double nextWriteError;
    private static FileCommandInbox? commandInbox;
    private static readonly FramePublisher remoteFrames = new(Path.Combine(Folder, "remote.jpg"));
    /// <summary>
    /// Remembers failed pattern lookups, but only while GameOptimization.AdditionalActive is set.
    /// </summary>
    private static readonly MissingLookupCache missingPatterns = new();
    private static double nextInformation;
    private static RoomClient? informationClient;
    /// <summary>
    /// Cached player rows, rebuilt at most every 0.1 s unless the client changes.
    /// </summary>
    private static PlayerRow[] information = [];
    private static double nextVideoTick;

    internal static bool ManualSpectator => manualSpectator;
    internal static bool InformationNamesOnly { get; private set; }
    internal static bool LocalFinished { get; private set; }

    internal static void Shutdown()
    {
        // Releases the command inbox, the state writer worker and the remote frame publisher.
        commandInbox?.Dispose();
        stateWorker.Dispose();
        remoteFrames.Dispose();
    }

    /// <summary>
    /// Caches the process check for 0.25 s, so Available does not query HasExited on every call.
    /// </summary>
    private static readonly TimedCache<bool> availability = new(0.25);
    /// <summary>
    /// False when no process was started or when it has exited.
    /// </summary>
    private static readonly Func<bool> ReadAvailable = () => process is { HasExited: false };
    public static bool Available => availability.Get(Plugin.Now, ReadAvailable);

    public static void Initialize()
    {
        // Created before the inbox and before the launch, so the directory exists when the
        // companion starts. It is created even when the executable is missing.
        Directory.CreateDirectory(Path.Combine(Folder, "commands"));
        commandInbox = new FileCommandInbox(
            Path.Combine(Folder, "commands"),
            error => Plugin.Event("desktop_command_read_error", new { error = error.Message }));
        var exe = Path.Combine(Paths.PluginPath, "PlatinaMultiplayer", "companion", "PlatinaMultiplayer.Desktop.exe");
        // With no executable, process stays null and Available reports false. Tick still writes
        // state files.
        if (!File.Exists(exe))
        {
            Plugin.Event("desktop_missing", new { path = exe });
            return;
        }
        try
        {
            // ArgumentList passes the folder and the game's process id as separate arguments, and
            // the runtime handles quoting of the path.
            process = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                ArgumentList = { Folder, Environment.ProcessId.ToString() }
            });
            // Drops the cached false, so Available reflects the new process at once rather than up
            // to 0.25 s later.
            availability.Invalidate();
        }
        catch (Exception error) { Plugin.Event("desktop_error", new { error = error.Message }); }
    }

    public static void ShowTab(string value)
    {
        tab = value;
        revision++;
    }

    /// <summary>
    /// Clears the previous play's sample and combo, so values from the last song are not shown
    /// while the new play begins.
    /// </summary>
    public static void Started()
    {
        localSample = null;
        LocalFinished = false;
        maxCombo = 0;
        localRound = Plugin.Client?.Round ?? 0;
        ShowTab("실시간 점수");
    }

    /// <summary>
    /// Called with live play values. maxCombo keeps the highest combo seen, because combo can drop
    /// back during play. With no client, the row uses player id 0.
    /// </summary>
    public static void Sample(int score, int combo, bool ended, bool gameOver = false, string accuracy = "")
    {
        maxCombo = Math.Max(maxCombo, combo);
        localSample = new(Plugin.Client?.PlayerId ?? 0, Plugin.PlayerName + " (나)", Plugin.Client?.IsHost == true, false, true,
            score, combo, accuracy, gameOver, ended, 0, "", false, ChartLabel(PlayDirector.Instance?.PatternInfo), avatar, false);
        // Only the final sample records a result. The pattern identity comes from the running
        // play, or falls back to the room selection when the play director has no pattern.
        if (!ended) return;
        LocalFinished = true;
        var p = PlayDirector.Instance?.PatternInfo;
        localResult = new(Plugin.PlayerName, score, maxCombo,
            p == null ? selected : Identity(p), localRound, gameOver, accuracy, "");
    }

    /// <summary>
    /// Marks the local play as ended with the given departure reason. A result row is built only if
    /// a sample exists; its pattern is the room selection, not the played chart.
    /// </summary>
    internal static void Withdrawn(string reason)
    {
        LocalFinished = true;
        if (localSample is not null) localSample = localSample with
        {
            Ended = true,
            Departure = reason,
            Waiting = true
        };
        if (localSample is not null) localResult = new(
            Plugin.PlayerName,
            localSample.Score,
            maxCombo,
            selected,
            localRound,
            localSample.GameOver,
            localSample.Accuracy,
            reason);
        ShowTab("방 설정");
    }

    /// <summary>
    /// Builds "songId/patternIndex/line/plus". For example, song S, index 2, 6 lines and no plus
    /// mode gives "S/2/6/False", which Find parses back with bool.TryParse.
    /// </summary>
    internal static string Identity(PatternInfo p) => p.FindSongInfo().Id + "/" + p.PatternIndex + "/" + p.Line + "/" + p.IsPlusMode;

    /// <summary>
    /// For example, 4 lines, difficulty "hard" and level 12 give "4K · HARD Lv.12". A null pattern
    /// gives an empty label.
    /// </summary>
    private static string ChartLabel(PatternInfo? p) => p == null ? "" : p.Line + "K · " + p.Difficulty.ToUpperInvariant() + " Lv." + p.Level;

    /// <summary>
    /// Chooses the chart of the target's song that is closest to the player's current chart. The
    /// penalties are 10000 for a different line count, 1000 for a different plus mode, 100 for a
    /// different difficulty, and the level gap. For a current 6-line, non-plus, "hard" Lv.10 chart,
    /// a "hard" Lv.12 chart scores 2 and beats an other-difficulty Lv.10 chart, which scores 100.
    /// </summary>
    internal static PatternInfo PreferredLocalPattern(PatternInfo target, PatternInfo? current)
    {
        if (current == null) return target;
        var all = Singleton<SongDataManager>.Instance.PatternRawData;
        if (all == null) return target;
        var songId = target.FindSongInfo().Id;
        PatternInfo best = target;
        double bestScore = double.MaxValue;
        for (var i = 0; i < all.Count; i++)
        {
            var p = all[i];
            if (p.FindSongInfo().Id != songId) continue;
            var score = (p.Line == current.Line ? 0 : 10000) + (p.IsPlusMode == current.IsPlusMode ? 0 : 1000) +
                        (p.Difficulty == current.Difficulty ? 0 : 100) + Math.Abs(p.Level - current.Level);
            // A strict comparison keeps the first of any equal scores. If no chart of the song is
            // found, target is returned unchanged.
            if (score < bestScore) { best = p; bestScore = score; }
        }
        return best;
    }

    /// <summary>
    /// Turns an Identity string back into a pattern. Hits are cached with no expiry. Misses are
    /// cached only while additional optimization is active. A song id that contains '/' splits into
    /// more than four parts and returns null.
    /// </summary>
    internal static PatternInfo? Find(string identity)
    {
        if (patternCache.TryGetValue(identity, out var cached)) return cached;
        if (GameOptimization.AdditionalActive && !missingPatterns.ShouldLookup(identity, Plugin.Now)) return null;
        var parts = identity.Split('/');
        if (parts.Length != 4 ||
            !int.TryParse(parts[1], out var index) ||
            !int.TryParse(parts[2], out var line) ||
            !bool.TryParse(parts[3], out var plus))
            return null;
        var all = Singleton<SongDataManager>.Instance.PatternRawData;
        if (all == null) return null;
        for (var i = 0; i < all.Count; i++)
        {
            var p = all[i];
            // The integer and bool checks run first, so FindSongInfo is called only for charts
            // that already match on them.
            if (p.PatternIndex != index || p.Line != line || p.IsPlusMode != plus || p.FindSongInfo().Id != parts[0]) continue;
            patternCache[identity] = p;
            missingPatterns.Found(identity);
            return p;
        }
        if (GameOptimization.AdditionalActive) missingPatterns.Miss(identity, Plugin.Now);
        return null;
    }

    private static readonly StableSongSelection stableSelection = new();
    private static double nextSelectionTick;
    private static RoomClient? selectionClient;

    /// <summary>
    /// Runs only for the host, at most every 50 ms, and sends the chart highlighted in song select
    /// as the room selection.
    /// </summary>
    private static void TickHostSelection()
    {
        var now = Plugin.Now;
        if (now < nextSelectionTick) return;
        nextSelectionTick = now + 0.05;
        var c = Plugin.Client;
        if (!ReferenceEquals(selectionClient, c))
        {
            // A new client, or any failed condition below, resets the stability tracker, so the
            // next send needs a fresh stable period.
            stableSelection.Reset();
            selectionClient = c;
        }
        if (c?.Joined != true || !c.IsHost || c.RoundActive || c.Loading || Plugin.HasPending)
        {
            stableSelection.Reset();
            return;
        }
        var m = SongSelectDirector.Instance;
        if (!SelectionReadiness.CanSynchronize(m))
        {
            stableSelection.Reset();
            return;
        }
        var p = m?.PatternListManager?.SelectedPatternInfo;
        if (p == null)
        {
            stableSelection.Reset();
            return;
        }
        var identity = Identity(p);
        // Sends only when the tracker allows it and the identity differs from the room's current
        // selection, which avoids repeat Select calls.
        if (stableSelection.ShouldSend(identity, now) && identity != c.Selection)
            c.Select(identity);
    }

    public static void Tick()
    {
        TickHostSelection();
        // The avatar is loaded once. A missing or unreadable file leaves it empty, and saved text
        // that fails ProfileImage.Valid is ignored.
        if (!avatarLoaded)
        {
            avatarLoaded = true;
            try { var saved = File.ReadAllText(AvatarPath); if (ProfileImage.Valid(saved)) avatar = saved; }
            catch (IOException) { }
        }
        var avatarPeer = Plugin.Client;
        // Syncs the avatar right away on a new joined client, then every 2 s. It sends only when
        // the server's record for this player differs.
        if (avatarPeer?.Joined == true && (!ReferenceEquals(avatarClient, avatarPeer) || Plugin.Now >= nextAvatarSync))
        {
            avatarClient = avatarPeer; nextAvatarSync = Plugin.Now + 2.0;
            if (avatarPeer.Players.FirstOrDefault(p => p.Id == avatarPeer.PlayerId)?.Avatar != avatar) avatarPeer.SetAvatar(avatar);
        }
        // Video runs every 25 ms. IO or access errors on the frame files skip that frame, and the
        // next attempt comes 25 ms later.
        if (Plugin.Now >= nextVideoTick)
        {
            nextVideoTick = Plugin.Now + 0.025;
            try { TickVideo(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The core pass runs every 150 ms. Any exception is caught here and logged at most once
        // every 5 s, so the pass is retried on later ticks.
        if (Plugin.Now < nextTick) return;
        nextTick = Plugin.Now + 0.15;
        try { TickCore(); }
        catch (Exception error)
        {
            if (Plugin.Now >= nextError)
            {
                nextError = Plugin.Now + 5.0;
                Plugin.Event("desktop_tick_error", new { error = error.ToString() });
            }
        }
    }

    /// <summary>
    /// Handles frames in both directions. Incoming frames are shown only to a spectator during an
    /// active round with a matching round number, so frames from an earlier round are dropped.
    /// </summary>
    private static void TickVideo()
    {
        var c = Plugin.Client;
        var incoming = c?.TakeVideo();
        if (incoming is not null && c!.Spectator && c.RoundActive && incoming.Round == c.Round)
            remoteFrames.Post(incoming.Image);
        // This player sends video only while playing as the room's chosen video source with remote
        // spectators present. The frames come from capture.jpg in the session folder.
        var source = c?.RoundActive == true && !c.Spectator && c.RemoteSpectator &&
            c.PlayerId == c.VideoSourceId && PlayDirector.Instance != null;
        var capturePath = Path.Combine(Folder, "capture.jpg");
        if (source && File.Exists(capturePath))
        {
            var stamp = File.GetLastWriteTimeUtc(capturePath).Ticks;
            if (stamp != lastVideoFile)
            {
                using var file = FrameFile.Read(capturePath);
                if (file.Length > 0) c!.Video(Convert.ToBase64String(file.Bytes));
                // The stamp is recorded even when the file was empty, so an empty file is not read
                // again until it changes.
                lastVideoFile = stamp;
            }
        }
    }

    private static void TickCore()
    {
        // Takes at most 12 commands per pass and leaves the rest for later passes. A failing
        // command sets the status and does not stop the ones after it.
        commandInbox?.Poll();
        for (var count = 0; count < 12 && commandInbox is not null && commandInbox.TryTake(out var incoming); count++)
        {
            try { Command(incoming); }
            catch (Exception error) { Plugin.Status = error.Message; }
        }
        if (scan?.IsCompleted == true)
        {
            var success = scan.IsCompletedSuccessfully;
            // On failure the previous room list stays in place. A pending join then reports an
            // error even if its code is in that old list.
            if (scan.IsCompletedSuccessfully) { rooms = scan.Result; scanStatus = rooms.Length + "개 방"; }
            else scanStatus = "검색 실패: " + scan.Exception?.GetBaseException().Message;
            scan = null;
            if (pendingJoinCode is not null)
            {
                var code = pendingJoinCode; pendingJoinCode = null;
                var target = rooms.FirstOrDefault(r => r.Room.Code == code);
                if (target is null || !success)
                    Plugin.Status = scanStatus = "방이 종료됐거나 목록 갱신에 실패했다. 새로고침 후 다시 참가해줘";
                else { Plugin.PlayerName = pendingJoinName; JoinListed(target); }
            }
        }
        var client = Plugin.Client;
        // A new or dropped client clears all per-room local state, including manual spectator mode
        // and the last result.
        if (!ReferenceEquals(observed, client))
        {
            SelectionSynchronizer.Reset();
            localSample = null; localResult = null; observed = client; selected = "";
            forcedSpectator = false; wasActive = false; manualSpectator = false;
        }
        var music = SongSelectDirector.Instance;
        // Selection is reconciled only between rounds, when nothing is pending and the room has a
        // selection.
        if (client?.Joined == true && !client.RoundActive && !client.Loading && !Plugin.HasPending && client.Selection.Length > 0)
        {
            forcedSpectator = SongAvailability.SpectatorReason(client.Selection) is not null;
            var target = forcedSpectator ? null : Find(client.Selection);
            // A selection that SpectatorReason rejects, or that Find cannot resolve, forces
            // spectator mode.
            forcedSpectator |= target == null;
            // SetSpectator is called only when the flag must change.
            if (client.Spectator != (forcedSpectator || manualSpectator)) client.SetSpectator(forcedSpectator || manualSpectator);
            // Non-hosts with a playable chart have their song select moved to the host's pick. The
            // host's own pick is handled by TickHostSelection.
            if (!client.IsHost && !forcedSpectator && target != null)
                SelectionSynchronizer.Tick(music, target, client.Selection);
            selected = client.Selection;
        }
        var active = client?.RoundActive == true;
        InformationNamesOnly = music != null && !active && PlayDirector.Instance == null;
        if (active && !wasActive) ShowTab("실시간 점수");
        // At the end of a round, switches to "지난 결과" only when the round was not cancelled and the
        // local player did not leave. A null sample counts as not having left.
        if (!active && wasActive && client?.Cancelled == false && localSample?.Departure.Length is not > 0) ShowTab("지난 결과");
        wasActive = active;
        var resultOpen = ResultDirector.Instance != null;
        if (resultOpen && !wasResult) ShowTab("지난 결과");
        wasResult = resultOpen;
        // Same condition as the video source in TickVideo. Capture stays off when no note capture
        // region can be read.
        var capture = active && client?.Spectator == false && client.RemoteSpectator &&
            client.PlayerId == client.VideoSourceId && PlayDirector.Instance != null;
        var region = capture ? NoteCaptureRegion.Read() : null;
        capture &= region != null;
        var state = new DesktopState
        {
            Loading = client?.Loading == true,
            LobbyReady = client?.LobbyReady == true,
            CanChangeLobbyReady = client?.CanChangeLobbyReady == true,
            EveryoneLobbyReady = client?.EveryoneLobbyReady == true,
            ReadyMembers = client?.ReadyMembers ?? 0,
            RequiredReadyMembers = client?.RequiredReadyMembers ?? 0,
            DefaultNickname = Plugin.PlayerName,
            Avatar = avatar, RoomName = client?.RoomName ?? "", NicknameRevision = ProfileNickname.Revision,
            NoteCaptureRegion = region,
            InformationNamesOnly = InformationNamesOnly,
            GameSettingsPending = GameOptimization.Pending, AdditionalOptimizationActive = GameOptimization.AdditionalActive,
            FontId = UiFont.Settings.Id,
            Overlay = LiveOverlay.Settings,
            GameSettings = GameOptimization.Settings,
            Waiting = client?.Waiting == true,
            Pid = Environment.ProcessId, Session = Session,
            Status = Plugin.Status + "\n" + client?.Status + "\n" + Plugin.Internet?.Status,
            RoomCode = Plugin.RoomCode, Joined = client?.Joined == true, Host = client?.IsHost == true,
            Members = client?.Members ?? 0, Capacity = client?.Capacity ?? 8,
            VideoSourceName = client?.Players.FirstOrDefault(p => p.Id == client.VideoSourceId)?.Name ?? "",
            Players = InformationRows(),
            RoomPlayers = client?.Players.Select(p => Row(client, p)).ToArray() ?? [],
            Spectator = client?.Spectator == true, ForcedSpectator = forcedSpectator, Selection = selected,
            RoundActive = active || PlayDirector.Instance?.IsGameStarted == true && client is null && !LocalFinished,
            Capture = capture,
            SuggestedTab = tab, TabRevision = revision,
            RemoteName = client?.RemoteScore?.Name ?? "상대", RemoteScore = client?.RemoteScore?.Score ?? 0,
            RemoteCombo = client?.RemoteScore?.Combo ?? 0,
            ScoreAgeSeconds = client?.RemoteScore is null ? -1 :
                PlayerPresentation.DisplayAge((client.LocalNowMs - client.RemoteReceivedAt) / 1000.0),
            RemoteEnded = client?.RemoteScore?.Ended == true,
            RemoteGameOver = client?.RemoteScore?.GameOver == true,
            RemoteAccuracy = client?.RemoteScore?.Accuracy ?? "",
            ScanStatus = scanStatus,
            Rooms = rooms.Select(r => new RoomRow(r.Room.Name, r.Room.Code, r.Address, r.Room.Members, r.Room.Score, r.Room.Capacity, r.Room.Joinable, r.Room.InProgress)).ToArray(),
            Chat = client?.Chat.Select(x => x.Name + ": " + x.Message).ToArray() ?? [],
            Results = Results(client)
        };
        // The snapshot is handed to the worker, which writes it to state.json.
        stateWorker.Post(state);
    }

    /// <summary>
    /// Builds one display row. Avatar, name and lobby-ready come from the client's current player
    /// list, because p may come from another list. The local player's row reuses localSample.
    /// </summary>
    private static PlayerRow Row(RoomClient c, PlayerInfo p)
    {
        var current = c.Players.FirstOrDefault(member => member.Id == p.Id); p = p with
        {
            Avatar = current?.Avatar ?? p.Avatar,
            Name = current?.Name ?? p.Name,
            LobbyReady = current?.LobbyReady ?? p.LobbyReady
        };
        if (p.Id == c.PlayerId && localSample is not null)
            return localSample with
            {
                Name = p.Name + " (나)",
                Host = p.Host,
                Spectator = p.Spectator,
                Ready = p.Ready,
                Waiting = p.Waiting,
                Avatar = p.Avatar,
                LobbyReady = p.LobbyReady
            };
        c.RemoteScores.TryGetValue(p.Id, out var r);
        // A player missing from the current list is shown as "disconnected".
        var departure = c.Players.Any(member => member.Id == p.Id) ? r?.Departure ?? "" : "disconnected";
        // The chart label uses the player's reported pattern, then the client's local pattern,
        // then the room selection. A missing score receive time gives an age of -1.
        var pattern = r?.Pattern ?? c.LocalPattern ?? c.Selection;
        return new(p.Id, p.Name, p.Host, p.Spectator, p.Ready, r?.Score ?? 0, r?.Combo ?? 0, r?.Accuracy ?? "", r?.GameOver == true,
            r?.Ended == true, c.ScoreReceivedAt.TryGetValue(p.Id, out var received)
                ? PlayerPresentation.DisplayAge((c.LocalNowMs - received) / 1000.0) : -1,
            departure, p.Waiting, ChartLabel(Find(pattern)), p.Avatar, p.LobbyReady);
    }

    internal static PlayerRow[] InformationRows()
    {
        // Rebuilt at most every 0.1 s, or at once when Plugin.Client changes.
        if (Plugin.Now >= nextInformation || !ReferenceEquals(informationClient, Plugin.Client))
        {
            information = BuildInformationRows();
            nextInformation = Plugin.Now + 0.1;
            informationClient = Plugin.Client;
        }
        return information;
    }

    private static PlayerRow[] BuildInformationRows()
    {
        var client = Plugin.Client;
        // Outside a room, only the local sample is shown, or nothing if there is none.
        if (client?.Joined != true)
            return localSample is null ? [] : [localSample];
        var players = client.InformationPlayers;
        // The local player is hidden unless they are the only non-spectator. For example, with one
        // player and two spectators, that player sees their own row.
        var showSelf = players.Count(p => !p.Spectator) == 1 &&
            players.Any(p => p.Id == client.PlayerId && !p.Spectator);
        return players.Where(p => p.Id != client.PlayerId || showSelf).Select(p => Row(client, p)).ToArray();
    }

    /// <summary>
    /// Remote results are labelled "Name #id". The local entry is swapped for localResult marked "
    /// (나)", and only rows from the highest round remain; for example, rounds 3, 3 and 2 keep the
    /// two round-3 rows.
    /// </summary>
    private static ResultRow[] Results(RoomClient? c)
    {
        var rows = c?.LastResults.Values.Select(r => new ResultRow(r.Name + " #" + r.PlayerId, r.Score, r.MaxCombo, r.Pattern, r.Round, r.GameOver, r.Accuracy, r.Departure)).ToList() ?? [];
        rows.RemoveAll(r => c?.LastResults.TryGetValue(c.PlayerId, out var local) == true && r.Name == local.Name + " #" + local.PlayerId);
        if (localResult is not null) rows.Add(localResult with { Name = localResult.Name + " (나)" });
        var latest = rows.Count == 0 ? 0 : rows.Max(r => r.Round);
        return rows.Where(r => r.Round == latest).ToArray();
    }

    private static void Command(DesktopCommand cmd)
    {
        // Any join, host or leave action first cancels a code join that is waiting on a scan.
        if (cmd.Action is "leave" or "host" or "lan" or "join" or "joinCode") pendingJoinCode = null;
        // Actions starting with "game" or "overlay" go to those modules with the raw value.
        if (cmd.Action.StartsWith("game", StringComparison.Ordinal))
        {
            GameOptimization.Command(cmd.Action, cmd.Value);
            return;
        }
        if (cmd.Action.StartsWith("overlay", StringComparison.Ordinal))
        {
            LiveOverlay.Command(cmd.Action, cmd.Value);
            return;
        }
        if (cmd.Action == "font") {UiFont.Select(cmd.Value); return;}
        switch (cmd.Action)
        {
            case "lobbyReady": Plugin.Client?.SetLobbyReady(Plugin.Client?.LobbyReady != true); break;
            case "avatar":
                // The image is saved to disk before it is applied. If the write throws, TickCore's
                // per-command catch sets the status and the avatar stays unchanged.
                if (!ProfileImage.Valid(cmd.Value)) { Plugin.Status = "지원하지 않는 프로필 사진"; break; }
                File.WriteAllText(AvatarPath, cmd.Value);
                avatar = cmd.Value;
                Plugin.Client?.SetAvatar(avatar);
                break;
            case "renameRoom": Plugin.Client?.RenameRoom(cmd.Value); break;
            case "kick": if (int.TryParse(cmd.Value, out var id)) Plugin.Client?.Kick(id); break;
            case "joinCode":
                // Refused while connected or connecting. The code must be exactly 8 uppercase hex
                // digits after trimming, and the name 1 to 24 characters.
                if (Plugin.Client?.Joined == true || Plugin.Client?.Connecting == true) { Plugin.Status = "현재 방에서 나간 뒤 다른 방에 참가해줘"; break; }
                var code = cmd.Code.Trim().ToUpperInvariant();
                if (!Regex.IsMatch(code, "^[A-F0-9]{8}$")) { Plugin.Status = "방장이 만든 인터넷 방의 8자리 코드를 입력해줘"; break; }
                if (cmd.Name.Trim().Length is < 1 or > 24) { Plugin.Status = "닉네임은 1~24자로 입력해줘"; break; }
                pendingJoinCode = code; pendingJoinName = cmd.Name.Trim();
                Plugin.Status = scanStatus = "방 코드로 인터넷 방을 찾는 중..";
                // Starts a scan. TickCore joins once the scan finishes and the code is found in
                // the new list.
                scan = InternetRoom.Scan(Plugin.BuildFingerprint);
                break;
            case "refreshNickname": ProfileNickname.Refresh(); break;
            case "join" or "lan": Plugin.Status = "LAN 연결은 제거됐다. 인터넷 방 목록이나 방 코드로 참가해줘"; break;
            // Stores the host settings on Plugin and then connects.
            case "host": Plugin.PlayerName = cmd.Name.Trim(); Plugin.Address = cmd.Address; Plugin.PortText = cmd.Port; Plugin.RoomCode = cmd.Code; Plugin.Connect(true, true); break;
            // If withdrawing from the round does not apply, the client's round is cancelled
            // instead.
            case "cancel": if (!Plugin.WithdrawFromRound("left", true)) Plugin.Client?.Cancel("Cancelled by user"); break;
            case "leave": Plugin.Leave(); ShowTab("방 설정"); break;
            case "solo": Plugin.ContinueSolo(); break;
            case "chat": if (Plugin.Client?.SendChat(cmd.Value) != true) Plugin.Status = "채팅 전송 실패: 연결 상태 또는 전송 간격 확인"; break;
            case "spectator":
                // Mode changes are blocked during a round or while something is pending. The
                // client flag still includes any forced spectator mode.
                if (Plugin.Client?.RoundActive == true || Plugin.HasPending) { Plugin.Status = "연주 종료 후 모드를 바꿀 수 있다"; break; }
                manualSpectator = cmd.Value == "true"; Plugin.Client?.SetSpectator(manualSpectator || forcedSpectator);
                break;
            case "scan":
                // Ignored while a scan is already running.
                if (scan != null) break;
                scanStatus = "검색 중.."; scan = InternetRoom.Scan(Plugin.BuildFingerprint);
                break;
            case "joinRoom":
                // The value is matched first as a room address and then as a list index.
                var target = rooms.FirstOrDefault(r => r.Address == cmd.Value);
                if (target == null && int.TryParse(cmd.Value, out var index) && index >= 0 && index < rooms.Length) target = rooms[index];
                if (target != null)
                {
                    if (Plugin.Client?.Joined == true || Plugin.Client?.Connecting == true) { Plugin.Status = "현재 방에서 나간 뒤 다른 방에 참가해줘"; break; }
                    if (target.Address.StartsWith("wss://", StringComparison.Ordinal))
                    {
                        pendingJoinCode = target.Room.Code; pendingJoinName = cmd.Name.Trim();
                        scanStatus = "참가할 방 확인 중.."; scan = InternetRoom.Scan(Plugin.BuildFingerprint);
                    }
                    else Plugin.Status = "인터넷 방만 참가할 수 있다. 방 목록을 새로고침해줘";
                }
                else Plugin.Status = "선택한 방이 목록에서 사라졌다. 새로고침 후 다시 선택해줘";
                break;
        }
    }

    private static void JoinListed(DiscoveredRoom room)
    {
        // Refuses rooms marked not joinable and full rooms; for example, 8 members with a capacity
        // of 8 is refused.
        if (!room.Room.Joinable || room.Room.Members >= room.Room.Capacity) { Plugin.Status = "입장할 수 없거나 가득 찬 방이다"; return; }
        if (room.Address.StartsWith("wss://", StringComparison.Ordinal)) Plugin.JoinInternet(room);
        else Plugin.Status = "인터넷 방만 참가할 수 있다. 방 목록을 새로고침해줘";
    }
}
