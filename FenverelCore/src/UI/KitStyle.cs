/*
 * Defines the interface's colour palette as static tokens and a font registry indexed by style.
 * Colours are built from packed RGB integers through Hex, while Translucent and Faint reshape
 * alpha so the blended results match the mockup. Fonts must be registered once through Load before
 * Get or Raw return anything but empty entries, since both read arrays that only Load fills.
 */
using Fenverel.Core.App;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
	/// <summary>Colour tokens lifted from the mockup's :root — one place, no literals.</summary>
	public static class KkColors
	{
		// A CSS alpha is a linear opacity; Unity alpha blends in sRGB, so a 55% black
		// pill over gold reads as 80% black and comes out muddy. These convert so the
		// rendered composite matches what the HTML actually draws.
		public static Color Translucent(Color c) => WithAlpha(c, Mathf.Pow(c.a, 1.6f));
		/// <summary>
		/// Raising alpha to the power 1.6 lowers it: 0.5 becomes about 0.33 and 0.14 about 0.043,
		/// which is the alpha GlassStroke actually carries.
		/// </summary>
		public static Color Faint(float a) => new Color(1f, 1f, 1f, Mathf.Pow(a, 1.6f));

		/// <summary>
		/// Unpacks 0xRRGGBB by shifting each byte into the low eight bits and masking, so 0x336699
		/// gives 0.2, 0.4, 0.6. Alpha is used as given, with no Translucent-style conversion.
		/// </summary>
		public static Color Hex(int rgb, float alpha = 1f)
			=> new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, alpha);

		/// <summary>
		/// Declared as an extension so any token can be re-tinted inline, as in
		/// Gold500.WithAlpha(0.5f).
		/// </summary>
		public static Color WithAlpha(this Color c, float a = 1f) => new Color(c.r, c.g, c.b, a);

		// Surfaces
		public static readonly Color BgDeep = Hex(0x12050d);     // --bg-deep
		public static readonly Color BgSurface = Hex(0x1e0a16);  // --bg-surface
		public static readonly Color BgSurface2 = Hex(0x2a0f20); // --bg-surface-2

		// Felt (the casino table)
		public static readonly Color FeltRim = Hex(0x2a0c1c);    // --felt-rim
		public static readonly Color FeltDark = Hex(0x3e1229);   // --felt-dark
		public static readonly Color FeltBase = Hex(0x5e1f40);   // --felt-base
		public static readonly Color FeltLight = Hex(0x7a2a52);  // --felt-light

		// Gold family (--gold-700/500/300)
		public static readonly Color Gold700 = Hex(0xb98f43);
		public static readonly Color Gold500 = Hex(0xe9be6e);
		public static readonly Color Gold300 = Hex(0xf6d79b);

		// Coral / hot
		public static readonly Color Coral = Hex(0xff5e5e);      // --coral
		public static readonly Color CoralLight = Hex(0xff8a80); // --coral-light
		public static readonly Color CoralDark = Hex(0xe8455a);  // --coral-dark
		public static readonly Color CoralTop = Hex(0xff7a6e);   // --coral-top

		// Violet / plum independent accent family
		public static readonly Color Plum = Hex(0x5e1f40);
		public static readonly Color PlumDark = Hex(0x2a0c1c);

		// Text
		public static readonly Color TextPrimary = Color.white;
		public static readonly Color TextSecondary = Hex(0xc9b3c0);
		public static readonly Color TextInverse = Hex(0x1b0b14);

		// Cards
		public static readonly Color SuitBlack = Hex(0x1b0b14);
		public static readonly Color SuitRed = Hex(0xe5383b);
		public static readonly Color CardFace = Hex(0xfffdf9);

		// Voice
		public static readonly Color VoiceSpeaking = Hex(0x4be3a6);

		// Brand
		public static readonly Color StateLocked = Hex(0x9b8cff);

		// State
		public static readonly Color StateInfo = Hex(0x4a9fe0);
		public static readonly Color StateDanger = Hex(0xe0483e);
		public static readonly Color StateWarning = Hex(0xf2a33c);
		public static readonly Color StateSuccess = Hex(0x3fbf7f);

		// Glass — one frosted-panel language for everything floating: modals, callouts,
		// toasts, chat. Fill tokens match the CSS backdrop tints.
		public static readonly Color GlassDark = Hex(0x12050d, 0.55f);
		public static readonly Color GlassStroke = Faint(0.14f);     // 1px lifted edge
		public static readonly Color GlassFillStrong = Faint(0.20f);
		public static readonly Color GlassFill = Faint(0.08f);

		public static readonly Color SeatRingIdle = Faint(0.34f);
	}

	public static class KkFonts
	{
		/// <summary>
		/// Both arrays are indexed by the KkFont value cast to int, one slot per member.
		/// </summary>
		static readonly FontDefinition[] Definitions = new FontDefinition[System.Enum.GetValues(typeof(KkFont)).Length];
		static readonly Font[] Fonts = new Font[Definitions.Length];

		/// <summary>
		/// Must run before any screen calls Get or Raw; until then those return a default
		/// FontDefinition and null.
		/// </summary>
		public static void Load(AppAssets assets)
		{
			Set(KkFont.Body, assets.Font("Vazirmatn-400"));
			Set(KkFont.BodyMedium, assets.Font("Vazirmatn-500"));
			Set(KkFont.BodyBold, assets.Font("Vazirmatn-700"));
			Set(KkFont.BodyHeavy, assets.Font("Vazirmatn-800"));

			Set(KkFont.Title, assets.Font("Zain-Bold"));
			Set(KkFont.TitleHeavy, assets.Font("Zain-ExtraBold"));
			Set(KkFont.TitleBlack, assets.Font("Zain-Black"));

			Set(KkFont.Number, assets.Font("Inter-500"));
			Set(KkFont.NumberBold, assets.Font("Inter-700"));
			Set(KkFont.NumberHeavy, assets.Font("Inter-800"));

			Set(KkFont.Cairo, assets.Font("Cairo-600"));
			Set(KkFont.CairoBold, assets.Font("Cairo-700"));

			Set(KkFont.BodyLight, assets.Font("Vazirmatn-300"));
			Set(KkFont.BodySemiBold, assets.Font("Vazirmatn-600"));
			Set(KkFont.BodyBlack, assets.Font("Vazirmatn-900"));

			Set(KkFont.Mono, assets.Font("JetBrainsMono-400"));
			Set(KkFont.MonoBold, assets.Font("JetBrainsMono-700"));
			Set(KkFont.Amiri, assets.Font("Amiri-400"));
			Set(KkFont.Schluber, assets.Font("Schluber-400"));
			Set(KkFont.Rajdhani, assets.Font("Rajdhani-400"));
			Set(KkFont.RajdhaniMedium, assets.Font("Rajdhani-500"));
			Set(KkFont.RajdhaniSemiBold, assets.Font("Rajdhani-600"));
			Set(KkFont.RajdhaniBold, assets.Font("Rajdhani-700"));
			Set(KkFont.Nunito, assets.Font("Nunito-400"));
			Set(KkFont.NunitoSemi, assets.Font("Nunito-600"));
			Set(KkFont.NunitoBold, assets.Font("Nunito-700"));
			Set(KkFont.NunitoSans, assets.Font("NunitoSans-400"));
			Set(KkFont.Hebrew400, assets.Font("Hebrew-400"));
			Set(KkFont.Hebrew500, assets.Font("Hebrew-500"));
			Set(KkFont.Hebrew700, assets.Font("Hebrew-700"));
			Set(KkFont.Hebrew800, assets.Font("Hebrew-800"));
			Set(KkFont.Hebrew900, assets.Font("Hebrew-900"));
			Set(KkFont.NotoRegular, assets.Font("Noto-400"));
			Set(KkFont.NotoBold, assets.Font("Noto-700"));
			Set(KkFont.NotoExtraBold, assets.Font("Noto-800"));
			Set(KkFont.NotoBlack, assets.Font("Noto-900"));
			Set(KkFont.SC400, assets.Font("SC-400"));
			Set(KkFont.SC500, assets.Font("SC-500"));
			Set(KkFont.SC700, assets.Font("SC-700"));
			Set(KkFont.Exo, assets.Font("Exo-400"));
			Set(KkFont.ExoBold, assets.Font("Exo-700"));
			Set(KkFont.PushPlayLight, assets.Font("PushPlay-300"));
			Set(KkFont.PushPlayRegular, assets.Font("PushPlay-400"));
			Set(KkFont.PushPlayMedium, assets.Font("PushPlay-500"));
			Set(KkFont.PushPlayBold, assets.Font("PushPlay-700"));
			Set(KkFont.MusticaRegular, assets.Font("Mustica-400"));
			Set(KkFont.MusticaSemibold, assets.Font("Mustica-600"));
			Set(KkFont.MusticaBold, assets.Font("Mustica-700"));
			Set(KkFont.MusticaBlack, assets.Font("Mustica-900"));
			Set(KkFont.QuicksandBold, assets.Font("Quicksand-700"));
			Set(KkFont.Kufam, assets.Font("Kufam-400"));
			Set(KkFont.SemiBoldKufam, assets.Font("Kufam-600"));
			Set(KkFont.BoldKufam, assets.Font("Kufam-700"));
			Set(KkFont.Serif, assets.Font("Serif-400"));
			Set(KkFont.SerifBold, assets.Font("Serif-700"));
			Set(KkFont.Serif800, assets.Font("Serif-800"));
			Set(KkFont.SerifBlack, assets.Font("Serif-900"));
			Set(KkFont.Rounded, assets.Font("Rounded-400"));
			Set(KkFont.RoundedBold, assets.Font("Rounded-700"));
			Set(KkFont.Bubble, assets.Font("Bubble-400"));
			Set(KkFont.BubbleBold, assets.Font("Bubble-700"));
			Set(KkFont.Comic, assets.Font("Comic-400"));
			Set(KkFont.Mane, assets.Font("Mane-400"));
			Set(KkFont.Neue, assets.Font("Neue-400"));
			Set(KkFont.Rozha, assets.Font("Rozha-400"));
			Set(KkFont.Fredoka, assets.Font("Fredoka-400"));
			Set(KkFont.Norse, assets.Font("Norse-400"));
			Set(KkFont.UrbanistBlack, assets.Font("Urbanist-900"));
			Set(KkFont.MontBold, assets.Font("Mont-700"));
		}

		static void Set(KkFont font, Font asset)
		{
			Fonts[(int)font] = asset;
			Definitions[(int)font] = FontDefinition.FromFont(asset);
		}

		public static FontDefinition Get(KkFont font) => Definitions[(int)font];
		public static Font Raw(KkFont font) => Fonts[(int)font];
	}
}
