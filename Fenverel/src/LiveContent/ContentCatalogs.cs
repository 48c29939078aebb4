/*
 * Pushes the remote emote, quick-phrase and avatar catalogs into their owning types, then builds
 * Arabic and English text tables for emotes and quick phrases and hands them to Loc under the
 * names "emotes" and "quick". Apply always runs the three catalog updates before Texts. Each text
 * is kept only if it is non-blank and differs from the bundled wording, except that English texts
 * are always kept when the app language is not English.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Content;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Shell.Data;
using Fenverel.Social.Emotes;
using Fenverel.Social.TableSocial;

namespace Fenverel.LiveContent
{
    /// <summary>
    /// Applies the remote emote, quick-phrase and avatar catalogs and registers their server wording.
    /// Texts that match the bundled ones are skipped.
    /// </summary>
    public static class ContentCatalogs
    {
        public static void Apply()
        {
            EmoteDef.ApplyRemote(RemoteContent.Catalog("emotes"));
            QuickMessage.ApplyRemote(RemoteContent.Catalog("quickPhrases"));
            AvatarCatalog.ApplyRemote(RemoteContent.Catalog("avatars"));

            Texts();
        }

        /// <summary>
        /// Registers the server's Arabic and English texts for emotes and quick phrases.
        /// Quick phrases get both a spoken text and a label text.
        /// </summary>
        public static void Texts()
        {
            // An exception stops the build where it happens. If emote texts were already
            // registered they stay, and the quick-phrase table is then not replaced.
            try { BuildTexts(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Content] texts: " + e.Message); }
        }

        static void BuildTexts()
        {
            var emotesAr = new Dictionary<string, string>();
            var emotesEn = new Dictionary<string, string>();
            foreach (var m in RemoteContent.Catalog("emotes"))
            {
                // Entries whose id EmoteDef does not resolve are skipped. The registered text
                // comes from the resolved definition's NameAr and NameEn, not from the catalog
                // entry itself.
                var def = EmoteDef.ById(JsonRead.Str(m, "id"));
                if (def == null) continue;
                Put(def.LabelKey, def.NameAr, def.NameEn, emotesAr, emotesEn);
            }
            Loc.SetCatalogTexts("emotes", emotesAr, emotesEn);

            var ar = new Dictionary<string, string>();
            var en = new Dictionary<string, string>();
            foreach (var m in RemoteContent.Catalog("quickPhrases"))
            {
                var qm = QuickMessage.FromWire(JsonRead.Str(m, "id"));
                if (qm == null) continue;
                string textAr = Clean(JsonRead.Str(m, "textAr"));
                string textEn = Clean(JsonRead.Str(m, "textEn"));
                Put(qm.SpokenKey, textAr, textEn, ar, en);

                // The label key gets the same text as the spoken key. It is compared against the
                // bundled wording of the spoken key, not the label key, so both keys are kept or
                // dropped together.
                if (textAr != null && (
                        !Loc.TryBundledArabic(qm.SpokenKey, out string oldAr) || oldAr != textAr))
                    ar[qm.LabelKey] = textAr;
                if (textEn != null && (
                        Loc.Language != AppLanguage.English ||
                        !Loc.TryBundled(qm.SpokenKey, out string oldEn) || oldEn != textEn))
                    en[qm.LabelKey] = textEn;
            }
            Loc.SetCatalogTexts("quick", ar, en);
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null so it is never registered. For example, "
        /// hi " becomes "hi".
        /// </summary>
        static string Clean(string s)
        { return string.IsNullOrWhiteSpace(s) ? null : s.Trim(); }

        static void Put(string key, string textAr, string textEn, Dictionary<string, string> ar, Dictionary<string, string> en)
        {
            textAr = Clean(textAr);
            textEn = Clean(textEn);
            // If the key's bundled Arabic is "x" and the server sends " x ", the cleaned text
            // matches and is skipped. A server "y" is stored.
            if (textAr != null && (!Loc.TryBundledArabic(key, out string oldAr) || oldAr != textAr))
                ar[key] = textAr;
            if (textEn != null && (Loc.Language != AppLanguage.English ||
                                   !Loc.TryBundled(key, out string oldEn) || oldEn != textEn))
                en[key] = textEn;
        }
    }
}
