// Stands in for the host (Il2CppInterop, BepInEx 6, UniTask, Live2D); not the real thing.
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next;
        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Increment(ref next);
        public IntPtr Pointer { get; }
        /// <summary>
        /// Il2CppInterop wraps a native object pointer; here Pointer is only a counter value, and a
        /// fresh one is drawn when zero is passed.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer;
        protected Il2CppObjectBase() : this(IntPtr.Zero) { }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        readonly T[] items;
        public Il2CppStructArray(long size) => items = new T[size];
        public T this[int index] { get => items[index]; internal set => items[index] = value; }
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute { public BepInPlugin(string GUID, string Name, string Version) { } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute { public BepInProcess(string ProcessName) { } }

    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string PluginPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Logging;
    using Il2CppInterop.Runtime.InteropTypes;

    public abstract class BasePlugin
    {
        protected BasePlugin() => Log = new ManualLogSource(GetType().Name);
        public ManualLogSource Log { get; }
        public abstract void Load();
        public virtual bool Unload() => false;
        /// <summary>
        /// BepInEx attaches the component to a Unity game object; this stub just constructs T and
        /// registers it with Game so it receives messages.
        /// </summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            var component = (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NewPointer());
            StandIn.Game.Register(component);
            return component;
        }
    }
}

namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask { public static UniTask CompletedTask => default; }
}

namespace Live2D.Cubism.Framework.Raycasting
{
    public class CubismRaycaster : UnityEngine.MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Refresh() { }
    }
}
