/*
 * Immutable records holding multiplayer rooms, round results and players as rows, where record
 * value equality compares every field.
 */
namespace PlatinaLabMultiplayer.Desktop;
/// <summary>
/// A row built without the trailing arguments is a joinable room of capacity 8 that is not in
/// progress.
/// </summary>
public sealed record RoomRow(string Name, string Code, string Address, int Members, int Port,
    int Capacity = 8, bool Joinable = true, bool InProgress = false);
/// <summary>
/// Accuracy and Departure default to empty strings, and GameOver defaults to false.
/// </summary>
public sealed record ResultRow(string Name, int Score, int Combo, string Pattern, int Round,
    bool GameOver = false, string Accuracy = "", string Departure = "");
/// <summary>
/// Every parameter after AgeSeconds is optional and defaults to an empty string or false.
/// </summary>
public sealed record PlayerRow(int Id, string Name, bool Host, bool Spectator, bool Ready,
    int Score, int Combo, string Accuracy, bool GameOver, bool Ended, double AgeSeconds,
    string Departure = "", bool Waiting = false, string Chart = "", string Avatar = "",
    bool LobbyReady = false);
