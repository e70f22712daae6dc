/*
 * Per-frame overlay helpers: a byte comparer for payloads, a cache that reruns card layout only
 * when its inputs differ, and a chat scheduler that queues messages and releases them into six
 * lanes.
 */
namespace PlatinaLabMultiplayer.Desktop;
public sealed class ChangeBuffer
{
    byte[]? last;
    public bool Changed(byte[] next) => last is null || !next.AsSpan().SequenceEqual(last);
    /// <summary>
    /// Keeps the array reference, not a copy.
    /// </summary>
    public void Commit(byte[] next) => last = next;
}
public sealed class CardLayoutCache
{
    /// <summary>
    /// -1 makes the first call arrange for any real count; the sizes are compared exactly.
    /// </summary>
    int count = -1;
    float width;
    float height;
    CardCell[] cells = [];
    public CardCell[] Get(int nextCount, float nextWidth, float nextHeight)
    {
        if (count != nextCount || width != nextWidth || height != nextHeight)
        {
            cells = CardLayout.Arrange(nextCount, nextWidth, nextHeight);
            count = nextCount; width = nextWidth; height = nextHeight;
        }
        return cells;
    }
}
public sealed class ChatTimeline
{
    public const double Lifetime = 8.0;
    readonly Queue<(string Text, double Seen)> pending = new();
    readonly List<FlyingComment> active = [];
    public IReadOnlyList<FlyingComment> Active => active;
    public void Clear()
    {
        pending.Clear();
        active.Clear();
    }
    public void Add(string text, double now)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // At most 24 messages wait, and the oldest is dropped first. Text over 140 characters is
        // cut and marked with an ellipsis.
        if (pending.Count >= 24) pending.Dequeue();
        pending.Enqueue((text.Length > 140 ? text[..140] + "…" : text, now));
    }
    public void Tick(double now)
    {
        // Drops comments older than 8 s or stamped after now, then discards waiting ones older
        // than 15 s. Each free lane 0–5 then takes one queued message, oldest first.
        active.RemoveAll(c => now - c.Started >= Lifetime || now < c.Started);
        while (pending.Count > 0 && now - pending.Peek().Seen > 15.0) pending.Dequeue();
        for (var lane = 0; lane < 6 && pending.Count > 0; lane++)
            if (!active.Any(c => c.Lane == lane)) active.Add(new(pending.Dequeue().Text, lane, now));
    }
}
