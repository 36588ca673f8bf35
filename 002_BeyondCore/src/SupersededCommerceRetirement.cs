/*
 * Removes up to MaximumPerPass finished commerce records that pass Eligible and that the caller's
 * referenced predicate reports as unused, then calls saveDurably. If that save throws, the removed
 * records go back into their old positions and the exception is rethrown. Eligible first checks
 * the account, a schema in the range 9 to 14 and the character and operation fields. It then
 * requires a source string whose form depends on the operation kind. Records are removed before
 * the save is called, so saveDurably writes the list without them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Beyond.Core {
    /// <summary>Removes confirmed, superseded commerce records of finished runs, restoring them if saving fails.</summary>
    public static class SupersededCommerceRetirement {
        /// <summary>
        /// Caps removals per call and also serves as the starting capacity of the selection list in
        /// Retire.
        /// </summary>
        public const int MaximumPerPass = 4;
        /// <summary>
        /// Every check must pass. The character must be a nonzero integer in canonical text, so
        /// "42" passes while "042" or "+42" fail the round-trip comparison. The operation's
        /// revision must be below account.dismissedBefore, which must be positive and no greater
        /// than account.revision.
        /// </summary>
        static bool Eligible(CommerceOperation operation, string character, long world, int schema, BankAccount account, bool dismissalPending) {
            if (dismissalPending || schema < 9 || schema > 14 || world == 0 || account == null
                || account.character != character || account.dismissedBefore <= 0 || account.revision < account.dismissedBefore
                || account.revision >= long.MaxValue || account.balance < 0 || account.balance > 1000000000
                || !long.TryParse(character, NumberStyles.Integer, CultureInfo.InvariantCulture, out long characterValue)
                || characterValue == 0 || character != characterValue.ToString(CultureInfo.InvariantCulture) || operation == null
                || !operation.Valid || operation.character != character || operation.world != world || !operation.resetSuperseded
                || operation.state != "done" || !operation.confirmed || operation.revision >= account.dismissedBefore
                || operation.run.Length == 0) {
                return false;
            }
            // A purchase's source must equal its own id.
            if (operation.kind == "purchase") {
                return operation.source == operation.id;
            }
            if (operation.kind == "death") {
                return operation.source == operation.run + ":death";
            }
            // A bosskill source must read run:player:userId. With run "r1", the source "r1:7:300"
            // yields player "7" and userId "300" and passes.
            if (operation.kind != "bosskill"
                || !operation.source.StartsWith(operation.run + ":", StringComparison.Ordinal)) {
                return false;
            }
            string boss = operation.source.Substring(operation.run.Length + 1), separator = ":";
            // The first colon splits player from userId. Any further colon stays in userId and
            // fails the uint parse. Index 0 ("r1::3") or a trailing colon ("r1:7:") is rejected.
            int index = boss.IndexOf(separator[0]);
            if (index < 1 || index == boss.Length - 1) {
                return false;
            }
            string player = boss.Substring(0, index), userId = boss.Substring(index + 1);
            // NumberStyles.None rejects signs and whitespace in userId, and the round-trip
            // comparisons reject leading zeros in both parts.
            return long.TryParse(player, NumberStyles.Integer, CultureInfo.InvariantCulture, out long playerValue)
                && playerValue != 0 && uint.TryParse(userId, NumberStyles.None, CultureInfo.InvariantCulture, out uint userValue)
                && userValue != 0 && player == playerValue.ToString(CultureInfo.InvariantCulture)
                && userId == userValue.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>Removes up to four eligible, unreferenced records, restoring them if the durable save fails.</summary>
        public static int Retire(List<CommerceOperation> operations, string character, long world, int schema, BankAccount account,
            bool dismissalPending, Func<CommerceOperation, bool> referenced, Action saveDurably) {
            // All three arguments are required, and the exception carries no parameter name.
            if (operations == null || referenced == null || saveDurably == null) throw new ArgumentNullException();
            // Indices are collected in ascending order because the scan runs forward.
            var selected = new List<(int Index, CommerceOperation Operation)>(MaximumPerPass);
            for (int i = 0; i < operations.Count && selected.Count < MaximumPerPass; i++) {
                var operation = operations[i];
                // referenced is consulted only for records that are already eligible.
                if (Eligible(operation, character, world, schema, account, dismissalPending) && !referenced(operation)) selected.Add((i, operation));
            }
            if (selected.Count == 0) return 0;
            // Removing from the highest index down keeps the lower indices valid. For selected
            // indices 1 and 3, index 3 is removed first, then index 1.
            for (int i = selected.Count - 1; i >= 0; i--) operations.RemoveAt(selected[i].Index);
            try { saveDurably(); }
            catch {
                // Reinserting in ascending order restores the original positions. Inserting at 1
                // first makes index 3 correct again for the second insert.
                foreach (var record in selected) operations.Insert(record.Index, record.Operation);
                throw;
            }
            return selected.Count;
        }
    }
}
