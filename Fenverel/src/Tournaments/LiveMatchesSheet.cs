/*
 * Shows a panel listing the competition's tables in play, each row with stage, player names and a
 * spectator count, and lets the user spectate one. Build lays out the panel, subscribes to server
 * pushes when the gateway is live, then paints and loads. Tick reloads on a fixed interval, and
 * both paths go through Load, which fetches league or detail tables, stores them and calls Paint.
 * Paint rebuilds the rows only when a key made from the failure text and each table's id and
 * counts changes. Watching a table closes the sheet and hands the table to CompetitionSpectate,
 * which starts spectating with the competition attached.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Rooms;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /*
     * < الجاري الآن >: قائمة مباريات مسموح بمشاهدتها، يفتح الضغط عليها مشاهدة المباراة مباشرة.
     *
     * لا يُستدعى الخادم في كل إطار؛ التحديث كل `PollSeconds`.
     */
    public sealed class LiveMatchesSheet : Sheet
    {
        /// <summary>
        /// W and H size both the shadow and the panel at the fixed spot (142, 30); the close
        /// button's width of 524 is W minus the 18 of padding on each side.
        /// </summary>
        private const float W = 560f, H = 330f;
        /// <summary>
        /// Tick adds frame time to _poll and calls Load when the total reaches this value, then
        /// restarts from zero; at a steady 60 fps that is about every 360 frames.
        /// </summary>
        private const float PollSeconds = 6f;

        private readonly CompetitionTableInfo _info;

        private VisualElement _list;
        private Label _status;
        /// <summary>
        /// Null means nothing has loaded yet; the last good list is kept through later failed
        /// loads, so the failure text shows only when there is nothing else to show.
        /// </summary>
        private List<CompetitionLiveTable> _tables;
        private string _failed;
        /// <summary>
        /// _closed stops a fetch that finishes after close from touching the UI; _loading allows
        /// one fetch at a time, so ticks and pushes that arrive mid-fetch are dropped, not queued.
        /// </summary>
        private bool _closed, _loading;
        private float _poll;

        /// <summary>اشتراك تحديثات المباريات الجارية من الخادم.</summary>
        private IDisposable _watch;

        public LiveMatchesSheet(CompetitionTableInfo info)
        {
            _info = info;
            // Resolved once, with the same gateway fallback as Gateway, and compared with each
            // player's UserId to mark the user's own table.
            _me = Competitions.UserIdFor(info.Gateway ?? Competitions.Gateway);
        }

        private readonly string _me;
        /// <summary>
        /// Evaluated on every use, so an info without its own gateway follows whatever
        /// Competitions.Gateway is at that moment.
        /// </summary>
        private ICompetitionsGateway Gateway => _info.Gateway ?? Competitions.Gateway;

        protected override void Build()
        {
            float x = 142f, y = 30f;
            Panel.Add(Kk.Shadow(x, y, W, H, 24f, 10f, 0.6f));

            var panel = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 24f)
                .Stroke(KkColors.GlassStroke)
                .Highlight(KkColors.Faint(0.12f));
            Kk.Abs(panel, x, y, W, H);
            panel.pickingMode = PickingMode.Position;
            panel.style.paddingLeft = panel.style.paddingRight = 18f;
            panel.style.paddingTop = 14f;
            panel.style.paddingBottom = 12f;
            Panel.Add(panel);

            panel.Add(CompUi.Line(Loc.Tr("comp_watch.live_title"), 22f, KkFont.Title, KkColors.TextPrimary,
                30f, TextAnchor.MiddleCenter, 12f));

            // Starts as the rule text and is replaced in Watch when a full table is tapped.
            _status = CompUi.Line(Loc.Tr("comp_watch.live_rule", 5), 10.5f,
                KkFont.Title, KkColors.Gold300, 16f, TextAnchor.MiddleCenter, 7f);
            panel.Add(_status);

            panel.Add(KkUi.Gap(0, 8));

            _list = new KkScroll();
            _list.style.flexGrow = 1f;
            panel.Add(_list);

            panel.Add(KkUi.Gap(0, 6));
            panel.Add(new KkButton(Loc.Tr("leagues.close"), () => Close(false), ButtonStyle.Ghost, width: 524f, height: 34f,
                radius: 14f, fontSize: 13f, font: KkFont.Title, cue: Cue.UiBack));

            // الجاري الآن: تحديث من الخادم فور أن تتبدّل مباراة.
            if (Competitions.IsLive(Gateway))
                _watch = CompetitionWatch.Watch(_info.Id, Load);

            // Painting before loading shows the loading message at once, since _tables is null and
            // _failed unset; Load repaints when its fetch ends.
            Paint();
            Load();
        }

        protected override void OnClose()
        {
            // Set before the watch is disposed, so a Load still awaiting returns without painting.
            _closed = true;
            _watch?.Dispose();
        }

        public override void Tick(float dt)
        {
            _poll += dt;
            if (_poll < PollSeconds) return;
            _poll = 0;
            Load();
        }

        /// <summary>
        /// Exceptions are caught inside, so none escape this async void. A missing gateway sets the
        /// failure text before the _loading guard is checked. Leagues use League and others Detail,
        /// and both give Tables. A result that is not Ok leaves tables null, which keeps the old
        /// list or sets the failure text when there is none. Fetched tables go through
        /// CompetitionWire.Live before being stored.
        /// </summary>
        private async void Load()
        {
            var gateway = Gateway;
            if (gateway == null)
            {
                _failed = Loc.Tr("comp_watch.st_failed");
                Paint();
                return;
            }
            if (_loading) return;
            _loading = true;
            try
            {
                List<CompetitionLiveTable> tables = null;
                if (_info.IsLeague)
                {
                    var res = await gateway.League(_info.Id);
                    if (res.Ok) tables = res.Value.Tables;
                }
                else
                {
                    var res = await gateway.Detail(_info.Id);
                    if (res.Ok) tables = res.Value.Tables;
                }

                // Returning here still runs finally, so _loading is cleared even when the sheet
                // closed during the await.
                if (_closed) return;
                if (tables != null) { _tables = CompetitionWire.Live(tables); _failed = null; }
                else if (_tables == null) _failed = Loc.Tr("comp_watch.st_failed");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[LiveMatches] {e.Message}");
                if (!_closed && _tables == null) _failed = Loc.Tr("comp_watch.st_failed");
            }
            finally
            {
                _loading = false;
            }
            if (!_closed) Paint();
        }

        private void Paint()
        {
            if (_list == null) return;
            // With no failure and tables 7 at 2/5 and 9 at 5/5 the key is "|7:2/5;9:5/5;"; names
            // and stage are not part of it, so changes only there do not repaint.
            var key = _failed + "|";
            if (_tables != null)
                foreach (var t in _tables)
                    key += t.Id + ":" + t.Watch.Spectators + "/" + t.Watch.Max + ";";
            if (key == _painted) return;
            _painted = key;

            // Running row animations are stopped before the old rows are removed.
            KkMotion.StopTree(_list);
            _list.Clear();

            if (_tables == null)
            {
                _list.Add(CompUi.Message(_failed ?? Loc.Tr("comp_watch.st_loading"), 12f));
                return;
            }
            if (_tables.Count == 0)
            {
                _list.Add(CompUi.Message(Loc.Tr("comp_watch.live_none"), 13f));
                return;
            }
            int i = 0;
            foreach (var t in _tables)
            {
                var row = Row(t);
                _list.Add(row);
                // Rows rise one after another: the first at 0.02 s, the second at 0.06 s, the
                // third at 0.10 s.
                KkMotion.Rise(row, 0.02f + 0.04f * i++);
            }
        }

        private string _painted;

        private VisualElement Row(CompetitionLiveTable t)
        {
            var row = Kk.Solid(KkColors.GlassDark, 14f, KkColors.GlassStroke);
            row.style.height = 56f;
            row.style.marginBottom = 6f;
            row.style.flexShrink = 0f;
            // Right-to-left languages reverse the row, so the text sits on the right and the
            // button on the left.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = row.style.paddingRight = 12f;

            var text = Kk.Box();
            text.style.flexGrow = 1f;
            text.style.flexShrink = 1f;
            // League rows show only the match number from Stage; other competitions show stage and
            // table number.
            string head = _info.IsLeague ? Loc.Tr("comp_watch.match_n", t.Stage) : Loc.Tr("comp_watch.stage_table", t.Stage, t.TableNo);
            text.Add(CompUi.Line(head, 13f, KkFont.Title, KkColors.TextPrimary, 22f, TextAnchor.MiddleRight, 7f));
            var names = new List<string>();
            foreach (var p in t.Players) names.Add(CompLabels.Name(p));
            text.Add(CompUi.Line(string.Join(" · ", names), 11f, KkFont.Title, KkColors.TextSecondary, 18f, TextAnchor.MiddleRight, 7f));
            row.Add(text);

            var right = KkUi.Row(0f, Align.Center);
            right.style.flexShrink = 0f;
            right.style.marginLeft = right.style.marginRight = 8f;
            right.Add(KkUi.Icon("eye", 14f));
            right.Add(KkUi.Gap(4f, 0));
            var count = Kk.Text(t.Watch.Spectators + "/" + t.Watch.Max, 12f, KkFont.SerifBold,
                t.Watch.Full ? KkColors.StateDanger : KkColors.Gold300, TextAnchor.MiddleRight);
            // Forced left to right so a count like "3/5" keeps its order in right-to-left layouts.
            count.languageDirection = LanguageDirection.LTR;
            right.Add(count);
            row.Add(right);

            // اللاعب لا يشاهد نفسه، ولا المقعد الذي بلغ حدّه؛ يظل المقعد ظاهرًا ليُرى أنه ممتلئ.
            KkButton button = null;
            bool full = t.Watch.Full;
            bool mine = false;
            foreach (var p in t.Players) if (p.UserId == _me) mine = true;
            // The lambda captures button, which is assigned before any tap can run it. The user's
            // own table reads "mine" and is disabled; a full table stays enabled so a tap can
            // report the error.
            button = new KkButton(Loc.Tr(mine ? "comp_watch.mine" : full ? "comp_watch.full" : "comp_watch.watch"),
                () => Watch(t, button), full || mine ? ButtonStyle.Ghost : ButtonStyle.Primary, width: 92f, height: 34f,
                radius: 14f, fontSize: 13f, font: KkFont.Title, cue: Cue.UiTap);
            button.Enabled = !mine;
            row.Add(button);
            return row;
        }

        private void Watch(CompetitionLiveTable t, KkButton button)
        {
            // Taps are ignored while another spectate is starting. Router is read before
            // Close(true) and passed on afterwards. A full table gets an error cue, a shake, the
            // full message and a reload for fresh counts.
            if (SpectateFlow.Busy) return;
            var router = Router;
            if (t.Watch.Full)
            {
                Feedback.Play(Cue.InvalidInput);
                KkMotion.Shake(button);
                if (_status != null) _status.text = Loc.Tr("comp_watch.err_full");
                Load();
                return;
            }
            Close(true);
            CompetitionSpectate.Watch(router, t, _info);
        }
    }

    /// <summary>فتح مشاهدة مباراة بطولة، كما تفعل قائمة «الجاري».</summary>
    public static class CompetitionSpectate
    {
        public static void Watch(Router router, CompetitionLiveTable table, CompetitionTableInfo info)
        {
            // Returns quietly when router, table or room id is missing; otherwise the competition
            // info is set on the object the callback is given.
            if (router == null || table == null || string.IsNullOrEmpty(table.RoomId)) return;
            SpectateFlow.Start(router, table.RoomId, a => a.Competition = info, true);
        }
    }
}
