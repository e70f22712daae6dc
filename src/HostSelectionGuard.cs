/*
 * Blocks song-select input in multiplayer and shows a waiting banner while selection is locked.
 * Initialize attaches Harmony prefixes to the selection, carousel, hotkey, pattern-list and
 * category handlers, plus a postfix on IsLock. Each prefix returns false to skip the game's
 * handler and puts a reason in Plugin.Status. Pattern (key count and difficulty) moves only pass
 * the shared lock checks, while song, category and sort moves also stop a joined guest. Draw is
 * called from outside and paints the banner only while Locked holds.
 */
using System;
using HarmonyLib;
using PlatinaLab.Main.Catalog.Scheme.Song;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.Select.Category;
using PlatinaLab.Main.Select.PatternList;
using PlatinaLab.Main.Select.SongList;
using PlatinaLabMultiplayer.Network;
using UnityEngine;
namespace PlatinaLabMultiplayer;
internal static class HostSelectionGuard
{
    internal const string Message = "다른 플레이어 연주 중 · 모두 종료하거나 대기중이 되면 선곡할 수 있습니다";
    internal const string GuestMessage = "곡은 방장만 선택할 수 있습니다 · 키 수와 난이도는 변경 가능";
    // 진행 전용 자동 처리는 손수 조작이 아니다. 사람의 선곡을 가두는 것과 섞지 않는다.
    private static int synchronizationDepth;
    private static GUIStyle? style;
    private static GUIStyle? background;
    private static bool drawingUnavailable;
    internal static void BeginSynchronization() => synchronizationDepth++;
    internal static void EndSynchronization() => synchronizationDepth--;
    /// <summary>
    /// True for a joined client that is not host, and only while no synchronization is running.
    /// </summary>
    private static bool GuestLocked => Plugin.Client is { Joined: true, IsHost: false }
        && synchronizationDepth == 0;
    // 잠금은 선곡 화면이 보일 때만 적용한다.
    internal static bool Locked => (Plugin.Client?.SelectionLocked ?? false)
        && SongSelectDirector.Instance != null
        && PlayDirector.Instance == null
        && !GameStartFlow.Aborting;
    /// <summary>
    /// The first argument of the local Patch picks the prefix: false uses BeforeNavigation, which
    /// guests also pass, and true uses BeforeSongNavigation, which adds the guest check.
    /// </summary>
    internal static void Initialize(Harmony harmony)
    {
        Patch(false, typeof(SongSelectDirector), nameof(SongSelectDirector.HandleMoveInternal),
            nameof(SongSelectDirector.HandleSubmit), nameof(SongSelectDirector.ToggleGameMode),
            nameof(SongSelectDirector.MoveDifficultyList));
        Patch(true, typeof(SongSelectDirector),
            nameof(SongSelectDirector.HandleScroll), nameof(SongSelectDirector.HandleJumpSongSelectionLeft),
            nameof(SongSelectDirector.HandleJumpSongSelectionRight), nameof(SongSelectDirector.HandleSongShortcut),
            nameof(SongSelectDirector.HandleMissionTargetShortCut),
            nameof(SongSelectDirector.HandleMissionTargetShortCutStory),
            nameof(SongSelectDirector.HandleRequestSpecialChallenge),
            nameof(SongSelectDirector.CategoryLeft), nameof(SongSelectDirector.CategoryRight),
            nameof(SongSelectDirector.MoveCarouselList));
        // Pattern changes get their own prefix so a guest can still switch to another chart of the
        // song already chosen.
        harmony.Patch(
            AccessTools.Method(typeof(SongSelectDirector), nameof(SongSelectDirector.TryChangeSelectedPattern)),
            prefix: new HarmonyMethod(typeof(HostSelectionGuard),
                nameof(BeforePatternChange)));
        Patch(true, typeof(CarouselController), nameof(CarouselController.RequestMove));
        Patch(true, typeof(CarouselDragScrollHandler), nameof(CarouselDragScrollHandler.Update));
        Patch(true, typeof(HotKeyInputHelper),
            nameof(HotKeyInputHelper.SearchAndPushTo), nameof(HotKeyInputHelper.SearchByLevelNumber));
        harmony.Patch(
            AccessTools.Method(typeof(SongSelectDirector), nameof(SongSelectDirector.OnSortOrderChanged)),
            prefix: new HarmonyMethod(typeof(HostSelectionGuard),
                nameof(BeforeSortChange)));
        // 손님의 키 수·난이도 칸(patternListRect)은 고를 수 있다. 카테고리는 곡 목록을 다시 채우므로 선곡권자 전용이다.
        Patch(false, typeof(PatternListManager), nameof(PatternListManager.CursorMove),
            nameof(PatternListManager.SetCursorFromBannerClick));
        Patch(true, typeof(CategoryCarouselController),
            nameof(CategoryCarouselController.HandleLeft), nameof(CategoryCarouselController.HandleRight),
            nameof(CategoryCarouselController.HandleCategoryClick));
        // Forces IsLock to return true while Locked, so the game's own lock checks agree with the
        // prefixes.
        harmony.Patch(
            AccessTools.Method(typeof(SongSelectDirector), nameof(SongSelectDirector.IsLock)),
            postfix: new HarmonyMethod(typeof(HostSelectionGuard),
                nameof(AfterIsLock)));

        void Patch(
            bool songOnly, System.Type type, params string[] names)
        {
            foreach (var name in names)
            {
                // A missing target throws, which stops initialization instead of leaving that
                // input unpatched.
                var method = AccessTools.Method(type, name) ?? throw new MissingMethodException(type.FullName, name);
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HostSelectionGuard),
                    songOnly ? nameof(BeforeSongNavigation) : nameof(BeforeNavigation)));
            }
        }
    }
    /// <summary>
    /// Blocks input in two cases: the shared lock, or a load that is in progress while the
    /// selection screen is visible, not aborting and not synchronizing.
    /// </summary>
    public static bool BeforeNavigation()
    {
        if (Locked) { Plugin.Status = Message; return false; }
        if (synchronizationDepth == 0 && (Plugin.Client?.Loading ?? false)
            && !GameStartFlow.Aborting
            && SongSelectDirector.Instance is { } selection
            && SelectionReadiness.IsVisible(selection))
        { Plugin.Status = "게임 시작 준비 중"; return false; }
        return true;
    }
    // 곡 자체의 전환은 손님도 막는다(키 수/난이도 판 고르기는 위 문이 따로 연다).
    public static bool BeforeSongNavigation()
    {
        if (!BeforeNavigation()) return false;
        if (!GuestLocked) return true;
        Plugin.Status = GuestMessage;
        return false;
    }
    /// <summary>
    /// When it blocks, it also sets __result to false so the caller sees the pattern change fail. A
    /// guest passes only if the pattern has the same song identity as the client's Selection, so a
    /// null pattern is refused.
    /// </summary>
    public static bool BeforePatternChange(SongSelectDirector __instance, PatternInfo __0, ref bool __result)
    {
        if (!BeforeNavigation()) { __result = false; return false; }
        if (!GuestLocked || !SelectionReadiness.IsVisible(__instance)) return true;
        // 같은 곡의 판만 이 자리에 들어온다.
        if (__0 != null && SongIdentity.Same(DesktopBridge.Identity(__0), Plugin.Client.Selection))
        { return true; }
        Plugin.Status = GuestMessage;
        __result = false;
        return false;
    }
    /// <summary>
    /// Sort changes pass freely while the selection is not visible. Otherwise the song-navigation
    /// rules apply.
    /// </summary>
    public static bool BeforeSortChange(SongSelectDirector __instance)
        => !SelectionReadiness.IsVisible(__instance) || BeforeSongNavigation();
    public static void AfterIsLock(ref bool __result)
    {
        if (Locked) __result = true;
    }
    /// <summary>
    /// Sets the status on every call while locked, even after banner drawing has been turned off.
    /// </summary>
    internal static void Draw()
    {
        if (!Locked) return;
        Plugin.Status = Message;
        if (drawingUnavailable) return;
        try { DrawBanner(); }
        catch (NotSupportedException e)
        { drawingUnavailable = true; Plugin.Event("selection_wait_banner_unavailable", new { message = e.Message }); }
    }
    private static void DrawBanner()
    {
        // Draws only in the Repaint pass, so layout and input events draw nothing.
        if (Event.current.type != EventType.Repaint) return;
        style ??= new GUIStyle { alignment = TextAnchor.MiddleCenter, wordWrap = true };
        style.font = UiFont.Current();
        // A height of 1080 gives 27. A height of 480 gives 12, raised to 16, and 2160 gives 54,
        // cut to 30.
        style.fontSize = Mathf.Clamp(Screen.height / 40, 16, 30);
        style.normal.textColor = Color.white;
        // The banner is 10% in from the left, 8% down from the top, 80% of the width wide and a
        // fixed 76 pixels high.
        var rect = new Rect(Screen.width * 0.1f, Screen.height * 0.08f, Screen.width * 0.8f, 76);
        var prevColor = GUI.color;
        var prevDepth = GUI.depth;
        try
        {
            // A negative depth draws in front of other GUI. The finally block restores both depth
            // and color even if drawing throws.
            GUI.depth = -200;
            GUI.color = new Color(0.12f, 0.10f, 0.18f, 0.95f);
            background ??= new GUIStyle();
            // The white texture is tinted by GUI.color, which gives the dark, nearly opaque box
            // behind the label.
            background.normal.background = Texture2D.whiteTexture;
            GUI.Box(rect, "", background);
            GUI.color = Color.white;
            GUI.Label(rect, Message, style);
        }
        finally
        {
            GUI.color = prevColor;
            GUI.depth = prevDepth;
        }
    }
}
