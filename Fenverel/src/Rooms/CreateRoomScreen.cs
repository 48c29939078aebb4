/*
 * Runs the create-table form. A RoomDraft holds every choice, the form controls on the right write
 * into it, and Paint copies its name and a summary onto the preview stage on the left. Build makes
 * the form and the stage once. Game, mode, preset and rules changes rewrite the draft, rebuild
 * only the parts that depend on it, and always end with Paint. Create checks the draft and sends
 * it to RoomsService. It then either routes to the waiting screen or turns the server's error code
 * into feedback, while _busy keeps only one request in flight.
 */
using System;
using Fenverel.Bint;
using Fenverel.Core;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Shell;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Rooms
{
    /// <summary>Create table form with a live preview stage and a row of fee choices.</summary>
    public sealed class CreateRoomScreen : ShellScreen
    {
        private const float FormW = 420f;

        /// <summary>
        /// The single source of truth for the table being set up. Controls never keep their own
        /// copy, so rebuilding the form from the draft loses nothing.
        /// </summary>
        private readonly RoomDraft _draft = new RoomDraft();
        /// <summary>
        /// Indexed like RoomsConfig.FeeOptions rather than by on-screen order, so SetFee can
        /// repaint the chips by option index.
        /// </summary>
        private readonly RoomsUi.Chip[] _fees = new RoomsUi.Chip[RoomsConfig.FeeOptions.Length];

        private VisualElement _form;
        private KkTextInput _name;
        private VisualElement _feeRow;
        private VisualElement _seatsHost;
        private VisualElement _modeRow;
        private BintRulesPill _rules;
        private VisualElement _preview;
        private Label _previewName;
        private Label _summary;
        private KkButton _create;
        private RoomsUi.WalletChips _wallet;
        /// <summary>
        /// True while a create request is awaiting the server; it blocks a second submit from
        /// either the button or the name field's Enter.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Remote switches are read each time they are used, so a form rebuild picks up the current
        /// value; both default to on.
        /// </summary>
        private static bool BintOn => RemoteContent.Flag("bint", true);
        private static bool PairsOn => RemoteContent.Flag("pairs", true);

        public CreateRoomScreen(string game = "fenverel")
        {
            _draft.Game = game;
        }

        /// <summary>Open the form already switched to Pairs (the "New pairs table" row).</summary>
        public void StartInPairs()
        {
            _draft.Mode = Domain.Pairs.TableMode.Pairs;
        }

        public override void Build()
        {
            // Set before BuildForm because the name field is seeded from the draft.
            _draft.Name = T("rooms.default_name");
            BuildForm();
            BuildPreview();

            KkHeader header = Header("rooms.create_title");
            _wallet = new RoomsUi.WalletChips(() => RoomsRoutes.OpenStore(Router));
            header.Trailing.Add(_wallet);
            // The presets hook is optional. When present, it encodes the draft on demand and uses
            // ApplyPreset as the way back in.
            VisualElement presets = RoomsRoutes.PresetsButton?.Invoke("room",
                () => RoomPresetCodec.Encode(_draft), ApplyPreset);
            if (presets != null)
            {
                header.Trailing.Add(KkUi.Gap(8f, 0f));
                header.Trailing.Add(presets);
            }

            // The first Paint fills the name and summary labels, which start empty, so no fade
            // plays yet.
            Paint();
        }

        private void ApplyPreset(System.Collections.Generic.Dictionary<string, object> settings)
        {
            RoomPresetCodec.Decode(settings, _draft);
            // The form reads the draft at build time, so refill it in place — the stage is unchanged.
            int at = Root.IndexOf(_form);
            _form.RemoveFromHierarchy();
            BuildForm();
            // When the old form was not found, the new one simply stays where BuildForm appended
            // it.
            if (at >= 0)
            {
                _form.RemoveFromHierarchy();
                Root.Insert(at, _form);
            }
            Paint();

            int i = 0;
            // A short staggered entrance of 0.02 s per child, so the refilled rows visibly settle.
            foreach (VisualElement c in _form.Children())
                KkMotion.Enter(c, 0.02f * i++, 6f, 0.14f);
            Toast(T("subscriptions.presets.note_applied"));
        }

        private void BuildForm()
        {
            // A flag turned off under a draft still on a hidden value clamps back, same as the
            // seat ladder, so the card can go out as the default table it really is.
            if (!BintOn && _draft.Game == "bint") _draft.Game = "fenverel";
            if (!PairsOn && _draft.Mode == Domain.Pairs.TableMode.Pairs)
                _draft.Mode = Domain.Pairs.TableMode.Solo;
            // Runs after the game and mode clamps so the seat check sees the final pair; an
            // unplayable count is reset to 4.
            if (!RoomsConfig.Playable(_draft.Game, _draft.Mode, _draft.Seats))
                _draft.Seats = 4;

            _form = KkUi.Column(Align.FlexEnd);
            KkUi.PlaceRight(_form, 44f, 62f);
            _form.style.width = FormW;

            _name = new KkTextInput(T("rooms.name_label"), T("rooms.name_helper"), T("rooms.default_name"),
                320f, false, RoomsConfig.NameMaxLength);
            _name.Value = _draft.Name;
            // Every keystroke writes the draft, clears any earlier error mark and refreshes the
            // preview; Enter in the field goes straight to Create.
            _name.Changed += () =>
            {
                _draft.Name = _name.Value;
                _name.SetError(false);
                Paint();
            };
            _name.Submitted += Create;
            _form.Add(_name);
            _form.Add(KkUi.Gap(0f, 8f));

            // Game + mode ride on one row: shorter form, and the two choices read as a pair — which
            // game, and how it's run. The How-to-play "?" sits next to the mode toggle.
            VisualElement row = KkUi.Row(0f, Align.Center);
            _modeRow = KkUi.Row(0f, Align.Center);
            _modeRow.Add(new KkSegmented(new[] { T("pairs.mode_solo"), T("pairs.mode_pairs") },
                _draft.Mode == Domain.Pairs.TableMode.Pairs ? 1 : 0, 120f, 30f, SetMode, 13f, true));
            _modeRow.Add(KkUi.Gap(4f, 0f));
            _modeRow.Add(PairsHelp.Button(Root));
            _modeRow.Add(KkUi.Gap(8f, 0f));
            row.Add(_modeRow);
            // The mode toggle is hidden for Bint, which only runs Classic; SetGame keeps this in
            // step when the game changes.
            Kk.Show(_modeRow, PairsOn && _draft.Game != "bint");
            var gameSeg = new KkSegmented(new[] { T("bint.game.fenverel"), T("bint.game.bint") },
                _draft.Game == "bint" ? 1 : 0, 160f, 30f, SetGame, 13f, true);
            row.Add(gameSeg);
            Kk.Show(gameSeg, BintOn);
            // The combined row is left out entirely when both switches are off, since neither
            // control inside it would show.
            if (BintOn || PairsOn)
            {
                _form.Add(RoomsUi.SettingRow(T("bint.rooms.game_label"), row, FormW));
                _form.Add(KkUi.Gap(0f, 8f));
            }

            _seatsHost = KkUi.Column(Align.FlexEnd);
            FillSeats();
            _form.Add(_seatsHost);
            _form.Add(KkUi.Gap(0f, 8f));

            _form.Add(RoomsUi.SettingRow(T("rooms.privacy_label"),
                new KkSegmented(new[] { RoomsText.Privacy(RoomPrivacy.Public), RoomsText.Privacy(RoomPrivacy.Private) },
                    (int)_draft.Privacy, 170f, 30f, i =>
                    {
                        _draft.Privacy = (RoomPrivacy)i;
                        Paint();
                    }, 13f, true), FormW));
            _form.Add(KkUi.Gap(0f, 8f));

            _feeRow = KkUi.Row(0f, Align.Center);
            for (int i = RoomsConfig.FeeOptions.Length - 1; i >= 0; i--) // RTL: cheapest lands on the right.
            {
                int fee = RoomsConfig.FeeOptions[i];
                int index = i;
                // Chips are added last option first, so option i is stored in _fees[i] but appears
                // in reverse order. The closure captures index, a per-iteration copy, rather than
                // the shared loop variable.
                var chip = new RoomsUi.Chip(RoomsText.Fee(fee), fee == _draft.Fee, () => SetFee(index), 28f, 12f);
                _fees[i] = chip;
                _feeRow.Add(chip);
                // Gaps go only between chips, so none follows option 0, the last chip added.
                if (i > 0) _feeRow.Add(KkUi.Gap(6, 0));
            }

            // No stakes, so no buy-in to choose. Created on zero whatever the row last held.
            if (StoreEconomy.NoStakes)
            {
                _draft.Fee = 0;
            }
            else
            {
                _form.Add(RoomsUi.SettingRow(T("rooms.fee_label"), _feeRow, FormW));
                _form.Add(KkUi.Gap(0f, 8f));
            }

            // No control for the clock: the seat turn timer owns time limits now.
            _draft.TurnSeconds = RoomsConfig.DefaultTurnSeconds;

            // Bint's switches live on their own screen; the pill here is the entry and
            // shows what the table will play with.
            _rules = new BintRulesPill(_draft.BintRules, FormW, true, EditRules);
            _form.Add(_rules);
            // Only Bint tables carry these rules; SetGame toggles the pill's visibility
            // afterwards.
            Kk.Show(_rules, _draft.Game == "bint");

            Root.Add(_form);
        }

        /// <summary>The player-count buttons for the current game and table mode.</summary>
        private void FillSeats()
        {
            // Each call makes a new options array that the button callbacks capture, so every
            // ladder maps its own indexes to seat counts.
            int[] options = RoomsConfig.SeatOptionsFor(_draft.Game, _draft.Mode);
            var labels = new string[options.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = options[i].ToString();
            _seatsHost.Clear();
            _seatsHost.Add(RoomsUi.SettingRow(T("rooms.seats_label"),
                new KkSegmented(labels, Mathf.Max(0, Array.IndexOf(options, _draft.Seats)), 200f, 30f, i =>
                {
                    _draft.Seats = options[i];
                    Paint();
                }, 13f, true), FormW));
        }

        /// <summary>Switch between Fenverel and Bint. A switch to Bint drops Pairs first — a Bint
        /// table does not use the Pairs mode.</summary>
        private void SetGame(int index)
        {
            string game = index == 1 ? "bint" : "fenverel";
            // Re-selecting the current game does nothing, so the seat ladder is not rebuilt or
            // animated without a change.
            if (game == _draft.Game) return;
            _draft.Game = game;
            if (game == "bint") _draft.Mode = Domain.Pairs.TableMode.Solo;
            Kk.Show(_modeRow, PairsOn && game != "bint");
            // Checked after the mode is forced to Classic, because which counts are playable
            // depends on game and mode together.
            if (!RoomsConfig.Playable(game, _draft.Mode, _draft.Seats)) _draft.Seats = 4;
            FillSeats();
            KkMotion.Enter(_seatsHost, 0f, 8f, 0.14f);
            Kk.Show(_rules, game == "bint");
            Paint();
        }

        /// <summary>Switch between Solo and Pairs; the seat ladder narrows around the choice.</summary>
        private void SetMode(int index)
        {
            var mode = index == 1 ? Domain.Pairs.TableMode.Pairs : Domain.Pairs.TableMode.Solo;
            // Same early exit as SetGame. The seat count is then rechecked against the new mode
            // before the ladder is rebuilt.
            if (mode == _draft.Mode) return;
            _draft.Mode = mode;
            if (!RoomsConfig.Playable(_draft.Game, mode, _draft.Seats)) _draft.Seats = 4;
            FillSeats();
            KkMotion.Enter(_seatsHost, 0f, 8f, 0.14f);
            Paint();
        }

        /// <summary>The common Bint rules, edited on their own screen.</summary>
        private void EditRules()
        {
            // The editor receives the current seat count along with the rules. Its callback writes
            // the result back, updates the pill and refreshes the summary.
            Router.Push(BintRoutes.RulesEditor(_draft.BintRules, _draft.Seats, o =>
            {
                _draft.BintRules = o;
                _rules.Set(o);
                Paint();
            }));
        }

        private void SetFee(int index)
        {
            _draft.Fee = RoomsConfig.FeeOptions[index];
            // Every chip is repainted, so exactly one shows as selected: the one at the chosen
            // option index.
            for (int i = 0; i < _fees.Length; i++) _fees[i].Paint(i == index, true);
            Paint();
        }

        private void BuildPreview()
        {
            // The stage: a frosted table photo and the live name above the create bar.
            _preview = KkUi.Glass(22f);
            KkUi.Place(_preview, 44f, 62f, 300f, 300f, 844f);
            _preview.style.paddingLeft = 15f;
            _preview.style.paddingRight = 15f;
            _preview.style.paddingTop = 14f;
            _preview.style.alignItems = Align.Center;
            Label caption = Kk.Text(T("rooms.preview"), 10f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            caption.style.height = 14f;
            _preview.Add(caption);
            _preview.Add(KkUi.Gap(0f, 10f));
            _preview.Add(RoomsUi.Photo(270f, 124.8f, 16f));
            _preview.Add(KkUi.Gap(0f, 10f));
            _previewName = Kk.Text("", 20f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            _previewName.style.width = 270f;
            _previewName.style.height = 28f;
            Kk.Fit(_previewName, 10f);
            _preview.Add(_previewName);
            _preview.Add(KkUi.Gap(0f, 8f));
            _summary = Kk.Text("", 12f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            _summary.style.width = 270f;
            _summary.style.height = 18f;
            Kk.Fit(_summary, 7f);
            _preview.Add(_summary);
            _preview.Add(KkUi.Gap(0f, 12f));
            _create = new KkButton(T("rooms.create_cta"), Create, ButtonStyle.Primary, 270f, 48f, 16f, 17f,
                KkFont.BodyBlack, Cue.UiTap);
            _preview.Add(_create);
            Root.Add(_preview);
        }

        private void Paint()
        {
            // An empty cleaned name previews as the same default text the name field is built
            // with.
            string typed = _draft.CleanName;
            string shown = typed.Length == 0 ? T("rooms.default_name") : typed;
            // Text is only assigned when it differs, so the repeated Paint calls from every
            // control change nothing visible.
            if (_previewName.text != shown) _previewName.text = shown;
            // Wallet balance is painted by the header widget.
            string summary = RoomsText.Summary(_draft.Seats, _draft.Privacy, _draft.Fee, _draft.TurnSeconds,
                _draft.Game, _draft.Mode, !_draft.BintRules.IsDefault);
            if (_summary.text != summary)
            {
                // The fade from 0.3 opacity plays only when an existing summary is replaced, not
                // on the first fill.
                bool replacing = !string.IsNullOrEmpty(_summary.text);
                _summary.text = summary;
                if (replacing) KkMotion.Opacity(_summary, 0.3f, 1f, 0.14f, 0f, Ease.OutCubic);
            }
        }

        public override void OnEnter()
        {
            EnterHeader(0f);
            _wallet.Intro(0.3f);
            int i = 0;
            foreach (VisualElement c in _form.Children())
                KkMotion.Rise(c, 0.08f + 0.055f * i++, 14f, 0.34f);
            KkMotion.Rise(_preview, 0.10f, 22f, 0.55f);
            KkMotion.PopButton(_create, 0.45f);
        }

        protected override void StartAmbient()
        {
            Loop(_create.Shimmer(2.8f, 1.4f));
        }

        /// <summary>Translation key for a create rejection that should say something specific.
        /// Everything else lands on the generic message.</summary>
        public static string CreateProblemKey(string key)
        {
            // Codes not listed here, including a null code, fall through to the generic
            // create-failed text.
            switch (key)
            {
                case "OFFLINE": return "social.unreachable";
                case "UNAUTHORIZED":
                case "NO_SESSION": return "rooms.start_error.session";
                case "RATE_LIMITED": return "rooms.start_error.busy";
                case "FEATURE_DISABLED": return "quick.err.disabled";
                case "ROOM_SEATS_INVALID":
                case "ROOM_PAIRS_INVALID":
                case "ROOM_BINT_RULES_INVALID": return "rooms.create_settings_invalid";
            }
            return "online.create_failed";
        }

        /// <summary>
        /// Because this is async void, exceptions are caught below. The finally block always clears
        /// _busy and re-enables the button only if the screen is still alive.
        /// </summary>
        private async void Create()
        {
            if (_busy) return;
            if (!_draft.IsValid)
            {
                // Only an empty name marks a field; any other draft error just plays the deny cue
                // and shakes the button.
                if (_draft.Error == RoomDraftError.EmptyName)
                    _name.SetError(true, T("rooms.name_error"));
                Feedback.Play(Cue.Blocked);
                KkMotion.Shake(_create, 6f, 3, 0.36f);
                return;
            }
            _busy = true;
            _create.Enabled = false;
            try
            {
                (Room room, string error) = await RoomsService.Create(_draft);
                // The screen may have closed during the request, so nothing on it is touched after
                // that.
                if (!Alive) return;
                if (room == null)
                {
                    if (LiveSeatPost.Silent(error)) return; // the live screen owns feedback for its own posts
                    // Branches are tried in order: insufficient funds opens the store, and an
                    // offensive name marks the name field. When ShowIfNeeded returns false,
                    // NO_SESSION falls through to the last branch, which toasts
                    // rooms.start_error.session through CreateProblemKey.
                    if (error == "WALLET_INSUFFICIENT_FUNDS")
                    {
                        RoomsRoutes.OpenStore(Router);
                    }
                    else if (error == "NO_SESSION" && SessionExpiry.ShowIfNeeded())
                    {
                        Feedback.Play(Cue.Blocked);
                    }
                    else if (error == "TEXT_OFFENSIVE")
                    {
                        Feedback.Play(Cue.Blocked);
                        _name.SetError(true, T("rooms.name_offensive"));
                    }
                    else
                    {
                        Feedback.Play(Cue.Blocked);
                        Toast(T(CreateProblemKey(error)));
                    }
                    return;
                }
                // On success, the waiting screen for the returned room takes the place of this
                // one.
                Router.Replace(RoomsRoutes.Waiting(room, 0));
            }
            catch (Exception e)
            {
                // Thrown failures are only logged; the player sees no toast for them.
                Debug.LogWarning("[Rooms] create: " + e.Message);
            }
            finally
            {
                _busy = false;
                if (Alive) _create.Enabled = true;
            }
        }
    }
}
