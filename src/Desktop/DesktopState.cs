/*
 * Holds one immutable snapshot of the session in init-only properties. Strings and arrays default
 * to empty, and the nested settings default to fresh instances. So a snapshot that sets only some
 * fields still has no null text, lists or settings. NoteCaptureRegion is the one property allowed
 * to stay null.
 */
namespace PlatinaLabMultiplayer.Desktop;

/// <summary>What the plug-in tells the companion through state.json.</summary>
public sealed record DesktopState
{
    public bool Loading { get; init; }
    public bool LobbyReady { get; init; }
    public bool CanChangeLobbyReady { get; init; }
    public bool EveryoneLobbyReady { get; init; }
    public int ReadyMembers { get; init; }
    public int RequiredReadyMembers { get; init; }
    public string DefaultNickname { get; init; } = "";
    public string Avatar { get; init; } = "";
    public string RoomName { get; init; } = "";
    public int NicknameRevision { get; init; }
    /// <summary>
    /// Null means no capture region is given.
    /// </summary>
    public CaptureRegion? NoteCaptureRegion { get; init; }
    public bool InformationNamesOnly { get; init; }
    public bool GameSettingsPending { get; init; }
    public bool AdditionalOptimizationActive { get; init; }
    public string FontId { get; init; } = "";
    /// <summary>
    /// A fresh OverlaySettings brings its own defaults: enabled, chat mode "flow", X at 1 and Y at
    /// 0.2. Nothing here runs Sanitize on it.
    /// </summary>
    public OverlaySettings Overlay { get; init; } = new();
    /// <summary>
    /// The default GameSettings has every flag off, meaning nothing applied yet. This differs from
    /// GameSettings.Load's fallback, which turns Optimize on.
    /// </summary>
    public GameSettings GameSettings { get; init; } = new();
    public bool Waiting { get; init; }
    public int Pid { get; init; }
    public string Session { get; init; } = "";
    public string Status { get; init; } = "";
    public string RoomCode { get; init; } = "";
    public bool Joined { get; init; }
    public bool Host { get; init; }
    public int Members { get; init; }
    public int Capacity { get; init; }
    public string VideoSourceName { get; init; } = "";
    public PlayerRow[] Players { get; init; } = [];
    public PlayerRow[] RoomPlayers { get; init; } = [];
    public bool Spectator { get; init; }
    public bool ForcedSpectator { get; init; }
    public string Selection { get; init; } = "";
    public bool RoundActive { get; init; }
    public bool Capture { get; init; }
    public string SuggestedTab { get; init; } = "";
    public int TabRevision { get; init; }
    public string RemoteName { get; init; } = "";
    public int RemoteScore { get; init; }
    public int RemoteCombo { get; init; }
    public double ScoreAgeSeconds { get; init; }
    public bool RemoteEnded { get; init; }
    public bool RemoteGameOver { get; init; }
    public string RemoteAccuracy { get; init; } = "";
    public string ScanStatus { get; init; } = "";
    public RoomRow[] Rooms { get; init; } = [];
    public string[] Chat { get; init; } = [];
    public ResultRow[] Results { get; init; } = [];
}
