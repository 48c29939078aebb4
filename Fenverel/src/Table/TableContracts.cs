/*
 * Shared types for the Fenverel table: card zones and hand layouts, the remote and online table
 * contracts, overlays that tick with the table, the social surfaces it opens, team layout, mark
 * shapes, meld placement and notice kinds.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// <summary>Where a card sits on the Fenverel table.</summary>
    public enum CardZone { Stock, Discard, Hand, Meld, Opponent }

    /// <summary>How the player's hand is laid out.</summary>
    public enum HandStyle { Straight, Arc, Layers }

    /// <summary>A table whose moves are decided by a server.</summary>
    public interface IRemoteTable
    {
        void Send(Fenverel.Domain.FenverelMove move, Action<string> done);
        /// <summary>
        /// Unlike Bint's ResumeControl, this one reports back through a bool callback.
        /// </summary>
        void ResumeControl(Action<bool> done);
    }

    /// <summary>The table's view of an online match: first state, cast, waiting seats.</summary>
    public interface IOnlineTable : IRemoteTable
    {
        Fenverel.Domain.FenverelState FirstState { get; }
        SeatProfile[] Cast { get; }
        event Action CastChanged;
        void Attach(TableController controller);
        /// <summary>
        /// Each waiting entry is a seat, a user id and a name; WaitingChanged is raised alongside
        /// changes to it.
        /// </summary>
        IReadOnlyList<(int seat, string uid, string name)> Waiting { get; }
        event Action WaitingChanged;
        void LeaveRoom();
        void Close();
    }

    /// <summary>Something drawn over the table that ticks with it.</summary>
    public interface ITableOverlay
    {
        VisualElement Root { get; }
        void Tick(float dt);
        void Dispose();
    }

    /// <summary>The chat, voice, player and report surfaces the table opens.</summary>
    public interface ITableSocial
    {
        void OpenChat();
        void OpenQuick();
        void OpenVoice();
        void OpenPlayer(int seat);
        void OpenReport(int seat);
        void Dispose();
    }

    /// <summary>A table played in teams.</summary>
    public interface ITeamedTable
    {
        Fenverel.Domain.Pairs.TeamLayout Teams { get; }
    }

    public enum MarkShape { Circle, Square, Triangle, Diamond, Plus, Pill }

    /// <summary>One placed run of cards in a meld.</summary>
    public struct MeldPiece
    {
        /// <summary>
        /// A value type, so copying a MeldPiece copies every field, and edits to the copy leave the
        /// original unchanged.
        /// </summary>
        public int Meld;
        public int First;
        public int Count;
        public float Left;
        public float Top;
    }

    public enum TableNoticeKind { Take, Descent, HandDescent, Settle, Remaining, Kasho }
}
