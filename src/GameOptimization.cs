/*
 * Keeps persisted game settings and applies them in two ways: Harmony prefixes that skip BGA video
 * and Live2D character loading, and Unity quality settings that are lowered and later restored.
 * Command edits and saves Settings, but the hooks and quality code read only applied. Tick copies
 * Settings into applied only while no play is running and nothing is starting, so a change takes
 * effect at a quiet point. Skip hooks supply a finished-looking result and return false to
 * suppress the original. Allow hooks block the original while the option is on.
 */
using HarmonyLib;
using PlatinaLab.Main.Character.CallOut.CallOutSelector;
using PlatinaLab.Main.Character.Live2D;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.UI;
using PlatinaLab.Main.UI.InGame;
using PlatinaLabMultiplayer.Desktop;
using UnityEngine.Video;
using UnityEngine;

namespace PlatinaLabMultiplayer;

internal static class GameOptimization
{
    private static readonly string PathName = Path.Combine(Plugin.DataDir, "game-settings.json");
    internal static GameSettings Settings { get; private set; } = new();
    private static GameSettings applied = new();
    private static bool qualitySaved;
    private static int aa;
    private static int lights;
    private static ShadowQuality shadows;
    private static bool reflections;
    private static StackTraceLogType logStackTrace;
    /// <summary>
    /// GameSettings is a record, so this compares by value; after Command makes a changed copy, it
    /// stays true until Tick catches up.
    /// </summary>
    internal static bool Pending => applied != Settings;
    internal static bool AdditionalActive => applied.AdditionalOptimize;

    internal static void Initialize(Harmony h)
    {
        // Each hook is a prefix, and a prefix that returns false stops the original method from
        // running; methods named by string are looked up through AccessTools.
        void Patch(Type type, string method, string hook) => h.Patch(AccessTools.Method(type, method), prefix: new(typeof(GameOptimization), hook));
        Settings = GameSettings.Load(PathName);
        Patch(typeof(BGALoader), nameof(BGALoader.LoadOriginalBGA), nameof(GameOptimization.SkipBga));
        Patch(typeof(BGALoader), nameof(BGALoader.LoadGenericBGA), nameof(GameOptimization.SkipBga));
        Patch(typeof(BGAPlayer), nameof(BGAPlayer.SetClip), nameof(GameOptimization.AllowBga));
        Patch(typeof(BGALoader), "OnDisable", nameof(GameOptimization.CleanupBga));
        Patch(typeof(InGameCharacterBase), nameof(InGameCharacterBase.Load), nameof(GameOptimization.SkipCharacter));
        foreach (string name in new[]
        {
            nameof(InGameCharacterBase.Initialize), "Update", "OnGameBroken",
            "ResetAnimatorState", "FireSectionResult", "PullContainer", "PushContainer"
        }) Patch(typeof(InGameCharacterBase), name, nameof(GameOptimization.AllowCharacter));
        Patch(typeof(OutGameCharacterBase), nameof(OutGameCharacterBase.SpawnCharacter), nameof(GameOptimization.SkipOutsideCharacter));
        foreach (string name in new[]
        {
            "Update", nameof(OutGameCharacterBase.PlayTriggeredAnimation),
            nameof(OutGameCharacterBase.PlayToggledAnimation), "OnPointerEnter",
            "OnPointerExit", "OnPointerDown", "OnPointerUp", "CharacterClicked"
        }) Patch(typeof(OutGameCharacterBase), name, nameof(GameOptimization.AllowCharacter));
        Patch(typeof(CommonCallOutSelector), nameof(CommonCallOutSelector.Create), nameof(GameOptimization.AllowCharacter));
        Patch(typeof(Live2D.Cubism.Framework.Raycasting.CubismRaycaster), "Refresh", nameof(GameOptimization.AllowCharacter));
        foreach (string name in new[]
        {
            "Update", nameof(CharacterInteractionArea.UpdatePosition), "OnPointerEnter",
            "OnPointerExit", "OnPointerDown", "OnPointerUp"
        }) Patch(typeof(CharacterInteractionArea), name, nameof(GameOptimization.AllowCharacter));
        // Runs once so that settings loaded from disk take effect at startup, unless Tick's guards
        // defer them.
        Tick();
    }

