/*
 * Hosts one Bint match on the card table, either a local game run by a seeded controller with bots
 * or an online game bound to a session. Build prepares card sprites, the local seat profile and
 * the seed, then Start creates the controller, board and HUD plus the optional social, overlay and
 * competition layers. Stop tears these down so Again can rebuild a local game with a new seed.
 * Each frame Tick advances the controller, refreshes the board and HUD only when the controller is
 * dirty, and schedules the results hand-off once the view reaches GameOver. For online play Start
 * also hooks the connection pill and the resume and lost-match handlers, and Dispose unhooks them
 * before closing the session.
 */
using Fenverel.Core.App;
using Fenverel.App;
using Fenverel.Domain.Bint;
using Fenverel.Core.Audio;
using Fenverel.Domain;
using Fenverel.Core.Loc;
using Fenverel.Online;
using Fenverel.Shell.Data;
using Fenverel.Store;
using Fenverel.Table;
using Fenverel.Tournaments;
using Fenverel.Core.UI;
using PrimeTween;
using Fenverel.Social;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Bint;

/// <summary>
/// <b>مباراة «بنت»</b>: الطاولة واللوحة، محلياً مع الروبوتات أو على الشبكة عبر الجلسة.
/// </summary>
public sealed class BintScreen : KkScreen, IOnlineScreen
{
    readonly BintArgs _args;
    /// <summary>
    /// Start recreates the controller, board and HUD each time; Stop nulls the board and HUD but
    /// only detaches the controller, leaving it for the next Start to replace.
    /// </summary>
    BintController? _c;
    BintBoard? _board;
    BintHud? _hud;
    TableLook? _look;
    /// <summary>
    /// The deal seed for local games is the caller's seed when it is zero or more; otherwise it
    /// comes from the clock, in Build and again in Again.
    /// </summary>
    long _seed;

    /// <summary>خيارات التشغيل بلا شبكة لأدوات التدقيق.</summary>
    internal DevOptions? Dev;

    IBintSocial? _social;
    ITableOverlay? _overlay;
    /// <summary>
    /// _age sums unclamped frame time so that Dev steps fire at their scheduled simulated time, and
    /// _step indexes the next pending step.
    /// </summary>
    float _age;
    int _step;
    ConnectionPill? _pill;
    /// <summary>
    /// Set once the auto-play toast has been shown, so it appears at most once per stretch of auto
    /// play; it is cleared when auto play ends or the app resumes.
    /// </summary>
    bool _hinted;

    /// <summary>
    /// Set by Dispose, after which InMatch is false and AbandonMatch, SetWorldVisible and
    /// HintIfAuto do nothing.
    /// </summary>
    bool _gone;
    // المهلة قبل الانتقال إلى النتيجة على الشبكة.
    public const long MatchOverHoldMs = 2500;
    Tournaments.CompetitionMatchLayer? _competition;
    /// <summary>
    /// Both the GameFinished event and the Tick fallback can trigger the hand-off, and this flag
    /// keeps MatchOver to a single scheduled call.
    /// </summary>
    bool _matchOverSent;
    /// <summary>
    /// The token is taken when the screen is constructed and passed to TableTweens.StopAll in
    /// Dispose.
    /// </summary>
    readonly int _tweens = TableTweens.Begin();

    /// <summary>
    /// A null argument is replaced by a default BintArgs, so the rest of the class never
    /// null-checks _args.
    /// </summary>
    public BintScreen(BintArgs args) => _args = args ?? new BintArgs();

    /// <summary>العالم يظلّ مرئياً خلف الأسطح.</summary>
    public override bool UsesWorld => true;

    public override bool KeepsScreenAwake => true;

    bool IOnlineScreen.IsOnline => _args.Online != null;

    /// <summary>اللاعب في مباراة جارية لا مشاهد ولا بعد نهايتها.</summary>
    public override bool InMatch => !_gone && _c != null && !_c.Spectator && _c.View != null
        && _c.View.Phase != BintPhase.GameOver;

