/*
 * Drives the game's native song start for a multiplayer room, stepped once per frame by Tick.
 * BeforeSelectionStart lets a native start through only while InvokingGameStart is set, or when
 * there is no client and nothing is aborting. Otherwise it may ask the room to load, and it blocks
 * the start. When the room then has a pending load, Tick selects the matching song and calls
 * TryGameStart itself, then reports acceptance or failure with 10- and 30-second timeouts. Once
 * Aborting is set, every Tick goes to ExitCancelledLoad, which leaves play and clears state only
 * after song selection is idle again.
 */
using PlatinaLab.Main.Catalog.Scheme.Song;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.UI;
using Cysharp.Threading.Tasks;
using PlatinaLabMultiplayer.Desktop;
using PlatinaLabMultiplayer.Network;
using UnityEngine;

namespace PlatinaLabMultiplayer;

internal static class GameStartFlow
{
    /// <summary>
    /// attempt marks a start in progress for attemptRound; issued means the start was invoked or
    /// reported, so only acceptance is awaited; stoppedAt times how long the game has sat idle
    /// afterwards.
    /// </summary>
    private static bool attempt, issued, exiting, plusConfirmed, returnRequested;
    private static int attemptRound;
    private static double issuedAt, nextExitLog, stoppedAt;
    internal static void ReturnToRoom() => returnRequested = true;
    /// <summary>
    /// Setting exiting here keeps ExitCancelledLoad from calling PlayDirector.Exit a second time.
    /// </summary>
    internal static void NativeExitStarted() { exiting = true; Aborting = true; returnRequested = false; }
    internal static bool InvokingGameStart { get; private set; }
    internal static bool Aborting { get; private set; }
    internal static bool BeforeSelectionStart(SongSelectDirector director)
    {
        if (InvokingGameStart) return true;
        RoomClient? client = Plugin.Client;
        if (client == null) return !Aborting;
        if (Aborting) { Plugin.Status = "취소 처리 중: 선곡 화면 복귀를 기다려 주세요"; return false; }
        if (!client.Joined) { Plugin.Status = "연결되지 않았다. 방을 나간 뒤 다시 연결해 주세요"; return false; }
        if (client.SelectionLocked) { Plugin.Status = "다른 플레이어 연주 중 · 모두 종료하거나 대기중이 되면 선곡할 수 있습니다"; return false; }
        if (!client.IsHost) { Plugin.Status = "방장의 시작 요청을 기다리는 중"; return false; }
        PatternInfo? selected = director.PatternListManager?.SelectedPatternInfo;
        if (selected == null) { Plugin.Status = "먼저 곡을 선택해 주세요"; return false; }
        // If RequestLoad fails, the message blames lobby readiness only when the room requires it
        // and not everyone is ready.
        if (!client.RequestLoad(DesktopBridge.Identity(selected)))
            Plugin.Status = client.RequireLobbyReady && !client.EveryoneLobbyReady
                ? "연주 참가자 모두 READY를 눌러야 시작할 수 있습니다" : "선곡 갱신·방 연결·진행 중인 판의 종료를 확인해 주세요";
        // The start is blocked even after a successful request, because Tick invokes the real
        // start later once the room sends the load.
        return false;
    }
    internal static void Started() { attempt = false; issued = false; }
    internal static void NativeReady(string pattern)
    {
        RoomClient? client = Plugin.Client;
        if (client == null) return;
        // Recorded as already issued, so Tick only waits for acceptance instead of selecting the
        // song and starting again.
        attempt = true; issued = true; attemptRound = client.Round; issuedAt = Plugin.Now; stoppedAt = 0;
        Plugin.Event("game_native_ready_signal", new { round = client.Round, host = client.IsHost, pattern });
        client.NativeReady(pattern);
    }