    internal static void Command(string action, string value)
    {
        // A value that is not a boolean drops the command, even for the two actions that ignore
        // the value.
        if (!bool.TryParse(value, out bool enabled)) return;
        // While additional optimization is on, the three single toggles are locked; only the
        // additional and restore actions can change Settings.
        if (Settings.AdditionalOptimize && action is "gameOptimize" or "gameNoBga" or "gameNoLive2D") return;
        Settings = action switch
        {
            "gameAdditionalOptimize" => Settings.EnableAdditional(),
            "gameRestoreOptimization" => Settings.RestoreAdditional(),
            "gameOptimize" => Settings with { Optimize = enabled },
            "gameNoBga" => Settings with { NoBga = enabled },
            "gameNoLive2D" => Settings with { NoLive2D = enabled },
            _ => Settings,
        };
        // An unknown action leaves Settings unchanged but still saves it and reports it.
        Settings.Save(PathName);
        Plugin.Status = "게임 설정 저장됨 · 로딩 차단은 다음 화면·곡부터 적용";
        Plugin.Event("game_settings_saved", Settings);
    }

    internal static void Tick()
    {
        // Applying waits while a play exists, song select is starting a game, or the plugin has a
        // pending start, so quality and hook behaviour never change mid-load.
        if (applied == Settings || PlayDirector.Instance != null || (SongSelectDirector.Instance?.IsGameStart ?? false) || Plugin.HasPending) return;
        // The original quality values are captured only on the first enable, so a later restore
        // puts back the user's values, not already lowered ones.
        if (Settings.Optimize && !qualitySaved)
        {
            aa = QualitySettings.antiAliasing;
            lights = QualitySettings.pixelLightCount;
            shadows = QualitySettings.shadows;
            reflections = QualitySettings.realtimeReflectionProbes;
            logStackTrace = Application.GetStackTraceLogType(LogType.Log);
            qualitySaved = true;
            QualitySettings.antiAliasing = 0;
            QualitySettings.pixelLightCount = 0;
            QualitySettings.shadows = ShadowQuality.Disable;
            QualitySettings.realtimeReflectionProbes = false;
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
        }
        else if (!Settings.Optimize && qualitySaved)
        {
            QualitySettings.antiAliasing = aa;
            QualitySettings.pixelLightCount = lights;
            QualitySettings.shadows = shadows;
            QualitySettings.realtimeReflectionProbes = reflections;
            Application.SetStackTraceLogType(LogType.Log, logStackTrace);
            qualitySaved = false;
        }
        // applied is updated even when Optimize did not change, so the BGA and Live2D toggles also
        // become active only at this point.
        applied = Settings;
        Plugin.Event("game_settings_applied", applied);
    }

    public static bool SkipBga(ref BGALoader __result)
    {
        if (!applied.NoBga) return true;
        var dummy = new GameObject("PlatinaMultiplayer.BgaDisabled").AddComponent<BGALoader>();
        dummy.enabled = false;
        dummy._IsLoaded_k__BackingField = true;
        dummy._VideoClip_k__BackingField = null;
        __result = dummy;
        Plugin.Event("bga_load_skipped", new { });
        return false;
    }

    public static bool AllowBga() => !applied.NoBga;
    public static bool CleanupBga(BGALoader __instance) => __instance.gameObject.name != "PlatinaMultiplayer.BgaDisabled";
    public static bool AllowCharacter() => !applied.NoLive2D;

    /// <summary>
    /// Marks the character loaded and hidden by option, so the game treats it as done without
    /// loading the model.
    /// </summary>
    public static bool SkipCharacter(InGameCharacterBase __instance)
    {
        if (!applied.NoLive2D) return true;
        __instance._IsLoaded_k__BackingField = true;
        __instance._isL2DHiddenByOption = true;
        Plugin.Event("live2d_load_skipped", new { mode = "game" });
        return false;
    }

    /// <summary>
    /// __0 is the first argument of the patched method; storing it keeps the Character property set
    /// while the spawn returns an already completed task.
    /// </summary>
    public static bool SkipOutsideCharacter(
        OutGameCharacterBase __instance, PlatinaLab.Main.Character.Character __0, ref Cysharp.Threading.Tasks.UniTask __result)
    {
        if (!applied.NoLive2D) return true;
        __instance._Character_k__BackingField = __0;
        __result = Cysharp.Threading.Tasks.UniTask.CompletedTask;
        Plugin.Event("live2d_load_skipped", new { mode = "menu" });
        return false;
    }
}