    /// <summary>تخلٍّ عن المباراة: مغادرة الغرفة على الشبكة.</summary>
    public override void AbandonMatch()
    {
        // Local games have no room to leave, and a disposed screen has already closed its session.
        // An exception from LeaveRoom is logged and not rethrown.
        if (_gone || _args.Online == null) return;
        try { _args.Online.LeaveRoom(); }
        catch (Exception e) { Debug.LogException(e); }
    }

    /// <summary>إظهار الطاولة أو إخفاؤها كلّها.</summary>
    public override void SetWorldVisible(bool on)
    {
        if (!_gone) _board?.SetActive(on);
    }

    public BintController? Controller => _c;

    public override void Build()
    {
        // Alpha is zero, so the backdrop is transparent and the world stays visible behind it, as
        // UsesWorld declares.
        Backdrop.style.backgroundColor = new Color(0.07f, 0.02f, 0.05f, 0f);
        CardSprites.Load(FenverelApp.Instance.Assets);
        // With no player name this static is null. Dispose sets it back to null so the profile
        // does not outlive the screen.
        SeatCast.LocalPlayer = string.IsNullOrEmpty(_args.PlayerName) ? null : new SeatProfile(
            "players.me", string.IsNullOrEmpty(_args.Avatar) ? "abdullah" : _args.Avatar,
            IsFemaleAvatar(_args.Avatar), _args.PlayerName, ProfileStore.Level.Level, Vip.Active);
        // البذرة محصورة في 31 بتاً.
        _seed = _args.Seed >= 0 ? _args.Seed : DateTime.UtcNow.Ticks & 0x7fffffff;
        _look = new TableLook();
        Start();
        // Menu music plays only in local games.
        if (_args.Online == null) Music.Play("music_majlis_evening");
    }

    static bool IsFemaleAvatar(string id)
        => AvatarCatalog.IsFemale(id);

    void Start()
    {
        var a = _args.Online;
        // An online session takes priority. For local games, Dev options, when present, supply the
        // dealer pick, clock, initial state and deal animation in place of the args.
        _c = a != null ? new BintController(a)
            : Dev == null ? new BintController(_args.Seats, _args.Level, _seed, _args.Options, _args.DealerPick, _args.Clock)
            : new BintController(_args.Seats, _args.Level, _seed, _args.Options, Dev.DealerPick, Dev.Clock,
                Dev.Initial, Dev.AnimateDeal);
        // The cast is built after the controller exists because BuildCast reads its seat count and
        // RelOf.
        _c.Cast = BuildCast();
        BintMatchReport? report = null;
        // Only recorded local games that have no Dev options get a report. It receives round-end
        // and game-end events, and RewardsOf then reads its rewards.
        if (a == null && Dev == null && _args.RecordMatch)
        {
            report = new BintMatchReport(_args.RoomId, _args.RoomName, _c.Seats);
            _c.RoundFinished += report.OnRoundEnded;
            _c.GameFinished += report.OnGameEnded;
        }
        // This uses the same condition as DeviceTable and is paired with DeviceGameActivity.Ended
        // in Dispose.
        if (DeviceTable)
            DeviceGameActivity.Began(PlayingGame.Bint, false);
        _board = new BintBoard(_c, TableSprite());
        _hud = new BintHud(_c, _board, Root, Leave, Rules, Again, RewardsOf(report));
        if (_args.Competition != null)
            _hud.AddTopButton(TableStandingsHook.Button(_args.Competition));
        _board.Refresh();
        // When the hook is null, _social stays null. Cast is passed as a lambda so the social
        // layer sees the cast that OnCast rebuilds later.
        _social = BintSocialHook.Create?.Invoke(new BintSocialArgs
        {
            Root = Root, Seats = _c.Seats, RelOf = _c.RelOf, Cast = () => _c.Cast,
            MatchId = a?.MatchId, DevState = Dev?.Social, Spectator = _c.Spectator,
            Online = a, Panels = _hud.PanelLayer,
            AddBarButton = _hud.AddBarButton,
        });
        if (_args.Overlay != null)
        {
            // The overlay factory may return null, in which case nothing is added.
            _overlay = _args.Overlay(_c);
            if (_overlay != null) Root.Add(_overlay.Root);
        }
        if (a != null)
        {
            a.CastChanged += OnCast;
            // طبقة المواجهة — قبل الربط
            if (a.First?.Competition != null)
            {
                _competition = new Tournaments.CompetitionMatchLayer(
                    new Tournaments.BintCompetitionTable(a, _c), _args.Competition != null,
                    b => _hud.AddTopButton(b));
                Root.Add(_competition.Root);
                var layer = _competition;
                // The lambda captures the local layer rather than the field, and reads OwnsReturn
                // each time it is called.
                _hud.HideAutoBar = () => layer.OwnsReturn;
            }
            // شاشة النتائج تُنادى من GameFinished
            if (_args.MatchOver != null) _c.GameFinished += OnGameFinished;

            // Attach is called only after the CastChanged and GameFinished handlers above are
            // subscribed.
            a.Attach();
            // The pill appears for a real online session, or whenever DevForce has a value. It is
            // created at most once per screen.
            if (_pill == null && (a is Online.BintOnlineSession || Online.ConnectionPill.DevForce.HasValue))
            {
                _pill = new Online.ConnectionPill();
                Root.Add(_pill.Root);
                _pill.Restored += HintIfAuto;
            }
            // Removing the handler before adding it keeps a repeated Start from subscribing
            // OnAppResumed twice; the same applies to Lost below.
            FenverelApp.Resumed -= OnAppResumed;
            FenverelApp.Resumed += OnAppResumed;
            if (a is Online.BintOnlineSession bos) { bos.Lost -= OnMatchLost; bos.Lost += OnMatchLost; }
            // The first auto-play check runs 1.4 s after the table starts.
            Root.schedule.Execute(HintIfAuto).StartingIn(1400);
        }
    }

