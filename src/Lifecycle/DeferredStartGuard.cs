namespace PlatinaLabMultiplayer.Lifecycle;

/// <summary>Tracks held objects by observed native instance pointer rather than Unity instance ID.</summary>
public sealed class DeferredStartGuard
{
    /// <summary>
    /// Keyed by pointer, so a reused native address after disposal would match; Disposed must be
    /// called to clear it.
    /// </summary>
    private readonly HashSet<nint> held = new();
    public void Hold(nint player) => held.Add(player);
    public bool CanUpdate(nint player) => !held.Contains(player);
    public void Started(nint player) => held.Remove(player);
    public void Disposed(nint player) => held.Remove(player);
}

/// <summary>Caches native lookup misses so one click cannot trigger a reactor scan each frame.
/// Add-only lookup tables still retry because the requested description may be created later.</summary>
public sealed class MissingLookupCache
{
    private readonly Dictionary<string, double> missing = new();
    public bool ShouldLookup(string key, double now)
    {
        if (key.Length == 0) return false;
        // A miss is retried after one second, or at once if the clock went backwards.
        return !missing.TryGetValue(key, out double last) || now < last || now - last >= 1.0;
    }

    public void Miss(string key, double now)
    {
        // Past 64 distinct keys the whole cache is dropped instead of evicting one, keeping it
        // bounded.
        if (missing.Count >= 64 && !missing.ContainsKey(key)) missing.Clear();
        missing[key] = now;
    }

    public void Found(string key) => missing.Remove(key);
    public int Count => missing.Count;
}

/// <summary>Best-effort RC text metrics must not abort HUD refresh. The initial preview batch can
/// arrive before a screen is parented; a failed read waits briefly and returns an empty value.</summary>
public sealed class OptionalTextMetric
{
    private double retryAt;

    public string Read(Func<string> read, double now, Action<Exception> report)
    {
        // After a failure, reads are skipped for 5 seconds and return an empty string.
        if (now < retryAt) return "";
        try { return read(); }
        catch (Exception e)
        {
            retryAt = now + 5.0;
            // A throwing reporter must not escape either, or the HUD refresh would abort anyway.
            try { report(e); } catch { }
            return "";
        }
    }
}

/// <summary>The real focus cycle: chord, song, grade, then Start. Repeated prompts retry with a
/// deliberate pause; a focused scene never emits the same key again.</summary>
public sealed class SelectionSteps
{
    private long scene;
    private string target = "";
    private int step;
    private double stableSince = double.NaN;
    private double notBefore;

    public void Reset()
    {
        scene = 0;
        target = "";
        step = 0;
        stableSince = double.NaN;
        notBefore = 0;
    }

    public int Next(long sceneId, string pattern, bool ready, double now)
    {
        // A new scene or pattern restarts the cycle from step 1 with a fresh settle time.
        if (scene != sceneId || target != pattern)
        {
            Reset();
            scene = sceneId;
            target = pattern;
        }
        // Losing readiness restarts the 0.75 second settle wait but keeps the step count.
        if (!ready || sceneId == 0 || pattern.Length == 0) { stableSince = double.NaN; return 0; }
        if (double.IsNaN(stableSince)) stableSince = now;
        // Steps come at least 0.25 seconds apart after 0.75 seconds of stability, and only 1 to 3
        // are returned; 0 means do nothing.
        if (now < notBefore || now - stableSince < .75 || step >= 3) return 0;
        notBefore = now + .25;
        return ++step;
    }

    /// <summary>
    /// Setting step to 3 stops further output until the scene or pattern changes.
    /// </summary>
    public void Stop() => step = 3;
}

/// <summary>Explains song absence instead of collapsing DLC, unlock and account-catalog states into
/// one ambiguous unavailable result.</summary>
public static class SongAccess
{
    public static string? SpectatorReason(bool profileReady, bool entryPresent, bool dlcAvailable,
        bool unlocked)
    {
        if (!profileReady) return "account_catalog_not_ready";
        if (!entryPresent) return "account_song_missing";
        if (!dlcAvailable) return "dlc_not_owned";
        return unlocked ? null : "song_not_unlocked";
    }
}

/// <summary>Debounces transient song rebinding while the scene settles. Grade changes (the suffix
/// after "/") are immediate because that is the selection the named song description resolves.</summary>
public sealed class StableSongSelection
{
    private string song = "";
    private string sent = "";
    private double since;

    public void Reset()
    {
        song = sent = "";
        since = 0;
    }

    public bool ShouldSend(string pattern, double now)
    {
        int slash = pattern.IndexOf('/');
        string id = slash < 0 ? pattern : pattern[..slash];
        if (id.Length == 0) { Reset(); return false; }
        // Only the song id part restarts the 0.5 second wait; "a/1" then "a/2" sends "a/2" at once
        // if "a" has been stable.
        if (id != song) { song = id; since = now; }
        // An unchanged pattern is sent once; the time check also holds back backwards clock jumps
        // only while now is behind since.
        if (now - since < .5 || pattern == sent) return false;
        sent = pattern;
        return true;
    }
}

/// <summary>Coalesces high-frequency native reads. Invalidation is for immediate local actions.</summary>
public sealed class TimedCache<T>
{
    private readonly double interval;
    private bool valid;
    private double checkedAt;
    private T value = default!;

    public TimedCache(double interval)
    {
        if (!double.IsFinite(interval) || interval <= 0) throw new ArgumentOutOfRangeException(nameof(interval));
        this.interval = interval;
    }

    public T Get(double now, Func<T> read)
    {
        // Re-read after a clock discontinuity. Treating time moving backwards as "fresh" can pin
        // a stale song/accuracy value indefinitely when the host returns to the menu.
        if (!valid || now < checkedAt || now - checkedAt >= interval)
        {
            value = read();
            checkedAt = now;
            valid = true;
        }
        return value;
    }

    public void Invalidate() => valid = false;
}
