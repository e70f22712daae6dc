/*
 * Preloads up to four cover sprites for one song while the main menu sits idle. Harmony hooks
 * track the current MainMenuDirector. Tick picks the last played song, or the first in the
 * collection, once the menu has been ready for half a unit of Plugin.Now. It then starts one
 * Addressables load per CoverType value 0 to 3, each waiting for the previous one to finish.
 * Handles are released when the selection becomes visible, Optimize is turned off, 60 units pass
 * or an error occurs. Nothing shown resets attempted or reported, so loads start at most once.
 */
using HarmonyLib;
using PlatinaLab.Main.Catalog;
using PlatinaLab.Main.Catalog.Scheme.Song;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.Select.SongList.Utilities;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace PlatinaLabMultiplayer
{
    internal static class SelectionPrewarm
    {
        /// <summary>
        /// The list index doubles as the CoverType value of each load.
        /// </summary>
        private static readonly List<AsyncOperationHandle<Sprite>> handles = new(4);
        private static MainMenuDirector menu;
        /// <summary>
        /// attempted blocks choosing a song again; reported blocks the ready event and any new
        /// load; releaseRequested defers the release to the next Tick.
        /// </summary>
        private static bool attempted, releaseRequested, reported;
        private static string songId;
        private static double menuAt, started;

        internal static void Initialize(Harmony h)
        {
            h.Patch(AccessTools.DeclaredMethod(typeof(MainMenuDirector), nameof(MainMenuDirector.OnSceneVisible)),
                postfix: new HarmonyMethod(typeof(SelectionPrewarm), nameof(MenuVisible)));
            h.Patch(AccessTools.DeclaredMethod(typeof(MainMenuDirector), nameof(MainMenuDirector.OnDisable)),
                prefix: new HarmonyMethod(typeof(SelectionPrewarm), nameof(MenuDisabled)));
        }

        public static void MenuVisible(MainMenuDirector __instance)
        {
            menu = __instance;
            menuAt = Plugin.Now;
        }

        public static void MenuDisabled()
        {
            menu = null;
        }

        internal static void SelectionVisible()
        {
            releaseRequested = true;
        }

        internal static void Tick()
        {
            try
            {
                TickCore();
            }
            catch (System.Exception e)
            {
                // Marking the attempt as made keeps a failing prewarm from being retried on every
                // Tick.
                attempted = true;
                Release();
                Plugin.Event("selection_prewarm_error", new { error = e.Message });
            }
        }

        private static void TickCore()
        {
            // Release runs here on the next Tick rather than inside SelectionVisible, and on a
            // 60-unit timeout even if loads are still pending.
            if (releaseRequested || (handles.Count > 0 && (!GameOptimization.Settings.Optimize || Plugin.Now - started > 60)))
            {
                Release();
                return;
            }
            // The ready event fires only when all four handles are done; loaded counts successes,
            // so a failed cover still counts toward completion.
            if (handles.Count > 0 && !reported && handles.Count == 4 && handles.All(h => h.IsDone))
            {
                reported = true;
                Plugin.Event("selection_prewarm_ready", new { song = songId, ms = (Plugin.Now - started) * 1000, loaded = handles.Count(h => h.Status == AsyncOperationStatus.Succeeded) });
            }
            // Starting and continuing loads wait for an idle, ready menu that is not loading the
            // next scene.
            if (menu == null || !menu._isReady || menu._isNextSceneLoading || !GameOptimization.Settings.Optimize || Plugin.Now - menuAt < .5) return;
            if (!attempted)
            {
                var manager = CoverManager.Instance;
                var songs = PlatinaLab.Common.Singleton.Singleton<SongDataManager>.Instance?.SongInfoCollection;
                if (manager == null || songs == null || songs.Count == 0) return;
                songId = SongSearchHelper.LastPlayedSong?.FindSongInfo()?.Id;
                // Falls back to the first song in the collection when there is no last-played song
                // or its info is missing.
                if (string.IsNullOrEmpty(songId)) songId = songs[0].Id;
                if (string.IsNullOrEmpty(songId)) return;
                attempted = true;
                started = Plugin.Now;
                Plugin.Event("selection_prewarm_started", new { song = songId });
            }
            // Loads are strictly sequential: a new one starts only when the newest handle is done.
            if (songId == null || handles.Count >= 4 || reported || (handles.Count > 0 && !handles[^1].IsDone)) return;
            // With two handles already loaded, the next load uses CoverType 2.
            var type = (CoverManager.CoverType)handles.Count;
            var id = songId;
            var address = CoverManager.Instance.GetAddressFromType(ref type, ref id);
            handles.Add(Addressables.LoadAssetAsync<Sprite>(address));
        }

        private static void Release()
        {
            // Only valid handles are released; all are then dropped from the list.
            foreach (var h in handles)
                if (h.IsValid()) Addressables.Release(h);
            handles.Clear();
            songId = null;
            // Setting reported stops any load from starting after a release, even if the song
            // choice runs again.
            reported = true;
            releaseRequested = false;
        }
    }
}
