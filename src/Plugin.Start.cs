/*
 * Hooks the game's pattern player, directors and pause UI so that a native song start can be
 * captured and held, then replayed later. A held start is released either 5 seconds after a file
 * command arms it or at the room client's start time. ProbeBehaviour drives everything each frame:
 * it pumps the client, checks the pause UI, releases due starts, and at 10 Hz samples score, combo
 * and accuracy for the desktop bridge and the room. The static fields pendingPlayer,
 * multiplayerPending, RequestedStart and releasing are shared between the Start prefix, TickStart
 * and the cancel paths. Leaving play by pausing or exiting withdraws the local player from an
 * active round. Every notable step is appended as a JSON line to an event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using PlatinaLab.CustomInput.Core;
using PlatinaLab.Main.Catalog.Scheme.Song;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.InGame;
using PlatinaLab.Main.InGame.Score;
using PlatinaLab.Main.InGame.Score.Schema;
using PlatinaLab.Main.UI.InGame.Pause;
using PlatinaLabMultiplayer.Desktop;
using PlatinaLabMultiplayer.Network;
using UnityEngine;

namespace PlatinaLabMultiplayer;

[BepInPlugin("local.platinalab.multiplayer.probe", "Platina Multiplayer", "0.4.12")]
[BepInProcess("PLATiNA LAB.exe")]
public sealed partial class Plugin : BasePlugin
{
    /// <summary>
    /// True from the moment BeforeStart captures a player until TickStart replays it or a cancel
    /// path drops it.
    /// </summary>
    internal static bool HasPending => pendingPlayer != null;
    /// <summary>
    /// Monotonic seconds from Stopwatch ticks; every hold deadline, skew and sampling interval uses
    /// this clock rather than wall time.
    /// </summary>
    internal static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// <summary>
    /// Set by the "arm" command and cleared by the next BeforeStart that captures a player, so one
    /// arm delays exactly one start.
    /// </summary>
    internal static bool Armed;
    internal static int StartCalls;
    internal static int Samples;
    internal static int? LastScore;
    /// <summary>
    /// Now-based release time for a held start. It stays null for a room hold until ContinueSolo
    /// sets one, and AfterStart reads it to report skew.
    /// </summary>
    internal static double? RequestedStart;

    /// <summary>
    /// The captured Start arguments are kept so TickStart can call Start again with the same input
    /// handler and offset.
    /// </summary>
    private static PatternPlayer? pendingPlayer;
    private static IInputHandlerBase? pendingInput;
    private static int pendingOffset;
    /// <summary>
    /// releasing lets the replayed Start pass straight through BeforeStart; multiplayerPending
    /// marks a hold that waits on the room rather than a timer.
    /// </summary>
    private static bool releasing, multiplayerPending;
    private static double heldSince;

    internal static RoomClient? Client;
    internal static RoomServer? Server;
    internal static InternetRoom? Internet;

    public override void Load()
    {
        Directory.CreateDirectory(DataDir);
        UnityEngine.Application.runInBackground = true;
        // The fingerprint is SHA-256 of GameAssembly.dll plus a protocol tag, hashed again and
        // prefixed with the plugin version. Either a different game binary or a different tag
        // yields a different value, which is sent on every connect.
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var stream = File.OpenRead(Path.Combine(Paths.GameRootPath, "GameAssembly.dll")))
        {
            // This tag intentionally changes when an installed patch contract changes.
            var manualProtocol = System.Convert.ToHexString(sha.ComputeHash(stream)) + "/manual-ready-v1";
            BuildFingerprint = "0.4.12/" + System.Convert.ToHexString(
                sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(manualProtocol)));
        }
        Event("loaded", new { plugin = "0.4.12", build = "20261002-manual-ready", pid = Environment.ProcessId });
        // Any failure while installing hooks is logged as load_error and rethrown, so the plugin
        // load itself fails.
        try
        {
            var harmony = new Harmony("local.platinalab.multiplayer.probe");
            // The Start prefix and postfix share a state flag: the prefix sets it false whenever
            // it suppresses the call, and the postfix then does nothing.
            harmony.Patch(AccessTools.Method(typeof(PatternPlayer), "Start"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeStart)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterStart)));
            // A false return from StartGuard.CanUpdate skips the native Update; it is keyed by the
            // player's native pointer, as are Hold, Started and Disposed.
            harmony.Patch(AccessTools.Method(typeof(PatternPlayer), "Update"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforePlayerUpdate)));
            harmony.Patch(AccessTools.Method(typeof(PatternPlayer), nameof(PatternPlayer.Dispose)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterPlayerDispose)));
            harmony.Patch(AccessTools.Method(typeof(PatternPlayer), nameof(PatternPlayer.Pause)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterPause)));
            harmony.Patch(AccessTools.Method(typeof(PauseManager), "OpenPauseUI"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterPauseUi)));
            harmony.Patch(AccessTools.Method(typeof(PlayDirector), nameof(PlayDirector.Exit)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeExit)));
            harmony.Patch(AccessTools.Method(typeof(ResultDirector), "CallExit"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterResultExit)));
            harmony.Patch(AccessTools.Method(typeof(PlayDirector), "TrySaveScoreAndGameOver"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeGameEnd)));
            harmony.Patch(AccessTools.Method(typeof(PlatinaLab.Main.Director.SongSelectDirector), "TryGameStart"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeSongStart)));
            harmony.Patch(AccessTools.Method(typeof(PlatinaLab.Main.Director.SongSelectDirector), "OnSceneVisible"),
                postfix: new HarmonyMethod(typeof(SelectionReadiness), "AfterSceneVisible"));
            HostSelectionGuard.Initialize(harmony);
            GameOptimization.Initialize(harmony);
            // Setup failures of these two helpers are logged and swallowed so that the remaining
            // hooks still load.
            try { SelectionLoadAudit.Initialize(harmony); }
            catch (Exception error) { Event("selection_audit_setup_error", new { error = error.ToString() }); }
            try { SelectionPrewarm.Initialize(harmony); }
            catch (Exception error) { Event("selection_prewarm_setup_error", new { error = error.ToString() }); }
            UiFont.Initialize();
            LiveOverlay.Initialize();
            DesktopBridge.Initialize();
            AddComponent<ProbeBehaviour>();
            Event("hooks_installed", new {
                score = "ScoreRecorder.Instance.Score",
                start = "PatternPlayer.Start(IInputHandlerBase,int)"
            });
            Log.LogInfo("PLATINA_MP_LOADED: score reader and start-control hooks installed");
        }
        catch (Exception error)
        {
            Event("load_error", new { error = error.ToString() });
            throw;
        }
    }
    public static bool BeforePlayerUpdate(PatternPlayer __instance)
        => StartGuard.CanUpdate(__instance.Pointer);
    public static void AfterPlayerDispose(PatternPlayer __instance)
        => StartGuard.Disposed(__instance.Pointer);
    public static void AfterResultExit() => DesktopBridge.ShowTab("방 설정");
    // A native Score instance can be replaced during initial screen transitions. Never use its
    // lazy accuracy getter inside PatternPlayer.Update: read only the saved value here and treat
    // that cryptographic/auxiliary getter as optional. Failures are cached per score object.
    private static readonly PlatinaLabMultiplayer.Lifecycle.OptionalTextMetric accuracyMetric = new();

    /// <summary>
    /// Returns "" for a null recorder. Otherwise the read goes through accuracyMetric, and any
    /// error is forwarded as an accuracy_read_error event.
    /// </summary>
    internal static string AccuracyText(ScoreRecorder? recorder) => recorder is null ? "" :
        accuracyMetric.Read(() => ReadAccuracyText(recorder), Now,
            error => Event("accuracy_read_error", new { error = error.ToString() }));

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string ReadAccuracyText(ScoreRecorder recorder)
    {
        if (recorder is null) return "";
        var accuracy = PlatinaLab.Main.Common.Types.Accuracy.CreateFrom(
            recorder.AccuracyV2Total.Decrypt());
        // Formats the decrypted value as integer part, dot, four-digit fraction; e.g. parts 98 and
        // 512 give "98.0512%", because D4 pads 512 to 0512.
        return accuracy.IntegerPart.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." +
            accuracy.FractionPart.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    public static void BeforeGameEnd(GameEndResult __0)
    {
        // Besides a held start, the result is also reported for an active, non-spectator round
        // that is not yet locally finished while the pattern player still reports not ended.
        var singleMenuFinish = !HasPending &&
            Client?.RoundActive == true && !Client.Spectator &&
            !DesktopBridge.LocalFinished && PlayDirector.Instance?._patternPlayer?.IsEnded == false;
        if (!HasPending && !singleMenuFinish) return;
        try
        {
            var accuracy = AccuracyText(ScoreRecorder.Instance);
            DesktopBridge.Sample(
                __0.FinalScore, __0.MaxCombo, true, __0.IsBroken, accuracy);
            // Elapsed time falls back to 0 when there is no pattern player.
            Client?.Score(
                __0.FinalScore, __0.MaxCombo, PlayDirector.Instance?._patternPlayer?.CurrentTimeMilliseconds ?? 0,
                true, __0.IsBroken, accuracy);
            Event("game_result_sent", new { broken = __0.IsBroken, score = __0.FinalScore, accuracy });
        }
        catch (Exception error) { Event("game_result_error", new { error = error.ToString() }); }
    }

    public static bool BeforeSongStart(PlatinaLab.Main.Director.SongSelectDirector __instance)
        => GameStartFlow.BeforeSelectionStart(__instance);

    /// <summary>
    /// Returning false suppresses the native Start. Checks run in this order: the replay from
    /// TickStart passes, an aborting flow holds the player, and a repeated Start on the already
    /// held player is swallowed. A different player replaces the old hold, and ClearPending cancels
    /// the room wait for it.
    /// </summary>
    public static bool BeforeStart(PatternPlayer __instance, IInputHandlerBase __0, int __1, out bool __state)
    {
        __state = true;
        if (releasing) return true;
        if (GameStartFlow.Aborting)
        {
            StartGuard.Hold(__instance.Pointer);
            __state = false;
            return false;
        }
        if (pendingPlayer != null)
        {
            if (!pendingPlayer.IsDisposed && pendingPlayer.Pointer == __instance.Pointer) { __state = false; return false; }
            ClearPending("replaced");
        }
        // Only a player that is neither running nor disposed is held, and only when armed or
        // connected. With no arm and no client, the native start runs untouched.
        if ((!Armed && Client == null) || (__instance.IsRunning || __instance.IsDisposed)) return true;

        Armed = false;
        StartGuard.Hold(__instance.Pointer);
        pendingPlayer = __instance; pendingInput = __0; pendingOffset = __1;
        multiplayerPending = Client != null; heldSince = Now;
        // A timed hold is due 5 seconds from now; a room hold has no local time and waits for the
        // client's start time.
        RequestedStart = multiplayerPending ? null : Now + 5.0;
        __state = false;
        if (multiplayerPending)
        {
            var director = PlatinaLab.Main.Director.PlayDirector.Instance;
            var pattern = director?.PatternInfo;
            if (pattern is null || director?.SongInfo is null)
            {
                // Without song or pattern info the room wait is cancelled, yet the player stays
                // captured with multiplayerPending still set.
                Client!.Cancel("Cannot identify chart; return to selection");
            }
            else
            {
                // The chart descriptor joins song id, pattern index, line and plus mode with
                // slashes.
                var descriptor = $"{director.SongInfo.Id}/{pattern.PatternIndex}/{pattern.Line}/{pattern.IsPlusMode}";
                GameStartFlow.NativeReady(descriptor);
                Event("network_ready", new { descriptor });
            }
            Status = "Holding start for all players";
        }
        else { Status = "Holding native start for 5 seconds"; Event("start_delay_applied", new { seconds = 5, offset = __1, wasRunning = __instance.IsRunning }); }
        return false;
    }

    /// <summary>
    /// Unlike ClearPending, this sends no cancel to the room and leaves Status and the event log
    /// unchanged.
    /// </summary>
    internal static void ForgetPendingAfterCancel()
    {
        // Main thread only; called when the room cancellation has already been confirmed.
        multiplayerPending = false;
        pendingPlayer = null;
        pendingInput = null;
        RequestedStart = null;
    }

    /// <summary>
    /// Drops the captured player without starting it; a room hold is cancelled first so the room no
    /// longer waits for this client.
    /// </summary>
    private static void ClearPending(string reason)
    {
        // A pre-start hold is not a playing round. If room selection was cancelled while this
        // client was waiting, explicitly release that local hold before dropping the handle.
        if (multiplayerPending) Client?.Cancel(reason);
        multiplayerPending = false;
        pendingPlayer = null;
        pendingInput = null;
        RequestedStart = null;
        Status = "Pending start cancelled: " + reason;
        Event("start_cancelled", new { reason });
    }

    public static void AfterStart(PatternPlayer __instance, bool __state)
    {
        // A false flag means the prefix suppressed this call, so nothing started.
        if (!__state) return;
        StartGuard.Started(__instance.Pointer);
        StartCalls++;
        GameStartFlow.Started();
        DesktopBridge.Started();
        // Skew is how late the start ran against its target, e.g. target 100.000 s and now 100.012
        // s give 12 ms. It is null for a room start, which has no RequestedStart.
        var skew = RequestedStart is double target ? (Now - target) * 1000.0 : (double?)null;
        RequestedStart = null;
        Status = skew is { } ? $"Delayed start observed ({skew:F0} ms from target)" : "Native start observed";
        Event("native_start", new { call = StartCalls, running = __instance.IsRunning, skewMs = skew, wasHeldForNetwork = multiplayerPending });
        multiplayerPending = false;
    }

    internal static void Connect(bool host, bool internet = false)
    {
        // Only the internet-host path proceeds; every other combination just sets a status
        // message, including the "join" file command.
        if (!host || !internet)
        {
            Status = "LAN 연결은 제거됐다. 인터넷 방 목록이나 방 코드로 참가해줘";
            return;
        }
        // A client that is neither joined nor connecting is discarded first, so a dead connection
        // does not block a new host.
        if (Client is { Joined: false, Connecting: false } && !Plugin.HasPending) Leave();
        if (Client != null || Plugin.HasPending || PlayDirector.Instance != null) { Status = "Connect from song selection or main menu"; return; }
        // The port must be 1024 to 65535, and the name length is checked before it is trimmed.
        if (!int.TryParse(PortText, out var port) || port is < 1024 or > 65535)
        { Status = "Port must be 1024..65535"; return; }
        if (PlayerName.Length is < 1 or > 24)
        { Status = "Name must be 1..24 characters"; return; }
        try
        {
            if (host)
            {
                // The host runs its own server and joins it over loopback with the server's room
                // code; the internet room is then built around that server using the tunnel tool
                // shipped in the plugin's tools folder.
                Server = new RoomServer(port, null, null, 90000d, true) { Event = Event };
                RoomCode = Server.Code;
            }
            Client = new RoomClient { Event = Event };
            Client.Connect(host ? "127.0.0.1" : Address.Trim(), port, RoomCode, PlayerName.Trim(), BuildFingerprint);
            if (host && internet)
            {
                Internet = new InternetRoom(
                    Server!, Path.Combine(Paths.PluginPath, "PlatinaMultiplayer", "tools", "cloudflared.exe"));
            }
            Status = host ? "Internet room hosted. Share room code." : "Connecting...";
        }
        catch (Exception error)
        {
            // On failure the server and client are disposed and cleared, so the next attempt
            // passes the Client == null check.
            Server?.Dispose(); Server = null; Client?.Dispose(); Client = null;
            Status = error.Message; Event("network_error", new { error = error.Message });
        }
    }

    internal static void Leave()
    {
        Internet?.Dispose(); Internet = null; Client?.Dispose(); Client = null; Server?.Dispose(); Server = null;
        // Clearing RequestedStart leaves a held player waiting: with no client and no time,
        // TickStart never finds it due until ContinueSolo sets a new time or it is replaced or
        // disposed.
        if (HasPending) RequestedStart = null;
        Status = "Disconnected";
    }

    internal static void JoinInternet(DiscoveredRoom room)
    {
        // Uses the same stale-client cleanup and busy checks as Connect, then connects through the
        // discovered room's address and code.
        if (Client is { Joined: false, Connecting: false } && !Plugin.HasPending) Leave();
        if (Client != null || Plugin.HasPending || PlayDirector.Instance != null)
        {
            Status = "Leave the current room first; join from main menu";
            return;
        }
        Client = new RoomClient { Event = Event };
        RoomCode = room.Room.Code; Client.ConnectInternet(room.Address, RoomCode, PlayerName, BuildFingerprint);
        Status = "Connecting through internet tunnel...";
    }

    // Manual fallback if a client was actually waiting. Pressing start or the native
    // title/continue controls withdraws a racing player immediately, allowing everyone
    // else to play at the same synchronized position.
    internal static void ContinueSolo()
    {
        // Turns a room hold into a timed hold released one second later, after telling the room
        // this client is out.
        if (!HasPending) return;
        Client?.Cancel("continuing solo");
        multiplayerPending = false; RequestedStart = Now + 1.0;
        Status = "Continuing solo in 1 second";
    }

    /// <summary>
    /// Releases a held start once it is due: a room hold at the committed local start, a timed hold
    /// at RequestedStart. A held player that was disposed meanwhile is dropped.
    /// </summary>
    internal static void TickStart()
    {
        if (pendingPlayer == null) return;
        if (pendingPlayer.IsDisposed) { ClearPending("disposed"); return; }
        // A room hold is due once the client's local clock reaches its start time, e.g. start 5000
        // ms and local 5003 ms, but only while RequestedStart is null. A timed hold is due once
        // Now reaches RequestedStart.
        var due = multiplayerPending
            ? RequestedStart == null && Client?.StartAtLocalMs is double at && Client.LocalNowMs >= at
            : RequestedStart is double target && Now >= target;
        if (!due) return;
        var player = pendingPlayer;
        var input = pendingInput;
        // The fields are cleared before Start so that the replayed call meets no pending player,
        // and releasing lets the prefix pass it. multiplayerPending stays set so AfterStart can
        // log it.
        pendingPlayer = null; pendingInput = null;
        Event("start_released", new { heldMs = (Now - heldSince) * 1000.0, network = multiplayerPending });
        releasing = true;
        try { player.Start(input, pendingOffset); }
        finally { releasing = false; }
    }

    public override bool Unload()
    {
        Leave();
        return base.Unload();
    }
    public static void BeforeExit(PlayDirector __instance)
    {
        // Leaving after the song has ended is ignored; otherwise the player is withdrawn without
        // being sent back to the room view.
        if (__instance._patternPlayer?.IsEnded == true) return;
        WithdrawFromRound("left", returnToRoom: false);
        if (Client?.Joined == true) GameStartFlow.NativeExitStarted();
    }
    public static void AfterPauseUi() => WithdrawFromRound("paused");

    // A native pause proves the local play has left its scored
    // state even if the game immediately resumes simulation behind the pause UI.
    internal static void CheckPauseUi()
    {
        // Polled every frame. It withdraws once the pause panel is visible during unfinished play
        // in an active, non-waiting, non-spectator round.
        if (!(Client is { RoundActive: true, Spectator: false, Waiting: false } &&
            !HasPending && !DesktopBridge.LocalFinished)) return;
        var director = PlayDirector.Instance;
        if (director?._patternPlayer is { IsEnded: false } &&
            director.PausePanelController?.IsPausePanelVisible == true)
            WithdrawFromRound("paused");
    }

    internal static bool WithdrawFromRound(string reason, bool returnToRoom = true)
    {
        // Returns false while a start is held, with no client, or when the round is inactive,
        // spectating, waiting or already finished locally. Otherwise it withdraws, optionally
        // returns to the room, and returns true.
        if (HasPending || !(Client is { RoundActive: true, Spectator: false, Waiting: false } &&
            !DesktopBridge.LocalFinished)) return false;
        Client.Withdraw(reason); DesktopBridge.Withdrawn(reason);
        if (returnToRoom) GameStartFlow.ReturnToRoom();
        Event("local_player_withdrew", new { reason });
        return true;
    }
    public static void AfterPause(PatternPlayer __instance)
    {
        // Song start/result call Pause before PauseManager exists. Ignore those native states.
        if (DesktopBridge.LocalFinished || __instance.IsEnded ||
            (__instance.PlayStatCollection is { IsGameBroken: true } &&
                PlatinaLab.Main.Director.PlayDirector.Instance?.IsGameOverEnabled == true))
            return;
        // If nothing was withdrawn but a start is still held, the room wait is cancelled instead.
        if (!WithdrawFromRound("paused") && HasPending) Client?.Cancel("paused during loading");
    }

    public static readonly string DataDir = Path.Combine(Paths.BepInExRootPath, "PlatinaMultiplayer");
    internal static string Status = "Loaded; waiting for a song", ScoreLine = "No active song";
    /// <summary>
    /// The one guard shared by the Start, Update and Dispose hooks, tracking held players by native
    /// pointer.
    /// </summary>
    private static readonly PlatinaLabMultiplayer.Lifecycle.DeferredStartGuard StartGuard = new();
    internal static string Address = "127.0.0.1", PortText = "27841", RoomCode = "", PlayerName = "Player", BuildFingerprint = "";

    private static readonly object FileLock = new();

    /// <summary>
    /// Writes one JSON line per event with UTC time, Now, kind and data. The lock keeps concurrent
    /// writers from interleaving, and only IOException is swallowed.
    /// </summary>
    internal static void Event(string kind, object data)
    {
        lock (FileLock)
        {
            try
            {
                var line = System.Text.Json.JsonSerializer.Serialize(
                    new { timeUtc = DateTimeOffset.UtcNow, elapsed = Now, kind, data }) + "\n";
                File.AppendAllText(Path.Combine(DataDir, "events.jsonl"), line);
            }
            catch (IOException) { }
        }
    }
}

public sealed class ProbeBehaviour : MonoBehaviour
{
    public void OnApplicationQuit()
    {
        // Shuts down the bridge and diagnostics before leaving the room on application quit.
        DesktopBridge.Shutdown();
        FrameDiagnostics.Shutdown();
        Plugin.Leave();
    }
    public ProbeBehaviour(IntPtr pointer) : base(pointer) { }
    private double nextSample, nextCommand, nextError;

    public void Update()
    {
        // Times each frame's work even when UpdateCore throws.
        var started = FrameDiagnostics.Begin();
        try { UpdateCore(); }
        finally { FrameDiagnostics.End(started); }
    }

    /// <summary>
    /// The client is pumped before the pause check, the start flow and TickStart, so anything it
    /// delivers this frame is visible to them in the same frame.
    /// </summary>
    private void UpdateCore()
    {
        ProfileNickname.Tick();
        GameOptimization.Tick();
        SelectionPrewarm.Tick();
        LiveOverlay.Tick();
        Plugin.Client?.Pump();
        Plugin.CheckPauseUi();
        GameStartFlow.Tick();
        Plugin.TickStart();
        var bridgeStarted = Plugin.Now;
        DesktopBridge.Tick();
        FrameDiagnostics.Bridge(bridgeStarted);
        var now = Plugin.Now;
        if (now >= nextCommand)
        {
            // The command file is polled every 0.25 s and emptied before acting, so each command
            // runs once; unknown text is discarded as well.
            nextCommand = now + 0.25;
            var commandPath = Path.Combine(Plugin.DataDir, "command.txt");
            if (File.Exists(commandPath))
            {
                try
                {
                    var command = File.ReadAllText(commandPath).Trim();
                    if (command.Length > 0)
                    {
                        File.WriteAllText(commandPath, "");
                        if (command == "arm")
                        {
                            Plugin.Armed = true;
                            Plugin.Event("armed", new { seconds = 5 });
                        }
                        else if (command == "disarm") Plugin.Armed = false;
                        else if (command == "host") Plugin.Connect(true, internet: true);
                        else if (command == "join") Plugin.Connect(false, internet: false);
                        else if (command == "leave") Plugin.Leave();
                        else if (command == "solo") Plugin.ContinueSolo();
                    }
                }
                catch (IOException) { }
            }
        }
        // Network pumping and the instant Start command run every frame above.
        // Judgment snapshots/log/panel reads are 10 Hz telemetry work and must not
        // consume the native 120 FPS budget.
        if (now < nextSample) return;
        // Sampling runs at most every 0.1 s.
        nextSample = now + 0.1;
        try
        {
            var director = PlayDirector.Instance;
            PatternPlayer? player = director == null ? null : director._patternPlayer;
            // With no live player, a participant who still has a room pattern and is neither
            // spectating, holding a start nor finished is withdrawn as "left".
            if (director == null || player == null || player.IsDisposed)
            {
                if (Plugin.Client?.LocalPattern != null &&
                    !(Plugin.Client.Spectator || Plugin.HasPending || DesktopBridge.LocalFinished))
                    Plugin.WithdrawFromRound("left");
                Plugin.ScoreLine = "No active song";
                return;
            }

            // Nothing is sampled while a start is held.
            if (Plugin.HasPending) return;
            var stats = player.PlayStatCollection;
            var recorder = PlatinaLab.Main.InGame.Score.ScoreRecorder.Instance;
            var score = recorder?.Score;
            var combo = stats?.Combo.Decrypt();
            var broken = stats?.IsGameBroken ?? false;
            var accuracy = Plugin.AccuracyText(recorder);
            var time = player.CurrentTimeMilliseconds;
            var ended = player.IsEnded;
            // A score announced moments before the in-band EndSong message can arrive
            // after this final result. LocalFinished rejects that late value.
            var finished = DesktopBridge.LocalFinished;
            if (!finished) DesktopBridge.Sample(
                score ?? 0, combo ?? 0, ended, broken, accuracy);
            Plugin.Samples++;
            Plugin.LastScore = score;
            Plugin.ScoreLine = $"Score {score}  Combo {combo}  Time {time / 1000.0:F1}s";
            // A score is sent to the room only when both score and combo were read.
            if (!finished && score is { } s && combo is { } c)
                Plugin.Client?.Score(s, c, time, ended, broken, accuracy);
            // Raw diagnostics are bounded and disabled for ordinary play. This
            // also removes per-result file/serialization work from the
            // game-end path. Use the native game-settings optimizer toggle to
            // re-enable it for bug reports.
            if (!GameOptimization.Settings.Optimize)
            {
                // When optimisation is off, latest.json is overwritten and telemetry.jsonl grows
                // by one line per sample.
                var snapshot = System.Text.Json.JsonSerializer.Serialize(new {
                    timeUtc = DateTimeOffset.UtcNow, song = director.SongInfo?.Id,
                    pattern = director.PatternInfo?.PatternIndex, score, combo,
                    notes = player.ProcessedNotes, timeMs = time, running = player.IsRunning,
                    ended, broken, accuracy, gameReady = director.IsGameReady,
                    gameStarted = director.IsGameStarted
                });
                File.WriteAllText(Path.Combine(Plugin.DataDir, "latest.json"), snapshot);
                File.AppendAllText(Path.Combine(Plugin.DataDir, "telemetry.jsonl"), snapshot + "\n");
            }
        }
        catch (Exception error)
        {
            // Errors are logged at most once every 5 seconds; any others within that window are
            // dropped.
            if (now >= nextError)
            {
                nextError = now + 5.0;
                Plugin.Event("sample_error", new { error = error.ToString() });
            }
        }
    }

    public void OnGUI()
    {
        // Draws the overlay and host guard each GUI pass, recording the time spent even on an
        // exception.
        var started = Plugin.Now;
        try
        {
            LiveOverlay.Draw();
            HostSelectionGuard.Draw();
        }
        finally { FrameDiagnostics.Gui(started); }
    }
}
