// Stands in for the host (the game's own types the plug-in uses); not the real thing.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using StandIn.Hidden;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace PlatinaLab.Common.Singleton
{
    public static class Singleton<T> { public static T Instance { get; internal set; } }
}

namespace PlatinaLab.CustomInput.Core
{
    public interface IInputHandlerBase { }
}

namespace PlatinaLab.Main.Catalog.Scheme.Song
{
    public class SongInfo : Il2CppObjectBase
    {
        public string Id { get; internal set; }
    }

    public class PatternInfo : Il2CppObjectBase
    {
        internal SongInfo song;
        public int PatternIndex { get; internal set; }
        public int Line { get; internal set; }
        public bool IsPlusMode { get; internal set; }
        public string Difficulty { get; internal set; }
        public int Level { get; internal set; }
        public SongInfo FindSongInfo() => song;
    }
}

namespace PlatinaLab.Main.Catalog
{
    using PlatinaLab.Main.Catalog.Scheme.Song;

    public class SongDataManager : Il2CppObjectBase
    {
        public List<PatternInfo> PatternRawData { get; internal set; }
        public List<SongInfo> SongInfoCollection { get; internal set; }
    }
}

namespace PlatinaLab.Main.Common.Types
{
    public struct Accuracy
    {
        public int IntegerPart { get; private set; }
        public int FractionPart { get; private set; }
        public static Accuracy CreateFrom(double percent)
        {
            var units = (long)Math.Round(percent * 10000);
            return new Accuracy { IntegerPart = (int)(units / 10000), FractionPart = (int)(units % 10000) };
        }
    }
}

namespace PlatinaLab.Main.Director
{
    using PlatinaLab.Main.Catalog.Scheme.Song;
    using PlatinaLab.Main.InGame;
    using PlatinaLab.Main.InGame.Score.Schema;
    using PlatinaLab.Main.Select.PatternList;
    using PlatinaLab.Main.Select.SongList;
    using PlatinaLab.Main.Select.V2;

    public class PlayDirector : MonoBehaviour
    {
        public static PlayDirector Instance { get; internal set; }
        public PatternPlayer _patternPlayer;
        public GamePresenter _gamePresenter;
        public PatternInfo PatternInfo { get; internal set; }
        public SongInfo SongInfo { get; internal set; }
        public PausePanelController PausePanelController { get; internal set; }
        public bool IsGameOverEnabled { get; internal set; }
        public bool IsGameReady { get; internal set; }
        public bool IsGameStarted => _patternPlayer is { IsRunning: true };

        [MethodImpl(NoInlining)]
        public void Exit(bool retry)
        {
            if (Instance != this) return;
            _patternPlayer?.Dispose();
            Instance = null;
            StandIn.Game.After(20, StandIn.Game.OpenSelection);
        }

        [MethodImpl(NoInlining)] public void TrySaveScoreAndGameOver(GameEndResult result) => StandIn.Game.Saved = result;
    }

    public class SongSelectDirector : MonoBehaviour
    {
        public static SongSelectDirector Instance { get; internal set; }
        public bool IsGameStart { get; internal set; }
        public PatternListManager PatternListManager { get; internal set; }
        public object DataContext { get; internal set; }
        public SongSelectCarouselModel CarouselModel { get; internal set; }
        public SongListManager SongListManager { get; internal set; }
        public object SelectViewPresenter { get; internal set; }
        public bool IsActiveLayer { get; internal set; }

        [MethodImpl(NoInlining)]
        public void Prepare()
        {
            PatternListManager = new() { SelectedPatternInfo = PlatinaLab.Main.Select.SongList.Utilities.SongSearchHelper.LastPlayedSong ?? StandIn.Game.Charts[0] };
            SongListManager = new();
            CarouselModel = new();
            DataContext = new object();
            SelectViewPresenter = new object();
            SongListManager.CreateLogicalList();
            SongListManager.CreateCarouselList();
            CarouselModel.BuildCarouselItems();
        }

        [MethodImpl(NoInlining)] public void OnSceneVisible() => IsActiveLayer = true;

        [MethodImpl(NoInlining)]
        public void TryGameStart()
        {
            var pattern = PatternListManager?.SelectedPatternInfo;
            if (IsGameStart || pattern == null) return;
            IsGameStart = true;
            StandIn.Game.LoadSong(this, pattern);
        }

