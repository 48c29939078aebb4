/*
 * Builds the profile form for first setup or editing: an avatar picker, a name input, a fixed
 * country field and a submit button. The picker has seven fixed tiles plus one slot that shows
 * either "+" or an avatar chosen from a library sheet. Select is the only path that changes
 * _avatar and the tile highlights; Build, the tiles and the library callback all go through it.
 * Submit validates and saves the profile, keeping the stored country code or "SA", then goes back
 * when editing or pushes the permissions route during onboarding.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.Loc.Loc;

namespace Fenverel.Shell.Onboarding
{
    public sealed class ProfileSetupScreen : ShellScreen
    {
        /// <summary>
        /// Chooses the header, the submit text and where Submit goes after saving.
        /// </summary>
        private readonly bool _edit;
        public ProfileSetupScreen(bool edit) => _edit = edit;

        private VisualElement _picker;
        private AvatarTile _custom;
        private VisualElement _plus;
        private const float Tile = 72;
        private const float Gap = 12;
        private VisualElement _form;
        private KkButton _submit;
        private KkTextInput _name;
        private string _avatar;
        /// <summary>
        /// Set by the caller before entering; OnEnter then opens the library sheet 400 ms later.
        /// </summary>
        public bool OpenLibraryOnEnter;

        /// <summary>
        /// The first row fills columns 0–3; the second starts at column 1, leaving row 1, column 0
        /// for the custom slot.
        /// </summary>
        private static readonly string[] FirstRow = { "p_free_01", "p_free_03", "p_free_02", "p_free_04" };
        private static readonly string[] SecondRow = { "p_free_06", "p_free_07", "p_free_09" };
        /// <summary>
        /// Any id missing from this map is treated as custom by Select.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, AvatarTile> _tiles = new();

        public override void Build()
        {
            var profile = ProfileStore.Current;
            _avatar = AvatarCatalog.Current(profile != null ? profile.AvatarId : "p_free_01");

            _picker = Kk.Box("picker");
            KkUi.Place(_picker, 60, 90, 324, 200, 844);
            var prompt = Kk.Text(T("onboarding.profile.pick_avatar"), 13, KkFont.BodySemiBold);
            Kk.Abs(prompt, 0, 0, 324, 20);
            _picker.Add(prompt);
            for (int i = 0; i < FirstRow.Length; i++) AddTile(FirstRow[i], i, 0);
            _custom = new AvatarTile(null, () => OpenLibrary());
            // _custom and _plus share the spot x 0, y 114 (30 + 1 × 84); Select keeps exactly one
            // of them visible.
            KkUi.Place(_custom, 0, 114, Tile, Tile, 324);
            _picker.Add(_custom);
            _plus = Plus();
            KkUi.Place(_plus, 0, 114, Tile, Tile, 324);
            Kk.Tap(_plus, OpenLibrary);
            _picker.Add(_plus);
            for (int i = 0; i < SecondRow.Length; i++) AddTile(SecondRow[i], i + 1, 1);
            Root.Add(_picker);

            _form = KkUi.Column(Align.FlexEnd);
            KkUi.Place(_form, 480, 76, 320, 300, 844);
            _name = new KkTextInput(T("onboarding.profile.name_label"),
                                    T("onboarding.profile.name_helper", 3, 16),
                                    T("onboarding.profile.name_hint"));
            _name.Value = profile != null ? profile.Name : "";
            // Typing clears a previous error, and submitting from the keyboard behaves like the
            // button.
            _name.Changed += () => _name.SetError(false);
            _name.Submitted += Submit;
            _form.Add(_name);
            _form.Add(KkUi.Gap(0, 14));
            _form.Add(CountryField());
            _form.Add(KkUi.Gap(0, 14));
            _submit = Cta(T(_edit ? "onboarding.save" : "onboarding.continue"), Submit);
            _form.Add(_submit);
            Root.Add(_form);
            Header(_edit ? "profile.edit" : "onboarding.profile.title");
            // The first selection runs without animation and decides whether _plus or _custom
            // starts visible.
            Select(_avatar, false);
        }

        private void AddTile(string id, int col, int row)
        {
            var tile = new AvatarTile(id, () => Select(id));
            // For example, column 2 in row 1 lands at x = 2 × 84 = 168, y = 30 + 84 = 114.
            KkUi.Place(tile, col * (Tile + Gap), 30 + row * (Tile + Gap), Tile, Tile, 324);
            _tiles[id] = tile;
            _picker.Add(tile);
        }

        private static VisualElement Plus()
        {
            var p = Kk.Solid(KkColors.GlassFill, Tile / 2, KkColors.Faint(.22f), 1.5f);
            p.style.alignItems = Align.Center;
            p.style.justifyContent = Justify.Center;
            var label = Kk.Text("+", 30, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            p.Add(label);
            return p;
        }

        private VisualElement CountryField()
        {
            const float w = 320;
            var f = Kk.Box("country");
            f.style.width = w; f.style.height = 80; f.style.flexShrink = 0;
            // The constant Gap (12) is passed as this label's size.
            var lbl = Kk.Text(T("onboarding.profile.country_label"), Gap, KkFont.Body, KkColors.TextSecondary);
            Kk.Abs(lbl, 0, 0, w, 20);
            f.Add(lbl);
            var tile = Kk.Solid(KkColors.GlassFill, Gap, KkColors.GlassStroke, 1);
            Kk.Abs(tile, 0, 23, w, 44);
            // The country shows one fixed string and has no tap handler, so it cannot be changed
            // here.
            var txt = Kk.Text(T("onboarding.profile.country_sa"), 14, KkFont.BodyMedium);
            Kk.Abs(txt, 14, 0, w - 28, 44);
            tile.Add(txt);
            f.Add(tile);
            var help = Kk.Text(T("onboarding.profile.country_helper"), 10, KkFont.BodySemiBold, KkColors.TextSecondary);
            Kk.Abs(help, 0, 71, w, 16);
            f.Add(help);
            return f;
        }

        public override void OnEnter()
        {
            EnterHeader();
            int i = 0;
            foreach (var c in _picker.Children())
            {
                // The hidden one of _plus and _custom is skipped so it takes no delay slot.
                if (c.resolvedStyle.display == DisplayStyle.None) continue;
                var home = c.style.translate.value;
                var at = new Vector2(home.x.value, home.y.value);
                KkMotion.Pop(c, .08f + .04f * i, .5f);
                // Each visible child slides up 14 units to its own translate at a delay of .08 +
                // .04 per visible child.
                KkMotion.Translate(c, at + new Vector2(0, 14), at, .5f, .08f + .04f * i, Ease.OutBack);
                i++;
            }
            KkMotion.RiseChildren(_form, .14f, 14, .07f);
            if (OpenLibraryOnEnter) Root.schedule.Execute(OpenLibrary).StartingIn(400);
        }

        protected override void StartAmbient() => Loop(_submit.Shimmer(2.8f, 1.5f));

        private void Select(string id, bool animate = true)
        {
            _avatar = id;
            // A library pick outside the fixed tiles is custom: the custom tile shows that avatar,
            // the plus hides and every fixed tile is deselected.
            bool custom = !_tiles.ContainsKey(id);
            Kk.Show(_plus, !custom);
            Kk.Show(_custom, custom);
            if (custom) _custom.SetAvatar(id);
            foreach (var (key, t) in _tiles) t.SetSelected(key == id, animate);
            // The custom tile animates only when it becomes the selected one.
            _custom.SetSelected(custom, animate && custom);
        }

        private void OpenLibrary()
            => Router.Open(new AvatarLibrarySheet(_avatar, id => Select(id)));

        private void Submit()
        {
            // An invalid name plays the Portal cue and flags the input without saving.
            if (!NameRules.IsValid(_name.Value)) { Feedback.Play(Cue.SceneWhoosh); _name.SetError(true); return; }
            var current = ProfileStore.Current;
            if (!ProfileStore.Save(new PlayerProfile(_name.Value, _avatar, current != null ? current.CountryCode : "SA"), true))
            { _name.SetError(true); return; }
            Feedback.Play(Cue.Confirm);
            // Onboarding marks Session.OnboardingDone before pushing the permissions screen.
            if (_edit) Back(); else { Fenverel.Shell.Data.Session.OnboardingDone = true; Router.Push(Fenverel.App.AppRoutes.Permissions()); }
        }
    }
}
