/*
 * Client-side state for a multiplayer rhythm-game room, reached over TCP (Connect) or WebSocket
 * (ConnectInternet) through a Peer. Peer callbacks feed Wire messages into Enqueue, which keeps
 * only the newest video frame and queues everything else. Pump is called repeatedly by the owner;
 * it drains that queue to update room, lobby, clock and round fields, then sends pings and a
 * one-time ready. A round runs like this: the host calls RequestLoad; the server sends load;
 * NativeReady and LoadAccepted ack it; Ready records the chart; Pump sends ready; prepare is
 * acked; commit fixes StartAtLocalMs; score, complete or cancelled end it. ResetRound is the
 * shared teardown for cancels, failures and disconnects.
 */
namespace PlatinaLabMultiplayer.Network;
using PlatinaLabMultiplayer.Desktop;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
public sealed class RoomClient : IDisposable {
    /// <summary>
    /// Receives an event name and an anonymous payload. It is called synchronously from Pump and
    /// from the public methods, on whichever thread calls them.
    /// </summary>
    public Action<string, object>? Event;
    public string RoomName { get; private set; } = "";
    public bool RequireLobbyReady { get; private set; } = true;
    public string Selection { get; private set; } = "";
    public bool Connecting { get; private set; } = true;
    public int Capacity { get; private set; } = 8;
    public PlayerInfo[] Players { get; private set; } = Array.Empty<PlayerInfo>();
    public Dictionary<int, Wire> RemoteScores { get; } = new();
    public Dictionary<int, double> ScoreReceivedAt { get; } = new();
    public Dictionary<int, Wire> LastResults { get; } = new();
    public string Status { get; private set; } = "Connecting...";
    public List<Wire> Chat { get; } = new();
    public long ChatRevision { get; private set; }
    /// <summary>
    /// Starts far in the past so the first chat passes the 750 ms throttle; with LocalNowMs at 0, 0
    /// - (-1000) = 1000 ≥ 750.
    /// </summary>
    double lastChat = -1000;
    readonly Func<double> localClock;
    public double LocalNowMs => localClock();
    /// <summary>
    /// All timing here uses this clock, except the receive timeout in Pump, which reads Clock.Ms
    /// directly.
    /// </summary>
    public RoomClient(Func<double>? clock = null) => localClock = clock ?? (() => Clock.Ms);
    /// <summary>
    /// Filled by a "kicked" message and used as the status text when the following disconnect is
    /// processed.
    /// </summary>
    string kickedReason = "";
    public void SetAvatar(string avatar) { if (Joined && ProfileImage.Valid(avatar)) Send(new Wire{ Kind = "profile", Image = avatar }); }
    public void RenameRoom(string name) { if (Joined && IsHost) Send(new Wire{ Kind = "renameRoom", Name = name }); }
    public void RenamePlayer(string name) { if (Joined) Send(new Wire { Kind = "renamePlayer", Name = name }); }
    /// <summary>
    /// The host cannot kick itself; a matching id sends nothing.
    /// </summary>
    public void Kick(int playerId) { if (Joined && IsHost && playerId != PlayerId) Send(new Wire { Kind = "kick", PlayerId = playerId }); }
    public string? PendingLoad { get; private set; }
    public bool Loading { get; private set; }
    /// <summary>
    /// Called when the native game reports a chart ready. The host may use it to start the load
    /// request, and every client then tries to acknowledge a pending load.
    /// </summary>
    public void NativeReady(string pattern) {
        // Repeat reports of the same pattern return early, so load acks and status changes are not
        // repeated.
        if (nativeReadyPattern == pattern) return;
        nativeReadyPattern = pattern;
        Event?.Invoke("client_native_ready_observed", new { Round, IsHost, pattern, Loading });
        // A joined host is refused here only while performers are not READY; the prompt
        // RequestLoad set stays as the reason.
        if (IsHost && !Loading && !RoundActive && !loadRequested && !RequestLoad(pattern)) { Cancel(Joined && Members >= 1 ? Status : "Host cannot request loading: joined host and an idle round required"); return; }
        AcceptNativeLoad();
    }
    /// <summary>
    /// Needs both a server load (Loading) and a recorded native pattern, which can arrive in either
    /// order. That is why it is called from NativeReady, the "load" case and the "state" case.
    /// </summary>
    void AcceptNativeLoad() {
        if (!Loading || nativeReadyPattern == null) return;
        if (!SongIdentity.Same(nativeReadyPattern, Selection)) { LoadFailed("Loaded song differs from host selection"); return; }
        // Acknowledges as a performer and records the chart through Ready only if none is set yet,
        // because Ready cancels when LocalPattern is already set.
        LoadAccepted(false); if (LocalPattern == null) Ready(nativeReadyPattern);
    }
    public bool RequestLoad(string pattern) {
        // Returns false, sending nothing, unless this client is a joined host with at least one
        // member, idle and without an outstanding request.
        if (!Joined || !IsHost || Members < 1 || RoundActive || Loading || loadRequested) return false;
        // With lobby readiness required, the request is blocked if any performer must match a
        // different current selection, or if a non-host performer is not READY. The pattern is
        // then selected so performers can ready up on it. Example: two non-host performers, one
        // ready, gives false.
        if (RequireLobbyReady && ((RequiredReadyMembers > 0 && !SongIdentity.Same(Selection, pattern)) || !EveryoneLobbyReady)) {
            Select(pattern); Status = "연주 참가자 모두 READY를 눌러야 시작할 수 있습니다"; return false;
        }
        // Setting loadRequested first blocks Select, SetSpectator and repeat requests until a
        // "load", "error" or reset clears it.
        loadRequested = true; Cancelled = false; Send(new Wire { Kind = "selection", Pattern = pattern });
        Send(new Wire { Kind = "load_request", Round = Round, Pattern = pattern }); Event?.Invoke("client_load_request_sent", new { Round, pattern }); Status = "Requesting all games to load"; return true;
    }
    /// <summary>
    /// Acts only while a server load is pending. Clearing PendingLoad makes a second call a no-op.
    /// </summary>
    public void LoadAccepted(bool spectator = false) {
        if (PendingLoad == null || !Loading) return;
        // A role change, if one is needed, is sent before the ack.
        if (Spectator != spectator) Send(new Wire { Kind = "role", Spectator = spectator });
        Send(new Wire { Kind = "load_ack", Round = Round, Pattern = PendingLoad }); Event?.Invoke("client_load_ack_sent", new { Round, PendingLoad, spectator }); PendingLoad = null; Status = spectator ? "Watching; waiting for performer" : "Game loading; waiting for native ready";
    }
    /// <summary>
    /// The server is told only when joined and loading, but the local round is always reset.
    /// </summary>
    public void LoadFailed(string reason) { if (Joined && Loading) Send(new Wire { Kind = "load_failed", Round = Round, Message = reason }); Event?.Invoke("client_load_failed", new { Round, reason }); ResetRound(reason); }
    public bool IsHost { get; private set; }
    public bool Spectator { get; private set; }
    public bool RemoteSpectator { get; private set; }
    public int SelectionRevision { get; private set; }
    public bool LobbyReady => Players.FirstOrDefault(p => p.Id == PlayerId)?.LobbyReady ?? false;
    /// <summary>
    /// True when there are no non-host performers, because All over an empty set is true.
    /// </summary>
    public bool EveryoneLobbyReady => Players.Where(p => !p.Host && !p.Spectator).All(p => p.LobbyReady);
    public int ReadyMembers => Players.Count(p => !p.Host && !p.Spectator && p.LobbyReady);
    public int RequiredReadyMembers => Players.Count(p => !p.Host && !p.Spectator);
    /// <summary>
    /// Only a joined non-host performer, outside any load or round and with something selected, may
    /// toggle readiness.
    /// </summary>
    public bool CanChangeLobbyReady => Joined && !IsHost && !Spectator && !RoundActive && !Loading && Selection.Length > 0;
    public bool SetLobbyReady(bool value) {
        if (!CanChangeLobbyReady) return false;
        Send(new Wire { Kind = "lobby_ready", Pattern = Selection, SelectionRevision = SelectionRevision, LobbyReady = value });
        return true;
    }
    public Wire? LastResult { get; private set; }
    Wire? latestVideo;
    /// <summary>
    /// Atomically takes the newest frame and clears the slot. It returns null if no frame arrived
    /// since the last call.
    /// </summary>
    public Wire? TakeVideo() => Interlocked.Exchange(ref latestVideo, null);
    public void SetSpectator(bool value) { if (Joined && !RoundActive && !Loading && !loadRequested) Send(new Wire { Kind = "role", Spectator = value }); }
    public bool SelectionLocked => Joined && RoundActive;
    public bool HostSelectionLocked => IsHost && SelectionLocked;
    public void Select(string pattern) { if (IsHost && Joined && !RoundActive && !Loading && !loadRequested) Send(new Wire { Kind = "selection", Pattern = pattern }); }
    public void Video(string image) {
        // Only the designated video source streams, as a performer with remote spectators during a
        // round. Frames longer than 131,072 characters are dropped without notice.
        if (Joined && RoundActive && RemoteSpectator && PlayerId == VideoSourceId && !Spectator && image.Length <= 131_072) Send(new Wire { Kind = "video", Round = Round, Image = image });
    }
    public bool Joined { get; private set; }
    public int Round { get; private set; }
    public int Members { get; private set; }
    public int PlayerId { get; private set; }
    public int VideoSourceId { get; private set; }
    /// <summary>
    /// Player snapshot from "commit" or "watch_round", kept for the round. InformationPlayers falls
    /// back to the live list once it is cleared.
    /// </summary>
    PlayerInfo[]? roundPlayers;
    public PlayerInfo[] InformationPlayers => roundPlayers ?? Players;
    /// <summary>
    /// Clock sync counts as good with at least 3 samples, a pong in the last 2.5 s, and a best RTT
    /// under 1 s.
    /// </summary>
    public bool ClockReady => clockSamples.Count >= 3 && LocalNowMs - lastPong < 2500 && Rtt < 1000;
    public double Rtt { get; private set; }
    public double Offset { get; private set; }
    public double? StartAtLocalMs { get; private set; }
    public string? LocalPattern { get; private set; }
    public Wire? RemoteScore { get; private set; }
    public double RemoteReceivedAt { get; private set; }
    public bool RoundActive { get; private set; }
    public bool LateSpectator { get; private set; }
    public bool Waiting { get; private set; }
    public bool Cancelled { get; private set; }
    readonly ConcurrentQueue<Wire> inbox = new();
    /// <summary>
    /// Holds up to the 20 latest (rtt, offset) samples. pings maps each outstanding ping's send
    /// time to itself.
    /// </summary>
    readonly Queue<(double rtt, double offset)> clockSamples = new();
    readonly Dictionary<double, double> pings = new();
    readonly CancellationTokenSource stop = new();
    Peer? peer;
    double nextPing, lastPong, lastReceive;
    double? offeredServerStart, offeredLocalStart;
    bool readySent;
    int maxCombo;
    bool loadRequested;
    string? nativeReadyPattern;
    /// <summary>
    /// Allows 20 s to connect and sends the room code as given. Connect instead allows 8 s and
    /// trims and upper-cases the code.
    /// </summary>
    public async Task ConnectInternet(string endpoint, string code, string name, string build) {
        var socket = new ClientWebSocket();
        try {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await socket.ConnectAsync(new Uri(endpoint), timeout.Token);
            // Dispose may cancel stop while the connect is awaited. These checks keep a peer from
            // starting after disposal.
            if (stop.IsCancellationRequested) { socket.Dispose(); return; }
            peer = new Peer(new WebSocketStream(socket)) { Received = Enqueue, Closed = reason => Enqueue(new Wire { Kind = "disconnected", Message = reason }) };
            if (stop.IsCancellationRequested) { peer.Dispose(); return; }
            peer.Start();
            peer.Send(new Wire { Kind = "join", Code = code, Name = name, Build = build });
        } catch (Exception ex) { socket.Dispose(); Enqueue(new Wire { Kind = "disconnected", Message = ex.Message }); }
    }
    public bool SendChat(string text) {
        // Rejects blank text, text over 200 characters, and sends less than 750 ms after the last
        // accepted one.
        if (!Joined || string.IsNullOrWhiteSpace(text) || text.Length > 200 || LocalNowMs - lastChat < 750) return false;
        lastChat = LocalNowMs;
        Send(new Wire { Kind = "chat", Message = text }); return true;
    }
    public async Task Connect(string address, int port, string code, string name, string build) {
        var tcp = new TcpClient();
        try {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            await tcp.ConnectAsync(address, port, timeout.Token);
            if (stop.IsCancellationRequested) { tcp.Dispose(); return; }
            peer = new Peer(tcp) { Received = msg => Enqueue(msg), Closed = reason => Enqueue(new Wire { Kind = "disconnected", Message = reason }) };
            if (stop.IsCancellationRequested) { peer.Dispose(); return; }
            peer.Start();
            peer.Send(new Wire { Kind = "join", Code = code.Trim().ToUpperInvariant(), Name = name, Build = build });
        } catch (Exception e) {
            tcp.Dispose(); Enqueue(new Wire { Kind = "disconnected", Message = e.Message });
        }
    }
    /// <summary>
    /// Runs on the Peer's callback thread. Only the concurrent queue and the interlocked video slot
    /// are touched here.
    /// </summary>
    void Enqueue(Wire msg) {
        if (msg.Kind == "video") { Interlocked.Exchange(ref latestVideo, msg); return; }
        // With more than 256 unprocessed messages, the peer is disposed and the message dropped. A
        // "disconnected" message is still queued so Pump can observe the closure.
        if (inbox.Count > 256 && msg.Kind != "disconnected") { peer?.Dispose(); return; }
        inbox.Enqueue(msg);
    }
    /// <summary>
    /// Drains every queued message and then runs the timeout check, the ping schedule and the ready
    /// send, so it must be called regularly.
    /// </summary>
    public void Pump() {
        double now = LocalNowMs;
        while (inbox.TryDequeue(out var msg)) {
            lastReceive = now;
            switch (msg.Kind) {
                case "load":
                    // A load counts only for the current round while idle, with a pattern of 1 to
                    // 256 characters.
                    if (msg.Round != Round || RoundActive || Loading || msg.Pattern.Length is < 1 or > 256) break;
                    loadRequested = false;
                    PendingLoad = msg.Pattern; Selection = msg.Pattern; Loading = true; Cancelled = false; LocalPattern = null; readySent = false;
                    Send(new Wire { Kind = "load_received", Round = Round }); Event?.Invoke("client_load_received", new { Round, msg.Pattern }); Status = "Host requested chart loading";
                    AcceptNativeLoad();
                    break;
                case "selection": Selection = msg.Pattern; break;
                case "chat":
                    if (msg.Name.Length > 24 || msg.Message.Length > 200) break;
                    Chat.Add(msg); ChatRevision++;
                    // Keeps the 50 newest messages. ChatRevision still counts each accepted one.
                    if (Chat.Count > 50) Chat.RemoveAt(0);
                    break;
                case "joined":
                    PlayerId = msg.PlayerId; IsHost = msg.Host; Joined = true; Connecting = false; Round = msg.Round; Status = "Joined; measuring clock";
                    break;
                case "state":
                    RoomName = msg.Name;
                    RequireLobbyReady = msg.RequireLobbyReady;
                    SelectionRevision = msg.SelectionRevision;
                    // A new round number re-arms the one-time ready send.
                    if (msg.Round != Round) { Round = msg.Round; readySent = false; }
                    Players = msg.Players ?? Array.Empty<PlayerInfo>();
                    Capacity = msg.Capacity;
                    VideoSourceId = msg.VideoSourceId;
                    Members = msg.Members;
                    Waiting = msg.Waiting; Spectator = msg.Spectator; RemoteSpectator = msg.RemoteSpectator; IsHost = msg.Host;
                    // A state update can make this client a performer after native ready was
                    // already seen, so the pending load is accepted here.
                    if (Loading && !Spectator && nativeReadyPattern != null && LocalPattern == null) AcceptNativeLoad();
                    break;
                case "pong":
                    // A pong counts only if it answers an outstanding ping. Its offset is server
                    // time minus the local midpoint: T0 1000, now 1100, ServerMs 5060 gives rtt
                    // 100 and offset 5060 - 1050 = 4010.
                    if (!pings.Remove(msg.T0) || !double.IsFinite(msg.ServerMs)) break;
                    var rtt = now - msg.T0;
                    if (rtt is < 0 or > 2000) break;
                    clockSamples.Enqueue((rtt, msg.ServerMs - ((msg.T0 + now) / 2)));
                    while (clockSamples.Count > 20) clockSamples.Dequeue();
                    // The window's lowest-RTT sample sets both Rtt and Offset, since its midpoint
                    // estimate is the tightest.
                    var best = clockSamples.OrderBy(x => x.rtt).First();
                    Rtt = best.rtt; Offset = best.offset; lastPong = now;
                    if (LocalPattern == null && !RoundActive && !Cancelled && !Loading && !loadRequested) Status = "Connected; select the same song";
                    break;
                case "prepare":
                    Event?.Invoke("network_prepare_received", new { Round, msg.Pattern, LocalPattern, ClockReady, Rtt, StartInMs = msg.StartMs - Offset - now });
                    // Rejected unless the round matches, a performer's loaded chart matches, the
                    // clock is ready, and the start is 3 to 10 s ahead locally. Example: StartMs
                    // 20000, Offset 4010, now 10000 gives 5990, so it is accepted.
                    if (msg.Round != Round || !Spectator && !SongIdentity.Same(msg.Pattern, LocalPattern) ||
                        !ClockReady || !double.IsFinite(msg.StartMs) || msg.StartMs - Offset - now is < 3000 or > 10000) {
                        Cancel("cannot accept start proposal"); break;
                    }
                    if (Spectator) LocalPattern = msg.Pattern;
                    // Both forms are kept so that "commit" can check the server value and schedule
                    // with the local one.
                    offeredServerStart = msg.StartMs; offeredLocalStart = msg.StartMs - Offset;
                    Status = "Everyone loaded; confirming start"; Send(new Wire { Kind = "ack", Round = Round });
                    break;
                case "watch_round":
                    // Spectators joining mid-round skip the load and prepare steps and go straight
                    // to an active round.
                    if (!Joined || msg.Round != Round || !Spectator) break;
                    LateSpectator = true; roundPlayers = msg.RoundPlayers; LocalPattern = msg.Pattern; Selection = msg.Pattern;
                    RoundActive = true; Loading = false; PendingLoad = null; Cancelled = false;
                    RemoteScores.Clear(); ScoreReceivedAt.Clear();
                    Status = "Joined as spectator until this round ends"; Event?.Invoke("client_late_spectator_joined", new { Round });
                    break;
                case "commit":
                    // A commit must carry exactly the StartMs offered in "prepare" and still be at
                    // least 1 s ahead locally.
                    if (msg.Round != Round || offeredServerStart != msg.StartMs || offeredLocalStart == null || offeredLocalStart.Value - now < 1000 || !ClockReady) {
                        Cancel("late or invalid start commit"); break;
                    }
                    StartAtLocalMs = offeredLocalStart; roundPlayers = msg.RoundPlayers; RemoteScores.Clear(); ScoreReceivedAt.Clear(); maxCombo = 0; RoundActive = true; Loading = false; Status = "Start scheduled";
                    Event?.Invoke("network_start_scheduled", new { Round, StartAtLocalMs, Rtt, Offset });
                    break;
                case "score":
                    if (msg.Round != Round) break;
                    if (!SongIdentity.Same(msg.Pattern, LocalPattern)) break;
                    RemoteScore = msg; RemoteReceivedAt = now; RemoteScores[msg.PlayerId] = msg; ScoreReceivedAt[msg.PlayerId] = now;
                    // The first ended score of a new round clears the previous round's final
                    // results, leaving one per player.
                    if (msg.Ended) { if (LastResult?.Round != msg.Round) LastResults.Clear(); LastResult = msg; LastResults[msg.PlayerId] = msg; }
                    break;
                case "complete":
                    if (msg.Round != Round) break;
                    // Unlike ResetRound, this keeps Cancelled, the scores and the offered start
                    // times.
                    Waiting = false; LateSpectator = false; roundPlayers = null; RoundActive = false; Loading = false; loadRequested = false; PendingLoad = null; nativeReadyPattern = null; LocalPattern = null; StartAtLocalMs = null; Status = "Round complete";
                    break;
                case "cancelled":
                    if (msg.Round != Round) break;
                    ResetRound(msg.Message);
                    break;
                case "error":
                    loadRequested = false; Status = msg.Message; Event?.Invoke("network_error", new { msg.Message });
                    break;
                case "kicked":
                    kickedReason = msg.Message;
                    break;
                case "disconnected":
                    // A stored kick reason takes priority over the transport message as the
                    // status.
                    Event?.Invoke("client_disconnected", new { msg.Message, Joined, Connecting }); Joined = false; Connecting = false; Members = 0; Players = Array.Empty<PlayerInfo>(); ResetRound(kickedReason.Length == 0 ? "Disconnected: " + msg.Message : kickedReason);
                    break;
            }
        }
        // Drops the connection after 5 s without incoming data, measured against the peer's own
        // receive timestamp.
        if (Joined && peer != null && Clock.Ms - peer.LastReceiveMs > 5000) { peer?.Dispose(); Joined = false; ResetRound("Connection timed out"); }
        // Pings every 500 ms, keyed by send time. Pings unanswered for over 3 s are pruned so late
        // pongs are ignored.
        if (Joined && now >= nextPing) {
            nextPing = now + 500;
            foreach (var t in pings.Keys.Where(t => now - t > 3000).ToArray()) pings.Remove(t);
            pings[now] = now; Send(new Wire { Kind = "ping", T0 = now });
        }
        // Sends ready once per load, only after a chart is set and clock sync is good, and not
        // after a cancel.
        if (Joined && !Spectator && LocalPattern != null && !readySent && ClockReady && Members >= 1 && !Cancelled) {
            readySent = true; Event?.Invoke("network_ready_sent", new { Round, LocalPattern, Members, Rtt });
            Send(new Wire { Kind = "ready", Round = Round, Pattern = LocalPattern }); Status = "Loaded; waiting for peer";
        }
    }
    /// <summary>
    /// Records the chart the game loaded. A second call while a chart or round exists is treated as
    /// a retry and cancels.
    /// </summary>
    public void Ready(string pattern) {
        if (Spectator) return;
        if (RoundActive || LocalPattern != null) { Cancel("retry requested; return to song selection"); return; }
        maxCombo = 0; LocalPattern = pattern; Cancelled = false; readySent = false; RemoteScore = null; Status = "Loaded; waiting for peer and clock sync";
    }
    public void Score(int score, int combo, double timeMs, bool ended, bool gameOver = false, string accuracy = "") {
        // The running maximum is kept even when nothing is sent. Ready and "commit" reset it.
        maxCombo = Math.Max(maxCombo, combo);
        if (Joined && RoundActive && !Spectator && !Waiting) Send(new Wire { MaxCombo = maxCombo, Kind = "score", Round = Round, Score = score, Combo = combo, TimeMs = timeMs, Ended = ended, GameOver = gameOver, Accuracy = accuracy });
    }
    public void Withdraw(string reason) {
        if (!Joined || !RoundActive || Spectator || Waiting) return;
        // Only "paused" is passed through; any other reason is reported as "left".
        Send(new Wire { Kind = "withdraw", Round = Round, Departure = reason == "paused" ? "paused" : "left" });
        // Waiting blocks further score and withdraw sends for the rest of this round.
        Waiting = true;
        StartAtLocalMs = null;
        Status = "Left this round; waiting in the room";
    }
    /// <summary>
    /// A late spectator only gets a status message. An active round that has started, or has no
    /// start time, is withdrawn from. Otherwise the server is told and local state reset.
    /// </summary>
    public void Cancel(string reason) {
        if (LateSpectator && RoundActive) { Status = "Spectating this round; join play after it ends"; return; }
        if (RoundActive && (!StartAtLocalMs.HasValue || LocalNowMs >= StartAtLocalMs.Value)) { Withdraw("left"); return; }
        if (Joined) Send(new Wire { Kind = "cancel", Round = Round });
        ResetRound(reason);
    }
    void ResetRound(string reason) {
        Waiting = false; LateSpectator = false; roundPlayers = null;
        nativeReadyPattern = null; PendingLoad = null; Loading = false; loadRequested = false;
        // Cancelled stays true until Ready, a "load" or RequestLoad clears it, which suppresses
        // the automatic ready send in Pump.
        LocalPattern = null; readySent = false; RoundActive = false; Cancelled = true;
        StartAtLocalMs = offeredLocalStart = offeredServerStart = null; RemoteScore = null; RemoteScores.Clear(); ScoreReceivedAt.Clear(); Status = reason; Event?.Invoke("network_round_cancelled", new { reason });
    }
    /// <summary>
    /// Sends nothing before a peer exists.
    /// </summary>
    void Send(Wire msg) => peer?.Send(msg);
    /// <summary>
    /// Cancelling stop also aborts a connect that is still pending through its linked timeout
    /// token.
    /// </summary>
    public void Dispose() { stop.Cancel(); peer?.Dispose(); }
}
