/*
 * Defines one flat, immutable record of message fields. Kind names the message. Fields left unset
 * by an initializer or a with-expression keep their defaults: Protocol 1, Capacity 8, Joinable
 * true, empty strings and empty arrays instead of null.
 */
using System;

namespace PlatinaLabMultiplayer.Network;

public sealed record Wire
{
    public string Kind { get; init; } = "";
    public int Protocol { get; init; } = 1;
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Build { get; init; } = "";
    public string Pattern { get; init; } = "";
    public string Message { get; init; } = "";
    public int Round { get; init; }
    public int Members { get; init; }
    public int PlayerId { get; init; }
    public int Capacity { get; init; } = 8;
    public bool Joinable { get; init; } = true;
    public bool InProgress { get; init; }
    public int VideoSourceId { get; init; }
    /// <summary>
    /// Both arrays default to the shared empty array, so readers need no null check. Record
    /// equality compares these arrays by reference, not by content.
    /// </summary>
    public PlayerInfo[] Players { get; init; } = Array.Empty<PlayerInfo>();
    public PlayerInfo[] RoundPlayers { get; init; } = Array.Empty<PlayerInfo>();
    /// <summary>
    /// These time values are doubles, so fractional milliseconds like Clock.Ms survive without
    /// rounding.
    /// </summary>
    public double T0 { get; init; }
    public double ServerMs { get; init; }
    public double StartMs { get; init; }
    public int Score { get; init; }
    public int MaxCombo { get; init; }
    public int Combo { get; init; }
    public double TimeMs { get; init; }
    public bool Spectator { get; init; }
    public bool Host { get; init; }
    public bool RemoteSpectator { get; init; }
    public string Image { get; init; } = "";
    public bool Ended { get; init; }
    public bool GameOver { get; init; }
    public string Departure { get; init; } = "";
    public bool Waiting { get; init; }
    public bool LobbyReady { get; init; }
    public bool RequireLobbyReady { get; init; }
    public int SelectionRevision { get; init; }
    public string Accuracy { get; init; } = "";
}
