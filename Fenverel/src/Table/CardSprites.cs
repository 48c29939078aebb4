/*
 * Cuts card-face and card-back sprites out of atlas textures fetched through AppAssets and builds
 * a few helper images pixel by pixel, caching everything in static fields. Load must run first: it
 * stores the asset registry, allocates the face arrays only when the remote content version
 * changed, then calls ApplyLook. ApplyLook recuts the faces only when the content or the face set
 * changed, and rebuilds the back whenever the equipped back differs. Any missing texture becomes
 * one shared placeholder sprite instead of null. Gradient, Tray, Mark and White need no Load;
 * Tray, Mark and White are drawn once from signed distances or flat fills and then reused.
 */
using System;
using Fenverel.Core.App;
using Fenverel.Core.Content;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Table
{
	/// <summary>
	/// Card sprites cut from the remote card atlases: 52 faces, 52 meld faces and the equipped
	/// back, plus the table's effect sprites and a few textures generated at runtime. A missing
	/// atlas yields a uniform placeholder instead of an error.
	/// </summary>
	public static class CardSprites
	{
		/// <summary>Size in pixels of one face cell on a card atlas.</summary>
		public const int CellW = 308, CellH = 399;
		public const float Density = 3.5f; // pixels per unit for every sprite cut here
		/// <summary>
		/// Mark's sprites come out this many units wide because Mark paints 64 px at 64/13 pixels
		/// per unit.
		/// </summary>
		public const float MarkSize = 13f;

		/// <summary>
		/// Atlas cells per row; 26 faces fill four full rows and the first two cells of a fifth.
		/// </summary>
		const int Cols = 6;
		static AppAssets _assets;
		static Sprite _placeholder;
		/// <summary>
		/// Remote content version the faces were cut from; a check on Loaded alone would keep
		/// the old faces after the content changed.
		/// </summary>
		static int _contentVersion = -1;

		public static Sprite[] Faces { get; private set; }
		/// <summary>
		/// The same 52 faces cut from the meld atlases.
		/// </summary>
		public static Sprite[] MeldFaces { get; private set; }
		public static Sprite Back { get; private set; }
		public static Sprite Halo { get; private set; }
		public static Sprite Ring { get; private set; }
		public static Sprite Shadow { get; private set; }
		public static Sprite Slot { get; private set; }
		public static Sprite Tab { get; private set; }
		public static Sprite Add { get; private set; }

		public static Texture2D SparkTexture { get; private set; }
		public static Texture2D StarTexture { get; private set; }

		/// <summary>
		/// True once Load has allocated the arrays, even when every slot holds the placeholder.
		/// </summary>
		public static bool Loaded => Faces != null;

		/// <summary>
		/// Ids wrap every 52, so id 53 shows the same face as id 1.
		/// </summary>
		public static Sprite Face(int id) => Faces[id % 52];
		public static Sprite MeldFace(int id) => MeldFaces[id % 52];

		/// <summary>
		/// Id of the back currently cut; ApplyLook recuts it when the equipped back differs.
		/// </summary>
		public static string BackId { get; private set; }
		public static bool Royal { get; private set; }

		public static void Load(AppAssets assets)
		{
			_assets = assets;
			// Same content already cut: only the look can differ, so ApplyLook is enough and the
			// effect sprites are kept.
			if (Loaded && _contentVersion == RemoteAssets.Version) { ApplyLook(); return; }
			_contentVersion = RemoteAssets.Version;
			// A null BackId makes ApplyLook cut every face into the fresh arrays.
			BackId = null;
			Faces = new Sprite[52];
			MeldFaces = new Sprite[52];
			ApplyLook();

			// The effect sprites do not depend on the look, so only a content change rebuilds
			// them.
			Halo = Whole(assets.Texture("fx_halo"), "fx-halo");
			Ring = Whole(assets.Texture("fx_ring"), "fx-ring");
			Shadow = Whole(assets.Texture("fx_shadow"), "fx-shadow");
			// The slot well is bundled whole with a 76 px nine-slice border.
			Slot = Whole(assets.Texture("fx_slot"), "fx-slot", 76f);
			Tab = Whole(assets.Texture("fx_tab"), "fx-tab");
			Add = Whole(assets.Texture("fx_add"), "fx-add");
			SparkTexture = assets.Texture("fx_spark");
			StarTexture = assets.Texture("fx_star");
		}

		/// <summary>
		/// Cuts the faces and the back for the equipped look, the royal faces when chosen and
		/// available, otherwise the classic ones.
		/// </summary>
		public static void ApplyLook()
		{
			// Before Load, or against a registry whose faces never fetched.
			if (_assets == null || Faces == null) return;
			var back = EquippedLook.CardBack;
			// Royal faces only when their atlas is present.
			bool royal = EquippedLook.RoyalFaces
				&& _assets.Texture("cards_royal_faces_0") != null;
			// Same back, same face set and a back already built: every sprite stays as cut.
			if (back == BackId && royal == Royal && Back != null) return;
			// The faces are recut only after a content reload or when the face set changed.
			if (BackId == null || royal != Royal)
			{
				// Faces 0..25 come from the _0 atlas and 26..51 from the _1 atlas of the chosen
				// set.
				var p = royal ? "cards_royal_" : "cards_";
				Cut(_assets.Texture(p + "faces_0"), Faces, 0);
				Cut(_assets.Texture(p + "faces_1"), Faces, 26);
				Cut(_assets.Texture(p + "meld_0"), MeldFaces, 0);
				Cut(_assets.Texture(p + "meld_1"), MeldFaces, 26);
			}
			// The equipped back's art, by id ("card_back_" + id); when absent, the classic back.
			var tex = _assets.Texture("card_back_" + back);
			// BackId records the back actually shown, so it can differ from EquippedLook.CardBack;
			// if the classic art is missing too, Whole returns the placeholder.
			if (tex == null) { back = "classic"; tex = _assets.Texture("card_back_classic"); }
			Back = Whole(tex, "card-back");
			BackId = back;
			Royal = royal;
		}

		/// <summary>
		/// Cuts 26 faces from one atlas into consecutive slots starting at first, with
		/// placeholders where the atlas is missing.
		/// </summary>
		static void Cut(Texture2D atlas, Sprite[] into, int first)
		{
			for (int i = 0; i < 26; i++) // Cols cells per row, filled from the top row down
			{
				if (atlas == null) { into[first + i] = Placeholder(); continue; }
				int col = i % Cols, row = i / Cols;
				// Texture rows start at the bottom, so row 0 is the top strip: for i = 8, col 2
				// and row 1 give a rect at x 616, y height − 798.
				var rect = new Rect(col * CellW, atlas.height - (row + 1) * CellH, CellW, CellH);
				// At 3.5 pixels per unit a 308 × 399 cell becomes 88 × 114 units.
				var s = Sprite.Create(atlas, rect, new Vector2(0.5f, 0.5f), Density, 0,
					SpriteMeshType.FullRect);
				s.name = "card-" + (first + i);
				into[first + i] = s;
			}
		}

		/// <summary>The whole of a texture as a sprite, pivoted at its center, with an equal
		/// nine-slice border on every side (0 for textures without one).</summary>
		static Sprite Whole(Texture2D tex, string name, float border = 0f)
		{
			// A missing texture yields the placeholder, which has no nine-slice border even for
			// Slot.
			if (tex == null) return Placeholder();
			var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
				new Vector2(0.5f, 0.5f), Density, 0, SpriteMeshType.FullRect,
				new Vector4(border, border, border, border));
			s.name = name;
			return s;
		}

		/// <summary>A shared off-white card for slots whose art is missing: visible and square,
		/// not a crash.</summary>
		static Sprite Placeholder()
		{
			// Built on first need and shared by every missing face, back and effect sprite.
			if (_placeholder != null) return _placeholder;
			var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "card-missing" };
			var px = new Color32[16];
			for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 253, 249, 255);
			t.SetPixels32(px);
			t.Apply();
			// 4 px at 1/16 pixels per unit makes a 64-unit square.
			_placeholder = Sprite.Create(t, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 1f / 16f);
			return _placeholder;
		}

		/// <summary>
		/// A 1×N vertical gradient baked at runtime: stops[0] at the top, the last stop at the
		/// bottom, each placed at its position 0..1 in at. Bilinear filtering hides the bands.
		/// </summary>
		public static Texture2D Gradient(Color[] stops, float[] at, int height = 64)
		{
			var t = new Texture2D(1, height, TextureFormat.RGBA32, false)
			{ wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "kk-gradient" };
			var px = new Color[height];
			for (int y = 0; y < height; y++)
			{
				// Row y = 63 of 64 gives p = 1 − 63.5/64 ≈ 0.008, the top end near at[0].
				float p = 1f - (y + 0.5f) / height; // 1 at the bottom row → 0 at the top
				// The last stop is kept when p lies beyond every entry of at.
				var c = stops[stops.Length - 1];
				// The first i with p ≤ at[i] picks the segment: with at {0, 0.5, 1} and p 0.25, i
				// = 1 and f = 0.5, halfway between stops 0 and 1.
				for (int i = 1; i < at.Length; i++)
					if (p <= at[i])
					{
						float f = Mathf.InverseLerp(at[i - 1], at[i], p);
						c = Color.Lerp(stops[i - 1], stops[i], f);
						break;
					}
				px[y] = c;
			}
			t.SetPixels(px);
			// The CPU copy is released, so these pixels cannot be read or rewritten afterwards.
			t.Apply(false, makeNoLongerReadable: true);
			return t;
		}

		static Sprite _tray;
		/// <summary>
		/// A white rounded rect on a 64 px texture with a 16 px corner radius, nine-sliced at
		/// 20 px and drawn at 3.2 pixels per unit.
		/// </summary>
		public static Sprite Tray
		{
			get
			{
				if (_tray != null) return _tray;
				var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
				{ name = "kk-tray", wrapMode = TextureWrapMode.Clamp,
				  filterMode = FilterMode.Bilinear };
				var px = new Color32[64 * 64];
				for (int y = 0; y < 64; y++)
					for (int x = 0; x < 64; x++)
					{
						// Distance beyond a 32 px central square; with the 16 px radius the shape
						// spans the whole texture: pixel (0, 32) gives d = −0.5 and full alpha,
						// corner pixel (0, 0) gives d ≈ 5.9 and zero alpha.
						float dx = Mathf.Max(Mathf.Abs(x + 0.5f - 32f) - 16f, 0f);
						float dy = Mathf.Max(Mathf.Abs(y + 0.5f - 32f) - 16f, 0f);
						float d = Mathf.Sqrt(dx * dx + dy * dy) - 16f; // signed, 16 px radius
						// Half-pixel antialiased edge.
						float a = Mathf.Clamp01(0.5f - d);
						px[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
					}
				t.SetPixels32(px);
				t.Apply(false, makeNoLongerReadable: true);
				// The 20 px slice border covers the 16 px corner so stretching never bends the
				// curve.
				_tray = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 3.2f,
					0, SpriteMeshType.FullRect, new Vector4(20f, 20f, 20f, 20f));
				_tray.name = "meld-tray";
				return _tray;
			}
		}

		static Sprite[] _marks;

		/// <summary>
		/// A glyph for the given shape, dark with a white edging, drawn once per shape on a
		/// 64 px texture and cached; the sprite is MarkSize units wide.
		/// </summary>
		public static Sprite Mark(MarkShape shape)
		{
			// One slot per enum value, indexed by its integer.
			_marks ??= new Sprite[6];
			int i = (int)shape;
			if (_marks[i] != null) return _marks[i];
			var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
			{ name = "kk-mark-" + shape, wrapMode = TextureWrapMode.Clamp,
			  filterMode = FilterMode.Bilinear };
			var px = new Color32[64 * 64];
			var p = new Color(0.07f, 0.03f, 0.05f, 1);
			for (int y = 0; y < 64; y++)
				for (int x = 0; x < 64; x++)
				{
					// Pixel center relative to the texture center: dist < 0 inside the glyph.
					var d = new Vector2(x + 0.5f - 32f, y + 0.5f - 32f);
					// A 30 px reach leaves a 2 px margin inside the 32 px half-width.
					float dist = Distance(shape, d, 30f);
					float m = Mathf.Clamp01(0.5f - dist);        // 1 px antialias
					// Deeper than about 7 px inside the edge band is 1: dist −10 gives white,
					// while dist −2 gives band 0 and colour p.
					float band = Mathf.Clamp01(0.5f - (dist + 7f)); // 7 px edging
					var c = Color.Lerp(p, Color.white, band);
					// Alpha comes from m alone, so pixels outside the glyph are transparent
					// whatever their colour.
					px[y * 64 + x] = (Color32)new Color(c.r, c.g, c.b, m);
				}
			t.SetPixels32(px);
			t.Apply(false, makeNoLongerReadable: true);
			// 64 px painted to a 13 unit quad.
			var s = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f),
				64 / 13f, 0, SpriteMeshType.FullRect);
			s.name = "mark-" + shape;
			_marks[i] = s;
			return s;
		}

		static float Distance(MarkShape shape, Vector2 p, float r)
		{
			switch (shape)
			{
				case MarkShape.Square:
					return Box(p, new Vector2(r * 0.86f, r * 0.86f), r * 0.18f);
				case MarkShape.Diamond:
					// The sum of absolute coordinates is scaled by about 1/√2 so the value tracks
					// true distance across the diagonal edges.
					return (Mathf.Abs(p.x) + Mathf.Abs(p.y) - r) * 0.7071f;
				case MarkShape.Plus:
					// The minimum of the two bars is their union, a cross.
					return Mathf.Min(Box(p, new Vector2(r, r * 0.36f), r * 0.12f),
						Box(p, new Vector2(r * 0.36f, r), r * 0.12f));
				case MarkShape.Pill:
					// A rounding equal to the half height turns both ends into semicircles.
					return Box(p, new Vector2(r, r * 0.5f), r * 0.5f);
				case MarkShape.Triangle:
					// Apex up.
					float w = r * 0.98f, h = r * 0.66f, gh = r * 0.98f;
					// Mirroring x lets one side edge, running from base corner (gh, −h) to apex
					// (0, w), serve both sides; the maximum with −p.y − h intersects it with the
					// base line.
					var a = new Vector2(Mathf.Abs(p.x), p.y);
					return Mathf.Max(Vector2.Dot(new Vector2(w + h, gh).normalized,
						a - new Vector2(gh, -h)), -p.y - h);
				default: // a disc
					// Any other shape value draws a disc of radius 0.92 r.
					return p.magnitude - r * 0.92f;
			}
		}

		/// <summary>A rounded box's signed distance.</summary>
		static float Box(Vector2 p, Vector2 half, float round)
		{
			// The box is shrunk by the rounding, measured, and the rounding subtracted again,
			// which rounds the corners.
			var d = new Vector2(Mathf.Abs(p.x) - half.x + round, Mathf.Abs(p.y) - half.y + round);
			// The first term measures outside the shrunk box, the second is negative only inside
			// it.
			return new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude
				+ Mathf.Min(Mathf.Max(d.x, d.y), 0) - round;
		}

		/// <summary>
		/// A plain white 4 px texture, shared.
		/// </summary>
		static Texture2D _white;
		public static Texture2D White
		{
			get
			{
				if (_white != null) return _white;
				// No wrap mode is set here, unlike the gradient and tray.
				_white = new Texture2D(4, 4, TextureFormat.RGBA32, false)
				{ name = "kk-white", filterMode = FilterMode.Bilinear };
				var px = new Color32[16];
				for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
				_white.SetPixels32(px);
				_white.Apply(false, true);
				return _white;
			}
		}
	}
}
