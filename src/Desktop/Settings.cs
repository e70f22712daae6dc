using System.Text.Json;

namespace PlatinaLabMultiplayer.Desktop;

/// <summary>The overlay panel: position as 0..1 fractions, size before scaling, chat mode "flow", "panel" or "off".</summary>
public sealed record OverlaySettings
{
    public bool Enabled { get; init; } = true;
    public bool Editing { get; init; }
    public bool Detached { get; init; }
    public bool MinimalInfo { get; init; }
    public string ChatMode { get; init; } = "flow";
    public float X { get; init; } = 1;
    public float Y { get; init; } = .2f;
    public float Scale { get; init; } = 1;
    public float Opacity { get; init; } = .85f;
    public float Width { get; init; } = 360;
    public float Height { get; init; } = 300;
    public int WindowX { get; init; }
    public int WindowY { get; init; }
    public int WindowWidth { get; init; }
    public int WindowHeight { get; init; }

    public OverlaySettings Sanitize() => this with
    {
        ChatMode = ChatMode is "flow" or "panel" ? ChatMode : "off",
        X = Clamp(X, 0, 1, 1), Y = Clamp(Y, 0, 1, .2f), Scale = Clamp(Scale, .5f, 3, 1), Opacity = Clamp(Opacity, 0, 1, .85f),
        Width = Clamp(Width, 200, 1600, 360), Height = Clamp(Height, 120, 1200, 300)
    };

    static float Clamp(float value, float min, float max, float fallback) => float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}

/// <summary>
/// Game settings applied between songs. The record's defaults are all off, meaning nothing applied
/// yet; the additional optimization keeps the three earlier values so restoring puts them back.
/// </summary>
public sealed record GameSettings
{
    public bool Optimize { get; init; }
    public bool NoBga { get; init; }
    public bool NoLive2D { get; init; }
    public bool AdditionalOptimize { get; init; }
    public bool PreviousOptimize { get; init; }
    public bool PreviousNoBga { get; init; }
    public bool PreviousNoLive2D { get; init; }

    public GameSettings EnableAdditional() => AdditionalOptimize ? this : this with
    {
        AdditionalOptimize = true, Optimize = true, NoBga = true, NoLive2D = true,
        PreviousOptimize = Optimize, PreviousNoBga = NoBga, PreviousNoLive2D = NoLive2D
    };

    public GameSettings RestoreAdditional() => !AdditionalOptimize ? this : this with
    {
        AdditionalOptimize = false, Optimize = PreviousOptimize, NoBga = PreviousNoBga, NoLive2D = PreviousNoLive2D
    };

    /// <summary>A missing or unreadable file gives ordinary play: optimized, everything else off.</summary>
    public static GameSettings Load(string path)
    {
        try { return JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(path)) ?? new() { Optimize = true }; }
        catch (Exception) { return new() { Optimize = true }; }
    }

    public void Save(string path) => SettingsFile.Save(path, this);
}

/// <summary>The overlay font: "malgun" is the OS font and the default, "gaegu" the bundled one.</summary>
public sealed record FontSettings
{
    public string Id { get; init; } = "malgun";

    public static string Normalize(string id) => id == "gaegu" ? "gaegu" : "malgun";

    public static FontSettings Load(string path)
    {
        try { return new() { Id = Normalize(JsonSerializer.Deserialize<FontSettings>(File.ReadAllText(path))?.Id ?? "") }; }
        catch (Exception) { return new(); }
    }

    /// <summary>Throws when the file cannot be written.</summary>
    public void Save(string path) => SettingsFile.Save(path, this);
}

static class SettingsFile
{
    internal static void Save<T>(string path, T value)
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value));
        File.Move(path + ".tmp", path, true);
    }
}
