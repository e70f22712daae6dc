/*
 * Converts Stopwatch ticks to fractional milliseconds, which are meaningful only as differences
 * between readings.
 */
using System.Diagnostics;

namespace PlatinaLabMultiplayer.Network;

public static class Clock
{
    public static double Ms => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
}
