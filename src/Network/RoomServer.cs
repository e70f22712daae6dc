namespace PlatinaLabMultiplayer.Network;
using PlatinaLabMultiplayer.Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
/// <summary>
/// The room authority, run inside the host's process. TCP peers from its own listener and WebSocket
/// peers handed over by InternetRoom both come in through Accept. Peer callbacks arrive on pool
/// threads, so every state change happens under one lock; a timer sends coalesced scores and
/// enforces the load and start deadlines.
/// </summary>
public sealed class RoomServer : IDisposable {
    const int Capacity = 8;
    enum Phase { Idle, Loading, Preparing, Playing }
    sealed class Member(Peer peer) {
        public readonly Peer Peer = peer;
        public int Id;
        public string Name = "", Avatar = "", Pattern = "";
        public bool Joined, Host, Spectator, LobbyReady, Waiting, Ready;
        // InRound covers the participants (members when the load went out) and late watchers,
        // who are marked Late.
        public bool InRound, Late, Acked, StartAcked, Ended, ScoreDue;
        public double LastChat = -1000, ScoreSentAt = -1000;
        public Wire? Score;
        public bool Participant => InRound && !Late;
        public bool Performer => Participant && !Spectator;
    }
    public Action<string, object>? Event { get; set; }
    public string Code { get; }
    public int Port { get; }
    readonly object gate = new();
    readonly TcpListener listener;
    readonly Timer timer;
    readonly double loadTimeoutMs;
    readonly bool requireLobbyReady;
    readonly List<Member> all = new();
    string name, build = "", selection = "", roundPattern = "";
    int round, revision, nextId = 1;
    Phase phase;
    double loadAt, startMs;
    volatile bool disposed;
    public RoomServer(int port, string? code, string? name, double loadTimeoutMs, bool requireLobbyReady) {
        Code = code ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        this.name = string.IsNullOrWhiteSpace(name) ? "Multiplayer Room" : name.Trim();
        this.loadTimeoutMs = loadTimeoutMs; this.requireLobbyReady = requireLobbyReady;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        timer = new Timer(_ => Tick(), null, 50, 50);
        _ = AcceptLoop();
    }
    async Task AcceptLoop() {
        while (!disposed) {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(); } catch { if (disposed) return; await Task.Delay(50); continue; }
            Accept(new Peer(tcp));
        }
    }
    public void Accept(Peer peer) {
        var m = new Member(peer);
        peer.Received = msg => Receive(m, msg);
        // Closed can fire inside a Send made under the lock (queue overflow), so the removal runs
        // on the pool instead of changing the member list in the middle of a broadcast.
        peer.Closed = reason => ThreadPool.QueueUserWorkItem(_ => Left(m, reason));
        lock (gate) { if (disposed) { peer.Dispose(); return; } all.Add(m); }
        peer.Start();
    }
    public Wire Listing() {
        lock (gate) {
            int count = Members.Count();
            return new Wire { Kind = "room", Code = Code, Name = name, Members = count, Capacity = Capacity, Joinable = count < Capacity, InProgress = phase != Phase.Idle, Build = build, Score = Port };
        }
    }
    IEnumerable<Member> Members => all.Where(m => m.Joined);
    void Receive(Member m, Wire msg) {
        // Pongs never wait for the lock, so clock samples are not delayed by other work.
        if (msg.Kind == "ping") { m.Peer.Send(new Wire { Kind = "pong", T0 = msg.T0, ServerMs = Clock.Ms }); return; }
        lock (gate) {
            if (disposed || !all.Contains(m)) return;
            if (!m.Joined) { if (msg.Kind == "join") Join(m, msg); return; }
            double now = Clock.Ms;
            switch (msg.Kind) {
                case "selection":
                    if (!m.Host || phase != Phase.Idle || msg.Pattern.Length is < 1 or > 256) break;
                    // Only a new song asks performers to confirm again. Another chart of the same song
                    // keeps READY, so the selection sent right before a load request does not undo it.
                    bool song = !SongIdentity.Same(selection, msg.Pattern);
                    selection = msg.Pattern;
                    if (song) { revision++; foreach (var x in Members) x.LobbyReady = false; }
                    Broadcast(new Wire { Kind = "selection", Pattern = selection });
                    if (song) BroadcastState();
                    break;
                case "lobby_ready":
                    if (phase != Phase.Idle || msg.SelectionRevision != revision || msg.Pattern != selection) break;
                    m.LobbyReady = msg.LobbyReady; BroadcastState();
                    break;
                case "role":
                    // Roles change freely between rounds, and during a load only up to the player's ack.
                    if (phase == Phase.Idle || phase == Phase.Loading && m.Participant && !m.Acked) { m.Spectator = msg.Spectator; BroadcastState(); }
                    break;
                case "profile":
                    if (ProfileImage.Valid(msg.Image) && msg.Image != m.Avatar) { m.Avatar = msg.Image; BroadcastState(); }
                    break;
                case "renameRoom":
                    var room = msg.Name.Trim();
                    if (m.Host && room.Length is >= 1 and <= 24) { name = room; BroadcastState(); }
                    break;
                case "renamePlayer":
                    var player = msg.Name.Trim();
                    if (player.Length is >= 1 and <= 24 && player != m.Name) { m.Name = player; BroadcastState(); }
                    break;
                case "chat":
                    if (string.IsNullOrWhiteSpace(msg.Message) || msg.Message.Length > 200 || now - m.LastChat < 750) break;
                    m.LastChat = now; Broadcast(new Wire { Kind = "chat", Name = m.Name, Message = msg.Message });
                    break;
                case "kick":
                    var target = Members.FirstOrDefault(x => x.Id == msg.PlayerId);
                    if (!m.Host || target == null || target == m) break;
                    target.Peer.Send(new Wire { Kind = "kicked", Message = "Kicked by the host" });
                    CloseSoon(target); Removed(target, "kicked");
                    break;
                case "load_request": LoadRequest(m, msg); break;
                case "load_received": Event?.Invoke("server_load_received", new { m.Id, msg.Round }); break;
                case "load_ack":
                    if (phase != Phase.Loading || !m.Participant || m.Acked || msg.Round != round) break;
                    m.Acked = true; TryPrepare();
                    break;
                case "ready":
                    if (phase != Phase.Loading || !m.Participant || m.Spectator || msg.Round != round || msg.Pattern.Length is < 1 or > 256) break;
                    // The player's own chart stamps its relayed scores.
                    m.Pattern = msg.Pattern; m.Ready = true; BroadcastState(); TryPrepare();
                    break;
                case "ack":
                    if (phase != Phase.Preparing || !m.Participant || msg.Round != round) break;
                    m.StartAcked = true;
                    if (Members.Where(x => x.Participant).All(x => x.StartAcked)) Commit();
                    break;
                case "load_failed":
                    if (phase is Phase.Loading or Phase.Preparing && m.Participant && msg.Round == round) Cancel(m.Name + ": " + (msg.Message.Length > 0 ? msg.Message : "load failed"));
                    break;
                case "cancel":
                    // Only before the scheduled start; after it a client withdraws instead.
                    if (phase != Phase.Idle && m.Participant && msg.Round == round && (phase != Phase.Playing || now < startMs)) Cancel(m.Name + " cancelled the start");
                    break;
                case "score":
                    if (phase != Phase.Playing || !m.Performer || m.Waiting || m.Ended || msg.Round != round) break;
                    m.Score = new Wire { Kind = "score", Round = round, PlayerId = m.Id, Name = m.Name, Pattern = m.Pattern, Score = msg.Score, Combo = msg.Combo, MaxCombo = msg.MaxCombo,
                        Accuracy = msg.Accuracy, Ended = msg.Ended, GameOver = msg.GameOver, TimeMs = msg.TimeMs };
                    // An ended score goes out at once; otherwise each player's newest goes out at most
                    // every 100 ms and the timer sends what is held back.
                    if (msg.Ended) { m.Ended = true; SendScore(m, now); Complete(); }
                    else if (now - m.ScoreSentAt >= 100) SendScore(m, now);
                    else m.ScoreDue = true;
                    break;
                case "withdraw":
                    if (phase != Phase.Playing || !m.Performer || m.Waiting || m.Ended || msg.Round != round) break;
                    // The others learn of it only through the player's last score, marked ended.
                    m.Waiting = true;
                    m.Score = (m.Score ?? new Wire { Kind = "score", Round = round, PlayerId = m.Id, Name = m.Name, Pattern = m.Pattern }) with { Ended = true, Departure = msg.Departure == "paused" ? "paused" : "left" };
                    SendScore(m, now);
                    if (!Complete()) BroadcastState();
                    break;
                case "video":
                    if (phase != Phase.Playing || m.Id != VideoSource() || msg.Round != round || msg.Image.Length > 131_072) break;
                    // Peer keeps only the newest queued frame per recipient.
                    var frame = new Wire { Kind = "video", Round = round, Image = msg.Image };
                    foreach (var x in Members) if (x != m && x.InRound && x.Spectator) x.Peer.Send(frame);
                    break;
            }
        }
    }
    void Join(Member m, Wire msg) {
        int count = Members.Count();
        var player = msg.Name.Trim();
        var refusal = msg.Code != Code ? "Wrong room code" : build.Length > 0 && msg.Build != build ? "Game build differs from the host's" :
            player.Length is < 1 or > 24 ? "Name must be 1..24 characters" : count >= Capacity ? "Room is full" : null;
        if (refusal != null) {
            Event?.Invoke("server_join_refused", new { Name = player, refusal });
            m.Peer.Send(new Wire { Kind = "error", Message = refusal }); CloseSoon(m); return;
        }
        // The first player is the host's own client, so its build is the room's build.
        if (build.Length == 0) build = msg.Build;
        m.Joined = true; m.Id = nextId++; m.Name = player; m.Host = count == 0;
        // A newcomer during a round watches it to the end as a spectator.
        if (phase != Phase.Idle) m.Spectator = m.Late = m.InRound = true;
        m.Peer.Send(new Wire { Kind = "joined", PlayerId = m.Id, Host = m.Host, Round = round });
        BroadcastState();
        if (selection.Length > 0) m.Peer.Send(new Wire { Kind = "selection", Pattern = selection });
        if (m.Late) m.Peer.Send(new Wire { Kind = "watch_round", Round = round, Pattern = roundPattern, RoundPlayers = RoundPlayers() });
        Event?.Invoke("server_player_joined", new { m.Id, m.Name, m.Host, m.Late });
    }
    void LoadRequest(Member m, Wire msg) {
        var members = Members.ToArray();
        var refusal = !m.Host ? "Only the host can start a round" : phase != Phase.Idle ? "A round is already running" : msg.Round != round ? "Round is out of date" :
            msg.Pattern.Length is < 1 or > 256 ? "Invalid chart" : requireLobbyReady && members.Any(x => !x.Host && !x.Spectator && !x.LobbyReady) ? "Every performer must press READY" :
            !members.Any(x => !x.Spectator) ? "At least one performer is needed" : null;
        if (refusal != null) { m.Peer.Send(new Wire { Kind = "error", Message = refusal }); Event?.Invoke("server_load_refused", new { m.Id, refusal }); return; }
        phase = Phase.Loading; roundPattern = msg.Pattern; loadAt = Clock.Ms;
        foreach (var x in members) x.InRound = true;
        Broadcast(new Wire { Kind = "load", Round = round, Pattern = roundPattern });
        BroadcastState();
        Event?.Invoke("server_load", new { round, Pattern = roundPattern, Players = members.Length });
    }
    void TryPrepare() {
        var parts = Members.Where(x => x.Participant).ToArray();
        if (phase != Phase.Loading || parts.Any(x => !x.Acked || !x.Spectator && !x.Ready)) return;
        if (!parts.Any(x => !x.Spectator)) { Cancel("No performer left in this round"); return; }
        // The lead sits inside the client's 3..10 s window with room for clock error.
        phase = Phase.Preparing; startMs = Clock.Ms + 5000;
        Send(parts, new Wire { Kind = "prepare", Round = round, Pattern = roundPattern, StartMs = startMs });
        Event?.Invoke("server_prepare", new { round, startMs });
    }
    void Commit() {
        phase = Phase.Playing;
        // The state first, so every client knows the video source and spectators for the final roles.
        BroadcastState();
        Send(Members.Where(x => x.Participant), new Wire { Kind = "commit", Round = round, StartMs = startMs, RoundPlayers = RoundPlayers() });
        Event?.Invoke("server_commit", new { round, startMs });
    }
    void Cancel(string reason) {
        Event?.Invoke("server_round_cancelled", new { round, reason });
        Send(Members.Where(x => x.InRound), new Wire { Kind = "cancelled", Round = round, Message = reason });
        EndRound();
    }
    /// <summary>A round is complete once every performer still here has ended or withdrawn; a
    /// performer who disconnected counts as finished.</summary>
    bool Complete() {
        if (phase != Phase.Playing || Members.Any(x => x.Performer && !x.Ended && !x.Waiting)) return false;
        Event?.Invoke("server_round_complete", new { round });
        Broadcast(new Wire { Kind = "complete", Round = round });
        EndRound();
        return true;
    }
    void EndRound() {
        phase = Phase.Idle; round++; roundPattern = "";
        foreach (var x in Members) {
            // A late joiner was made a spectator only for that round.
            if (x.Late) x.Spectator = false;
            x.InRound = x.Late = x.Acked = x.StartAcked = x.Ended = x.ScoreDue = x.Waiting = x.Ready = false;
            x.Score = null; x.Pattern = "";
        }
        BroadcastState();
    }
    void Left(Member m, string reason) {
        lock (gate) { if (!disposed && all.Remove(m) && m.Joined) Removed(m, reason); }
    }
    void Removed(Member m, string reason) {
        Event?.Invoke("server_player_left", new { m.Id, m.Name, reason });
        // Losing a participant before the commit stops the round for everyone.
        if (m.Participant && phase is Phase.Loading or Phase.Preparing) Cancel(m.Name + " left the room");
        else if (!Complete()) BroadcastState();
    }
    /// <summary>Peer has no flush, so a closing notice gets a moment to be written before the close.</summary>
    void CloseSoon(Member m) { all.Remove(m); _ = Task.Delay(250).ContinueWith(_ => m.Peer.Dispose()); }
    void Tick() {
        lock (gate) {
            if (disposed) return;
            double now = Clock.Ms;
            foreach (var m in Members) if (m.ScoreDue && now - m.ScoreSentAt >= 100) SendScore(m, now);
            // Commit has to reach every client at least 1 s before the start.
            if (phase == Phase.Preparing && now >= startMs - 2000) Cancel("Not every player confirmed the start in time");
            else if (phase is Phase.Loading or Phase.Preparing && now - loadAt >= loadTimeoutMs) Cancel("Loading took too long");
        }
    }
    void SendScore(Member m, double now) { m.ScoreDue = false; m.ScoreSentAt = now; if (m.Score != null) Broadcast(m.Score); }
    void Broadcast(Wire msg) => Send(Members, msg);
    static void Send(IEnumerable<Member> to, Wire msg) { foreach (var m in to) m.Peer.Send(msg); }
    /// <summary>Each member gets its own copy: Waiting, Spectator, RemoteSpectator and Host describe
    /// the recipient.</summary>
    void BroadcastState() {
        var members = Members.ToArray();
        var players = members.Select(x => Info(x, true)).ToArray();
        int source = VideoSource();
        foreach (var m in members)
            m.Peer.Send(new Wire { Kind = "state", Name = name, RequireLobbyReady = requireLobbyReady, SelectionRevision = revision, Round = round, Players = players, Capacity = Capacity,
                VideoSourceId = source, Members = members.Length, Waiting = m.Waiting, Spectator = m.Spectator, Host = m.Host,
                RemoteSpectator = phase != Phase.Idle && members.Any(x => x != m && x.InRound && x.Spectator) });
    }
    // Round snapshots leave the avatars out; clients overlay them from the live players.
    static PlayerInfo Info(Member m, bool avatar) => new() { Id = m.Id, Name = m.Name, Host = m.Host, Spectator = m.Spectator, Ready = m.Ready, Waiting = m.Waiting, Avatar = avatar ? m.Avatar : "", LobbyReady = m.LobbyReady };
    PlayerInfo[] RoundPlayers() => Members.Where(x => x.Participant).Select(x => Info(x, false)).ToArray();
    int VideoSource() => phase == Phase.Idle ? 0 : Members.Where(x => x.Performer).Select(x => x.Id).DefaultIfEmpty().Min();
    public void Dispose() {
        Member[] peers;
        lock (gate) { if (disposed) return; disposed = true; peers = all.ToArray(); all.Clear(); }
        timer.Dispose(); listener.Stop();
        foreach (var m in peers) m.Peer.Dispose();
    }
}
