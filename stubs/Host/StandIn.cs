// Stands in for the host (the game's plain flow, driven like Unity's frame loop); not the real thing.
using System.Reflection;
using BepInEx;
using Il2CppInterop.Runtime.InteropTypes;
using PlatinaLab.Common.Singleton;
using PlatinaLab.CustomInput.Core;
using PlatinaLab.Main.Catalog;
using PlatinaLab.Main.Catalog.Scheme.Song;
using PlatinaLab.Main.Character.Live2D;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.Endpoint.Model;
using PlatinaLab.Main.InGame;
using PlatinaLab.Main.InGame.Score;
using PlatinaLab.Main.InGame.Score.Schema;
using PlatinaLab.Main.Repository;
using PlatinaLab.Main.Select.SongList.Utilities;
using PlatinaLab.Main.UI;
using PlatinaLab.Main.UI.InGame;
using PlatinaLab.Main.UI.InGame.Pause;
using StandIn.Hidden;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public readonly record struct GuiItem(string Kind, Rect Rect, string Text);

    public static class Game
    {
        public static double ChartSeconds { get; set; } = 20;
        public static int FrameCount { get; private set; }
        public static List<PatternInfo> Charts { get; private set; } = new();
        public static List<GuiItem> Gui { get; } = new();
        public static string[] Drawn => Gui.Select(g => $"{g.Kind} [{g.Rect.x:F0},{g.Rect.y:F0} {g.Rect.width:F0}x{g.Rect.height:F0}] {g.Text}").ToArray();

        internal static readonly List<Component> Live = new();
        internal static Scene Scene;
        internal static GameEndResult Saved;
        static readonly List<object> components = new();
        static readonly List<(int Frame, Action Run)> pending = new();
        static readonly IInputHandlerBase input = new InputHandler();
        static int scenes;
        static MainMenuDirector menu;
        static PlusWarningPopup popup;
        static PauseManager pauseManager;
        static PatternInfo loading;
        static PlayDirector ended;

        public static void Boot(string gameRoot, string nickname)
        {
            gameRoot = Path.GetFullPath(gameRoot);
            Paths.GameRootPath = gameRoot;
            Paths.BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            Paths.PluginPath = Path.Combine(gameRoot, "BepInEx", "plugins");
            Directory.CreateDirectory(Paths.PluginPath);
            var assembly = Path.Combine(gameRoot, "GameAssembly.dll");
            if (!File.Exists(assembly)) File.WriteAllText(assembly, "stand-in GameAssembly");
            components.Clear(); pending.Clear(); Live.Clear(); Gui.Clear();
            PlayDirector.Instance = null; SongSelectDirector.Instance = null; ResultDirector.Instance = null;
            ScoreRecorder.Instance = null; SongSearchHelper.LastPlayedSong = null;
            menu = null; popup = null; loading = null; ended = null; Saved = null;

            var songs = new[] { "dawn", "tide", "ember" }.Select(id => new SongInfo { Id = id }).ToList();
            Charts = songs.SelectMany((s, i) => new[]
            {
                new PatternInfo { song = s, PatternIndex = 0, Line = 4, Difficulty = "Easy", Level = 3 + i },
                new PatternInfo { song = s, PatternIndex = 1, Line = 6, Difficulty = "Hard", Level = 9 + i, IsPlusMode = i == 2 },
            }).ToList();
            Singleton<SongDataManager>.Instance = new SongDataManager { PatternRawData = Charts, SongInfoCollection = songs };
            var db = new RuntimeDatabase();
            db.IsUserProfileLoaded.Value = true;
            db.UserNickname.Value = nickname;
            foreach (var s in songs)
                db.UserSongCatalog.items[s.Id] = new UserContentAvailableState { IsESDAvailable = s.Id != "tide", IsUserOwned = true };
            Singleton<RuntimeDatabase>.Instance = db;
            CoverManager.Instance = new CoverManager();

            After(0, () => Switch("MainMenu", () =>
            {
                var shown = menu = Make<MainMenuDirector>();
                shown.OnSceneVisible();
                Make<OutGameCharacterBase>().SpawnCharacter(new PlatinaLab.Main.Character.Character());
                After(60, () => { shown._isNextSceneLoading = true; OpenSelection(); });
            }));
        }

        /// <summary>
        /// Unity calls OnGUI once per event, with at least a Layout and a Repaint pass each frame;
        /// this stub sends a single Repaint pass after Update.
        /// </summary>
        public static void Frame()
        {
            FrameCount++;
            foreach (var due in pending.Where(p => p.Frame <= FrameCount).ToList()) { pending.Remove(due); due.Run(); }
            var director = PlayDirector.Instance;
            if (director != null && director._patternPlayer is { IsDisposed: false } player)
            {
                player.Update();
                if (player.IsEnded && ended != director) { ended = director; Finish(director, player); }
            }
            foreach (var c in components.ToList()) Send(c, "Update");
            Gui.Clear();
            UnityEngine.Event.current = new UnityEngine.Event { type = EventType.Repaint };
            foreach (var c in components.ToList()) Send(c, "OnGUI");
            UnityEngine.Event.current = null;
        }

        public static bool Pick(int index)
        {
            var selection = SongSelectDirector.Instance;
            return selection != null && selection.TryChangeSelectedPattern(Charts[index]);
        }

        public static bool PressStart()
        {
            var selection = SongSelectDirector.Instance;
            if (selection == null) return false;
            selection.TryGameStart();
            return selection.IsGameStart;
        }

        public static bool AnswerWarning(bool confirm)
        {
            if (popup == null || !popup.gameObject.activeInHierarchy) return false;
            if (confirm) popup.OnConfirm(); else popup.OnCancel();
            return true;
        }

        public static void Pause()
        {
            var director = PlayDirector.Instance;
            if (director == null) return;
            director._patternPlayer?.Pause();
            pauseManager.OpenPauseUI();
        }

        public static void Resume()
        {
            var director = PlayDirector.Instance;
            if (director == null) return;
            director.PausePanelController.IsPausePanelVisible = false;
            director._patternPlayer?.Resume();
        }

        public static void LeaveSong()
        {
            var director = PlayDirector.Instance;
            if (director != null) director.Exit(false);
        }

        public static void LeaveResult()
        {
            var result = ResultDirector.Instance;
            if (result != null) result.CallExit();
        }

        public static void Quit()
        {
            foreach (var c in components.ToList()) Send(c, "OnApplicationQuit");
        }

        public static void SetMouse(float x, float y, bool pressed)
        {
            Mouse.current.position.value = new Vector2(x, y);
            Mouse.current.leftButton.isPressed = pressed;
        }

        public static string Identity(PatternInfo p) => $"{p.FindSongInfo().Id}/{p.PatternIndex}/{p.Line}/{p.IsPlusMode}";
        public static string Describe(PatternInfo p) => p == null ? "none" : $"{Identity(p)} ({p.Line}K {p.Difficulty} Lv.{p.Level})";

        public static string Status()
        {
            if (popup != null && popup.gameObject.activeInHierarchy) return $"plus warning: {Describe(loading)} (confirm or cancel)";
            if (ResultDirector.Instance != null) return $"result: {Describe(loading)} score {Saved?.FinalScore} max combo {Saved?.MaxCombo}";
            var director = PlayDirector.Instance;
            if (director != null)
            {
                var p = director._patternPlayer;
                var state = p.IsEnded ? "ended" : director.PausePanelController.IsPausePanelVisible ? "paused"
                    : p.IsRunning ? "playing" : "waiting for start";
                return $"{state}: {Describe(director.PatternInfo)} {p.CurrentTimeMilliseconds / 1000:F1}s score {ScoreRecorder.Instance?.Score} combo {p.PlayStatCollection.Combo.Decrypt()}";
            }
            var selection = SongSelectDirector.Instance;
            if (selection != null)
                return $"{(selection.IsGameStart ? "loading" : "selection")}: {Describe(selection.PatternListManager.SelectedPatternInfo)}";
            return menu != null ? "main menu" : "loading";
        }

        internal static void Register(object component) => components.Add(component);
        internal static void After(int frames, Action run) => pending.Add((FrameCount + frames, run));

        internal static void OpenSelection() => Switch("SongSelect", () =>
        {
            var selection = Make<SongSelectDirector>();
            SongSelectDirector.Instance = selection;
            selection.Prepare();
            selection.OnSceneVisible();
        });

        internal static void LoadSong(SongSelectDirector selection, PatternInfo pattern)
        {
            loading = pattern;
            if (pattern.IsPlusMode) popup = Make<PlusWarningPopup>();
            else After(30, () => EnterSong(selection, pattern));
        }

        internal static void CloseWarning(PlusWarningPopup warning, bool confirmed)
        {
            if (warning != popup || !warning.gameObject.activeInHierarchy) return;
            warning.gameObject.active = false;
            var selection = SongSelectDirector.Instance;
            if (selection == null) return;
            if (confirmed) { var pattern = loading; After(30, () => EnterSong(selection, pattern)); }
            else selection.IsGameStart = false;
        }

        static void EnterSong(SongSelectDirector selection, PatternInfo pattern)
        {
            if (SongSelectDirector.Instance != selection || !selection.IsGameStart) return;
            SongSelectDirector.Instance = null;
            SongSearchHelper.LastPlayedSong = pattern;
            Saved = null;
            Switch("InGame", () =>
            {
                ScoreRecorder.Instance = new ScoreRecorder();
                var director = Make<PlayDirector>();
                director.PatternInfo = pattern;
                director.SongInfo = pattern.FindSongInfo();
                director._patternPlayer = new PatternPlayer();
                director._gamePresenter = Presenter();
                director.PausePanelController = new PausePanelController();
                pauseManager = Make<PauseManager>();
                var bga = Make<BGALoader>().LoadOriginalBGA();
                Make<BGAPlayer>().SetClip(bga._VideoClip_k__BackingField);
                Make<InGameCharacterBase>().Load();
                director.IsGameReady = true;
                PlayDirector.Instance = director;
                After(1, () => { if (PlayDirector.Instance == director) director._patternPlayer.Start(input, 0); });
            });
        }

        static void Finish(PlayDirector director, PatternPlayer player)
        {
            director.TrySaveScoreAndGameOver(new GameEndResult
            {
                FinalScore = ScoreRecorder.Instance?.Score ?? 0, MaxCombo = player.PlayStatCollection.Combo.Decrypt(), IsBroken = false,
            });
            After(30, () =>
            {
                if (PlayDirector.Instance != director) return;
                player.Dispose();
                PlayDirector.Instance = null;
                Switch("Result", () => ResultDirector.Instance = Make<ResultDirector>());
            });
        }

        static GamePresenter Presenter()
        {
            var canvas = new GameObject("Canvas");
            canvas.AddComponent<Canvas>();
            RectTransform Area(string name, float x, float y, float width, float height)
            {
                var rect = new GameObject(name) { parent = canvas }.AddComponent<RectTransform>();
                rect.area = new Rect(x, y, width, height);
                return rect;
            }
            return new GamePresenter
            {
                _normalNoteArea = Area("NormalNotes", 660, 120, 600, 960),
                _plusNoteArea = Area("PlusNotes", 560, 120, 100, 960),
                _pitchNoteArea = Area("PitchNotes", 1260, 120, 100, 960),
                _judgeLineObject = Area("JudgeLine", 560, 180, 800, 8),
            };
        }

        static T Make<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        /// <summary>
        /// When Unity unloads a scene it sends OnDisable and then OnDestroy; this stub sends only
        /// OnDisable to the old scene's components before marking them destroyed.
        /// </summary>
        static void Switch(string name, Action build)
        {
            var old = Scene.handle;
            Scene = new Scene(++scenes, name);
            build();
            var unloaded = Live.Where(c => c.gameObject.scene.handle == old).ToList();
            foreach (var c in unloaded) Send(c, "OnDisable");
            foreach (var c in unloaded) { UnityEngine.Object.Destroy(c.gameObject); Live.Remove(c); }
        }

        static void Send(object target, string message)
        {
            if (target is Behaviour b && (b == null || !b.enabled)) return;
            try { target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[{target.GetType().Name}.{message}] {e.InnerException}"); }
        }
    }
}

