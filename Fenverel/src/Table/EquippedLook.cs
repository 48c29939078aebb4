/*
 * Saves the player's chosen card back and table background, plus a separate background for the
 * bint table, in PlayerPrefs. Changed fires only after a write that actually alters a stored
 * value. The getters fall back to the default constants when nothing is saved, and both Publish
 * methods turn empty input into those defaults, so an empty argument resets a choice.
 */
namespace Fenverel.Table
{
    using System;
    using UnityEngine;

    public static class EquippedLook
    {
        const string KeyBack = "card.back";
        const string KeyTable = "table.background";
        const string KeyBintTable = "bint.table.background";

        public const string DefaultBack = "classic", DefaultTable = "majlis", RoyalDeck = "deck_malaki", DefaultBintTable = "bint_default";
        public static event Action Changed;

        public static string CardBack
        {
            get { return PlayerPrefs.GetString(KeyBack, DefaultBack); }
        }

        public static string TablePhoto
        {
            get { return PlayerPrefs.GetString(KeyTable, DefaultTable); }
        }

        public static bool RoyalFaces
        {
            // RoyalFaces follows CardBack, so publishing any back other than RoyalDeck turns it
            // off.
            get { return CardBack == RoyalDeck; }
        }

        public static string BintTablePhoto
        {
            get { return PlayerPrefs.GetString(KeyBintTable, DefaultBintTable); }
        }

        public static string BintTableResolved
        {
            get { return BintTablePhoto; }
        }

        public static void PublishBint(string tablePhoto)
        {
            tablePhoto = string.IsNullOrEmpty(tablePhoto) ? DefaultBintTable : tablePhoto;
            // An unchanged value returns early, with no save and no Changed event.
            if (PlayerPrefs.GetString(KeyBintTable, DefaultBintTable) == tablePhoto)
                return;
            PlayerPrefs.SetString(KeyBintTable, tablePhoto);
            PlayerPrefs.Save();
            if (Changed != null)
                Changed();
        }

        public static void Publish(string tablePhoto, string cardBack)
        {
            tablePhoto = string.IsNullOrEmpty(tablePhoto) ? DefaultTable : tablePhoto;
            cardBack = string.IsNullOrEmpty(cardBack) ? DefaultBack : cardBack;
            // The two keys are compared together: if either differs, both are rewritten and
            // Changed fires once.
            if (PlayerPrefs.GetString(KeyTable, DefaultTable) == tablePhoto &&
                PlayerPrefs.GetString(KeyBack, DefaultBack) == cardBack)
                return;
            PlayerPrefs.SetString(KeyTable, tablePhoto);
            PlayerPrefs.SetString(KeyBack, cardBack);
            PlayerPrefs.Save();
            if (Changed != null)
                Changed();
        }
    }
}
