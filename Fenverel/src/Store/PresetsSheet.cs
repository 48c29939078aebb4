/*
 * Shows a sheet where subscribers save their current settings of one preset kind under a name,
 * apply a saved preset, or delete one. Build lays out the card and then loads the list, either
 * from the optional fixture or through SubscriberPerksApi. Every state change goes through Paint,
 * which redraws the save slot, the list and the note line from the shared fields (_load, _presets,
 * _canSave, _max, _busy, _note). Each async action checks whether the card is still attached to a
 * panel after its await before it touches the view, and _busy keeps save and delete from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>Save / apply current settings.</summary>
    public sealed class PresetsSheet : Fenverel.Core.UI.Sheet
    {
        private const float W = 440f, H = 300f;

        /// <summary>
        /// Loading is the state before the first load finishes and during a reload; Unavailable
        /// means the last fetch failed.
        /// </summary>
        private enum Load { Loading, Ready, Unavailable }

        private readonly PresetKind _kind;
        /// <summary>
        /// Supplies the settings to store; it is called at the moment Save runs, so the preset
        /// holds the values of that moment.
        /// </summary>
        private readonly Func<Dictionary<string, object>> _current;
        private readonly Action<Dictionary<string, object>> _apply;
        /// <summary>
        /// When set, the list is taken from here and saves and deletes change only the local list,
        /// with no network calls.
        /// </summary>
        private readonly PresetList _fixture;

        private readonly List<SettingPreset> _presets = new List<SettingPreset>();
        private Load _load = Load.Loading;
        private bool _canSave;
        /// <summary>
        /// Starts at 10 and is replaced by MaxPerKind on each load; it is also passed into the
        /// localized note text.
        /// </summary>
        private int _max = 10;
        private bool _busy;
        /// <summary>
        /// _draft keeps the typed name across rebuilds of the text field; _note is the localization
        /// suffix of the message shown, or null for none.
        /// </summary>
        private string _draft = "", _note;

        private VisualElement _card, _saveSlot, _list;
        private Label _noteLabel;
        private KkButton _save;
        /// <summary>
        /// Records whether the save slot currently holds the name field, so PaintSave rebuilds the
        /// slot only when that changes.
        /// </summary>
        private bool _saveShowsField;

        public PresetsSheet(PresetKind kind, Func<Dictionary<string, object>> current,
                            Action<Dictionary<string, object>> apply, PresetList fixture = null)
        {
            _kind = kind;
            _current = current;
            _apply = apply;
            _fixture = fixture;
        }

        /// <summary>
        /// True once the count reaches the limit, for example 10 presets with _max 10.
        /// </summary>
        private bool Full => _presets.Count >= _max;

        protected override void Build()
        {
            var left = 202f;
            var top = 45f;

            Panel.Add(Kk.Shadow(left, top, W, H, 24f, 10f, 0.6f));
            _card = Kk.Abs(Kk.Box("presets-panel"), left, top, W, H);
            _card.pickingMode = PickingMode.Position;
            _card.Add(Kk.Fill(new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22f, 90f).Stroke(KkColors.GlassStroke)));
            _card.style.paddingLeft = 18f;
            _card.style.paddingRight = 18f;
            _card.style.paddingTop = 12f;
            _card.style.paddingBottom = 12f;
            _card.style.alignItems = Align.Stretch;
            Panel.Add(_card);

            var head = Kk.Box("presets-head");
            KkUi.FigmaRow(head);
            head.style.alignItems = Align.Center;
            head.style.height = 28f;
            var x = Kk.Text("✕", 14f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            x.style.width = 28f;
            x.style.height = 28f;
            Kk.Tap(x, () => Close(), Cue.PanelClose);
            head.Add(x);
            var title = Kk.Text(Loc.Tr("subscriptions.presets.title_" + SubscriberPerksApi.Wire(_kind)), 16f,
                KkFont.Title, default, TextAnchor.MiddleRight);
            title.style.flexGrow = 1f;
            title.style.height = 28f;
            Kk.Fit(title, 10f);
            head.Add(title);
            _card.Add(head);

            _card.Add(KkUi.Gap(0f, 6f));
            _saveSlot = Kk.Box("presets-save");
            _saveSlot.style.flexShrink = 0f;
            _card.Add(_saveSlot);

            _card.Add(KkUi.Gap(0f, 8f));
            _list = Kk.Box("presets-list");
            _list.style.flexGrow = 1f;
            _list.style.flexShrink = 1f;
            _list.style.overflow = Overflow.Hidden;
            _card.Add(_list);

            _noteLabel = Kk.Text("", 10.5f, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleRight, wrap: true);
            _noteLabel.style.flexShrink = 0f;
            _card.Add(_noteLabel);
            // Who it is for. Always visible; a line never blinks.
            var hosting = Kk.Text(Loc.Tr("subscriptions.presets.hosting_open"), 9.5f,
                KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight, wrap: true);
            hosting.style.flexShrink = 0f;
            _card.Add(hosting);

            // Paints once before loading so the loading text shows at once.
            Paint();
            if (_fixture != null)
            {
                Absorb(_fixture);
            }
            else
            {
                Fetch();
            }
        }

        private async void Fetch()
        {
            _load = Load.Loading;
            Paint();
            var result = await SubscriberPerksApi.Presets(_kind);
            // A null panel means the sheet was closed during the request, so the result is
            // dropped.
            if (_card.panel == null)
            {
                return;
            }
            if (result.Ok)
            {
                Absorb(result.Value);
            }
            else
            {
                _load = Load.Unavailable;
                Paint();
            }
        }

        /// <summary>
        /// Replaces the whole local list and the save flags with the server's, then animates the
        /// new rows in.
        /// </summary>
        private void Absorb(PresetList l)
        {
            _load = Load.Ready;
            _presets.Clear();
            _presets.AddRange(l.Presets);
            _canSave = l.CanSave;
            _max = l.MaxPerKind;
            Paint();
            KkMotion.RiseChildren(_list, 0.02f, rise: 10f, step: 0.04f);
        }

        private async void Save()
        {
            // The check order sets the feedback: an empty name shakes the slot, a busy state
            // returns silently, and only then come the subscription and limit notes.
            var name = (_draft ?? "").Trim();
            if (_busy || name.Length == 0)
            {
                if (name.Length == 0)
                {
                    KkMotion.Shake(_saveSlot);
                }
                return;
            }
            if (!_canSave)
            {
                Note("subscribe_first");
                return;
            }
            if (Full)
            {
                Note("full");
                return;
            }

            // The field already caps input at 30 characters; this cuts any longer _draft down to
            // the same limit.
            if (name.Length > 30)
            {
                name = name.Substring(0, 30);
            }
            _busy = true;
            Note(null);

            // In fixture mode the preset is added locally with an id built from the current count,
            // and Note repaints the list.
            if (_fixture != null)
            {
                _busy = false;
                _presets.Insert(0, new SettingPreset
                {
                    Id = "dev" + _presets.Count,
                    Kind = _kind,
                    Name = name,
                    Settings = _current(),
                });
                Note("saved");
                return;
            }

            // Snapshot the current value at press time.
            var result = await SubscriberPerksApi.Save(_kind, name, _current());
            if (_card.panel == null)
            {
                return;
            }
            _busy = false;
            if (result.Ok)
            {
                // New presets go to the top of the list, matching the fixture path.
                _presets.Insert(0, result.Value);
                Cue.PanelOpen.Play();
                Note("saved");
            }
            else
            {
                Cue.InvalidInput.Play();
                // Forbidden maps to the subscribe note, Conflict to the limit note, Offline to its
                // own note, and anything else to a general failure.
                Note(result.Forbidden ? "subscribe_first" : result.Conflict ? "full"
                     : result.Offline ? "offline" : "failed");
                // The flags were stale; reload them.
                if (result.Forbidden)
                {
                    Fetch();
                }
            }
        }

        private async void Delete(string id)
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
            Note(null);
            // In fixture mode the short-circuit skips the network call and treats the delete as
            // successful.
            var ok = _fixture != null || await SubscriberPerksApi.Delete(id);
            if (_card.panel == null)
            {
                return;
            }
            // When the sheet has already closed, this line is never reached and _busy keeps its
            // true value.
            _busy = false;
            if (ok)
            {
                // Only a successful delete removes the row; Note then repaints and clears or sets
                // the failure message.
                _presets.RemoveAll(p => p.Id == id);
            }
            Note(ok ? null : "failed");
        }

        private void Apply(SettingPreset p)
        {
            Cue.PanelOpen.Play();
            // An exception from the apply callback is logged, and the sheet still closes.
            try
            {
                _apply?.Invoke(p.Settings);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Close();
        }

        private void Note(string key)
        {
            _note = key;
            Paint();
        }

        // ---- view ---------------------------------------------------------

        private void Paint()
        {
            PaintSave();
            PaintList();
            // The note key is joined to a localization prefix and formatted with _max, so the
            // limit note can show the number.
            _noteLabel.text = _note == null ? "" : Loc.Tr("subscriptions.presets.note_" + _note, _max);
            Kk.Show(_noteLabel, _note != null);
        }

        private void PaintSave()
        {
            // The name field appears only after a load has finished and the server allows saving.
            var canWrite = _load == Load.Ready && _canSave;
            // When the mode is unchanged, only the button's enabled state is updated, so the text
            // field is not rebuilt.
            if (_saveSlot.childCount > 0 && canWrite == _saveShowsField)
            {
                // Keep draft and keyboard focus when only Busy changed.
                if (_save != null)
                {
                    _save.Enabled = !_busy;
                }
                return;
            }
            _saveShowsField = canWrite;
            _saveSlot.Clear();
            _save = null;

            if (!canWrite)
            {
                // While loading or unavailable, the slot stays empty.
                if (_load != Load.Ready)
                {
                    return;
                }
                var locked = Kk.Text(Loc.Tr("subscriptions.presets.locked"), 11f, KkFont.BodyBold,
                    KkColors.Gold300, TextAnchor.MiddleRight, wrap: true);
                locked.name = "presets-locked";
                // Router is read into a local before Close, and the upsell then gets the value
                // read while the sheet was open.
                Kk.Tap(locked, () => { var router = Router; Close(); Vip.Upsell(router, "presets"); });
                _saveSlot.Add(locked);
                return;
            }

            var row = Kk.Box("presets-save-row");
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            _save = new KkButton(Loc.Tr("subscriptions.presets.save"), Save,
                width: 130f, height: 36f, radius: 12f, font: KkFont.BodyBold);
            row.Add(_save);
            row.Add(KkUi.Gap(8f, 0f));

            var box = Kk.Solid(KkColors.GlassFillStrong, 12f, KkColors.GlassStroke, 1f);
            box.style.flexGrow = 1f;
            box.style.height = 36f;
            box.style.paddingLeft = 10f;
            box.style.paddingRight = 10f;
            var field = new TextField { maxLength = 30 };
            field.textEdition.placeholder = Loc.Tr("subscriptions.presets.name_hint");
            field.textEdition.hidePlaceholderOnFocus = false;
            field.style.flexGrow = 1f;
            field.style.marginLeft = 0f;
            field.style.marginRight = 0f;
            field.style.marginTop = 0f;
            field.style.marginBottom = 0f;
            // Refills the field with the kept draft without triggering the change callback.
            field.SetValueWithoutNotify(_draft);
            box.Add(field);
            KkTextInput.StyleInput(field);
            field.RegisterValueChangedCallback(e => _draft = e.newValue ?? "");
            // Registered in the trickle-down phase, so Enter is seen here before the field's own
            // key handling.
            field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    Save();
                }
            }, TrickleDown.TrickleDown);
            field.RegisterCallback<FocusInEvent>(_ => Kk.Border(box, KkColors.Coral, 1.5f));
            field.RegisterCallback<FocusOutEvent>(_ => Kk.Border(box, KkColors.GlassStroke, 1f));
            row.Add(box);
            _saveSlot.Add(row);
            _save.Enabled = !_busy;
        }

        private void PaintList()
        {
            _list.Clear();

            string empty = null;
            // During a reload with presets already shown, the existing rows stay instead of the
            // loading text.
            if (_load == Load.Loading && _presets.Count == 0)
            {
                empty = Loc.Tr("subscriptions.loading");
            }
            else if (_load == Load.Unavailable)
            {
                empty = Loc.Tr("subscriptions.unreachable");
            }
            else if (_presets.Count == 0)
            {
                empty = Loc.Tr("subscriptions.presets.empty");
            }
            if (empty != null)
            {
                var hint = Kk.Fill(Kk.Text(empty, 12f, KkFont.BodyBold, KkColors.TextSecondary,
                    TextAnchor.MiddleCenter, wrap: true));
                _list.Add(hint);
                return;
            }

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            Kk.Fill(scroll);
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            scroll.mouseWheelScrollSize = 40f;
            foreach (var p in _presets)
            {
                scroll.Add(Tile(p));
            }
            _list.Add(scroll);
        }

        /// <summary>
        /// Builds one row with the delete glyph, the apply button and the name, in that order.
        /// </summary>
        private VisualElement Tile(SettingPreset p)
        {
            var row = Kk.Solid(KkColors.GlassFill, 12f, KkColors.GlassStroke, 1f);
            row.name = "preset-" + p.Id;
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 6f;
            row.style.height = 40f;
            // The inner padding swaps sides in right-to-left layouts, so the wider gap stays on
            // the name's side.
            row.style.paddingLeft = Loc.IsRtl ? 6f : 10f;
            row.style.paddingRight = Loc.IsRtl ? 10f : 6f;
            row.style.flexShrink = 0f;

            // The delete glyph is greyed while busy; a tap still calls Delete, which returns
            // early.
            var del = Kk.Text("✕", 13f, KkFont.BodyBold, _busy ? KkColors.TextSecondary : KkColors.StateDanger, TextAnchor.MiddleCenter);
            del.style.width = 32f;
            del.style.height = 32f;
            Kk.Tap(del, () => Delete(p.Id), Cue.UiBack);
            row.Add(del);
            row.Add(KkUi.Gap(4f, 0f));

            var apply = new KkButton(Loc.Tr("subscriptions.presets.apply"), () => Apply(p),
                ButtonStyle.Ghost, 78f, 30f, 10f, 11.5f, KkFont.BodyBold);
            row.Add(apply);

            row.Add(KkUi.Gap(8f, 0f));
            var name = Kk.Text(p.Name, 13f, KkFont.BodyBold, default, TextAnchor.MiddleRight);
            name.style.flexGrow = 1f;
            name.style.flexShrink = 1f;
            name.style.height = 30f;
            Kk.Fit(name, 8f);
            row.Add(name);
            return row;
        }

        /// <summary>
        /// Provides a fixed list of three Room presets with limit 10; canSave chooses whether the
        /// save field or the locked prompt shows.
        /// </summary>
        internal static PresetList DevFixture(bool canSave) => new PresetList
        {
            CanSave = canSave,
            MaxPerKind = 10,
            Presets =
            {
                new SettingPreset { Id = "dev0", Kind = PresetKind.Room, Name = "مجلس الخميس",
                    Settings = new Dictionary<string, object> { ["seats"] = 4, ["privacy"] = "private", ["fee"] = 0 } },
                new SettingPreset { Id = "dev1", Kind = PresetKind.Room, Name = "سريعة ٤ لاعبين",
                    Settings = new Dictionary<string, object> { ["seats"] = 5, ["privacy"] = "private", ["fee"] = 0 } },
                new SettingPreset { Id = "dev2", Kind = PresetKind.Room, Name = "الشلّة — خاصّة",
                    Settings = new Dictionary<string, object> { ["seats"] = 6, ["privacy"] = "private", ["fee"] = 0 } },
            },
        };
    }
}
