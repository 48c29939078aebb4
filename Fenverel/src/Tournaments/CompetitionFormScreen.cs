/*
 * Abstract full-screen page for creating a competition: a fixed card holds the name field, a
 * hidden problem line and the create button, and a scrolling column holds the setting rows a
 * subclass supplies. Build makes header, column and card, then fills the rows. After a choice,
 * subclasses call Changed, which rebuilds the rows only when the Shape signature differs, or
 * Refill to force a rebuild; both hide the problem line, as typing a name does. OnSubmit awaits
 * the subclass's request behind a busy flag, then hands the new id to Created or shows the failure
 * key and shakes the card.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The full-screen page for creating one competition. Subclasses supply the keys, the setting rows and the
    /// request; this page holds the name field, the problem line and the create button.
    /// </summary>
    public abstract class CompetitionFormScreen : ShellScreen
    {
        /// <summary>Width of the scrolling settings column.</summary>
        protected const float FormW = 440;

        /// <summary>
        /// Set once by the constructor for subclasses to use.
        /// </summary>
        protected readonly ICompetitionsGateway G;

        private KkScroll _form;
        private VisualElement _card;
        private Label _problem;
        private KkButton _submit;
        private TextField _name;
        /// <summary>
        /// Signature of the rows currently built, compared in Changed.
        /// </summary>
        private string _shape;
        /// <summary>
        /// True while a create request is in flight, so repeated taps are ignored.
        /// </summary>
        private bool _busy;

        // ---- the per-kind part ------------------------------------------------------

        protected abstract string TitleKey { get; }
        protected abstract string NameHintKey { get; }
        protected abstract string SubmitKey { get; }
        protected abstract string CreatingKey { get; }

        /// <summary>The name the field starts with.</summary>
        protected abstract string InitialName { get; }

        /// <summary>Takes the name as typed.</summary>
        protected abstract void SetName(string name);

        /// <summary>A signature of every shape-changing choice, so Changed knows whether the rows need rebuilding.</summary>
        protected abstract string Shape();

        /// <summary>Adds this kind's setting rows to the form.</summary>
        protected abstract void Rows(VisualElement form);

        /// <summary>The problem line's text for a problem key.</summary>
        protected abstract string ProblemText(string key);

        /// <summary>Sends the create request, handing back the created id.</summary>
        protected abstract UnityEngine.Awaitable<Res<string>> Submit();

        /// <summary>Leave the form for the new competition.</summary>
        protected abstract void Created(string id);

        protected CompetitionFormScreen(ICompetitionsGateway gateway) => G = gateway;

        /// <summary>Hooks for a screen's own extras: more on the header, and notes below the name.</summary>
        protected virtual void HeaderExtras(KkHeader header) { }
        protected virtual void Notes(VisualElement card) { }

        public override void Build()
        {
            HeaderExtras(Header(TitleKey));

            _form = new KkScroll();
            KkUi.Place(_form, 360, 62, FormW, 316, 844);
            Root.Add(_form);

            BuildCard();
            // The first fill has no animation; OnEnter raises the rows instead.
            RebuildForm();
        }

        private void BuildCard()
        {
            // Hugs its content: the height follows the fields.
            _card = KkUi.Glass(22, null, 1);
            KkUi.Place(_card, 44, 62, 290, 0, 844);
            // Auto height lets the card grow with the notes and the problem line.
            _card.style.height = StyleKeyword.Auto;
            _card.style.paddingLeft = _card.style.paddingRight = 16;
            _card.style.paddingTop = _card.style.paddingBottom = 16;
            _card.style.alignItems = Align.Center;

            const float Chip = 14f;
            var chip = Kk.Solid(KkColors.GlassFillStrong, Chip, KkColors.GlassStroke, 1f);
            chip.style.width = 258;
            chip.style.height = 44;
            chip.style.paddingLeft = chip.style.paddingRight = 10;
            _name = new TextField { maxLength = 40 };
            _name.textEdition.placeholder = T(NameHintKey);
            _name.style.flexGrow = 1;
            _name.style.marginLeft = _name.style.marginRight = _name.style.marginTop = _name.style.marginBottom = 0;
            // The starting name is set without a change event, so SetName is not called for it.
            _name.SetValueWithoutNotify(InitialName);
            chip.Add(_name);
            KkTextInput.StyleInput(_name, 15, false);
            // The inner input element is styled only if the query finds it.
            var nameIn = _name.Q(null, TextField.inputUssClassName);
            if (nameIn != null)
            {
                nameIn.style.unityTextAlign = TextAnchor.MiddleCenter;
                nameIn.style.unityFontDefinition = KkFonts.Get(KkFont.BodyBold);
            }
            // A null value is passed on as an empty name.
            _name.RegisterValueChangedCallback(e => { SetName(e.newValue ?? ""); ShowProblem(null); });
            // A coral ring on the chip while the name has focus.
            _name.RegisterCallback<FocusInEvent>(_ => Kk.Border(chip, KkColors.Coral, 1.5f));
            _name.RegisterCallback<FocusOutEvent>(_ => Kk.Border(chip, KkColors.GlassStroke, 1f));
            _card.Add(chip);

            Notes(_card);

            _problem = Kk.Text("", 11, KkFont.BodyBold, KkColors.StateDanger, TextAnchor.MiddleCenter, true);
            _problem.style.marginTop = 10; _problem.style.maxWidth = 258;
            Kk.Show(_problem, false);
            _card.Add(_problem);

            _submit = new KkButton(T(SubmitKey), OnSubmit, ButtonStyle.Primary, 258, 48, 16, 17, KkFont.BodyHeavy, Cue.UiTap);
            _submit.style.marginTop = 14;
            _card.Add(_submit);

            Root.Add(_card);
        }

        public override void OnEnter()
        {
            EnterHeader(0f);
            KkMotion.Rise(_card, 0.06f, 22, 0.55f);
            KkMotion.PopButton(_submit, 0.3f);
            // The rows rise one after another, the later ones all at the same step.
            int i = 0;
            // Each row is delayed 0.04s more than the one before, capped at the ninth row: row 0
            // rises at 0.1s, row 3 at 0.22s and rows 8 on at 0.42s.
            foreach (var row in _form.Content.Children())
                KkMotion.Rise(row, 0.1f + 0.04f * Mathf.Min(i++, 8), 14, 0.34f);
        }

        protected override void StartAmbient()
        {
            KkButton btn = _submit;
            // The button is captured in a local for the looping shimmer.
            LoopAfter(0.8f, () => btn.Shimmer(3.4f, 0f));
        }

        // ---- shared behaviour ---------------------------------------------------

        /// <summary>Clears the problem and rebuilds the rows.</summary>
        protected void Refill() { ShowProblem(null); RebuildForm(true); }

        /// <summary>Clears the problem, and rebuilds the rows only when the shape changed.</summary>
        protected void Changed()
        {
            ShowProblem(null);
            // When the shape is unchanged the rows are kept, so their controls stay as they are.
            if (Shape() != _shape) RebuildForm(true);
        }

        /// <summary>Rebuilds only the form. When animating and the form grew, every row after the first eases in.</summary>
        private void RebuildForm(bool animateNew = false)
        {
            // The old row count is taken before clearing, so animation runs only when the rebuild
            // adds rows. Going from 5 to 7 rows, rows 1 to 6 ease in with delays of 0.02s to
            // 0.12s; going from 7 to 5, none do.
            int before = _form.Content.childCount;
            _form.Clear(true);
            _shape = Shape();
            Rows(_form.Content);
            if (!animateNew) return;
            int i = 0;
            foreach (var child in _form.Content.Children())
            {
                if (_form.Content.childCount > before && i >= 1)
                    KkMotion.Enter(child, 0.02f * i, 6, 0.14f);
                i++;
            }
        }

        /// <summary>A label+control row.</summary>
        protected VisualElement Row(string labelKey, VisualElement control) => CompUi.SettingRow(T(labelKey), control, 430);

        private void ShowProblem(string key)
        {
            if (key == null)
            {
                // Hiding happens only if the line is currently shown.
                if (_problem.style.display == DisplayStyle.Flex) Kk.Show(_problem, false);
                return;
            }
            _problem.text = ProblemText(key);   // set before Show so the pop scales the words the reader will see
            Kk.Show(_problem, true);
            KkMotion.Pop(_problem, 0f, 0.85f, 0.3f);
        }

        // ---- create ---------------------------------------------------------------

        private async void OnSubmit()
        {
            if (_busy) return;
            // The button is disabled and relabelled before the await, so no second tap can send
            // again.
            _busy = true; _submit.SetText(T(CreatingKey), true); _submit.Enabled = false;
            Res<string> r;
            try { r = await Submit(); }
            catch (Exception ex) { Debug.LogWarning($"[CompetitionForm] {ex.Message}"); r = new Res<string>("FAILED"); }
            // If the screen was left during the await, nothing on it is touched.
            if (!Alive) return;
            _busy = false; _submit.Enabled = true; _submit.SetText(T(SubmitKey), true);
            if (r.Ok)
            {
                Feedback.Play(Cue.Confirm);
                Created(r.Value);
            }
            else
            {
                Feedback.Play(Cue.MatchLose);
                // A failure without a key shows as "FAILED", so ProblemText must handle that key
                // as well as the form's own.
                ShowProblem(r.Key ?? "FAILED");
                KkMotion.Shake(_card, 6f, 3, 0.36f);
                // A rejected name puts the cursor back in the name field.
                if (r.Key == "name") _name.Focus();
            }
        }
    }
}