        public void MoveToAllCategory() { }
        public void ResetFilterOption() { }

        [MethodImpl(NoInlining)]
        public bool TryChangeSelectedPattern(PatternInfo pattern)
        {
            if (pattern == null || IsGameStart) return false;
            PatternListManager.SelectedPatternInfo = pattern;
            return true;
        }

        [MethodImpl(NoInlining)] public bool IsLock() => IsGameStart;
        [MethodImpl(NoInlining)] public void HandleMoveInternal() { }
        [MethodImpl(NoInlining)] public void HandleSubmit() { }
        [MethodImpl(NoInlining)] public void ToggleGameMode() { }
        [MethodImpl(NoInlining)] public void MoveDifficultyList() { }
        [MethodImpl(NoInlining)] public void HandleScroll() { }
        [MethodImpl(NoInlining)] public void HandleJumpSongSelectionLeft() { }
        [MethodImpl(NoInlining)] public void HandleJumpSongSelectionRight() { }
        [MethodImpl(NoInlining)] public void HandleSongShortcut() { }
        [MethodImpl(NoInlining)] public void HandleMissionTargetShortCut() { }
        [MethodImpl(NoInlining)] public void HandleMissionTargetShortCutStory() { }
        [MethodImpl(NoInlining)] public void HandleRequestSpecialChallenge() { }
        [MethodImpl(NoInlining)] public void CategoryLeft() { }
        [MethodImpl(NoInlining)] public void CategoryRight() { }
        [MethodImpl(NoInlining)] public void MoveCarouselList() { }
        [MethodImpl(NoInlining)] public void OnSortOrderChanged() { }
        [MethodImpl(NoInlining)] public void OnCategoryFocusChanged() { }
    }

    public class ResultDirector : MonoBehaviour
    {
        public static ResultDirector Instance { get; internal set; }

        [MethodImpl(NoInlining)]
        public void CallExit()
        {
            if (Instance != this) return;
            Instance = null;
            StandIn.Game.After(20, StandIn.Game.OpenSelection);
        }
    }

    public class MainMenuDirector : MonoBehaviour
    {
        public bool _isReady, _isNextSceneLoading;
        [MethodImpl(NoInlining)] public void OnSceneVisible() => _isReady = true;
        [MethodImpl(NoInlining)] public void OnDisable() { }
    }
}

namespace PlatinaLab.Main.InGame
{
    using PlatinaLab.CustomInput.Core;
    using PlatinaLab.Main.InGame.Score;

    public class PatternPlayer : Il2CppObjectBase
    {
        Stopwatch clock;
        int offset;
        public bool IsEnded { get; private set; }
        public bool IsRunning { get; private set; }
        public bool IsDisposed { get; private set; }
        public double CurrentTimeMilliseconds { get; private set; }
        public int ProcessedNotes { get; private set; }
        public PlayStats PlayStatCollection { get; } = new();

        [MethodImpl(NoInlining)]
        public void Start(IInputHandlerBase input, int offset)
        {
            if (IsRunning || IsDisposed) return;
            this.offset = offset;
            IsRunning = true;
            clock = Stopwatch.StartNew();
        }

        [MethodImpl(NoInlining)]
        public void Update()
        {
            if (!IsRunning || IsEnded || IsDisposed) return;
            var length = StandIn.Game.ChartSeconds * 1000;
            var time = Math.Min(length, offset + clock.Elapsed.TotalMilliseconds);
            IsEnded = time >= length;
            CurrentTimeMilliseconds = time;
            ProcessedNotes = (int)(time / 250);
            PlayStatCollection.Combo = new(ProcessedNotes);
            if (ScoreRecorder.Instance is not { } recorder) return;
            recorder.Score = (int)(1_000_000L * ProcessedNotes / Math.Max(1, (long)(length / 250)));
            recorder.AccuracyV2Total = new(100 - ProcessedNotes % 10 * 0.0123);
        }

        [MethodImpl(NoInlining)] public void Dispose() { IsDisposed = true; clock?.Stop(); }
        [MethodImpl(NoInlining)] public void Pause() => clock?.Stop();
        internal void Resume() { if (!IsEnded && !IsDisposed) clock?.Start(); }
    }
}

