/*
 * Builds a staged direct-message thread between the local sender "me" and one peer, paired with a
 * sample room, so hub screens can be previewed without live data. Sample fills the list through a
 * local helper that shares a clock and a counter with it, so messages come out in time order with
 * ids m0 to m6.
 */
namespace Fenverel.Social.Hub {
   using System; using System.Collections.Generic; using System.Globalization;
   using Fenverel.Core.Audio;
   using Fenverel.Core.Loc;
   using Fenverel.Core.UI;
   using Fenverel.Social.Hub;
   using Fenverel.Social;
   using Fenverel.Online;
   using UnityEngine; using UnityEngine.UIElements;

   /// <summary>Staged DM thread for the design/host pass.</summary>
   public sealed class DmFixture {
      public static DmFixture Sample(string peerId, string name, string avatar) {
         var f = new DmFixture {
            Room = HubFixture.SampleRoom(),
         };
         // The first two messages sit a day and two hours back. t is then reset to fourteen
         // minutes ago, and each call adds its offset before stamping, so the last five land 14,
         // 12, 11, 7 and 5 minutes ago.
         var t = DateTime.Now.AddDays(-1).AddHours(-2);
         int n = 0;
         Add(peerId, Loc.Tr("social.chat.welcome"), 0);
         Add("me", Loc.Tr("friends_hub.quick.later"), 3);
         t = DateTime.Now.AddMinutes(-14);
         Add(peerId, Loc.Tr("friends_hub.quick.play"), 0);
         Add("me", Loc.Tr("friends_hub.quick.minute"), 2);
         Add("me", Loc.Tr("friends_hub.quick.invite"), 1);
         Add(peerId, Loc.Tr("friends_hub.quick.kafu"), 4);
         Add("me", Loc.Tr("friends_hub.quick.now"), 2, read: false);
         return f;

         // A read message gets a ReadAt one minute after its CreatedAt. The final message from me
         // is left with a null ReadAt, so it shows as unread.
         void Add(string from, string text, int minutes, bool read = true) {
            t = t.AddMinutes(minutes);
            f.Messages.Add(new DirectMessage {
               Id = "m" + n++,
               SenderId = from,
               RecipientId = from == "me" ? peerId : "me",
               Text = text,
               CreatedAt = t,
               ReadAt = read ? t.AddMinutes(1) : (DateTime?)null,
            });
         }
      }

      public string Me = "me";
      public bool Friend = true;
      public HubRoom Room;
      public readonly List<DirectMessage> Messages = new List<DirectMessage>();
   }
}