    internal static void Tick()
    {
        RoomClient? client = Plugin.Client;
        if (returnRequested)
        {
            returnRequested = false;
            Aborting = true;
        }
        // If the room goes back to waiting while a play is still open, the play is aborted.
        if (client?.Waiting == true && PlayDirector.Instance != null && !Aborting) Aborting = true;
        // A lost client, a cancelled room or a new round makes the current attempt obsolete.
        if (attempt && (client == null || client.Cancelled || client.Round != attemptRound)) Aborting = true;
        if (Aborting) { ExitCancelledLoad(); return; }
        // A guest confirms the plus warning popup once per attempt, so its load does not stall on
        // input; plusConfirmed resets only when a new attempt begins below.
        if (attempt && issued && !plusConfirmed && client?.Joined == true && !client.IsHost && client.Loading && !client.Cancelled &&
            UnityEngine.Object.FindObjectOfType<PlusWarningPopup>() is var warning && warning != null && warning.gameObject.activeInHierarchy)
        {
            plusConfirmed = true;
            warning.OnConfirm();
            Plugin.Event("guest_plus_auto_confirmed", new { round = attemptRound, client.Selection });
        }
        // If the game sits back on song selection after the start was issued, the load fails after
        // more than one second; for example, idle from 5.0 s fails on the first tick after 6.0 s.
        if (attempt && issued && client?.Loading == true && client.PendingLoad == null)
        {
            if (PlayDirector.Instance == null && SongSelectDirector.Instance?.IsGameStart == false)
            {
                if (stoppedAt == 0) stoppedAt = Plugin.Now;
                else if (Plugin.Now - stoppedAt > 1d) client.LoadFailed("Game start was cancelled on the song-selection screen");
            }
            else stoppedAt = 0;
        }
        // The rest handles a load the room has requested that this client has not yet accepted.
        if (client?.PendingLoad == null || !client.Loading) return;
        // On the first tick of a new load, the selection synchronizer is reset and issuedAt starts
        // the timeouts below.
        if (!attempt) { SelectionSynchronizer.Reset(); attempt = true; issued = false; plusConfirmed = false; stoppedAt = 0; attemptRound = client.Round; issuedAt = Plugin.Now; }
        try
        {
            if (issued)
            {
                if (PlayDirector.Instance != null || SongSelectDirector.Instance?.IsGameStart == true)
                {
                    client.LoadAccepted();
                    Plugin.Event("game_load_accepted", new { round = attemptRound });
                }
                else if (Plugin.Now - issuedAt > 10) client.LoadFailed("Game did not enter loading after TryGameStart (10s)");
                return;
            }
            // Spectating is chosen for a guest in a spectator role who is not lobby-ready, for the
            // manual switch, or by song availability; in each of these cases, and when the song is
            // not found locally, the client accepts as a spectator and drops the attempt.
            string? spectatorReason = client.Spectator && !client.IsHost && !client.LobbyReady ? "room_role"
                : DesktopBridge.ManualSpectator ? "manual" : SongAvailability.SpectatorReason(client.PendingLoad);
            PatternInfo? local = spectatorReason == null ? DesktopBridge.Find(client.PendingLoad!) : null;
            if (spectatorReason != null || local == null)
            {
                client.LoadAccepted(spectator: true); attempt = false;
                Plugin.Event("game_load_spectator", new { round = attemptRound, reason = spectatorReason });
                return;
            }
            SongSelectDirector? director = SongSelectDirector.Instance;
            if (director == null)
            { if (Plugin.Now - issuedAt > 10) client.LoadFailed("Open song selection before host starts"); return; }
            // A start already under way is accepted as it is.
            if (director.IsGameStart) { client.LoadAccepted(); return; }
            if (!SelectionReadiness.CanSynchronize(director))
            { if (Plugin.Now - issuedAt > 30) client.LoadFailed("Song selection did not finish initializing (30s)"); return; }
            PatternInfo? selected = director.PatternListManager?.SelectedPatternInfo;
            // Until the host's song is selected, the synchronizer is stepped each tick, and the
            // load fails 30 s after issuedAt.
            if (selected == null || !SongIdentity.Same(DesktopBridge.Identity(selected), client.PendingLoad!))
            {
                if (Plugin.Now - issuedAt > 30) client.LoadFailed("Game could not select host song (30s)");
                else SelectionSynchronizer.Tick(director, local, client.PendingLoad!);
                return;
            }
            // Availability is checked again just before starting, because selecting the song may
            // have taken several ticks.
            if (SongAvailability.SpectatorReason(client.PendingLoad) != null)
            { client.LoadAccepted(spectator: true); attempt = false; return; }
            issued = true; issuedAt = Plugin.Now; Plugin.Event(
                "game_load_api_invoked",
                new { round = attemptRound, pattern = client.PendingLoad, api = "SongSelectDirector.TryGameStart" });
            // Setting InvokingGameStart lets BeforeSelectionStart pass this call, and finally
            // clears it even if TryGameStart throws.
            InvokingGameStart = true;
            try { director.TryGameStart(); } finally { InvokingGameStart = false; }
        }
        catch (Exception e)
        {
            // Cleared again because the exception may come from the outer try before the flag is
            // reset.
            InvokingGameStart = false;
            Plugin.Event("game_load_api_error", new { round = attemptRound, error = e.ToString() });
            client.LoadFailed(e.Message);
        }
    }

    internal static void CancelHeldStart()
    {
        Aborting = true;
        ExitCancelledLoad();
    }

    private static bool cWaiting() => Plugin.Client?.Waiting ?? false;
    private static void ExitCancelledLoad()
    {
        Plugin.RequestedStart = null;
        PlayDirector? playDir = PlayDirector.Instance;
        // Exit is requested only once per abort, but a wait event is logged every 10 s until the
        // play closes.
        if (playDir != null)
        { if (!exiting)
            {
                exiting = true;
                Plugin.Status = "시작 취소됨 · 선곡 화면으로 돌아가는 중";
                Plugin.Event("game_load_cleanup_requested", new { round = attemptRound, replay = Plugin.HasPending,
                    api = "PlayDirector.Exit(false)" });
                Plugin.ForgetPendingAfterCancel();
                try { playDir.Exit(false); } catch (Exception e) { Plugin.Event("game_load_cleanup_error", new { error = e.ToString() }); }
            }
            if (Plugin.Now >= nextExitLog) { nextExitLog = Plugin.Now + 10; Plugin.Event("game_load_cleanup_wait", new { round = attemptRound }); }
            return;
        }
        SongSelectDirector? director = SongSelectDirector.Instance;
        // A start held at the plus warning is cancelled, so song selection can leave its starting
        // state.
        if (director?.IsGameStart == true && UnityEngine.Object.FindObjectOfType<PlusWarningPopup>() is var warning && warning != null && warning.gameObject.activeInHierarchy)
            warning.OnCancel();
        // State stays aborting until song selection exists and is no longer starting, so the reset
        // happens only after the game is fully back.
        if (director == null || director.IsGameStart) return;
        Plugin.ForgetPendingAfterCancel();
        // exiting is cleared so that a later cancel can exit a play again.
        attempt = false; issued = false; exiting = false; Aborting = false; DesktopBridge.ShowTab("방 설정");
        Plugin.Status = cWaiting() ? "대기중 · 다른 플레이어 연주가 끝나면 선곡할 수 있습니다" : "선곡 화면 복귀 완료 · 방 연결 유지";
        Plugin.Event("game_load_cleanup_completed", new { round = attemptRound });
    }
}
