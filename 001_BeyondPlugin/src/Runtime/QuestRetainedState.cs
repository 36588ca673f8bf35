/*
 * Serializable record of one retained quest entry, keyed by quest, slot, run and token, with a
 * hash, a reason and state flags. Copy makes a field-by-field copy, SameIdentity compares only the
 * identity fields, and Valid checks a whole array against the shape rules the code requires.
 */
using System;
using System.Collections.Generic;
using Beyond.Core;
using BepInEx.Configuration;

namespace Beyond.Plugin.Runtime
{
    [Serializable]
    internal sealed class QuestRetainedState
    {
        public int quest;
        public int slot;
        public string run = "";
        public string hash = "";
        public string token = "";
        public string reason = "";
        public bool checking;
        public bool canDismiss;
        public bool dismissed;
        public bool legacy;
        public bool canRecover = true;

        internal QuestRetainedState Copy() => new QuestRetainedState
        {
            quest = quest, slot = slot, run = run, hash = hash, token = token, reason = reason,
            checking = checking, canDismiss = canDismiss, dismissed = dismissed, legacy = legacy,
            canRecover = canRecover
        };

        /// <summary>
        /// Ignores reason, checking, canDismiss, dismissed and canRecover, so two entries match
        /// even when their progress flags differ.
        /// </summary>
        internal bool SameIdentity(QuestRetainedState other) => other != null && quest == other.quest
            && slot == other.slot && run == other.run && hash == other.hash && token == other.token
            && legacy == other.legacy;

        internal static bool Valid(QuestRetainedState[] states)
        {
            // Null and more than two entries fail. An empty array passes, because the loop never
            // runs.
            if (states == null || states.Length > 2) return false;
            var quests = new HashSet<int>();
            var slots = new HashSet<int>();
            var runs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var state in states)
            {
                // A legacy entry needs quest 0 and canRecover false. Any other entry needs a quest
                // that QuestPreviewPlan accepts. Slots run from 0 to 3. Quest uniqueness counts
                // only positive quests, so two legacy entries can share quest 0 if their slot and
                // run differ. Runs are compared without regard to case.
                if (state == null
                    || (state.legacy
                        ? state.quest != 0 || state.canRecover
                        : !QuestPreviewPlan.ValidQuest(state.quest))
                    || state.slot < 0 || state.slot >= 4
                    || state.run == null || !Guid.TryParseExact(state.run, "N", out _)
                    || state.token == null || !Guid.TryParseExact(state.token, "N", out _)
                    || state.hash == null || state.hash.Length != 64 || state.reason == null
                    || state.reason.Length > 512
                    || state.quest > 0 && !quests.Add(state.quest) || !slots.Add(state.slot)
                    || !runs.Add(state.run)
                    || state.canDismiss && (state.checking || state.dismissed)) return false;
                // The hash must be exactly 64 hex digits, in either case.
                foreach (var value in state.hash)
                {
                    if (!(value >= '0' && value <= '9' || value >= 'a' && value <= 'f'
                        || value >= 'A' && value <= 'F')) return false;
                }
            }
            return true;
        }
    }
}
