/*
 * Static builders for pieces that social sheets share: pill buttons, avatars with an optional
 * online dot, list rows, spacers, name columns, hidden-scrollbar lists and status labels. It also
 * supplies text helpers for level lines, fallback names and compact numbers, and a long-press
 * handler built on scheduled items.
 */
using System;
using System.Globalization;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Store;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>소셜 시트들의 공용 부품 — 필/줄/아바타/이름 줄을 한 곳에 모아
    /// 시트마다 따로 그리지 않게.</summary>
    public static class SocialUi
    {
        public static string T(string key, params object[] args) => Loc.Tr(key, args);

        /// <summary>필 버튼 — 채움(코랄)/테두리. onTap이 null이면 비활성(반투명).</summary>
        public static VisualElement Pill(string label, Action onTap, bool filled = false,
            Color? border = null, float height = 28, float fontSize = 12, Color? text = null,
            string icon = null, Cue cue = Cue.UiTap)
        {
            // A corner radius of half the height rounds both ends fully; an outlined pill uses the
            // glass stroke unless a border colour is given.
            var b = filled
                ? KkUi.Coral(height / 2)
                : Kk.Solid(KkColors.GlassDark, height / 2, border ?? KkColors.GlassStroke);
            KkUi.FigmaRow(b);
            b.style.alignItems = Align.Center;
            b.style.height = height;
            b.style.flexShrink = 0f;
            b.style.paddingLeft = 12;
            b.style.paddingRight = 12;
            var l = Kk.Text(label, fontSize, KkFont.BodyBold, text ?? KkColors.TextPrimary, TextAnchor.MiddleCenter);
            b.Add(l);
            // The icon is placed after the label with a 5-wide gap.
            if (icon != null) { b.Add(KkUi.Gap(5)); b.Add(KkUi.Icon(icon, 14)); }
            // Without a callback no tap handler is registered, and the pill is only dimmed to 0.55
            // opacity.
            if (onTap != null) Kk.Tap(b, onTap, cue);
            else b.style.opacity = 0.55f;
            return b;
        }

        /// <summary>아바타 — 라운드 사각, 우하단 온라인 점.</summary>
        public static VisualElement Avatar(string avatarId, float size,
            bool? online = null, float opacity = 1f)
        {
            var slot = Kk.Box("avatar");
            slot.style.width = size;
            slot.style.height = size;
            slot.style.flexShrink = 0f;
            var face = AvatarImages.Face(avatarId, size);
            // The face fills the whole slot, and opacity is applied to it alone, so the online dot
            // stays fully opaque.
            Kk.Abs(face, 0, 0, size, size);
            face.style.opacity = opacity;
            slot.Add(face);
            // A null value draws no dot; false draws a dot in the secondary text colour instead of
            // the success colour.
            if (online.HasValue)
            {
                var dot = Kk.Solid(online.Value ? KkColors.StateSuccess : KkColors.TextSecondary,
                    5, KkColors.BgDeep, 2);
                // The dot is 10 by 10 at the bottom edge, on the left in right-to-left layouts and
                // on the right otherwise; at size 30 it sits at y 20.
                Kk.Abs(dot, Loc.IsRtl ? 0f : size - 10, size - 10, 10, 10);
                slot.Add(dot);
            }
            return slot;
        }

        /// <summary>목록 줄 — 둥근 유리 바탕의 가로 줄.</summary>
        public static VisualElement Row(float height = 44, Color? fill = null, Color? border = null)
        {
            var r = Kk.Solid(fill ?? KkColors.GlassDark, 12, border ?? KkColors.GlassStroke);
            KkUi.FigmaRow(r);
            r.style.alignItems = Align.Center;
            r.style.height = height;
            r.style.flexShrink = 0f;
            r.style.marginBottom = 5;
            r.style.paddingLeft = 10;
            r.style.paddingRight = 10;
            return r;
        }

        /// <summary>줄 속의 남은 폭을 밀어 우측 묶음을 끝에 붙인다.</summary>
        public static VisualElement Spacer()
        {
            var s = Kk.Box();
            s.style.flexGrow = 1;
            return s;
        }

        /// <summary>이름 줄과 보조 줄.</summary>
        public static VisualElement Who(string name, string line, float width,
            Color? lineColor = null, VisualElement badge = null, bool vip = false)
        {
            var col = KkUi.Column(Align.FlexEnd);
            col.style.width = width;
            col.style.justifyContent = Justify.Center;
            var head = KkUi.Row();
            head.style.justifyContent = Justify.FlexEnd;
            head.style.width = width;
            if (badge != null) { head.Add(badge); head.Add(KkUi.Gap(6)); }
            var nm = Kk.Text(name, 13, KkFont.BodyBold, null);
            // With a badge, the name loses 90 of its maximum width to make room for the badge and
            // its gap.
            nm.style.maxWidth = width - (badge != null ? 90 : 0);
            nm.style.height = 19;
            Kk.Fit(nm, 8);
            VipLook.Name(nm, vip);
            head.Add(nm);
            col.Add(head);
            // A null or empty line leaves only the name row.
            if (!string.IsNullOrEmpty(line))
            {
                var ln = Kk.Text(line, 11, color: lineColor ?? KkColors.TextSecondary);
                ln.style.width = width;
                ln.style.height = 17;
                Kk.Fit(ln, 7);
                col.Add(ln);
            }
            return col;
        }

        /// <summary>시트 목록 — 막대 없는 스크롤.</summary>
        public static ScrollView List(float x, float y, float w, float h,
            float parentWidth = 844f)
        {
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            KkUi.Place(scroll, x, y, w, h, parentWidth);
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Clamped touch scrolling stops at the content edges instead of overshooting.
            scroll.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            scroll.mouseWheelScrollSize = 40;
            scroll.pickingMode = PickingMode.Position;
            return scroll;
        }

        /// <summary>시트 상태줄 — 불러오는 중/없음.</summary>
        public static Label Status(string text, float w = 0f, float h = 0f)
        {
            var l = Kk.Text(text, 14, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            if (w > 0) l.style.width = w;
            if (h > 0) l.style.height = h;
            return l;
        }

        /// <summary>구독자 아바타 표식 — VIP 배지를 size에 비례해(최소 13) 그린다.</summary>
        public static VisualElement SubscriberBadge(float size = 9)
            => VipLook.Badge(Mathf.Max(13, size * 1.8f));

        /// <summary>레벨 줄 — "Lv.N 칭호(· #ID)".</summary>
        public static string LevelLine(PlayerCard p)
        {
            // TitleIndex must be a valid index into LevelConfig.TitleKeys, and the title key is
            // localized before it is formatted into the tag.
            string line = T("level.tag", T("home.level", p.Level),
                T(LevelConfig.TitleKeys[p.TitleIndex]));
            return string.IsNullOrEmpty(p.PublicId) ? line : $"{line} · #{p.PublicId}";
        }

        /// <summary>표시 이름 — 비면 기본 플레이어명.</summary>
        public static string PlayerName(string name)
            => string.IsNullOrEmpty(name) ? T("progress.friends.player") : name;

        /// <summary>큰 숫자 표시 — 1234 → 1.2K.</summary>
        public static string Compact(int n)
        {
            // Integer division truncates before the float step, so 1,999 gives 19 / 10f = "1.9K"
            // rather than rounding up, and 1,000 prints as "1K" because of the "0.#" format;
            // negative values fall through to plain digits.
            if (n >= 1000000) return (n / 100000 / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            if (n >= 1000) return (n / 100 / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            return n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>꾹 누르기(기본 0.45s) — 임계 초과 시 onHold. 임계 초과만 울린다.</summary>
        public static void LongPress(VisualElement e, Action onHold, float seconds = 0.45f)
        {
            e.pickingMode = PickingMode.Position;
            // The pending item and start position are captured once per element and shared by all
            // four callbacks below.
            IVisualElementScheduledItem pending = null;
            Vector2 start = Vector2.zero;
            e.RegisterCallback<PointerDownEvent>(ev =>
            {
                start = ev.position;
                // A new press cancels any hold still waiting from an earlier press.
                pending?.Pause();
                pending = e.schedule.Execute(() =>
                {
                    // The item is cleared before it fires, so a later release or leave event has
                    // nothing left to pause.
                    pending = null;
                    Feedback.Play(Cue.UiTap);
                    KkMotion.Bounce(e);
                    onHold();
                }).StartingIn((long)(seconds * 1000f));
            });
            e.RegisterCallback<PointerMoveEvent>(ev =>
            {
                // A threshold of 100 on the squared distance means moving more than 10 units
                // cancels the hold.
                if (pending != null && ((Vector2)ev.position - start).sqrMagnitude > 100f)
                { pending.Pause(); pending = null; } // 손가락이 움직이면 취소
            });
            // Releasing or leaving before the delay cancels the hold, so a short tap never reaches
            // onHold.
            e.RegisterCallback<PointerUpEvent>(_ => { pending?.Pause(); pending = null; });
            e.RegisterCallback<PointerLeaveEvent>(_ => { pending?.Pause(); pending = null; });
        }
    }
}