namespace PlatinaLab.Main.InGame.Score
{
    public class ScoreRecorder : Il2CppObjectBase
    {
        public static ScoreRecorder Instance { get; internal set; }
        public int Score { get; internal set; }
        public ObscuredDouble AccuracyV2Total { get; internal set; } = new(100);
    }
}

namespace PlatinaLab.Main.InGame.Score.Schema
{
    public class GameEndResult
    {
        public int FinalScore;
        public int MaxCombo;
        public bool IsBroken;
    }
}

namespace PlatinaLab.Main.UI.InGame.Pause
{
    using PlatinaLab.Main.Director;

    public class PauseManager : MonoBehaviour
    {
        [MethodImpl(NoInlining)]
        public void OpenPauseUI()
        {
            var director = PlayDirector.Instance;
            if (director != null) director.PausePanelController.IsPausePanelVisible = true;
        }
    }
}

namespace PlatinaLab.Main.UI
{
    public class PlusWarningPopup : MonoBehaviour
    {
        public void OnConfirm() => StandIn.Game.CloseWarning(this, true);
        public void OnCancel() => StandIn.Game.CloseWarning(this, false);
    }
}

namespace PlatinaLab.Main.UI.InGame
{
    using UnityEngine.Video;

    public class BGALoader : MonoBehaviour
    {
        public bool _IsLoaded_k__BackingField;
        public VideoClip _VideoClip_k__BackingField;

        [MethodImpl(NoInlining)]
        public BGALoader LoadOriginalBGA()
        {
            _VideoClip_k__BackingField = new VideoClip { name = "original" };
            _IsLoaded_k__BackingField = true;
            return this;
        }

        [MethodImpl(NoInlining)]
        public BGALoader LoadGenericBGA()
        {
            _VideoClip_k__BackingField = new VideoClip { name = "generic" };
            _IsLoaded_k__BackingField = true;
            return this;
        }

        [MethodImpl(NoInlining)] public void OnDisable() => _VideoClip_k__BackingField = null;
    }

    public class BGAPlayer : MonoBehaviour
    {
        internal VideoClip clip;
        [MethodImpl(NoInlining)] public void SetClip(VideoClip clip) => this.clip = clip;
    }
}

namespace PlatinaLab.Main.Character
{
    public class Character : Il2CppObjectBase { }
}

namespace PlatinaLab.Main.Character.Live2D
{
    using Cysharp.Threading.Tasks;

    public class InGameCharacterBase : MonoBehaviour
    {
        public bool _IsLoaded_k__BackingField, _isL2DHiddenByOption;
        [MethodImpl(NoInlining)] public void Load() => _IsLoaded_k__BackingField = true;
        [MethodImpl(NoInlining)] public void Initialize() { }
        [MethodImpl(NoInlining)] public void Update() { }
        [MethodImpl(NoInlining)] public void OnGameBroken() { }
        [MethodImpl(NoInlining)] public void ResetAnimatorState() { }
        [MethodImpl(NoInlining)] public void FireSectionResult() { }
        [MethodImpl(NoInlining)] public void PullContainer() { }
        [MethodImpl(NoInlining)] public void PushContainer() { }
    }

    public class OutGameCharacterBase : MonoBehaviour
    {
        public Character _Character_k__BackingField;

        [MethodImpl(NoInlining)]
        public UniTask SpawnCharacter(Character character)
        {
            _Character_k__BackingField = character;
            return UniTask.CompletedTask;
        }

        [MethodImpl(NoInlining)] public void Update() { }
        [MethodImpl(NoInlining)] public void PlayTriggeredAnimation() { }
        [MethodImpl(NoInlining)] public void PlayToggledAnimation() { }
        [MethodImpl(NoInlining)] public void OnPointerEnter() { }
        [MethodImpl(NoInlining)] public void OnPointerExit() { }
        [MethodImpl(NoInlining)] public void OnPointerDown() { }
        [MethodImpl(NoInlining)] public void OnPointerUp() { }
        [MethodImpl(NoInlining)] public void CharacterClicked() { }
    }

    public class CharacterInteractionArea : MonoBehaviour
    {
        [MethodImpl(NoInlining)] public void Update() { }
        [MethodImpl(NoInlining)] public void UpdatePosition() { }
        [MethodImpl(NoInlining)] public void OnPointerEnter() { }
        [MethodImpl(NoInlining)] public void OnPointerExit() { }
        [MethodImpl(NoInlining)] public void OnPointerDown() { }
        [MethodImpl(NoInlining)] public void OnPointerUp() { }
    }
}

