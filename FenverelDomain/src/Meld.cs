/*
 * Two immutable value types for melds. Meld is a group on the table with an id and an owner;
 * MeldShape is a validated kind with its cards in the order MeldRules.Classify produces. Both
 * compute their value through MeldRules.Value and compare on all their fields, with cards compared
 * through Lists.Eq.
 */
namespace Fenverel.Domain
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A group that has already been accepted on the table.
    /// </summary>
    public sealed class Meld : IEquatable<Meld>
    {
        public Meld(int id, MeldKind kind, IReadOnlyList<int> cards, int owner)
        {
            this.Id = id;
            this.Kind = kind;
            // Stored as given; WithCards changes the cards while keeping the same id, kind and
            // owner.
            this.Cards = cards;
            this.Owner = owner;
        }

        public int Id { get; }

        public MeldKind Kind { get; }

        public IReadOnlyList<int> Cards { get; }

        public int Owner { get; }

        /// <summary>
        /// Recomputed from the current cards on every read.
        /// </summary>
        public int Value => MeldRules.Value(this.Kind, this.Cards);

        public Meld WithCards(IReadOnlyList<int> next)
        {
            return new Meld(this.Id, this.Kind, next, this.Owner);
        }

        public bool Equals(Meld other)
        {
            return other != null
                && this.Id == other.Id
                && this.Kind == other.Kind
                && this.Owner == other.Owner
                && Lists.Eq(this.Cards, other.Cards);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as Meld);
        }

        public override int GetHashCode()
        {
            // Combines the same fields that Equals checks, so equal melds hash alike.
            return (((this.Id * 31) + (int)this.Kind) * 31) + this.Owner + Lists.Hash(this.Cards);
        }

        public override string ToString()
        {
            return "Meld(" + this.Id + ", " + this.Kind + ", " + Lists.Show(this.Cards) + ", "
                + this.Owner + ")";
        }
    }

    public sealed class MeldShape : IEquatable<MeldShape>
    {
        public MeldShape(MeldKind kind, IReadOnlyList<int> cards)
        {
            this.Kind = kind;
            this.Cards = cards;
        }

        public MeldKind Kind { get; }

        public IReadOnlyList<int> Cards { get; }

        /// <summary>
        /// For shapes from Classify the cards are already sorted, which Value relies on when it
        /// looks for a rank-1 card at the front of a run.
        /// </summary>
        public int Value => MeldRules.Value(this.Kind, this.Cards);

        public bool Equals(MeldShape other)
        {
            return other != null && this.Kind == other.Kind && Lists.Eq(this.Cards, other.Cards);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as MeldShape);
        }

        public override int GetHashCode()
        {
            return (int)this.Kind * 31 + Lists.Hash(this.Cards);
        }
    }
}
