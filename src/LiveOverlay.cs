/*
 * Draws an IMGUI overlay that shows room participants as cards (avatar, name, score, combo,
 * accuracy, status), a lobby READY button, and room chat either as a panel at the bottom or as
 * comments scrolling across the screen. Settings are kept as JSON in the plugin data directory:
 * Initialize loads them, and Save rewrites them after every Command and when a drag or resize
 * ends. Tick handles chat bookkeeping, ready-button clicks and edit-mode drag and resize through
 * the Input System mouse. Draw renders only on Repaint events and calls DrawFlyingChat last so
 * comments sit above the panel.
 */
using System.Text.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using PlatinaLabMultiplayer.Desktop;
using PlatinaLabMultiplayer.Network;

namespace PlatinaLabMultiplayer;

internal static class LiveOverlay
{
    /// <summary>
    /// Save writes FilePath plus ".tmp" first and then moves that file over this one.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Plugin.DataDir, "overlay.json");
    /// <summary>
    /// An immutable record that is replaced as a whole with `with` expressions. Most updates go
    /// through Sanitize; drag updates clamp X and Y themselves instead.
    /// </summary>
    internal static OverlaySettings Settings { get; private set; } = new();
    /// <summary>
    /// Snapshot taken when the mouse is pressed. Drag and resize are computed from this snapshot
    /// and the press origin, not by adding up per-frame deltas.
    /// </summary>
    private static OverlaySettings initial = new();
    private static float initialScale = 1;
    private static readonly CardLayoutCache layout = new();
    private static readonly PlayerTextCache playerText = new();
    /// <summary>
    /// Keyed by player id: the base64 source string the texture came from, the decoded texture
    /// (null when the string is empty or decoding failed), and the Plugin.Now value after which a
    /// failed load may be tried again.
    /// </summary>
    private static readonly Dictionary<int,(string Source, Texture2D Texture, double Retry)> avatars = [];
    /// <summary>
    /// Per-id caches of measured heading width and fitted font size. Each is emptied completely
    /// when a new id would make it larger than 16 entries.
    /// </summary>
    private static readonly Dictionary<int,(HeadingKey Key, float Width)> headingWidths = [];
    private static readonly Dictionary<int,HeadingSize> headingSizes = [];
    private static readonly ChatTimeline chatTimeline = new();
    private static RoomClient chatClient;
    /// <summary>
    /// The client ChatRevision that has already been consumed. Its difference from the current
    /// revision gives the number of new messages.
    /// </summary>
    private static long chatRevision = -1;
    private static string lastChatMode = "";
    private static GUIStyle chatStyle;
    private static GUIContent chatMeasure;

    /// <summary>
    /// Holds every input that changes a heading's measurement: text, font pointer, font size,
    /// available width and base size. A change in any of them misses the cache.
    /// </summary>
    private readonly record struct HeadingKey(string Value, nint Font, int Size, float Width, float BaseSize);
    private readonly record struct HeadingSize(HeadingKey Key, int Size);
    /// <summary>
    /// Panel-mode text: the last three messages, or this placeholder until a message arrives.
    /// </summary>
    private static string panelChat = "방 채팅 대기 중";
    private static void TickChat()
    {
        var client = Plugin.Client;
        // When the client object is replaced or the chat mode changes, the timeline is cleared and
        // only the panel text is rebuilt, so existing messages are never replayed as flying
        // comments.
        if (!ReferenceEquals(client, chatClient) || Settings.ChatMode != lastChatMode)
        {
            chatTimeline.Clear();
            chatClient = client;
            lastChatMode = Settings.ChatMode;
            chatRevision = client?.ChatRevision ?? 0;
            panelChat = client?.Chat.Count > 0
                ? string.Join("\n", client.Chat.TakeLast(3).Select(m => $"{m.Name}: {m.Message}"))
                : "방 채팅 대기 중";
        }
        if (client is not null && client.ChatRevision != chatRevision)
        {
            // Clamps the revision delta into [0, Chat.Count]. Example: consumed 5, current 8, 50
            // messages gives the last 3. A jump of 100 with only 50 stored gives 50, and a
            // revision that went backwards gives 0.
            var n = (int)Math.Min(client.Chat.Count, Math.Max(0, client.ChatRevision - chatRevision));
            if (Settings.ChatMode == "flow")
                foreach (var message in client.Chat.TakeLast(n))
                    chatTimeline.Add($"{message.Name}: {message.Message}", Plugin.Now);
            panelChat = string.Join("\n", client.Chat.TakeLast(3).Select(m => $"{m.Name}: {m.Message}"));
            chatRevision = client.ChatRevision;
        }
        // Runs on every call, whatever the mode, so the timeline always sees the current
        // Plugin.Now.
        chatTimeline.Tick(Plugin.Now);
    }