    /// <summary>مصدر نتيجة الشاشة: أداة التدقيق، أو تقرير الجهاز، أو المخدّم.</summary>
    Func<BintView, MatchRewards?> RewardsOf(BintMatchReport? report)
    {
        // Sources are checked in priority order: the Dev override, then the device report, then
        // practice for offline games, then watching, then server rewards.
        if (Dev?.Rewards != null) return Dev.Rewards;
        if (report != null) return report.Rewards;
        var a = _args.Online;
        if (a == null) return v => MatchRewards.None(MatchRewards.Kind.Practice, v.N);
        // المشاهد لا جائزة له
        if (a.First?.View?.Me < 0) return v => MatchRewards.None(MatchRewards.Kind.Watching, v.N);
        bool competition = _args.Competition != null || a.First?.Competition != null;
        MatchRewards? fetched = null;
        // The first call creates the server rewards and starts the fetch. Later calls return the
        // same object, so the fetch runs only once per call of RewardsOf.
        return v =>
        {
            if (fetched != null) return fetched;
            fetched = MatchRewards.Server(
                competition ? MatchRewards.Kind.Competition : MatchRewards.Kind.Room, v.N);
            fetched.FetchOnline(a.MatchId, v.Me);
            return fetched;
        };
    }

    /// <summary>تنبيه اللاعب حين تلعب الطاولة عنه تلقائياً.</summary>
    void HintIfAuto()
    {
        if (_c == null || _gone || _args.Online == null) return;
        if (_competition != null && _competition.MyLost) return;
        // Leaving auto play or reaching GameOver re-arms the hint for the next time auto play
        // begins.
        if (!_c.Auto || _c.View?.Phase == BintPhase.GameOver) { _hinted = false; return; }
        if (_hinted) return;
        _hinted = true;
        KkToast.Show(Root, Loc.Tr("r42net.auto_return_hint"), 330);
    }

