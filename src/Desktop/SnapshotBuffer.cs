using System.Text.Json;

namespace PlatinaLabMultiplayer.Desktop;

/// <summary>Serializes one snapshot at a time and tells whether its bytes differ from the last committed ones.</summary>
public sealed class SnapshotBuffer : IDisposable
{
    readonly ChangeBuffer change = new();
    byte[] bytes = [];
    public ReadOnlyMemory<byte> Serialize<T>(T value) => bytes = JsonSerializer.SerializeToUtf8Bytes(value);
    public bool Changed => change.Changed(bytes);
    public void Commit() => change.Commit(bytes);
    public void Dispose() => bytes = [];
}
