using Fenverel.Shell.Data;

namespace Fenverel.Social.Hub
{
    /// <summary>The four tabs of the social hub (Friends / Chats / Requests / Add),
    /// opened from Home's people pill.</summary>
    public enum HubTab
    {
        /// <summary>الأصحاب.</summary>
        Friends,

        /// <summary>المحادثات: DM threads.</summary>
        Chats,

        /// <summary>الطلبات: incoming requests with accept/decline.</summary>
        Requests,

        /// <summary>إضافة: find a player, send or remove a request.</summary>
        Add,
    }
}
