using System.Net.Sockets;
using System.Text.Json;

namespace PlatinaLabMultiplayer.Desktop;

/// <summary>
/// Only Action is required; the other fields have defaults, and Port is kept as text.
/// </summary>
public sealed record DesktopCommand(
    string Action,
    string Value = "",
    string Name = "",
    string Address = "127.0.0.1",
    string Port = "27841",
    string Code = "");