    /// <summary>
    /// One style is shared by the chat panel and the flying comments. Its font is reassigned on
    /// each call so it follows UiFont.Current().
    /// </summary>
    private static GUIStyle ChatStyle()
    {
        chatStyle ??= new GUIStyle { richText = false, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft };
        chatStyle.font = UiFont.Current();
        return chatStyle;
    }

    private static void DrawChatPanel(Rect area, float scale)
    {
        var style = ChatStyle();
        // Base size is 13 scaled, with a floor of 10. At scale 0.5 the scaled value is 6, so 10 is
        // used.
        style.fontSize = Math.Max(10, (int)(13 * scale));
        style.wordWrap = false;
        GUI.color = new Color(0.04f, 0.06f, 0.10f, Settings.Opacity);
        GUI.Box(area, "");
        GUI.color = Color.white;
        style.normal.textColor = Color.white;
        // Inset 6 px horizontally and 4 px vertically. With wordWrap off, long lines are clipped
        // at the panel edge rather than wrapped.
        GUI.Label(new Rect(area.x + 6, area.y + 4, area.width - 12, area.height - 8), "채팅\n" + panelChat, style);
    }

    private static void DrawFlyingChat()
    {
        // Only flow mode produces flying comments; panel mode shows chat inside DrawChatPanel
        // instead.
        if (Settings.ChatMode != "flow" || chatTimeline.Active.Count == 0) return;
        var old = GUI.color;
        var depth = GUI.depth;
        try
        {
            var style = ChatStyle();
            style.wordWrap = false;
            // Font size follows screen height, clamped to 14..30. For example 1080/35 gives 30 and
            // 720/35 gives 20.
            style.fontSize = Math.Clamp(Screen.height / 35, 14, 30);
            chatMeasure ??= new GUIContent();
            // Draw calls this after the overlay panel, so flying chat sits above it. The old color
            // and depth are restored in finally even after an error.
            GUI.depth = -200;
            GUI.color = Color.white;
            foreach (var comment in chatTimeline.Active)
            {
                chatMeasure.text = comment.Text;
                var size = style.CalcSize(chatMeasure);
                // Each comment crosses the screen in 8 Plugin.Now units. x moves from the right
                // edge to -(size.x + 12), fully off the left side. Example: screen 1920, text 200
                // wide, progress 0.5 gives x = 1920 - 2132 * 0.5 = 854.
                var progress = (float)Math.Clamp((Plugin.Now - comment.Started) / 8d, 0d, 1d);
                var x = Screen.width - (Screen.width + size.x + 12) * progress;
                // Lanes are 12% of screen height apart, starting 9% from the top.
                var y = Screen.height * (0.09f + comment.Lane * 0.12f);
                var rect = new Rect(x, y, size.x + 8, size.y + 8);
                // A black copy offset by 2 px is drawn first as a shadow, then the white text on
                // top of it.
                style.normal.textColor = Color.black;
                GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), comment.Text, style);
                style.normal.textColor = Color.white;
                GUI.Label(rect, comment.Text, style);
            }
        }
        catch (Exception e)
        {
            Error(e);
        }
        finally
        {
            GUI.color = old;
            GUI.depth = depth;
        }
    }

    private static Texture2D Avatar(PlayerRow player)
    {
        // Cache hit when the source string is unchanged and the texture loaded, the string is
        // empty, or the retry time has not come yet. A failed non-empty string is decoded again
        // once Plugin.Now passes Retry.
        if (avatars.TryGetValue(player.Id, out var cached) && cached.Source == player.Avatar &&
            (cached.Texture != null || player.Avatar.Length == 0 || Plugin.Now < cached.Retry)) return cached.Texture;
        // On a miss, any previous texture for this id is destroyed before it is replaced. An
        // absent key yields a default tuple with a null texture.
        if (cached.Texture != null) UnityEngine.Object.Destroy(cached.Texture);
        Texture2D texture = null;
        // Strings that are empty or fail ProfileImage.Valid are not decoded, but they are still
        // cached with a null texture.
        if (player.Avatar.Length > 0 && ProfileImage.Valid(player.Avatar))
        {
            try
            {
                // The 2x2 size is replaced by the decoded image. HideAndDontSave keeps Unity from
                // unloading the texture on its own, so it is destroyed explicitly here and when
                // the player leaves the roster in Draw.
                texture = new(2, 2) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                LoadAvatarImage(texture, Convert.FromBase64String(player.Avatar));
                Plugin.Event("overlay_avatar_loaded", new { player = player.Id, width = texture.width, height = texture.height });
            }
            catch (Exception ex)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
                texture = null;
                Plugin.Event("overlay_avatar_error", new { player = player.Id, error = ex.ToString() });
            }
        }
        // The entry is stored on both success and failure, so a failure waits 30 Plugin.Now units
        // before another attempt.
        avatars[player.Id] = (player.Avatar, texture, Plugin.Now + 30);
        return texture;
    }

    // Calls Unity's internal image loader directly with an explicit span length.
    private static unsafe void LoadAvatarImage(Texture2D texture, byte[] bytes)
    {
        // The array is pinned so its address stays fixed while Unity reads it through the raw
        // pointer; the handle is freed in finally. The final true argument marks the texture
        // non-readable after upload.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            var data = new UnityEngine.Bindings.ManagedSpanWrapper(
                pin.AddrOfPinnedObject().ToPointer(),
                bytes.Length);
            if (!UnityEngine.ImageConversion.LoadImage_Injected(UnityEngine.Object.MarshalledUnityObject.MarshalNotNull(texture), ref data, true))
                throw new InvalidDataException("Unity rejected the profile JPEG");
        }
        finally { pin.Free(); }
    }

    /// <summary>
    /// Letterboxes the texture inside rect while keeping its aspect ratio. Example: a 100x100 rect
    /// and a 200x100 image give aspect 2, so height becomes 50 and y moves down 25.
    /// </summary>
    private static void DrawAvatar(Rect rect, Texture2D texture)
    {
        avatarStyle ??= new GUIStyle();
        var aspect = (float)texture.width / texture.height;
        if (aspect > 1)
        {
            var height = rect.height / aspect;
            rect.y += (rect.height - height) / 2;
            rect.height = height;
        }
        else
        {
            var width = rect.width * aspect;
            rect.x += (rect.width - width) / 2;
            rect.width = width;
        }
        avatarStyle.normal.background = texture;
        GUI.Box(rect, "", avatarStyle);
    }

    private static void DrawHeading(int id, Rect rect, string heading, float size, Texture2D avatar, float photoSize)
    {
        // Reserves room for a square photo plus a 6 px gap only when an avatar is passed.
        var photo = avatar == null ? 0 : photoSize + 6;
        // The fitted size is assigned before the cache key is built, so the key records the size
        // actually used for drawing.
        text.fontSize = FitHeading(id, heading, Math.Max(1, rect.width - photo), size);
        var key = new HeadingKey(heading, text.font.Pointer, text.fontSize, rect.width - photo, size);
        if (!headingWidths.TryGetValue(id, out var cached) || cached.Key != key)
        {
            measureContent ??= new();
            measureContent.text = heading;
            if (headingWidths.Count >= 16 && !headingWidths.ContainsKey(id)) headingWidths.Clear();
            // The measured width is capped at the available width and floored at 1, so centering
            // never pushes the text left of rect.
            cached = new(key, Math.Min(Math.Max(1, rect.width - photo), text.CalcSize(measureContent).x));
            headingWidths[id] = cached;
        }
        var width = cached.Width;
        // Centers the photo and text together as one group within rect.
        var left = rect.x + Math.Max(0, (rect.width - width - photo) / 2);
        if (avatar != null)
            DrawAvatar(new(left, rect.y + (rect.height - photoSize) / 2, photoSize, photoSize), avatar);
        text.alignment = TextAnchor.MiddleCenter;
        GUI.Label(new(left + photo, rect.y, width, rect.height), heading, text);
    }

    /// <summary>
    /// Shrinks baseSize in proportion when the text, measured at the style's current fontSize, is
    /// wider than the space; it never grows. Example: base 20, measured 300, available 150 gives
    /// 10. Results are cached only while GameOptimization.AdditionalActive is set.
    /// </summary>
    private static int FitHeading(int id, string value, float availableWidth, float baseSize)
    {
        var key = new HeadingKey(value, text.font.Pointer, text.fontSize, availableWidth, baseSize);
        if (GameOptimization.AdditionalActive && headingSizes.TryGetValue(id, out var sizeCache) &&
            sizeCache.Key == key) return sizeCache.Size;
        measureContent ??= new();
        measureContent.text = value;
        var fullWidth = text.CalcSize(measureContent).x;
        var size = Math.Max(1, (int)(baseSize * Math.Min(1, availableWidth / Math.Max(1, fullWidth))));
        if (GameOptimization.AdditionalActive)
        {
            if (headingSizes.Count >= 16 && !headingSizes.ContainsKey(id)) headingSizes.Clear();
            headingSizes[id] = new(key, size);
        }
        return size;
    }

    /// <summary>
    /// A missing file keeps the defaults. A file that parses is sanitized and has Editing forced
    /// off, so edit mode never survives a reload. A failure is only reported.
    /// </summary>
    internal static void Initialize()
    {
        try
        {
            if (File.Exists(FilePath))
                Settings = (JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(FilePath)) ?? new())
                    .Sanitize() with { Editing = false };
        }
        catch (Exception e) { Plugin.Event("overlay_load_error", new { error = e.Message }); }
    }

    private static void Save()
    {
        try
        {
            // The existing file is replaced only after the complete temp file has been written.
            // Editing is never stored.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(Settings with { Editing = false }));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception e) { Plugin.Event("overlay_save_error", new { error = e.Message }); }
    }

    /// <summary>
    /// Every action cancels an ongoing drag or resize. Unknown actions and unparsable numbers leave
    /// Settings unchanged, but it is still sanitized and saved.
    /// </summary>
    internal static void Command(string action, string value)
    {
        dragging = resizing = false;
        switch (action)
        {
            case "overlayChatMode": Settings = Settings with { ChatMode = value }; break;
            case "overlayMinimalInfo": Settings = Settings with { MinimalInfo = value == "true" }; break;
            // "window" sets Detached, which makes Visible false, so the panel is no longer drawn
            // here.
            case "overlayMode": Settings = Settings with { Detached = value == "window", Editing = false }; break;
            case "overlayWindowBounds":
                try
                {
                    // Expects a JSON array of four integers: x, y, width, height. Malformed JSON
                    // or any other length is ignored.
                    var bounds = JsonSerializer.Deserialize<int[]>(value);
                    if (bounds?.Length == 4)
                        Settings = Settings with { WindowX = bounds[0], WindowY = bounds[1], WindowWidth = bounds[2], WindowHeight = bounds[3] };
                }
                catch (JsonException) { }
                break;
            case "overlayEnabled": Settings = Settings with { Enabled = value == "true" }; break;
            // Entering edit mode also turns the overlay on, so there is something to drag.
            case "overlayEdit": Settings = Settings with { Editing = value == "true", Enabled = true }; break;
            case "overlayPreset":
                // "left" maps to 0, "center" to 0.5, and any other value to 1, always with Y 0.2.
                Settings = Settings with { X = value == "left" ? 0 : value == "center" ? .5f : 1, Y = .2f }; break;
            case "overlayScale" when float.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var scale):
                Settings = Settings with { Scale = scale }; break;
            case "overlayOpacity" when float.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var opacity):
                Settings = Settings with { Opacity = opacity }; break;
            // A reset restores the defaults but keeps the current editing state.
            case "overlayReset": Settings = new OverlaySettings { Editing = Settings.Editing }; break;
        }
        Settings = Settings.Sanitize();
        Save();
    }

    private static bool Visible => Settings.Enabled && !Settings.Detached;
    /// <summary>
    /// Counts players whose id differs from the local PlayerId, with a minimum of 1.
    /// </summary>
    private static int Rows => Math.Max(1, Plugin.Client?.Players.Count(p => p.Id != Plugin.Client.PlayerId) ?? 0);
    /// <summary>
    /// The user scale is lowered so the panel fits inside 8 px margins. Example: Width 400 on a
    /// 320-wide screen gives (320 - 16) / 400 = 0.76.
    /// </summary>
    private static float Scale => Math.Min(Settings.Scale,
        Math.Min((Screen.width - 16) / Settings.Width, (Screen.height - 16) / Settings.Height));
    private static Rect bounds;
    private static bool dragging;
    private static bool resizing;
    private static bool wasDown;
    private static Vector2 origin;
    private static GUIStyle avatarStyle;
    private static PlayerRow[] avatarRoster;
    private static GUIContent measureContent;
    private static GUIStyle text;
    private static Font font;
    private static double nextError;

    /// <summary>
    /// X and Y are fractions of the free space: 0 puts the panel at the 8 px margin and 1 at the
    /// far edge. Example: screen 1920, width 400, X 0.5 gives 8 + 0.5 * 1504 = 760. Scale is
    /// floored at 0.2.
    /// </summary>
    private static Rect Bounds()
    {
        var scaled = Math.Max(.2f, Scale);
        var width = Settings.Width * scaled;
        var height = Settings.Height * scaled;
        return new(8 + Settings.X * Math.Max(0, Screen.width - width - 16),
            8 + Settings.Y * Math.Max(0, Screen.height - height - 16), width, height);
    }

    internal static void Tick()
    {
        TickChat();
        TickReady();
        // Outside edit mode wasDown is set true, so a button still held when editing starts does
        // not count as a new press.
        if (!Visible || !Settings.Editing) { dragging = resizing = false; wasDown = true; return; }
        try
        {
            var mouse = Mouse.current;var down=mouse?.leftButton.isPressed==true && Application.isFocused;
            if (!Visible || !Settings.Editing || mouse is null) { dragging = resizing = false; wasDown = down; return; }
            // Input System positions start at the bottom of the screen while GUI rects start at
            // the top, so y is flipped.
            bounds = Bounds();var p=mouse.position.ReadValue();p.y=Screen.height-p.y;
            if(down&&!wasDown){
                Plugin.Event("overlay_pointer",new{x=p.x,y=p.y,screenWidth=Screen.width,screenHeight=Screen.height,boundsX=bounds.x,boundsY=bounds.y,boundsWidth=bounds.width,boundsHeight=bounds.height});
                // A press in the bottom-right 24 px square starts a resize, and a press in the
                // title strip (36 * Scale tall) starts a drag. A press anywhere else does neither.
                resizing=new Rect(bounds.xMax-24,bounds.yMax-24,24,24).Contains(p);
                dragging=!resizing&&new Rect(bounds.x,bounds.y,bounds.width,36*Scale).Contains(p);origin=p;initial=Settings;initialScale=Math.Max(.2f,Scale);
            }
            // Pointer movement is divided by the free space, turning pixels into a change of the
            // fraction. Example: free width 1504 and a 150 px move add about 0.0997 to X.
            if(down&&dragging)Settings = Settings with {
                X = Math.Clamp(initial.X + (p.x - origin.x) / Math.Max(1, Screen.width - bounds.width - 16), 0, 1),
                Y = Math.Clamp(initial.Y + (p.y - origin.y) / Math.Max(1, Screen.height - bounds.height - 16), 0, 1)
            };
            // Dividing by the scale taken at the press converts screen pixels into unscaled
            // settings units.
            if(down&&resizing)Settings=(Settings with {Width=initial.Width+(p.x-origin.x)/initialScale,Height=initial.Height+(p.y-origin.y)/initialScale}).Sanitize();
            // Settings are saved once, on release, not on every frame of the drag.
            if(!down&&wasDown&&(dragging||resizing)){dragging=resizing=false;Save();}
            wasDown=down;
        }
        catch(Exception e){Error(e);}
    }

    /// <summary>
    /// Reports at most one error per 5 Plugin.Now units; errors in between are dropped.
    /// </summary>
    private static void Error(Exception e)
    {
        if(Plugin.Now>=nextError){nextError=Plugin.Now+5;Plugin.Event("overlay_error",new{error=e.ToString()});}
    }

    private static Rect ReadyBounds()
    {
        var panel = Bounds();var s=Math.Max(.2f,Scale);
        // A 106x28 button at the top right of the panel, inset 10 units from the right edge, all
        // multiplied by the panel scale.
        return new(panel.xMax - 116 * s, panel.y + 4 * s, 106 * s, 28 * s);
    }
    /// <summary>
    /// Starts true so a button already held when the ready button becomes usable does not toggle
    /// it.
    /// </summary>
    private static bool readyWasDown = true;
    private static void TickReady()
    {
        var client = Plugin.Client;
        if (!Visible || Settings.Editing || client?.CanChangeLobbyReady != true)
        {
            readyWasDown = true;
            return;
        }
        try
        {
            var mouse = Mouse.current;
            var down = mouse?.leftButton.isPressed == true && Application.isFocused;
            if (mouse is not null && down && !readyWasDown)
            {
                var p = mouse.position.ReadValue();
                p.y = Screen.height - p.y;
                // The toggle fires on the press edge, and only when the press lands inside the
                // button.
                if (ReadyBounds().Contains(p)) client.SetLobbyReady(!client.LobbyReady);
            }
            readyWasDown = down;
        }
        catch (Exception e) { Error(e); }
    }
    internal static void Draw()
    {
        // Layout and input events are skipped; Tick reads the mouse directly.
        if (UnityEngine.Event.current.type != EventType.Repaint) return;
        // Flying chat is still shown when the panel is hidden or detached.
        if (!Visible) { DrawFlyingChat(); return; }
        var old = GUI.color;var depth=GUI.depth;
        try
        {
        if (text is null)
        {
            font = UiFont.Current();
            text = new() { richText = false, clipping = TextClipping.Clip, font = font };
            text.normal.textColor = Color.white;
        }
        text.font = UiFont.Current();
        bounds = Bounds();var scale=Math.Max(.2f,Scale);
        // The chat panel takes 104 * scale, but never more than 35% of the panel height.
        var chatHeight = Settings.ChatMode == "panel" ? Math.Min(104 * scale, bounds.height * .35f) : 0;
        GUI.depth = -100;
        GUI.color = new Color(.035f, .045f, .075f, Settings.Opacity); GUI.Box(bounds, "");GUI.color = Color.white;
        text.fontSize = Math.Max(10, (int)(16 * scale));
        var client = Plugin.Client;
        var showReady = !Settings.Editing && client?.Joined == true && !client.RoundActive && !client.Loading;
        // The title is narrowed by 126 * scale while the ready button is shown, leaving room for
        // it.
        GUI.Label(new Rect(bounds.x + 10 * scale, bounds.y + 7 * scale, Math.Max(1,bounds.width - (showReady ? 126 : 20) * scale), 25 * scale),Settings.Editing?"배치 편집 · 제목 끌기 / 우하단 크기":"실시간 참가자 정보",text);
        if (showReady)
        {
            var btn = ReadyBounds();
            GUI.color = client.LobbyReady ? new Color(0.2f, 0.7f, 0.38f, 1) : new Color(0.2f, 0.35f, 0.65f, 1);
            GUI.Box(btn, "");
            GUI.color = Color.white;
            text.alignment = TextAnchor.MiddleCenter;
            // The host sees a ready count, spectators see the spectator label, and other players
            // see their own state.
            GUI.Label(btn, client.IsHost ? $"READY {client.ReadyMembers}/{client.RequiredReadyMembers}" : client.Spectator ? "관전" : client.LobbyReady ? "READY ✓" : "READY", text);
            text.alignment = TextAnchor.UpperLeft;
        }
        var players = DesktopBridge.InformationRows();
        // Pruning runs only when a different roster array arrives. It destroys and removes avatar
        // textures of ids that are no longer present, or of every id when the roster is null.
        if(!ReferenceEquals(avatarRoster,players)){avatarRoster=players;
            foreach(var id in avatars.Keys.Where(id=>players?.Any(p=>p.Id==id)!=true).ToArray()){if(avatars[id].Texture!=null)UnityEngine.Object.Destroy(avatars[id].Texture);avatars.Remove(id);}
        }
        var roundStarted=Plugin.Client?.RoundActive==true||PlatinaLab.Main.Director.PlayDirector.Instance?.IsGameStarted==true;
        int drawnRows=0;
        // Cells are laid out for at least one player, in the panel minus 6 px side margins, the 40
        // * scale title area and the chat panel.
        var cells = layout.Get(Math.Max(1, players?.Length ?? 0), bounds.width - 12, bounds.height - 40 * scale - chatHeight);
        if (players is null || players.Length == 0)
        {
            // With no players, two placeholder lines are shown; in edit mode they are sample text
            // for previewing the layout.
            void Line(float y, string value) => GUI.Label(new Rect(bounds.x + 10 * scale, bounds.y + y * scale, bounds.width - 20 * scale, 25 * scale), value, text);
            Line(42, Settings.Editing?"참가자 이름 · 미리보기":"연결된 상대가 없다");
            Line(68, Settings.Editing?"123,456점   321콤보   98.1234%":"멀티 창에서 방에 참가해 주세요");
        }
        else foreach(var player in players)
        {
            // drawnRows is incremented on every branch below, so it always indexes the current
            // player's cell.
            var cell = cells[drawnRows];
            var px = bounds.x + 6 + cell.X;
            var py = bounds.y + 36 * scale + cell.Y;
            GUI.color = new Color(.12f, .16f, .23f, Settings.Opacity);
            GUI.Box(new Rect(px + 2, py + 2, cell.Width - 4, cell.Height - 4), "");
            GUI.color = Color.white;
            var avatar = Avatar(player);
            var content = PlayerCardContent.Create(cell.Width, cell.Height, avatar != null);
            if (avatar != null)
                DrawAvatar(new(px + content.PhotoX, py + content.PhotoY, content.PhotoSize, content.PhotoSize), avatar);
            if (DesktopBridge.InformationNamesOnly && !Settings.MinimalInfo)
            {
                text.alignment = TextAnchor.MiddleCenter;
                // Names-only cards use the smaller of textWidth/12 and 28% of the cell height.
                var nameOnlySize = Math.Max(1, Math.Min(content.TextWidth / 12, cell.Height * .28f));
                text.fontSize = (int)nameOnlySize;
                DrawHeading(player.Id, new(px + content.TextX, py + 4, content.TextWidth, cell.Height - 8), player.Name, nameOnlySize, null, 0);
                text.alignment = TextAnchor.UpperLeft;
                drawnRows++;
                continue;
            }
            // Minimal cards fit four lines into the cell height; full cards use the layout's font
            // size, capped by textWidth/16.
            var size = Math.Max(1, Settings.MinimalInfo
                    ? Math.Min(content.TextWidth / 16f, cell.Height / 4.6f)
                    : Math.Min(cell.FontSize, content.TextWidth / 16f));
            text.fontSize = Math.Max(1,(int)size);text.alignment=TextAnchor.MiddleCenter;
            // Centers the text block vertically; the block is 4.3 (minimal) or 6.8 (full)
            // multiples of size tall, and never starts less than 4 px below the cell top.
            var textTop = py + Math.Max(4, (cell.Height - size * (Settings.MinimalInfo ? 4.3f : 6.8f)) / 2);
            var info = GameOptimization.AdditionalActive ? playerText.Get(player, roundStarted) : PlayerText.Create(player, roundStarted);
            var heading = Settings.MinimalInfo ? player.Name : info.Heading;
            // y and height are given in multiples of size, so every line scales with the card.
            void DrawLine(float y, float height, string value) => GUI.Label(new Rect(px + content.TextX, textTop + y * size, content.TextWidth, height * size), value, text);
            DrawHeading(player.Id, new(px + content.TextX, textTop + .25f * size, content.TextWidth, 1.2f * size), heading, size, null, 0);
            text.alignment = TextAnchor.MiddleCenter;
            if (Settings.MinimalInfo)
            {
                text.fontSize = Math.Max(1, (int)size);
                DrawLine(1.65f, 1.05f, player.Chart.Length == 0 ? "난이도 —" : player.Chart);
                text.fontSize = Math.Max(1, (int)(size * 1.3f));
                DrawLine(2.85f, 1.4f, info.Accuracy);
                text.alignment = TextAnchor.UpperLeft;
                drawnRows++;
                continue;
            }
            // The score line is drawn 1.4 times larger than the other lines.
            text.fontSize=Math.Max(1,(int)(size*1.4f));DrawLine(1.5f,1.65f,info.Score);
            text.fontSize=Math.Max(1,(int)(size));
            DrawLine(3.2f,1.1f,info.Combo);
            DrawLine(4.3f,1.1f,info.Accuracy);
            DrawLine(5.5f,1.2f,info.Status);
            text.alignment=TextAnchor.UpperLeft;
            drawnRows++;
        }
        if (chatHeight > 0)
            DrawChatPanel(new Rect(bounds.x + 6, bounds.yMax - chatHeight, bounds.width - 12, chatHeight - 4), scale);
        // The corner glyph marks the same 24 px square that Tick treats as the resize handle.
        if (Settings.Editing) GUI.Label(new Rect(bounds.xMax - 24, bounds.yMax - 24, 24, 24), "◢",text);
        }catch(Exception e){Error(e);}finally{GUI.color=old;GUI.depth=depth;}
        // Called after the finally block, so comments are drawn above the panel even when drawing
        // the panel threw.
        DrawFlyingChat();
    }
}