namespace StandIn.Hidden
{
    public sealed class Reactive<T> : Il2CppObjectBase
    {
        public T Value { get; internal set; }
    }

    public readonly struct ObscuredInt
    {
        readonly int value;
        internal ObscuredInt(int value) => this.value = value;
        public int Decrypt() => value;
    }

    public readonly struct ObscuredDouble
    {
        readonly double value;
        internal ObscuredDouble(double value) => this.value = value;
        public double Decrypt() => value;
    }

    public sealed class PlayStats : Il2CppObjectBase
    {
        public ObscuredInt Combo { get; internal set; }
        public bool IsGameBroken { get; internal set; }
    }

    public sealed class PausePanelController : Il2CppObjectBase
    {
        public bool IsPausePanelVisible { get; internal set; }
    }

    public sealed class GamePresenter : Il2CppObjectBase
    {
        public RectTransform _normalNoteArea, _plusNoteArea, _pitchNoteArea, _judgeLineObject;
    }

    public sealed class ButtonControl : Il2CppObjectBase
    {
        public bool isPressed { get; internal set; }
    }

    public sealed class Vector2Control : Il2CppObjectBase
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    internal sealed class Loading
    {
        internal readonly int Frame = Game.FrameCount;
        internal bool Released;
    }

    internal sealed class InputHandler : Il2CppObjectBase, IInputHandlerBase { }
}
