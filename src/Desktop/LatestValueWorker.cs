/*
 * Runs a callback on one background task for each value it receives.
 */
using System.Threading.Channels;
namespace PlatinaLabMultiplayer.Desktop;
public sealed class LatestValueWorker<T> : IDisposable {
    /// <summary>
    /// Capacity 1 with DropOldest means an unread value is replaced by a newer one, so Post fails
    /// only after Dispose.
    /// </summary>
    private readonly Channel<T> pending = Channel.CreateBounded<T>(
        new BoundedChannelOptions(capacity: 1) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.DropOldest });
    public Task Completion { get; }

    public LatestValueWorker(Action<T> write, Action<Exception>? error = null) {
        Completion = Task.Run(async () => {
            await foreach (T value in pending.Reader.ReadAllAsync()) {
                try {
                    write(value);
                } catch (Exception exception) {
                    // A throwing error handler is ignored so that the loop keeps running.
                    try { error?.Invoke(exception); } catch { }
                }
            }
        });
    }
    public bool Post(T value) => pending.Writer.TryWrite(value);
    /// <summary>
    /// Completing the writer lets the loop drain the pending value and then finish Completion.
    /// </summary>
    public void Dispose() => pending.Writer.TryComplete();
}
