/*
 * Records which SongSelectDirector and scene became visible, and gates synchronization on that
 * director still being the visible one with its parts in place. AfterSceneVisible ends the load
 * audit, asks the prewarm to release, stores the director pointer and the scene handle, and resets
 * the synchronizer. CanSynchronize names the first failing check and logs changes at a limited
 * rate.
 */
using HarmonyLib;
using PlatinaLab.Main.Director;
using UnityEngine;

namespace PlatinaLabMultiplayer
{
    internal static class SelectionReadiness
    {
        /// <summary>
        /// Native pointer of the visible director; a new director object has a different pointer
        /// and fails IsVisible.
        /// </summary>
        private static nint visibleDirector;
        private static int visibleScene;
        private static string lastReason = "";
        private static double nextReport;

        internal static bool IsVisible(PlatinaLab.Main.Director.SongSelectDirector director)
        {
            return director.Pointer == visibleDirector &&
                director.gameObject.scene.handle == (UnityEngine.SceneManagement.SceneHandle)visibleScene;
        }

        /// <summary>
        /// True only for a visible, initialized selection scene. A changed reason for not being ready
        /// is logged at most every 5 seconds.
        /// </summary>
        internal static bool CanSynchronize(PlatinaLab.Main.Director.SongSelectDirector? director)
        {
            // Checks run in order and the first failure is the reason; an empty string means
            // ready.
            var reason = director == null ? "no_director" : !IsVisible(director) ? "not_visible"
                : director.DataContext == null ? "no_data_context" : director.CarouselModel == null ? "no_carousel_model"
                : director.SongListManager == null ? "no_song_list" : director.SelectViewPresenter == null ? "no_view_presenter"
                : !director.IsActiveLayer ? "inactive_layer" : "";
            // A change is logged only if 5 units have passed since the last log. A change inside
            // that window is not stored, so it is logged later if it is still different; a reason
            // that flips and returns within 5 units is never logged.
            if (reason != lastReason && Plugin.Now >= nextReport)
            {
                lastReason = reason;
                nextReport = Plugin.Now + 5;
                Plugin.Event("selection_readiness", new { ready = reason.Length == 0, reason });
            }
            return reason.Length == 0;
        }

        public static void AfterSceneVisible(PlatinaLab.Main.Director.SongSelectDirector __instance)
        {
            SelectionLoadAudit.Visible();
            SelectionPrewarm.SelectionVisible();
            visibleDirector = __instance.Pointer;
            visibleScene = (int)__instance.gameObject.scene.handle;
            // The synchronizer resets after the new director is recorded, so its steps start over
            // for this scene.
            SelectionSynchronizer.Reset();
            Plugin.Event("selection_scene_visible", new {
                __instance.gameObject.scene.name, dataContext = __instance.DataContext != null,
                carouselModel = __instance.CarouselModel != null, songListManager = __instance.SongListManager != null,
                selectViewPresenter = __instance.SelectViewPresenter != null, __instance.IsActiveLayer
            });
        }
    }
}
