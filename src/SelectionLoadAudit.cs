/*
 * Times the song-selection loading path. Begin runs before SongSelectDirector.Prepare, clears the
 * statistics and starts a run. Before and After wrap each measured method and accumulate call
 * count, total time and maximum time in milliseconds under a "Type.Method" key. Visible ends the
 * run and posts one report, sorted by total time, through the worker. Timestamps are taken only
 * while a run is active. AllowModeChange, patched separately, lets the game skip SetViewMode calls
 * that would not change the mode.
 */
using HarmonyLib;
using PlatinaLab.Main.Catalog;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.Select.Category;
using PlatinaLab.Main.Select.Category.Cache;
using PlatinaLab.Main.Select.SongList;
using PlatinaLab.Main.Select.SongList.CarouselSide;
using PlatinaLab.Main.Select.SongList.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PlatinaLabMultiplayer
{
    internal static class SelectionLoadAudit
    {
        private sealed class Timing
        {
            /// <summary>
            /// Per-stage accumulator: Total and Max are in milliseconds.
            /// </summary>
            public int Calls; public double Total, Max;
        }
        private sealed record Result(string Stage, int Calls, double TotalMs, double MaxMs);
        private sealed record Report(double ElapsedMs, Result[] Stages);
        private static readonly Dictionary<string, Timing> timings = new();
        /// <summary>
        /// Each posted report becomes a "selection_loading_profile" event via Plugin.Event.
        /// </summary>
        private static readonly PlatinaLabMultiplayer.Desktop.LatestValueWorker<Report> writer = new(r => Plugin.Event("selection_loading_profile", r));
        /// <summary>
        /// Plugin.Now at Begin; Visible multiplies the difference by 1000, so it treats Plugin.Now
        /// as seconds.
        /// </summary>
        private static double began;
        private static bool active;

        internal static void Initialize(Harmony h)
        {
            void Measure(Type t, string name) => h.Patch(AccessTools.DeclaredMethod(t, name), prefix: new HarmonyMethod(typeof(SelectionLoadAudit).GetMethod(nameof(Before))), postfix: new HarmonyMethod(typeof(SelectionLoadAudit).GetMethod(nameof(After))));
            h.Patch(AccessTools.DeclaredMethod(typeof(SongSelectDirector), nameof(SongSelectDirector.Prepare)), prefix: new HarmonyMethod(typeof(SelectionLoadAudit).GetMethod(nameof(Begin))));
            Measure(typeof(SongListManager), nameof(SongListManager.CreateLogicalList));
            Measure(typeof(SongListManager), nameof(SongListManager.CreateCarouselList));
            Measure(typeof(SongListManager), "ApplyCategoryFilterOnly");
            Measure(typeof(LogicalSongList), nameof(LogicalSongList.ApplyFilter));
            Measure(typeof(CategoryCacheFactory), nameof(CategoryCacheFactory.CreateAll));
            Measure(typeof(CategoryCarouselController), "Init");
            Measure(typeof(AbstractPreFilteredCache), "Initialize");
            Measure(typeof(PlatinaLab.Main.Select.V2.SongSelectCarouselModel), "BuildCarouselItems");
            Measure(typeof(PlatinaLab.Main.Select.V2.SongSelectCarouselModel), "RebuildContext");
            Measure(typeof(SongSelectDirector), "OnCategoryFocusChanged");
            Measure(typeof(CoverManager), nameof(CoverManager.Load));
            Measure(typeof(CoverManager), nameof(CoverManager.LoadFallbackCoverSprite));
            // The nested type is looked up by a name fragment and is patched only if found. Its
            // MoveNext runs once per resumption, so Calls counts steps of that sequence, not whole
            // runs.
            var transition = typeof(SongSelectDirector).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(t => t.Name.Contains("CreateFilterAndSongList"));
            if (transition != null) Measure(transition, "MoveNext");
            h.Patch(AccessTools.DeclaredMethod(typeof(CarouselPrefabController), "SetViewMode"), prefix: new HarmonyMethod(typeof(SelectionLoadAudit).GetMethod(nameof(AllowModeChange))));
        }
        /// <summary>
        /// A Harmony prefix returning false skips the original. With Optimize on, setting the mode
        /// the carousel already has is skipped; with Optimize off, every call runs.
        /// </summary>
        public static bool AllowModeChange(CarouselPrefabController __instance, PlatinaLab.Main.Select.V2.SongList.SongSelectViewMode __0) => !GameOptimization.Settings.Optimize || __instance._viewMode != __0;
        public static void Begin() { timings.Clear(); began = Plugin.Now; active = true; }
        /// <summary>
        /// A zero state tells After that the call started outside a run and must not be counted.
        /// </summary>
        public static void Before(out long __state) => __state = active ? Stopwatch.GetTimestamp() : 0;
        public static void After(MethodBase __originalMethod, long __state)
        {
            if (__state == 0 || !active) return;
            // Converts ticks to milliseconds: 30,000 ticks at a frequency of 10,000,000 give 3.0
            // ms.
            var ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
            var name = $"{__originalMethod.DeclaringType.Name}.{__originalMethod.Name}";
            // The key uses the short type name, so same-named methods or types share one Timing.
            if (!timings.TryGetValue(name, out var stage)) timings.Add(name, stage = new Timing());
            stage.Calls++; stage.Total += ms; stage.Max = Math.Max(stage.Max, ms);
        }
        internal static void Visible()
        {
            // Only the first visibility after a Begin posts a report; calls still finishing
            // afterwards are dropped by the active check in After.
            if (!active) return;
            active = false;
            // ElapsedMs covers the whole span from Prepare to visibility and can exceed the sum of
            // stage totals, because unmeasured work is included.
            writer.Post(new Report((Plugin.Now - began) * 1000.0,
                timings.Select(p => new Result(p.Key, p.Value.Calls, p.Value.Total, p.Value.Max)).OrderByDescending(p => p.TotalMs).ToArray()));
        }
    }
}
