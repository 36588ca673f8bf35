/*
 * Decides on the server whether a claimed single-item pickup is consistent with three chest states
 * and the player's bag before and after. Proves runs the cheap bag checks first, then compares
 * whole serialized states, then compares the chest's batches row by row as JSON strings. A
 * withdrawal is accepted either as one batch whose count dropped by one or as exactly one removed
 * single-item batch. Any exception during the checks yields false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Beyond.Plugin.Integration {
    /// <summary>
    /// Server-side proof for a native player pickup. The bag before and after
    /// must match except for one appended item, and the private chest rows
    /// must differ from the earlier state only by that one withdrawn item.
    /// </summary>
    internal static class PrivateRunicWithdrawalProof {
        internal const string Resolution = "native-pickup-withdrawal-v1";
        private const int MaximumBagItems = 4096;

        internal static bool Proves(
            PrivateRunicChestState before,
            PrivateRunicChestState after,
            PrivateRunicChestState current,
            string batchPayload,
            IReadOnlyList<string> beforeBag,
            IReadOnlyList<string> afterBag,
            string normalizedReceived) {
            try {
                // The received string must be exactly "1|" plus the batch payload, and the
                // appended bag item must also start with "1|".
                if (before == null || after == null || current == null
                    || string.IsNullOrEmpty(batchPayload)
                    || !BoundedBag(beforeBag)
                    || !BoundedBag(afterBag)
                    || afterBag.Count != beforeBag.Count + 1
                    || normalizedReceived != "1|" + batchPayload
                    || !afterBag[afterBag.Count - 1].StartsWith(
                        "1|", StringComparison.Ordinal)) {
                    return false;
                }
                // Every earlier bag item must be unchanged and in the same order, so the appended
                // entry is the only difference.
                for (int i = 0; i < beforeBag.Count; ++i) {
                    if (!string.Equals(
                        beforeBag[i], afterBag[i], StringComparison.Ordinal)) {
                        return false;
                    }
                }

                // current with after's revision and receipts must serialize exactly like after, so
                // after differs from current only in those two fields.
                string serialized = after.Write();
                PrivateRunicChestState moved = current.Copy();
                moved.revision = after.revision;
                moved.receipts = new Dictionary<string, string>(
                    after.receipts, StringComparer.Ordinal);
                if (moved.Write() != serialized) {
                    return false;
                }
                // before with after's batches must serialize exactly like after, so before and
                // after differ only in their batches.
                PrivateRunicChestState normalized = before.Copy();
                normalized.batches = after.Copy().batches;
                if (normalized.Write() != serialized) {
                    return false;
                }

                string[] before_rows = new string[before.batches.Count];
                string[] after_rows = new string[after.batches.Count];
                for (int i = 0; i < before_rows.Length; ++i) {
                    before_rows[i] = Row(before.batches[i]);
                }
                for (int i = 0; i < after_rows.Length; ++i) {
                    after_rows[i] = Row(after.batches[i]);
                }
                // With equal row counts, exactly one row may differ. That row must be a matching
                // batch with a count above 1, and its decremented copy must equal the new row.
                if (before_rows.Length == after_rows.Length) {
                    int reduced = -1;
                    for (int i = 0; i < before_rows.Length; ++i) {
                        if (before_rows[i] == after_rows[i]) {
                            continue;
                        }
                        if (reduced >= 0) {
                            return false;
                        }
                        reduced = i;
                    }
                    if (reduced < 0
                        || !Candidate(before.batches[reduced], batchPayload)
                        || before.batches[reduced].count <= 1) {
                        return false;
                    }
                    PrivateRunicChestState.Batch expected =
                        before.Copy().batches[reduced];
                    // count is above 1 here; an overflow would throw into the catch and return
                    // false.
                    expected.count = checked(expected.count - 1);
                    return Row(expected) == after_rows[reduced];
                }

                // Otherwise exactly one row must be gone. prefix[i] means all rows before i are
                // unchanged, and suffix[i] means all rows after i shifted down by one. For
                // example, before [A,B,C] and after [A,C] give prefix [T,T,F] and suffix [F,T,T],
                // so only i = 1 can witness.
                if (before_rows.Length != after_rows.Length + 1) {
                    return false;
                }
                bool[] prefix = new bool[before_rows.Length];
                bool[] suffix = new bool[before_rows.Length];
                prefix[0] = true;
                suffix[before_rows.Length - 1] = true;
                for (int i = 1; i < before_rows.Length; ++i) {
                    prefix[i] = prefix[i - 1]
                        && before_rows[i - 1] == after_rows[i - 1];
                }
                for (int i = before_rows.Length - 2; i >= 0; --i) {
                    suffix[i] = suffix[i + 1]
                        && before_rows[i + 1] == after_rows[i];
                }
                // Exactly one witness is required; before [A,A] with after [A] yields two
                // witnesses and is rejected.
                int witnesses = 0;
                for (int i = 0; i < before_rows.Length; ++i) {
                    if (prefix[i] && suffix[i]
                        && before.batches[i].count == 1
                        && Candidate(before.batches[i], batchPayload)) {
                        ++witnesses;
                    }
                }
                return witnesses == 1;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// A batch matches when its item equals the payload exactly and its extra is null or empty.
        /// </summary>
        private static bool Candidate(
            PrivateRunicChestState.Batch batch,
            string payload) {
            return batch.item == payload && !(batch.extra?.Count > 0);
        }

        /// <summary>
        /// Compact JSON of a batch, used as an exact string key for row comparisons.
        /// </summary>
        private static string Row(PrivateRunicChestState.Batch batch) {
            return Newtonsoft.Json.JsonConvert.SerializeObject(
                batch, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Rejects unbounded or noncanonical native bags before proof work.
        /// Every item must carry a canonical nonzero slot prefix.
        /// </summary>
        private static bool BoundedBag(IReadOnlyList<string> bag) {
            // Besides the item count cap, each item has a length limit, and the summed lengths of
            // all items are capped.
            if (bag == null || bag.Count > MaximumBagItems) {
                return false;
            }
            long encodedBytes = 0;
            foreach (string item in bag) {
                if (item == null
                    || item.Length > 349_534) {
                    return false;
                }
                // The text before the first '|' must be one to five digits that parse as a ushort
                // from 1 to 65535 and print back identically, which rejects leading zeros, signs
                // and spaces. Something must follow the separator.
                int separator = item.IndexOf('|');
                if (separator < 1 || separator > 5
                    || separator == item.Length - 1
                    || !ushort.TryParse(
                        item.Substring(0, separator), NumberStyles.None,
                        CultureInfo.InvariantCulture, out ushort slot)
                    || slot == 0
                    || slot.ToString(CultureInfo.InvariantCulture)
                        != item.Substring(0, separator)) {
                    return false;
                }
                encodedBytes += item.Length;
                if (encodedBytes > 2_097_152) {
                    return false;
                }
            }
            return true;
        }
    }
}
