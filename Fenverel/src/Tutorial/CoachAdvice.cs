/*
 * Holds one coach message: its topic, its text, and the table spots and cards to highlight. The
 * given sequences are copied, so later changes to the caller's collections do not reach it.
 */
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
	/// <summary>One thing the coach knows how to say, and where the learner should look when it says it.</summary>
	public sealed class CoachAdvice
	{
		public readonly CoachTopic Topic;
		public readonly TutorialText Text;
		public readonly HashSet<TableSpot> Spots;
		public readonly IReadOnlyList<int> Cards;

		public CoachAdvice(CoachTopic topic, TutorialText text, IEnumerable<TableSpot>? spots = null,
			IEnumerable<int>? cards = null)
		{
			Topic = topic;
			Text = text;
			// Null spots or cards become empty collections, so readers never meet null.
			Spots = spots == null ? new HashSet<TableSpot> { } : new HashSet<TableSpot>(spots);
			Cards = cards == null ? new List<int>() : cards.ToList();
		}
	}
}