    void OnAppResumed()
    {
        _hinted = false;
        // After a resume the check waits for the same 2500 ms hold that is used before the results
        // hand-off.
        Root.schedule.Execute(HintIfAuto).StartingIn(MatchOverHoldMs);
    }

    /// <summary>إخراج من المباراة — إلى القاعة مع الشرح.</summary>
    void OnMatchLost(string key)
    {
        // A loss reported after GameOver is ignored so that the results hand-off can go ahead.
        if (_c?.View?.Phase == BintPhase.GameOver) return;
        var r = Router;
        r.Reset(AppRoutes.Home());
        // The toast goes on whatever screen is on top after Reset, not on this screen's root.
        if (r.Top is { } top) KkToast.Show(top.Root, Loc.Tr(TableScreen.MatchLostKey(key)), 330);
    }

    void OnGameFinished(BintView v)
    {
        if (_matchOverSent || _args.MatchOver == null) return;
        _matchOverSent = true;
        var done = _args.MatchOver;
        // The callback is wrapped so an exception is logged instead of escaping the scheduler.
        Root.schedule.Execute(() => { try { done(); } catch (Exception e) { Debug.LogException(e); } })
            .StartingIn(MatchOverHoldMs);
    }

    /// <summary>ملفات المقاعد: من الجلسة إن وُجدت، وإلا الافتراضية.</summary>
    SeatProfile[] BuildCast()
    {
        // A seat takes its session profile when one exists and the index is in range, and
        // otherwise the stock profile at its relative position. With 4 seats and a session cast of
        // length 2, seats 0 and 1 use the session entries unless those are null, and seats 2 and 3
        // use basic[RelOf(sq)].
        int n = _c!.Seats;
        var basic = SeatCast.Seats(n);
        var mine = _args.Online?.Cast;
        var result = new SeatProfile[n];
        for (int sq = 0; sq < n; sq++)
        {
            int rel = _c.RelOf(sq);
            var given = mine != null && sq < mine.Length ? mine[sq] : null;
            result[sq] = given ?? basic[rel];
        }
        return result;
    }

    /// <summary>صورة الطاولة المجهّزة، ثم صورة الطاولة العامة، ثم «majlis».</summary>
    static Sprite? TableSprite()
    {
        var assets = FenverelApp.Instance.Assets;
        var sprite = assets.Sprite(EquippedLook.BintTableResolved);
        if (sprite == null) sprite = assets.Sprite(EquippedLook.TablePhoto);
        // The explicit != comparison goes through Unity's overloaded equality, which ?? would
        // bypass.
        return sprite != null ? sprite : assets.Sprite("majlis");
    }

    void OnCast()
    {
        _c!.Cast = BuildCast();
        _hud?.RefreshCast();
    }

    bool DeviceTable => _args.Online == null && Dev == null && _args.RecordMatch;

    /// <summary>
    /// GameFinished is unhooked first and the layers are disposed. Root.Clear then drops every
    /// child that Start added, including the pill and competition roots.
    /// </summary>
    void Stop()
    {
        if (_c != null) _c.GameFinished -= OnGameFinished;
        _competition?.Dispose();
        _competition = null;
        _c?.Detach();
        _social?.Dispose();
        _social = null;
        _overlay?.Dispose();
        _overlay = null;
        _hud?.Dispose();
        _board?.Dispose();
        Root.Clear();
        _hud = null;
        _board = null;
    }

    public override void OnEnter() => KkMotion.Opacity(Root, 0, 1, 0.24f);

