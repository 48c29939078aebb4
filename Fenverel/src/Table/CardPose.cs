/*
 * Holds the target state that a tile's animation moves toward: position, angle, scale, face,
 * visibility, selection and grouping flags, draw order, zone, meld and an optional spawn point. A
 * pose is a mutable class, so CopyFrom is how a snapshot is taken. Any field added here must also
 * be copied there.
 */
using UnityEngine;

namespace Fenverel.Table
{
    /// <summary>Animation target for one card: where it should be, what it shows, how it's lit.</summary>
    public sealed class CardPose
    {
        /// <summary>
        /// A new pose starts with Scale 1, GroupColor and MeldId at -1, and the Opponent zone.
        /// </summary>
        public float X, Y, Angle, Scale = 1f;
        public bool FaceUp, Visible, Selected;
        public bool Grouped;
        public int GroupColor = -1;
        public bool Glow;
        public bool Addable;
        public int Priority;                        // higher draws on top
        public CardZone Zone = CardZone.Opponent;
        public int MeldId = -1;
        public bool HasSpawn;
        public Vector2 SpawnFrom;

        /// <summary>Copies every field of another pose into this one.</summary>
        public void CopyFrom(CardPose o)
        {
            X = o.X; Y = o.Y; Angle = o.Angle; Scale = o.Scale; FaceUp = o.FaceUp;
            Visible = o.Visible; Selected = o.Selected; Grouped = o.Grouped;
            GroupColor = o.GroupColor; Glow = o.Glow; Addable = o.Addable;
            Priority = o.Priority; Zone = o.Zone; MeldId = o.MeldId;
            HasSpawn = o.HasSpawn; SpawnFrom = o.SpawnFrom;
        }
    }
}
