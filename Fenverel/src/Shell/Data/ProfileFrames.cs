/*
 * Lists the profile frames and card backs the game knows, each with the data needed to draw it.
 * Lookups by id never return null: an unknown or null id falls back to the basic frame or the
 * classic back.
 */
using UnityEngine;

namespace Fenverel.Shell.Data
{
    /// <summary>A profile frame and the ring colours to paint it with – data, so that a new frame is not an edit of the profile.</summary>
    public sealed class ProfileFrame
    {
        public readonly string Id;
        /// <summary>The ring colour in light and in dark mode.</summary>
        public readonly Color Light, Dark;
        /// <summary>Belongs to every profile without anything to buy.</summary>
        public readonly bool Free;
        /// <summary>Only for subscribers.</summary>
        public readonly bool Subscriber;

        public ProfileFrame(string id, Color light, Color dark, bool free = false, bool subscriber = false)
        {
            // Free and Subscriber are separate flags; a frame may have neither, as Hilal does.
            Id = id; Light = light; Dark = dark; Free = free; Subscriber = subscriber;
        }
    }

    public static class ProfileFrames
    {
        /// <summary>
        /// Bits 16–23 are red, 8–15 green, 0–7 blue, each scaled to 0–1; the three-argument Color
        /// leaves alpha at 1.
        /// </summary>
        private static Color Hex(uint rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

        /// <summary>The frame with the given id; an id that is not known here is the basic frame everyone has.</summary>
        public static ProfileFrame ById(string id)
        {
            // The Basic id has no case of its own; it comes back through the fallback.
            if (id == Hilal.Id) return Hilal;
            foreach (var f in SubscriberFrames) if (f.Id == id) return f;
            return Basic;
        }

        public static bool IsSubscriberFrame(string id)
        {
            // Only the frames in SubscriberFrames count; Hilal and Basic return false.
            foreach (var f in SubscriberFrames) if (f.Id == id) return true;
            return false;
        }

        /// <summary>
        /// Static fields initialise in text order, and ById only runs after all of them are set.
        /// </summary>
        public static readonly ProfileFrame Basic = new ProfileFrame("frame_basic", Hex(0xF2F2F2), Hex(0x8E8E9A), free: true);
        public static readonly ProfileFrame Hilal = new ProfileFrame("frame_hilal", Hex(0xE0A36A), Hex(0x8A5A2B));

        /// <summary>Subscriber-only frames.</summary>
        public static readonly ProfileFrame[] SubscriberFrames =
        {
            new ProfileFrame("sub_gold", Hex(0xFFE3A3), Hex(0xB9852F), subscriber: true),
            new ProfileFrame("sub_emerald", Hex(0x7FF0C4), Hex(0x137A56), subscriber: true),
            new ProfileFrame("sub_royal", Hex(0x9FD4FF), Hex(0x1F4E9C), subscriber: true),
            new ProfileFrame("sub_night", Hex(0x6B6F86), Hex(0x14151F), subscriber: true),
        };
    }

    /// <summary>A back of the deck – data, so that another one is a line, not an edit of the store.</summary>
    public sealed class ProfileCardBack
    {
        public readonly string Id;
        /// <summary>The texture name under <c>Resources/</c>.</summary>
        public readonly string Art;
        public readonly bool Free;

        public ProfileCardBack(string id, string art, bool free = false) { Id = id; Art = art; Free = free; }
    }

    public static class ProfileCardBacks
    {
        /// <summary>The back with the given id; anything unknown is the classic one.</summary>
        public static ProfileCardBack ById(string id) => id == Sadu.Id ? Sadu : Classic;

        /// <summary>The default back, free for everyone.</summary>
        public static readonly ProfileCardBack Classic = new ProfileCardBack("cardback_classic", "card_back_classic", true);
        public static readonly ProfileCardBack Sadu = new ProfileCardBack("cardback_sadu", "card_back_sadu");

        /// <summary>In shop order.</summary>
        public static readonly ProfileCardBack[] All = { Classic, Sadu };
    }
}