    /// <summary>خطوات الاختبار تُنفَّذ وحدها بحسب وقت المحاكاة.</summary>
    public override void Tick(float dt)
    {
        if (_c == null) return;
        _age += dt;
        // Dev steps run before the _gone and board checks, in list order.
        while (Dev != null && _step < Dev.Steps.Count && Dev.Steps[_step].at <= _age)
            Dev.Steps[_step++].act(_c, _board!, _hud!);
        if (_gone || _board == null) return;
        // The controller's step is capped at 0.1 s, so a 2 s stall advances the game by only 0.1
        // s. The board and HUD still receive the raw dt.
        _c.Tick(Mathf.Min(dt, 0.1f));
        // Dirty is cleared before the refresh, so a change raised during the refresh marks the
        // next frame.
        if (_c.Dirty) { _c.Dirty = false; _board.Refresh(); _hud!.Refresh(); }
        _board.Update(dt);
        _hud!.Tick(dt);
        _overlay?.Tick(dt);
        _competition?.Tick(dt);
        // This is a fallback for reaching GameOver without GameFinished having scheduled the
        // hand-off. _matchOverSent keeps the hand-off to one call.
        if (_args.MatchOver != null && !_matchOverSent
            && _c.View?.Phase == BintPhase.GameOver) OnGameFinished(_c.View);
    }

    /// <summary>
    /// Pausing opens the menu only in local games; an online match keeps running.
    /// </summary>
    public override void OnPause() { if (_args.Online == null) _hud?.OpenMenu(); }

    public override bool OnBack() => _hud != null && _hud.Back();

    void Rules()
        => Router.Push(BintPanels.RulesScreen(_c?.View?.Options ?? _args.Options, _c?.Seats ?? _args.Seats));

    /// <summary>المغادرة: مغادرة الغرفة ثم العودة إلى القائمة، والمشاهد يعود خطوة واحدة.</summary>
    void Leave()
    {
        Feedback.Play(Cue.UiTap);
        if (_args.Online != null)
            try { _args.Online.LeaveRoom(); } catch (Exception e) { Debug.LogException(e); }
        // A spectator with a screen beneath returns one step; everyone else goes to the home
        // route.
        if (_c != null && _c.Spectator && Router.Depth > 1) { Router.Pop(); return; }
        Router.Reset(AppRoutes.Home());
    }

    /// <summary>لعبة جديدة محلياً ببذرة جديدة؛ وعلى الشبكة عودة.</summary>
    void Again()
    {
        // Online games are not restarted here; the screen returns just as Leave does, without
        // leaving the room.
        if (_args.Online != null)
        {
            if (Router.Depth > 1) { Router.Pop(); return; }
            Router.Reset(AppRoutes.Home());
            return;
        }
        // A local restart tears everything down, takes a fresh clock seed and rebuilds the table,
        // then fades it in as OnEnter does.
        Stop();
        _seed = DateTime.UtcNow.Ticks & 0x7fffffff;
        Start();
        KkMotion.Opacity(Root, 0, 1, 0.24f);
    }

    public override void Dispose()
    {
        // Stop runs before _gone is set. The session is closed only after its handlers are
        // unhooked, and the seat profile static is cleared last.
        Stop();
        TableTweens.StopAll(_tweens);
        _gone = true;
        if (DeviceTable) DeviceGameActivity.Ended();
        if (_args.Online != null)
        {
            FenverelApp.Resumed -= OnAppResumed;
            if (_args.Online is Online.BintOnlineSession bos) bos.Lost -= OnMatchLost;
        }
        if (_pill != null) { _pill.Dispose(); _pill = null; }
        if (_args.Online != null) { _args.Online.CastChanged -= OnCast; _args.Online.Close(); }
        _look?.Dispose();
        SeatCast.LocalPlayer = null;
    }

    /// <summary>سيناريو: وقت محاكاة محدد يُشغَّل فيه إجراء على الطاولة أو اللوحة.</summary>
    internal sealed class DevOptions
    {
        /// <summary>
        /// Tick runs steps in list order and stops at the first that is not yet due, so a later
        /// step with an earlier time waits for it.
        /// </summary>
        public readonly List<(float at, Action<BintController, BintBoard, BintHud> act)> Steps = new();
        public BintState? Initial;
        public bool DealerPick;
        public bool AnimateDeal;
        /// <summary>
        /// The clock is on by default.
        /// </summary>
        public bool Clock = true;
        public Func<BintView, MatchRewards?>? Rewards;
        public string? Social;
    }
}
