/*
 * Two developer screens for checking art by eye. DevAvatarGallery draws one captioned row of faces
 * per avatar shelf, 80 units apart, and fades the rows in on enter. DevFrameGallery puts the same
 * face inside every frame id, on a grid nine cells wide.
 */
using System.Collections.Generic;
using Fenverel.Core;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.KkUi;

namespace Fenverel.Social.Emotes
{
    /// <summary>The avatar catalog laid out for eye-checking — section header over a row of faces.</summary>
    public sealed class DevAvatarGallery : ShellScreen
    {
        public override void Build()
        {
            Header("profile.editor.photo");
            // Three catalog shelves, each a caption key and its list of ids, then the subscriber
            // shelf under a fixed caption key.
            var shelves = new[]
            {
                (AvatarCatalog.Shelves[0]), (AvatarCatalog.Shelves[1]), (AvatarCatalog.Shelves[2]),
                ("profile.editor.shelf_subscriber", AvatarCatalog.SubscriberShelf),
            };
            // Each shelf puts its label at rowY and its faces 22 below, then moves down 80. The
            // second shelf's label therefore sits at 146.
            var rowY = 66f;
            foreach (var (caption, row) in shelves)
            {
                var label = Kk.Text(T(caption), 14f, KkFont.NunitoSans, KkColors.Gold300, TextAnchor.MiddleRight);
                KkUi.Place(label, 44f, rowY, 756f, 20f);
                Root.Add(label);
                var faces = Row(0f, Align.Center);
                // In right-to-left languages the faces run from the right.
                faces.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                KkUi.Place(faces, 44f, rowY + 22f, 756f, 56f);
                foreach (var id in row)
                {
                    var face = Avatar(AvatarCatalog.Texture(id), 54f);
                    face.style.marginLeft = 4f; face.style.marginRight = 4f;
                    faces.Add(face);
                }
                Root.Add(faces);
                rowY += 80f;
            }
        }

        public override void OnEnter()
        {
            EnterHeader(0f);
            var i = 0;
            foreach (var child in Root.Children())
            {
                // The header is skipped because EnterHeader animates it. Each other block fades in
                // over 0.24 s, starting 0.05 s after the one before.
                if (child is KkHeader) continue;
                KkMotion.StaggerChildren(child, 0.03f);
                KkMotion.Opacity(child, 0f, 1f, 0.24f, i++ * 0.05f);
            }
        }
    }

    /// <summary>Every frame id as a framed face — dev gallery for eye-checking the frames.</summary>
    public sealed class DevFrameGallery : ShellScreen
    {
        public override void Build()
        {
            Header("profile.frame");
            var ids = new List<string>();
            // Catalog frames are listed by their server ids, followed by a fixed set of ids
            // appended by hand.
            foreach (var f in FramesConfig.Catalog) ids.Add(FrameWire.ServerId(f.Id));
            ids.Add("frame_basic");
            ids.Add("sub_gold");
            ids.Add("sub_emerald");
            ids.Add("sub_royal");
            ids.Add("sub_night");
            for (var i = 0; i < ids.Count; i++)
            {
                // Every cell uses the same avatar texture, so only the frame differs between
                // cells.
                var face = Avatar(AvatarCatalog.Texture("cartoon_01"), 50f);
                var framed = FrameTextures.Framed(ids[i], face, 50f, true);
                // A frame with no result is skipped, but i still advances, so its grid cell stays
                // blank.
                if (framed == null) continue;
                // i / 9 is the grid row and i % 9 the column. For i = 10 that gives row 1 and
                // column 1: x = 44 + 84 + 42 − 37.5 = 132.5 and y = 64 + 98 = 162, which centres
                // the 75-wide frame in its 84-wide cell.
                var col = i / 9; var r = i % 9;
                var x = 44f + r * 84f + 84f / 2f - 75f / 2f;
                KkUi.Place(framed, x, 64f + col * 98f, 75f, 75f);
                Root.Add(framed);
            }
        }
    }
}
