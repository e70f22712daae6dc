/*
 * Serializes each value and, only when the buffer reports a change, writes the bytes to a sibling
 * .tmp file and renames it over the target, so readers see a whole old frame or a whole new one.
 */
namespace PlatinaLabMultiplayer.Desktop;
/// <summary>Writes changed snapshots to a file; rename makes complete frames visible atomically.</summary>
public sealed class AtomicSnapshotWriter<T>(string path) : IDisposable
{
    readonly SnapshotBuffer buffer = new();
    public void Write(T value)
    {
        var payload = buffer.Serialize(value);
        if (!buffer.Changed) return;
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) stream.Write(payload.Span);
        // Tries the rename up to three times, 10 ms apart, on I/O or access errors. A third
        // failure propagates and skips Commit, so the buffer is committed only after a successful
        // rename.
        for (var attempt = 0; ; attempt++)
            try { File.Move(path + ".tmp", path, true); break; }
            catch (Exception error) when (attempt < 2 && (error is IOException || error is UnauthorizedAccessException)) { Thread.Sleep(10); }
        buffer.Commit();
    }
    public void Dispose() => buffer.Dispose();
}
