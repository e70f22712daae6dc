/*
 * Collects frame timing over ten-second windows and posts one summary sample per window through a
 * latest-value worker. Begin marks a frame start and returns the timestamp that Bridge, Gui and
 * End measure against. End closes the frame and, once the deadline passes, posts the sample and
 * resets every counter.
 */
using PlatinaLabMultiplayer.Desktop;

namespace PlatinaLabMultiplayer;

internal static class FrameDiagnostics
{
    private static readonly LatestValueWorker<Sample> writer = new(
        sample => Plugin.Event("frame_performance", sample), null);
    private static double previous, deadline, frameMax, updateMax, bridgeMax, guiMax;
    private static int frames, slow, collections;

    private sealed record Sample(int Frames, int Over25Ms, double FrameMaxMs, double UpdateMaxMs,
        double BridgeMaxMs, double GuiMaxMs, int Gen0Collections);

    public static double Begin()
    {
        double now = Plugin.Now;
        // previous is zero before the first frame, so no interval is measured from time zero.
        if (previous > 0)
        {
            double ms = (now - previous) * 1000;
            frameMax = Math.Max(frameMax, ms);
            if (ms > 25) slow++;
        }
        previous = now;
        frames++;
        if (deadline == 0)
        {
            deadline = now + 10;
            collections = GC.CollectionCount(0);
        }
        return now;
    }

    public static void Bridge(double start) => bridgeMax = Math.Max(bridgeMax, (Plugin.Now - start) * 1000);
    public static void Gui(double start) => guiMax = Math.Max(guiMax, (Plugin.Now - start) * 1000);
    public static void End(double start)
    {
        double now = Plugin.Now;
        updateMax = Math.Max(updateMax, (now - start) * 1000);
        if (now < deadline) return;
        writer.Post(new Sample(frames, slow, frameMax, updateMax, bridgeMax, guiMax,
            GC.CollectionCount(0) - collections));
        // The Gen0 baseline restarts here, so the next sample counts only collections from its own
        // window.
        frames = slow = 0; frameMax = updateMax = bridgeMax = guiMax = 0; collections = GC.CollectionCount(0);
        deadline = now + 10;
    }

    public static void Shutdown() => writer.Dispose();
}
