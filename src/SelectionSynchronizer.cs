/*
 * Moves a guest's song selection to a target identity in stages. SelectionSteps returns the stage
 * to run, or 0 for none, from the director pointer, the song, visibility and the current time.
 * Stage 1 picks a preferred local pattern and moves to the all category, stage 2 resets the
 * filters, and any later stage selects the pattern. A guest without access to the song is reset
 * and left waiting as a spectator.
 */
using PlatinaLab.Main.Catalog.Scheme.Song;
using PlatinaLab.Main.Director;
using PlatinaLabMultiplayer.Network;

namespace PlatinaLabMultiplayer
{
    internal static class SelectionSynchronizer
    {
        private static readonly PlatinaLabMultiplayer.Lifecycle.SelectionSteps steps = new();
        /// <summary>
        /// Chosen at stage 1, before the category and filter changes can alter the current
        /// selection, and reused at the final stage.
        /// </summary>
        private static PatternInfo? preferredPattern;

        internal static void Reset() { steps.Reset(); preferredPattern = null; }

        internal static void Tick(SongSelectDirector director, PatternInfo pattern, string identity)
        {
            if (SongAvailability.SpectatorReason(identity) != null)
            {
                Reset(); Plugin.Status = "DLC 미보유·미해금 곡 · 자동 관전으로 대기중"; return;
            }
            bool visible = director != null && SelectionReadiness.IsVisible(director);
            // A null director passes pointer 0 and visible false to the step logic.
            int step = steps.Next(director?.Pointer.ToInt64() ?? 0, SongIdentity.Song(identity), visible, Plugin.Now);
            if (step == 0 || director == null) return;
            var current = director.PatternListManager?.SelectedPatternInfo;
            // When the target is already selected, the steps stop and no stage runs.
            if (current != null && SongIdentity.Same(DesktopBridge.Identity(current), identity)) { steps.Stop(); return; }
            Plugin.Event("guest_selection_sync_stage_begin", new { step, song = identity, scene = director.gameObject.scene.name });
            try
            {
                HostSelectionGuard.BeginSynchronization();
                if (step == 1)
                {
                    preferredPattern = DesktopBridge.PreferredLocalPattern(pattern, current);
                    director.MoveToAllCategory();
                }
                else if (step == 2) director.ResetFilterOption();
                else
                {
                    // Falls back to choosing now if stage 1 was skipped or the value was reset.
                    var candidate = preferredPattern ?? DesktopBridge.PreferredLocalPattern(pattern, current);
                    bool done = director.TryChangeSelectedPattern(candidate);
                    if (!done) Plugin.Status = "곡 자동 선택 실패 · 방에 다시 참가해 주세요";
                    Plugin.Event("guest_selection_sync_result", new {
                        song = identity, done, current = director.PatternListManager?.SelectedPatternInfo is { } p ? DesktopBridge.Identity(p) : ""
                    });
                }
                Plugin.Event("guest_selection_sync_stage_end", new { step, song = identity });
            }
            catch { steps.Stop(); throw; }
            finally { HostSelectionGuard.EndSynchronization(); }
        }
    }
}
