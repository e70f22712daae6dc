/*
 * Picks the overlay font and persists the choice as JSON in the plugin data folder. Malgun Gothic
 * from the OS is the fallback. Selecting gaegu makes Current load an embedded asset bundle over
 * several calls, returning the fallback until Gaegu is ready. Any failure keeps the fallback for
 * the rest of the process.
 */
using BepInEx;
using UnityEngine;
namespace PlatinaLabMultiplayer;
internal static class UiFont
{
    internal static Desktop.FontSettings Settings { get; private set; } = new();
    static readonly string FilePath = Path.Combine(Plugin.DataDir, "font.json");
    static Font? malgun;
    static Font? gaegu;
    static AssetBundleCreateRequest? request;
    static AssetBundle? bundle;
    static bool failed;
    /// <summary>
    /// Until this runs, Settings holds a default FontSettings.
    /// </summary>
    internal static void Initialize() => Settings = Desktop.FontSettings.Load(FilePath);
    internal static void Select(string id)
    {
        var next = new Desktop.FontSettings { Id = Desktop.FontSettings.Normalize(id) };
        // Saving happens before assignment, so if Save throws, the in-memory choice is left
        // unchanged.
        next.Save(FilePath);
        Settings = next;
        Plugin.Event("font_selected", new { Settings.Id });
    }
    internal static Font Current()
    {
        if (malgun == null)
        {
            malgun = Font.CreateDynamicFontFromOSFont("Malgun Gothic", 18);
            malgun.hideFlags = HideFlags.HideAndDontSave;
        }
        // Only the normalized id "gaegu" takes the bundle path, and after a failure it is never
        // retried.
        if (Settings.Id != "gaegu" || failed) return malgun;
        if (gaegu != null) return gaegu;
        try
        {
            if (request == null)
            {
                // On the first call, the embedded resource is copied to a file named by its
                // SHA-256, so identical content reuses one file. An async load starts and the
                // fallback is returned this frame. A missing resource makes stream! throw, which
                // lands in the catch.
                using var stream = typeof(UiFont).Assembly.GetManifestResourceStream("Fonts.platina-fonts");
                using var memory = new MemoryStream();
                stream!.CopyTo(memory);
                var bytes = memory.ToArray();
                var path = Path.Combine(Plugin.DataDir, "font-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) + ".bundle");
                if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
                request = AssetBundle.LoadFromFileAsync(path);
                return malgun;
            }
            // Later calls poll until the async load finishes.
            if (!request.isDone) return malgun;
            bundle ??= request.assetBundle;
            if (bundle == null) throw new InvalidOperationException("Font asset bundle failed to load");
            gaegu = bundle.LoadAsset<Font>("Assets/Fonts/Gaegu-Regular.ttf");
            if (gaegu == null) throw new InvalidOperationException("Gaegu asset missing");
            gaegu.hideFlags = HideFlags.HideAndDontSave;
            // Renders sample Hangul, Latin and digits at 18 px, then fails over if the Hangul
            // glyph is still absent.
            gaegu.RequestCharactersInTexture("가나다 ABC 0123456789", 18);
            if (!gaegu.HasCharacter('가')) throw new InvalidOperationException("Gaegu Korean glyph unavailable");
            // Do not request/combine any game font here: doing so at game startup corrupted Unity's CJK atlas.
            Plugin.Event("overlay_font_loaded", new { font = "gaegu", source = "embedded_asset_bundle", dynamic = gaegu.dynamic });
            return gaegu;
        }
        catch (Exception error) { failed = true; Plugin.Event("overlay_font_error", new { error = error.ToString() }); return malgun; }
    }
}
