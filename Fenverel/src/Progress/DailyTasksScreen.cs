/*
 * Draws the daily tasks screen: a chest card with day points, a fill bar and reward marks, beside
 * a scrolling list of task rows, all read from DailyTasksStore and ProgressConfig. Build creates
 * the chest and list, subscribes OnChanged to DailyTasksStore.Changed and paints once without
 * motion; OnProgressDispose removes that subscription. Enter, resume, reconnect and a detected
 * renewal call Refresh, and the store's Changed event brings the results back as a repaint. When
 * ProgressConfig.Version moves past the version the rows were built from, the list is rebuilt
 * instead. Tick redraws the countdown only when the whole-second value changes.
 */
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Progress
{
    /// <summary>Daily Task: the progress chest up top, the tasks list below it, each row checkable
    /// and claimable off the server's day snapshot.
    ///
    /// The list is rebuilt on a catalogue generation change, so a newly added task reaches the list
    /// without a restart. Rows are built from, and repainted out of, DailyTasksStore, and the event
    /// gets unsubscribed on dispose.</summary>
    public sealed class DailyTasksScreen : ProgressScreen
    {
        /// <summary>
        /// Layout is in absolute units: the chest spans x 44 to 284 and the list starts at 296,
        /// which leaves a 12-unit gap between them.
        /// </summary>
        const float ChestW = 240f, ChestH = 314f;
        const float BarW = 200f;
        const float ListX = 296f, ListY = 100f, ListW = 504f, ListH = 280f;

        /// <summary>
        /// Set only by the constructor. When true, Build loads DailyTasksStore.DevFixture and every
        /// Refresh call on this screen is skipped.
        /// </summary>
        readonly bool _fixture;

        VisualElement _tabs, _chest, _chestArt;
        Label _points;
        VisualElement _chestFill, _marks;
        Label _renew;
        ScrollView _list;
        /// <summary>
        /// One row per entry of ProgressConfig.TrackedDailyTasks, in the same order. A rebuild
        /// replaces the whole array.
        /// </summary>
        TaskRow[] _rows;
        /// <summary>
        /// The ProgressConfig.Version the current rows were built from. It starts at -1, so the
        /// first BuildList always records a real version.
        /// </summary>
        int _rowsVersion = -1;
        /// <summary>
        /// The point value the chest last counted up to. It stays -1 until the first animated chest
        /// paint, and Paint uses that -1 to keep the chest unanimated before then.
        /// </summary>
        int _shownPoints = -1;
        /// <summary>
        /// The whole-second countdown currently shown. Tick returns early while this still matches,
        /// so the label text is rebuilt at most once a second.
        /// </summary>
        long _shownSeconds = -1;
        /// <summary>Remaining seconds on the previous tick, to notice the renewal the server has not
        /// pushed an event for — this only asks again, it never fabricates counts.</summary>
        double _lastLeft = double.MaxValue;

        public DailyTasksScreen(bool fixture = false) { _fixture = fixture; }

        public override void Build()
        {
            // The shell gate must not sit here waiting forever, so the preview paints from the fixture.
            if (_fixture) DailyTasksStore.DevFixture();

            ProgressHeader(T("progress.tasks.title"), true);

            // Index 1 selects the daily tab, the second of the two labels.
            _tabs = new PillTabs(new[] { T("progress.tasks.tab_weekly"), T("progress.tasks.tab_daily") }, 1);
            KkUi.PlaceRight(_tabs, 44f, 58);
            Root.Add(_tabs);

            BuildChest();
            BuildList();

            DailyTasksStore.Changed += OnChanged;
            Paint(animate: false);
        }

        protected override void OnProgressDispose() => DailyTasksStore.Changed -= OnChanged;

        public override void OnReconnected()
        {
            if (!_fixture) Refresh();
        }

        public override void OnEnter()
        {
            EnterProgressHeader();
            KkMotion.Pop(_tabs, delay: 0.12f, from: 0.8f, duration: 0.45f);
            KkMotion.Rise(_chest, delay: 0.08f, rise: 22f, duration: 0.55f);
            KkMotion.Pop(_chestArt, delay: 0.22f, from: 0.4f, duration: 0.6f);
            int i = 0;
            // Rows rise one after another, 70 ms apart: row 0 starts at 0.16 s and row 3 at 0.37
            // s.
            foreach (var row in _rows) KkMotion.Rise(row.Root, 0.16f + 0.07f * i++, 18f, 0.34f);
            // The first PaintChest(true) after Build counts up from 0 with a 0.3 s delay and no
            // bounce, because _shownPoints is still -1. Later animated paints count up from the
            // previous value.
            PaintChest(true);

            if (!_fixture) Refresh();
        }

        protected override void StartAmbient()
        {
            // One cycle runs t from 0 to 1 over 2.8 s and repeats without end. The chest art bobs
            // up to 3 px vertically and tilts up to 3 degrees, with the tilt phase 0.8 rad ahead
            // of the bob.
            Loop(Tween.Custom(_chestArt, 0f, 1f, 2.8f, (e, t) =>
            {
                float a = t * Mathf.PI * 2f;
                e.style.translate = new StyleTranslate(new Translate(0f, Mathf.Sin(a) * 3f));
                e.style.rotate = new StyleRotate(new Rotate(new Angle(Mathf.Sin(a + 0.8f) * 3f)));
            }, Ease.Linear, -1, CycleMode.Restart));

            // Only claimable rows breathe.
            foreach (var row in _rows) row.Ambient(this);
        }

        /// <summary>
        /// Lets a TaskRow hand its pulse tween to this screen's Loop, the same way StartAmbient
        /// registers the chest tween.
        /// </summary>
        internal void AddLoop(Tween t) => Loop(t);

        public override void OnResume()
        {
            Paint(animate: false);
            if (!_fixture) Refresh();
        }

        // ---------------- server ----------------

        async void Refresh()
        {
            try { await DailyTasksStore.Refresh(); }
            catch (System.Exception e) { Debug.LogWarning($"[Tasks] {e.Message}"); }
        }

        void OnChanged()
        {
            // Changed can fire after the screen is gone, so the handler does nothing unless the
            // screen is still alive.
            if (!Alive) return;
            // A new catalogue version means the rows may no longer match the task set. The old
            // ScrollView is detached, a new one is built, and the new rows get a first, unanimated
            // paint.
            if (_rowsVersion != ProgressConfig.Version) { _list.RemoveFromHierarchy(); BuildList(); Paint(animate: false); return; }
            Paint(animate: true);
        }

        public override void Tick(float dt)
        {
            var left = DailyTasksStore.UntilRenew;
            long seconds = (long)left.TotalSeconds;
            // Seconds are truncated, so 3661.7 s left shows as 3661. Sub-second changes return
            // here, before the renewal check runs.
            if (seconds == _shownSeconds) return;

            // The server pushes no renewal event, so a jump in the remaining time is the moment to
            // ask it again — one cheap request that moves nothing on screen.
            if (left.TotalSeconds > _lastLeft + 1.0 && !_fixture) Refresh();
            // _lastLeft starts at double.MaxValue, so the first tick can never count as a renewal.
            // Later, a drop such as 5 s followed by 86399 s triggers one Refresh.
            _lastLeft = left.TotalSeconds;

            _shownSeconds = seconds;
            // Hours come from TotalHours, not Hours, so values over a day stay whole. For example,
            // 25 h 3 m 9 s renders as 25:03:09 and 3661 s as 01:01:01.
            _renew.text = T("progress.tasks.renews",
                ((int)left.TotalHours).ToString("00") + ":" + left.Minutes.ToString("00") + ":" + left.Seconds.ToString("00"));
        }

        // ---------------- the chest ----------------

        void BuildChest()
        {
            _chest = Kk.Solid(KkColors.GlassDark, 18f, KkColors.GlassStroke);
            KkUi.Place(_chest, 44f, 62, ChestW, ChestH, 844f);
            _chest.style.alignItems = Align.Center;
            _chest.style.justifyContent = Justify.Center;
            _chest.style.paddingLeft = _chest.style.paddingRight = 14f;

            var title = Kk.Text(T("progress.tasks.chest_title"), 20f, KkFont.BodyBlack, KkColors.TextPrimary);
            // Width AND height, not width alone.
            title.style.width = 212f; title.style.height = 28f;
            Kk.Fit(title, 11);
            _chest.Add(title);
            _chest.Add(KkUi.Gap(h: 8));

            var art = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.35f));
            Kk.Abs(art, 50, 50, 140, 120);
            _chest.Add(art);
            _chestArt = KkUi.Icon("package", 84f);
            _chest.Add(_chestArt);
            _chest.Add(KkUi.Gap(h: 8)); // real flow past the art, so the bar and text render

            _points = Kk.Text("", 22, KkFont.BodyBlack, KkColors.Gold300);
            _points.style.width = 212f; _points.style.height = 28f;
            Kk.Fit(_points, 12);
            _chest.Add(_points);
            _chest.Add(KkUi.Gap(h: 8));
            _chest.Add(PUi.Bar(BarW, 10f, KkColors.Gold500, out _chestFill));
            _chest.Add(KkUi.Gap(h: 4));

            _marks = Kk.Box("marks");
            _marks.style.width = BarW;
            _marks.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            _marks.style.justifyContent = Justify.SpaceBetween;
            _chest.Add(_marks);
            _chest.Add(KkUi.Gap(h: 8));

            _renew = Kk.Text("", 12, KkFont.BodySemiBold, KkColors.TextSecondary);
            _renew.style.width = 212f; _renew.style.height = 18f;
            Kk.Fit(_renew, 8);
            _chest.Add(_renew);

            Root.Add(_chest);
        }

        void PaintChest(bool animate)
        {
            // Formats a value against the day's limit, such as "40 / 100" fed into the
            // progress.points string. It is used both for the count-up frames and for the static
            // text.
            string Fmt(long v) => T("progress.points", v + " / " + ProgressConfig.ActivityCapacity);

            int points = DailyTasksStore.Points;
            // An animated paint with an unchanged point value leaves the text and bar alone. The
            // marks below are still rebuilt.
            if (animate && points != _shownPoints)
            {
                KkMotion.CountUp(_points, System.Math.Max(0, _shownPoints), points, 0.9f, Fmt, delay: _shownPoints < 0 ? 0.3f : 0f);
                PUi.FillTo(_chestFill, BarW, 10f, DailyTasksStore.ChestFraction, delay: _shownPoints < 0 ? 0.35f : 0f);
                // The bounce only plays on a real increase after the first count-up, not on the
                // initial reveal.
                if (_shownPoints >= 0) KkMotion.Bounce(_chestArt, 0.18f, 0.5f);
            }
            else if (!animate)
            {
                _points.text = Fmt(points);
                // The bar never draws narrower than 10 units, which equals its height, so zero
                // points still shows a small stub.
                _chestFill.style.width = Mathf.Max(10f, BarW * DailyTasksStore.ChestFraction);
            }
            // Only animated paints move _shownPoints forward, so the first OnEnter after Build
            // still counts up from 0.
            _shownPoints = animate ? points : _shownPoints;

            // Marks show the config and say what the whole catalogue puts in reach — never a
            // measure of the chest, which is capped at ActivityCapacity.
            _marks.Clear();
            foreach (int m in ProgressConfig.ActivityMarks)
            {
                bool open = DailyTasksStore.MarkReached(m);
                var mark = PUi.Pill(null, null, h: 22f) as VisualElement;
                mark.Add(PUi.PillText(T(open ? "progress.tasks.mark_open" : "progress.tasks.mark_locked", m),
                    11f, open ? KkColors.StateSuccess : KkColors.TextSecondary, KkFont.BodyBlack));
                mark.Add(KkUi.Gap(w: 5f));
                mark.Add(open ? PUi.Check(KkColors.StateSuccess, 14f) : KkUi.Icon("lock", 14f));
                _marks.Add(mark);
            }
        }

        // ---------------- the list ----------------

        void BuildList()
        {
            _list = new ScrollView(ScrollViewMode.Vertical);
            // The list area is fixed, so rows past its 280-unit height can only be reached by
            // scrolling. The scrollbars are hidden, and a touch drag stops at the ends.
            KkUi.Place(_list, ListX, ListY, ListW, ListH, 844f);
            _list.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            _list.mouseWheelScrollSize = 40f;

            var tasks = ProgressConfig.TrackedDailyTasks;
            _rowsVersion = ProgressConfig.Version;
            _rows = new TaskRow[tasks.Length];
            for (int i = 0; i < tasks.Length; i++)
            {
                _rows[i] = new TaskRow(tasks[i], Go, Claim);
                // Every row after the first gets a 6-unit top margin, so 56-unit rows step by 62.
                if (i > 0) _rows[i].Root.style.marginTop = 6f;
                _list.Add(_rows[i].Root);
            }
            Root.Add(_list);
        }

        void Paint(bool animate)
        {
            foreach (var row in _rows) row.Paint(animate);
            // Paint can run before BuildChest exists, because BuildList is also used on rebuild.
            // The null check guards that case, and the chest only animates once _shownPoints has
            // been set.
            if (_points != null) PaintChest(animate && _shownPoints >= 0);
        }

        /// <summary>This screen only paints — navigation is wired where the other screens are, by
        /// AppFlow. Any other metric only gets a feedback cue.</summary>
        void Go(TaskDef t)
        {
            switch (t.Metric)
            {
                case TaskMetric.RoundsPlayed:
                // Both round-based metrics open the game setup screen.
                case TaskMetric.Descents:     Router.Push(AppRoutes.Setup()); break;
                case TaskMetric.GiftsSent:    ProgressRoutes.OpenFriends(); break; // Social lives inside Friends
                default: Feedback.Play(Cue.UiToggle); break;
            }
        }

        void Claim(TaskDef t, TaskRow row)
        {
            // When the store refuses the claim, the row shakes with the tab cue and no reward
            // sound plays. On success, the row's new state arrives through the store's Changed
            // event.
            if (!DailyTasksStore.Claim(t)) { Feedback.Play(Cue.UiToggle); KkMotion.Shake(row.Root); return; }
            // One row, one sound — a chest reward gets its own louder cue.
            Feedback.Play(t.Reward == RewardKind.Chest ? Cue.Reward : Cue.Reward);
            KkMotion.Bounce(row.Root, 0.06f, 0.45f);
        }

        // ---------------- a row ----------------

        /// <summary>One task line. Every paint re-reads the store; a catalogue generation change
        /// rebuilds the whole list.</summary>
        sealed class TaskRow
        {
            public readonly VisualElement Root;
            readonly TaskDef _task;
            readonly VisualElement _actionSlot;
            readonly Label _count;
            readonly VisualElement _fill;
            VisualElement _claimButton;
            Tween _pulse;
            readonly System.Action<TaskDef> _go;
            readonly System.Action<TaskDef, TaskRow> _claim;

            /// <summary>
            /// _state is 0 for in progress, 1 for done but unclaimed and 2 for claimed. Both fields
            /// start at -1, so the first Paint always builds the action and starts the bar fill.
            /// </summary>
            int _state = -1, _shownProgress = -1;

            public TaskRow(TaskDef task, System.Action<TaskDef> go, System.Action<TaskDef, TaskRow> claim)
            {
                _task = task; _go = go; _claim = claim;

                Root = KkUi.Row(0f, Align.Center);
                Root.style.width = ListW; Root.style.height = 56f;
                Root.style.paddingLeft = Root.style.paddingRight = 10f;
                Root.style.flexShrink = 0f;
                Kk.Radius(Root, 12f);

                _actionSlot = Kk.Box("action"); Root.Add(_actionSlot);
                Root.Add(KkUi.Gap(w: 6));

                var pts = PUi.Pill(null, null, h: 22f);
                pts.Add(PUi.Number("+" + task.Points, 11f, KkColors.Gold300));
                Root.Add(pts);
                Root.Add(KkUi.Gap(w: 6));

                Root.Add(RewardPill(task));
                Root.Add(PUi.Spacer());

                var mid = KkUi.Column(Align.FlexEnd);
                mid.style.flexShrink = 1f;
                // The localized title takes task.Target as its argument, and its key is built from
                // task.Id.
                var title = Kk.Text(Loc.Tr("progress.tasks.t_" + task.Id, task.Target), 13f, KkFont.BodyBlack, null, TextAnchor.MiddleRight);
                title.style.height = 20f; title.style.maxWidth = 250f;
                Kk.Fit(title, 8);
                mid.Add(title);
                mid.Add(KkUi.Gap(h: 4));
                var sub = KkUi.Row(0f, Align.Center);
                _count = PUi.Number("", 10f, KkColors.TextSecondary, KkFont.BodyBlack);
                sub.Add(_count);
                sub.Add(KkUi.Gap(w: 6));
                sub.Add(PUi.Bar(110f, 6f, KkColors.Gold500, out _fill));
                mid.Add(sub);
                Root.Add(mid);

                Root.Add(KkUi.Gap(w: 8));
                Root.Add(Icon(task.Metric));
            }

            /// <summary>The leading visual has to say what the task is at a glance — one RTL
            /// word here would read the wrong way around, so every icon is a drawn chip.</summary>
            static VisualElement Icon(TaskMetric m) => KkUi.Icon(name: m switch
            {
                TaskMetric.RoundsPlayed => "cards",
                TaskMetric.Descents     => "sparkle",
                TaskMetric.GiftsSent    => "gift",
                TaskMetric.PairWins     => "handshake",
                _                       => "play",
            }, size: 30f);

            static VisualElement RewardPill(TaskDef t)
            {
                var pill = PUi.Pill(null, null, h: 22f);
                if (t.Reward == RewardKind.Chest)
                {
                    pill.Add(PUi.PillText(Loc.Tr("progress.tasks.chest_reward"), 11f, KkColors.TextPrimary));
                    pill.Add(KkUi.Gap(w: 5f));
                    pill.Add(KkUi.Icon("package", 14f));
                }
                else
                {
                    pill.Add(PUi.Number(Loc.Number(t.Amount), 11f, KkColors.TextPrimary));
                    pill.Add(KkUi.Gap(w: 5f));
                    pill.Add(KkUi.Icon(t.Reward == RewardKind.Gems ? "gem" : "gold", 14f));
                }
                return pill;
            }

            /// <summary>Derived from the store on every paint; only what is already on screen is
            /// remembered, to skip rebuilding an unchanged action.</summary>
            public void Paint(bool animate)
            {
                int progress = DailyTasksStore.ProgressOf(_task);
                // Claimed is checked before done, so a claimed task always shows state 2 even when
                // it is also done.
                int state = DailyTasksStore.IsClaimed(_task) ? 2 : DailyTasksStore.IsDone(_task) ? 1 : 0;
                bool reached = progress >= _task.Target;

                _count.text = progress + "/" + _task.Target;
                _fill.style.backgroundColor = reached ? KkColors.StateSuccess : KkColors.Gold500;
                // Progress 3 of target 5 gives 0.6, which fills 66 of the bar's 110 units.
                float frac = (float)progress / _task.Target;
                // The first paint always fills, with a 0.3 s delay, even when animate is false.
                // After that, the fill only moves on animated paints.
                if (animate || _shownProgress < 0) PUi.FillTo(_fill, 110f, 6f, frac, _shownProgress < 0 ? 0.3f : 0f);
                _shownProgress = progress;

                // The bar and count are refreshed on every paint. The action button and row
                // colours are only rebuilt when the state changes.
                if (state == _state) return;
                // True when this row already had a state before this paint. In that case the new
                // action pops in on an animated paint; the very first action does not pop.
                bool first = _state >= 0;
                _state = state;

                Root.style.backgroundColor = state == 1 ? KkColors.WithAlpha(KkColors.Coral, 0.18f) : KkColors.GlassDark;
                Kk.Border(Root, state == 1 ? KkColors.Coral : KkColors.GlassStroke, 1f);

                _actionSlot.Clear();
                // The old claim button is removed here, so its breathing pulse is stopped too. The
                // pulse is not restarted until Ambient runs again.
                if (_pulse.isAlive) _pulse.Stop();
                _claimButton = null;
                VisualElement action;
                if (state == 2)
                {
                    action = PUi.Pill(null, null, 10f, 30f);
                    action.Add(PUi.PillText(Loc.Tr("progress.tasks.claimed"), 13f, KkColors.StateSuccess, KkFont.BodyBlack));
                    action.Add(KkUi.Gap(w: 5f));
                    action.Add(PUi.Check(KkColors.StateSuccess, 16f));
                }
                else if (state == 1)
                {
                    action = PUi.Pill(KkColors.Coral, null, 14f, 30f);
                    action.Add(PUi.PillText(Loc.Tr("progress.tasks.claim"), 13f, KkColors.TextPrimary, KkFont.BodyBlack));
                    // Cue.None is passed because Claim chooses the sound itself, based on success
                    // and reward kind.
                    Kk.Tap(action, () => _claim(_task, this), Cue.None);
                    _claimButton = action;
                }
                else
                {
                    action = PUi.Pill(KkColors.GlassDark, KkColors.GlassStroke, 14f, 30f);
                    action.Add(PUi.PillText(Loc.Tr("progress.tasks.go"), 13f, KkColors.TextPrimary, KkFont.BodyBlack));
                    Kk.Tap(action, () => _go(_task));
                }
                _actionSlot.Add(action);
                if (first && animate) KkMotion.Pop(action, from: 0.6f, duration: 0.45f);
            }

            /// <summary>Only claimable rows breathe. Called from StartAmbient, after the last
            /// Paint, so the loop stays bound to the claim button that is actually on screen.</summary>
            public void Ambient(DailyTasksScreen screen)
            {
                // Rows that are in progress or already claimed have no claim button, so they get
                // no loop.
                if (_claimButton == null) return;
                _pulse = KkMotion.Breathe(_claimButton, 0.06f, 1.3f);
                screen.AddLoop(_pulse);
            }
        }
    }
}
