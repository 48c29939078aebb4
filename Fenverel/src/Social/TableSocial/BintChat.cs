/*
 * Small rules for table chat: the width of the watcher column by seat count, its fixed position,
 * whether a table has chat at all (only online with a non-empty room id), and which state strings
 * count as dev chat.
 */
using System;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Social.TableSocial
{
    /// <summary>테이블 대화의 규칙들.</summary>
    public static class BintChat
    {
        /// <summary>개발용 방의 식별자.</summary>
        public const string DevRoom = "dev-room";

        /// <summary>관전 칸의 폭 — 5명 이상이면 118, 아니면 0.</summary>
        public static float WatcherWidth(int seats) => seats >= 5 ? 118f : 0f;

        public static readonly Vector2 WatcherAt = new Vector2(44, 84);

        /// <summary>채팅이 열리는 자리가 있는가 — 온라인이 아니면 채팅은 없다.</summary>
        public static bool HasChat(bool online, string roomId)
            => online && !string.IsNullOrEmpty(roomId);

        /// <summary>상태가 "chat" 또는 "watch_"로 시작하는가.</summary>
        public static bool IsDevChat(string state)
            => !string.IsNullOrEmpty(state) && (state.StartsWith("chat", StringComparison.Ordinal) || state.StartsWith("watch_", StringComparison.Ordinal));
    }
}