namespace PlatinaLab.Main.Character.CallOut.CallOutSelector
{
    public class CommonCallOutSelector : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void Create() { }
    }
}

namespace PlatinaLab.Main.Select.PatternList
{
    using PlatinaLab.Main.Catalog.Scheme.Song;

    public class PatternListManager : Il2CppObjectBase
    {
        public PatternInfo SelectedPatternInfo { get; internal set; }
        [MethodImpl(NoInlining)] public void CursorMove() { }
        [MethodImpl(NoInlining)] public void SetCursorFromBannerClick() { }
    }
}

namespace PlatinaLab.Main.Select.SongList
{
    public class CarouselController : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void RequestMove() { }
    }

    public class CarouselDragScrollHandler : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void Update() { }
    }

    public class HotKeyInputHelper : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void SearchAndPushTo() { }
        [MethodImpl(NoInlining)] public void SearchByLevelNumber() { }
    }

    public class SongListManager : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void CreateLogicalList() { }
        [MethodImpl(NoInlining)] public void CreateCarouselList() { }
        [MethodImpl(NoInlining)] public void ApplyCategoryFilterOnly() { }
    }

    public class LogicalSongList : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void ApplyFilter() { }
    }
}

namespace PlatinaLab.Main.Select.Category
{
    public class CategoryCarouselController : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void HandleLeft() { }
        [MethodImpl(NoInlining)] public void HandleRight() { }
        [MethodImpl(NoInlining)] public void HandleCategoryClick() { }
        [MethodImpl(NoInlining)] public void Init() { }
    }
}

namespace PlatinaLab.Main.Select.Category.Cache
{
    public class CategoryCacheFactory : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void CreateAll() { }
    }

    public abstract class AbstractPreFilteredCache : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void Initialize() { }
    }
}

namespace PlatinaLab.Main.Select.SongList.CarouselSide
{
    using PlatinaLab.Main.Select.V2.SongList;

    public class CarouselPrefabController : Il2CppObjectBase
    {
        public SongSelectViewMode _viewMode;
        [MethodImpl(NoInlining)] public void SetViewMode(SongSelectViewMode mode) => _viewMode = mode;
    }
}

namespace PlatinaLab.Main.Select.SongList.Utilities
{
    using PlatinaLab.Main.Catalog.Scheme.Song;

    public class CoverManager : Il2CppObjectBase
    {
        public enum CoverType { Small, Medium, Large, Background }
        public static CoverManager Instance { get; internal set; }
        public string GetAddressFromType(ref CoverType type, ref string songId) => $"cover/{songId}/{type}";
        [MethodImpl(NoInlining)] public void Load() { }
        [MethodImpl(NoInlining)] public void LoadFallbackCoverSprite() { }
    }

    public static class SongSearchHelper
    {
        public static PatternInfo LastPlayedSong { get; internal set; }
    }
}

namespace PlatinaLab.Main.Select.V2
{
    public class SongSelectCarouselModel : Il2CppObjectBase
    {
        [MethodImpl(NoInlining)] public void BuildCarouselItems() { }
        [MethodImpl(NoInlining)] public void RebuildContext() { }
    }
}

namespace PlatinaLab.Main.Select.V2.SongList
{
    public enum SongSelectViewMode { Carousel, List }
}

namespace PlatinaLab.Main.Endpoint.Model
{
    public class UserContentAvailableState : Il2CppObjectBase
    {
        public bool IsESDAvailable { get; internal set; }
        public bool IsUserOwned { get; internal set; }
    }
}

namespace PlatinaLab.Main.Repository
{
    using PlatinaLab.Main.Endpoint.Model;

    public class RuntimeDatabase : Il2CppObjectBase
    {
        public Reactive<bool> IsUserProfileLoaded { get; } = new();
        public Reactive<string> UserNickname { get; } = new();
        public RuntimeDatabaseDictionary<string, UserContentAvailableState> UserSongCatalog { get; } = new();
    }

    public class RuntimeDatabaseDictionary<TKey, TValue> : Il2CppObjectBase
    {
        internal readonly Dictionary<TKey, TValue> items = new();
        public bool TryGetValue(TKey key, ref TValue value) => items.TryGetValue(key, out value);
    }
}
