/*
 * Tracks dismissal consent from the fixed set of characters admitted to a quest and supplies
 * boolean rules for optional quest-item discard. The consent object is built once from the
 * participants and is complete when each of them has approved. The static rules decide whether a
 * discard flag is valid, whether loose items are kept, and whether a reset may resume.
 */
using System;
using System.Collections.Generic;

namespace Beyond.Core
{
    /// <summary>
    /// Confirms dismissal for every character admitted to the quest.
    /// </summary>
    public sealed class QuestDiscardConsent
    {
        /// <summary>
        /// Fixed at construction; _approved only ever holds members of this set.
        /// </summary>
        private readonly HashSet<long> _participants =
            new HashSet<long>();
        private readonly HashSet<long> _approved =
            new HashSet<long>();

        /// <summary>
        /// Duplicate ids collapse, but a zero id, more than 64 distinct ids or an empty list
        /// throws.
        /// </summary>
        public QuestDiscardConsent(IEnumerable<long> participants)
        {
            foreach (long participant in participants)
            {
                if (participant == 0)
                    throw new ArgumentException(
                        "A quest participant needs an exact character identity.");
                _participants.Add(participant);
                if (_participants.Count > 64)
                    throw new ArgumentException(
                        "Quest dismissal exceeds its supported party bound.");
            }
            if (_participants.Count == 0)
                throw new ArgumentException(
                    "Quest dismissal needs its original participants.");
        }

        /// <summary>
        /// Remaining never goes negative because Approve records only participants.
        /// </summary>
        public int Remaining => _participants.Count - _approved.Count;

        public bool Complete => Remaining == 0;

        public bool Approved(long character) =>
            _approved.Contains(character);

        public bool Approve(long character)
        {
            // Approving the same participant twice still returns true; a non-participant returns
            // false and is never recorded.
            return _participants.Contains(character) &&
                (_approved.Add(character) || _approved.Contains(character));
        }

        /// <summary>
        /// Compares membership only, so order and duplicates in the argument do not matter.
        /// </summary>
        public bool Matches(IEnumerable<long> participants)
        {
            return _participants.SetEquals(participants);
        }
    }

    /// <summary>
    /// Pure rules around optional quest-item cleanup.
    /// </summary>
    public static class QuestDiscardRules
    {
        /// <summary>
        /// Discard intent is meaningful only while the reset of a
        /// character's quest rows is active.
        /// </summary>
        public static bool ValidRecord(bool quest, bool discard, bool resetting)
        {
            // A record without discard is always valid; discard with quest set but no active reset
            // is rejected.
            return !discard || (quest && resetting);
        }

        public static bool PreserveLooseItems(
            bool quest,
            bool discard,
            bool archiveReplay)
        {
            // A quest keeps its loose items unless discard is set, and an archive replay keeps
            // them even then.
            return quest && (!discard || archiveReplay);
        }

        /// <summary>
        /// Only a quest reset is resumable.
        /// </summary>
        public static bool CanResume(bool quest, bool discard, bool resetting)
        {
            // A reset marked for discard cannot resume.
            return quest && !discard && resetting;
        }
    }
}
