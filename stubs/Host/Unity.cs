// Stands in for the host (the Unity engine API the plug-in uses); not the real thing.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal bool destroyed;
        public Object(IntPtr pointer) : base(pointer) { }
        public Object() { }
        public HideFlags hideFlags { get; set; }
        public string name { get; set; } = "";
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
        /// <summary>
        /// Unity destroys objects at the end of the frame. Here the object and its components count
        /// as destroyed at once, and child objects are not marked.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            obj.destroyed = true;
            if (obj is Texture2D) Texture2D.live.Remove(obj.Pointer);
            if (obj is GameObject g) foreach (var c in g.components) c.destroyed = true;
        }
        public static T FindObjectOfType<T>() where T : Object =>
            StandIn.Game.Live.OfType<T>().FirstOrDefault(o => o != null && (o is not Component c || c.gameObject.activeInHierarchy));
        public static class MarshalledUnityObject
        {
            public static IntPtr MarshalNotNull<T>(T obj) where T : Object => obj == null ? throw new NullReferenceException() : obj.Pointer;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public Component(IntPtr pointer) : base(pointer) { }
        public Component() { }
        public GameObject gameObject => owner;
        /// <summary>
        /// Unity skips inactive game objects unless asked to include them; this stub walks up the
        /// parents without checking whether they are active.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var g = owner; g != null; g = g.parent)
                foreach (var c in g.components) if (c is T found && c != null) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public Behaviour() { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        public MonoBehaviour() { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal GameObject parent;
        internal bool active = true;
        public GameObject(string name) { this.name = name; scene = StandIn.Game.Scene; }
        /// <summary>
        /// Unity runs Awake and OnEnable on a new component; this stub sends it no message and only
        /// tracks it in Game.Live.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T));
            c.owner = this;
            components.Add(c);
            StandIn.Game.Live.Add(c);
            return c;
        }
        public bool activeInHierarchy => active && !destroyed && (parent is null || parent.activeInHierarchy);
        public SceneManagement.Scene scene { get; }
    }

    public class RectTransform : Component
    {
        internal Rect area;
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            fourCornersArray[0] = new Vector3(area.x, area.y, 0);
            fourCornersArray[1] = new Vector3(area.x, area.yMax, 0);
            fourCornersArray[2] = new Vector3(area.xMax, area.yMax, 0);
            fourCornersArray[3] = new Vector3(area.xMax, area.y, 0);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; internal set; }
        public Camera worldCamera { get; internal set; }
    }

    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Unity projects the point through the camera; this stub ignores cam and returns x and y
        /// unchanged.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal static readonly Dictionary<IntPtr, Texture2D> live = new();
        static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; live[Pointer] = this; }
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4);
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname, @dynamic = true };
        public void RequestCharactersInTexture(string characters, int size) { }
        public bool HasCharacter(char c) => true;
        public bool @dynamic { get; internal set; }
    }

    public class AsyncOperation : Il2CppObjectBase
    {
        readonly int frame = StandIn.Game.FrameCount;
        /// <summary>
        /// The operation counts as done from the frame after it was created, whatever it is, rather
        /// than when real loading finishes.
        /// </summary>
        public bool isDone => StandIn.Game.FrameCount > frame;
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundle : Object
    {
        internal AssetBundle() { }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new() { assetBundle = File.Exists(path) ? new AssetBundle() : null };
        /// <summary>
        /// Only a Font request yields an asset, named after the key; any other type gives null, and
        /// no bundle content is read.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => typeof(T) == typeof(Font) ? (T)(Object)new Font { name = name, @dynamic = true } : null;
    }

    public class Sprite : Object { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color black => new(0, 0, 0, 1);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType { Repaint = 7 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static void Box(Rect position, string text) => StandIn.Game.Gui.Add(new("Box", position, text));
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => StandIn.Game.Gui.Add(new("Label", position, text));
    }

    public class GUIStyle : Il2CppObjectBase
    {
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new();
        public Vector2 CalcSize(GUIContent content)
        {
            // Unity measures the glyphs; this stub estimates 0.6 of the font size per character
            // and 1.3 of it for height, so "abc" at size 20 gives 36 by 26.
            var size = fontSize > 0 ? fontSize : 13;
            return new((content?.text?.Length ?? 0) * size * 0.6f, size * 1.3f);
        }
    }

    public class GUIStyleState : Il2CppObjectBase
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public class GUIContent : Il2CppObjectBase
    {
        public string text { get; set; }
    }

    public enum TextClipping { Clip = 1 }
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }

    public static class Application
    {
        static readonly Dictionary<LogType, StackTraceLogType> traces = new();
        public static bool runInBackground { get; set; }
        public static bool isFocused => true;
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => traces.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => traces[logType] = stackTraceType;
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; } = 2;
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static bool realtimeReflectionProbes { get; set; } = true;
    }

    public enum LogType { Log = 3 }
    public enum StackTraceLogType { None, ScriptOnly }
    public enum ShadowQuality { Disable, All = 2 }
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FilterMode { Bilinear = 1 }
    public enum RenderMode { ScreenSpaceOverlay }

    public static class ImageConversion
    {
        /// <summary>
        /// Unity decodes PNG or JPEG pixels. This stub accepts only data that opens with the JPEG
        /// start marker, reads height and width from the first start-of-frame segment (else 2 by 2)
        /// and loads no pixels.
        /// </summary>
        public static unsafe bool LoadImage_Injected(IntPtr tex, ref Bindings.ManagedSpanWrapper data, bool markNonReadable)
        {
            var b = new ReadOnlySpan<byte>(data.begin, data.length);
            if (!Texture2D.live.TryGetValue(tex, out var texture) || b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
            texture.width = texture.height = 2;
            for (var i = 2; i + 8 < b.Length && b[i] == 0xFF; i += 2 + (b[i + 2] << 8 | b[i + 3]))
            {
                var m = b[i + 1];
                if (m < 0xC0 || m > 0xCF || m == 0xC4 || m == 0xC8 || m == 0xCC) continue;
                texture.height = b[i + 5] << 8 | b[i + 6];
                texture.width = b[i + 7] << 8 | b[i + 8];
                break;
            }
            return true;
        }
    }
}

namespace UnityEngine.Bindings
{
    public unsafe struct ManagedSpanWrapper
    {
        internal void* begin;
        internal int length;
        public ManagedSpanWrapper(void* begin, int length) { this.begin = begin; this.length = length; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum SceneHandle : int { }

    public readonly struct Scene
    {
        internal Scene(int handle, string name) { this.handle = (SceneHandle)handle; this.name = name; }
        public SceneHandle handle { get; }
        public string name { get; }
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object { }
}

namespace UnityEngine.InputSystem
{
    using StandIn.Hidden;

    public class Mouse : Il2CppObjectBase
    {
        internal Mouse() { }
        public static Mouse current { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public Vector2Control position { get; } = new();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded }

    public readonly struct AsyncOperationHandle<T>
    {
        readonly StandIn.Hidden.Loading op;
        internal AsyncOperationHandle(StandIn.Hidden.Loading op) => this.op = op;
        public bool IsDone => op != null && StandIn.Game.FrameCount > op.Frame;
        public AsyncOperationStatus Status => IsDone ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.None;
        public bool IsValid() => op is { Released: false };
        internal void Release() { if (op != null) op.Released = true; }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new(new StandIn.Hidden.Loading());
        public static void Release<T>(AsyncOperationHandle<T> handle) => handle.Release();
    }
}
