/*
 * Keeps an immutable prophecy ledger: Favor earned from XP, four reward slots with chosen lenses,
 * per-slot recipe banks that fill into charges, per-stream sequence watermarks, and frozen reward
 * packets awaiting claim. Every change builds a new instance through Next, which bumps Revision
 * and reruns the full schema-4 Restore and Validate path, so an operation that would break a rule
 * throws and the caller still holds the previous object. ApplyEvent is the main path: it turns an
 * event's XP into Favor, feeds recipe progress, and, when a slot's eligibility counter fills, asks
 * a caller callback for payloads to freeze into a pending packet. Older saved schemas are checked
 * under their own rules, then migrated by keeping Favor, lifetime Favor, the XP remainder and
 * stream watermarks while clearing selections, recipes and pending packets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Beyond.Core
{
    /// <summary>
    /// Instances are never changed after construction: every property is get-only and each
    /// collection is copied into a read-only list, so each operation returns either this or a new
    /// object.
    /// </summary>
    public sealed class ProphecyProgress
    {
        /// <summary>
        /// XP converts to Favor with its leftover kept in hundredths of a unit. Recipe progress
        /// multiplies that same XP-derived quantity by a percent rate, so its leftover is kept in
        /// ten-thousandths: one hundredth for the Favor step times one hundredth for the percent.
        /// </summary>
        public const int Schema = 4, LegacySchema = 1, PreviousSchema = 2, QualitySchema = 3, XpRemainderDenominator = 100, RecipeRemainderDenominator = 10_000;
        /// <summary>
        /// Each catalogue string pairs with the schema constant of the same rank, and Restore
        /// accepts a schema only together with its matching catalogue.
        /// </summary>
        public const string Catalogue = "beyond-prophecies-4", LegacyCatalogue = "beyond-prophecies-1", PreviousCatalogue = "beyond-prophecies-2", QualityCatalogue = "beyond-prophecies-3";
        /// <summary>
        /// Each transition through Next adds exactly one, using checked arithmetic; Restore rejects
        /// values from long.MaxValue - 1 upward.
        /// </summary>
        public long Revision { get; }
        /// <summary>
        /// Spendable Favor, capped at 9_000_000_000_000_000 by ApplyEvent and Restore. Catalogue
        /// thresholds are multiplied by 10_000 before being compared with Favor values.
        /// </summary>
        public long FavorUnits { get; }
        /// <summary>
        /// Among the transitions, only ApplyEvent raises this and WithReset zeroes it. It drives
        /// slot unlocks and automatic lens unlocks, and Restore requires it to be no less than
        /// FavorUnits.
        /// </summary>
        public long LifetimeFavorUnits { get; }
        /// <summary>
        /// XP numerator left below XpRemainderDenominator, carried into the next ApplyEvent so
        /// fractional Favor accumulates.
        /// </summary>
        public int XpRemainder { get; }
        /// <summary>
        /// Validate requires exactly four selections; an empty RewardId is legal only with the
        /// "clear" lens.
        /// </summary>
        public IReadOnlyList<ProphecySelection> Slots { get; }
        /// <summary>
        /// Lens ids that Select accepts; Validate requires "clear" to be present and ids to be
        /// distinct.
        /// </summary>
        public IReadOnlyList<string> Unlocks { get; }
        /// <summary>
        /// One bank per slot, reward and lens combination, keyed by ProphecyCatalogue.RecipeId.
        /// Banks stay when a slot switches selection, so their charges resume if the same
        /// combination is picked again.
        /// </summary>
        public IReadOnlyList<ProphecyRecipe> Recipes { get; }
        /// <summary>
        /// Highest processed sequence per event stream, at most 128 streams; HasProcessed and the
        /// ordering checks read these watermarks.
        /// </summary>
        public IReadOnlyList<ProphecyStream> Streams { get; }
        /// <summary>
        /// Frozen reward packets waiting for CompleteClaim or ArchiveBlockedGift, bounded to 32
        /// payload items and 160_000 payload characters in total.
        /// </summary>
        public IReadOnlyList<ProphecyPacket> Pending { get; }
        /// <summary>
        /// Counts payload items, not packets: two packets holding 3 and 4 payloads give 7.
        /// </summary>
        public int PendingItemCount => Pending.Sum(packet => packet.Payloads.Count);
        /// <summary>
        /// Copies the inputs without checking them; Restore calls Validate on the result, while
        /// Create relies on its fixed literal values.
        /// </summary>
        private ProphecyProgress(long revision, long favorUnits, long lifetimeFavorUnits, int xpRemainder,
            IEnumerable<ProphecySelection> slots, IEnumerable<string> unlocks, IEnumerable<ProphecyRecipe> recipes, IEnumerable<ProphecyStream> streams, IEnumerable<ProphecyPacket> pending)
        {
            Revision = revision; FavorUnits = favorUnits; LifetimeFavorUnits = lifetimeFavorUnits; XpRemainder = xpRemainder;
            Slots = new List<ProphecySelection>(slots).AsReadOnly();
            Unlocks = new List<string>(unlocks).AsReadOnly();
            Recipes = new List<ProphecyRecipe>(recipes).AsReadOnly();
            Streams = new List<ProphecyStream>(streams).AsReadOnly();
            Pending = new List<ProphecyPacket>(pending).AsReadOnly();
        }
        /// <summary>
        /// Revision 0, no Favor, four empty "clear" slots and only "clear" unlocked; this is the
        /// one factory that does not pass through Validate.
        /// </summary>
        public static ProphecyProgress Create() => new ProphecyProgress(0, 0, 0, 0,
            Enumerable.Range(0, 4).Select(_ => new ProphecySelection("", "clear")), new[] { "clear" },
            Array.Empty<ProphecyRecipe>(), Array.Empty<ProphecyStream>(), Array.Empty<ProphecyPacket>());
        /// <summary>
        /// Stream watermarks are kept so events already processed stay deduplicated after a reset.
        /// Everything else is cleared, the revision still rises through Next, and Restore re-adds
        /// any lens definition whose cost fits within zero lifetime Favor.
        /// </summary>
        public ProphecyProgress WithReset() => Next(0, 0, 0, Enumerable.Range(0, 4)
            .Select(_ => new ProphecySelection("", "clear")), new[] { "clear" },
            Array.Empty<ProphecyRecipe>(), Streams, Array.Empty<ProphecyPacket>());

        /// <summary>
        /// Consumes an event's sequence number without granting Favor or progress. It shares
        /// ApplyEvent's rules: a sequence already seen returns this, otherwise it must be exactly
        /// one past the stream's watermark, and a new stream is refused once 128 are tracked.
        /// </summary>
        public ProphecyProgress RetireEvent(ProphecyEvent credit)
        {
            if (credit == null) throw new ArgumentNullException("credit");
            ValidateEvent(credit);
            if (HasProcessed(credit.Stream, credit.Sequence)) return this;
            var prior = Streams.FirstOrDefault(stream => stream.Id == credit.Stream);
            // With a recorded sequence of 7, only 8 passes here; 9 throws, while 7 or lower
            // already returned this above. A new stream gets prior 0, so it must start at 1.
            if (credit.Sequence != (prior?.Sequence ?? 0) + 1 || (prior == null && Streams.Count >= 128))
                throw new InvalidOperationException("Prophecy reset evidence must retain its exact ordered authorization.");
            return Next(FavorUnits, LifetimeFavorUnits, XpRemainder, Slots, Unlocks, Recipes,
                Streams.Where(stream => stream.Id != credit.Stream).Concat(new[] { new ProphecyStream(credit.Stream, credit.Sequence) }), Pending);
        }
        /// <summary>
        /// True once the stream's watermark has reached the sequence; an unknown stream gives
        /// false. Ids are compared with ==, which is ordinal.
        /// </summary>
        public bool HasProcessed(string stream, long sequence) => Streams.Any(item => item.Id == stream && item.Sequence >= sequence);

        /// <summary>
        /// Marks every sequence up to prefix as processed in one step, so unlike RetireEvent it may
        /// skip many numbers at once. A watermark never moves backwards.
        /// </summary>
        public ProphecyProgress WithAcceptedPrefix(string stream, long prefix)
        {
            if (!ProphecyCatalogue.ValidIdentity(stream, 192) || prefix < 0 || prefix == long.MaxValue)
                throw new ArgumentException("Invalid accepted prophecy stream prefix.");
            var prior = Streams.FirstOrDefault(value => value.Id == stream);
            // A prefix at or below the current watermark returns this without a revision bump; for
            // an unknown stream that includes a prefix of 0, so no sequence-0 watermark is ever
            // stored.
            if (prefix <= (prior?.Sequence ?? 0)) return this;
            if (prior == null && Streams.Count >= 128)
                throw new InvalidOperationException("Prophecy stream evidence is full; original retained without pruning.");
            return Next(FavorUnits, LifetimeFavorUnits, XpRemainder, Slots, Unlocks, Recipes,
                Streams.Where(value => value.Id != stream).Concat(new[] { new ProphecyStream(stream, prefix) }), Pending);
        }

        /// <summary>
        /// Finds the bank that matches the slot's current reward and lens exactly, or returns null
        /// when no bank does.
        /// </summary>
        public ProphecyRecipe SelectedRecipe(int slot)
        {
            CheckSlot(slot);
            var selected = Slots[slot];
            return Recipes.FirstOrDefault(recipe => recipe.Slot == slot && recipe.RewardId == selected.RewardId &&
                recipe.LensId == selected.LensId);
        }
        /// <summary>
        /// Sums every bank on the slot, including banks that are no longer selected; the per-slot
        /// cap of 99 charges applies to this sum.
        /// </summary>
        public int TotalCharges(int slot) { CheckSlot(slot); return Recipes.Where(recipe => recipe.Slot == slot).Sum(recipe => recipe.Charges); }
        /// <summary>
        /// A slot whose catalogue unlock value is 5 needs at least 50_000 lifetime Favor units.
        /// </summary>
        public bool IsSlotUnlocked(int slot) { CheckSlot(slot); return LifetimeFavorUnits >= ProphecyCatalogue.SlotUnlockFavor(slot) * 10_000L; }
        /// <summary>
        /// Changes one slot's reward and lens. Switching never discards the old bank; a new bank is
        /// added only when the chosen combination has none yet.
        /// </summary>
        public ProphecyProgress Select(int slot, string rewardId, string lensId)
        {
            CheckSlot(slot);
            if (!IsSlotUnlocked(slot)) throw new InvalidOperationException("This prophecy slot is locked by lifetime Favor.");
            // The lens must be allowed for this slot and already unlocked; an empty reward is
            // accepted only with "clear", and any nonempty reward must be a catalogue reward.
            if (!ProphecyCatalogue.LensAllowed(slot, lensId) || !Unlocks.Contains(lensId) ||
                ((rewardId.Length == 0 && lensId != "clear") || (rewardId.Length != 0 && !ProphecyCatalogue.IsReward(rewardId))))
                throw new ArgumentException("Unsupported or locked prophecy selection.");
            // A reward whose catalogue entry is not Selectable can still be chosen, but only to
            // resume a bank that already exists for this exact slot and lens.
            if (rewardId.Length != 0 && !ProphecyCatalogue.Reward(rewardId).Selectable &&
                !Recipes.Any(recipe => recipe.Slot == slot && recipe.RewardId == rewardId && recipe.LensId == lensId))
                throw new InvalidOperationException("This broad prophecy target is retired; only its exact existing slot and lens bank can be resumed.");
            // No other slot may hold the same reward or the same non-clear lens; "clear" and empty
            // rewards may repeat across slots.
            for (var index = 0; index < Slots.Count; index++) if (index != slot && ((rewardId.Length != 0 && Slots[index].RewardId == rewardId) ||
                (lensId != "clear" && Slots[index].LensId == lensId))) throw new InvalidOperationException("Each reward and non-default lens may occupy only one slot.");
            // Reselecting the current choice returns this, so the revision does not change.
            if (Slots[slot].RewardId == rewardId && Slots[slot].LensId == lensId) return this;

            var slots = Slots.ToArray();
            slots[slot] = new ProphecySelection(rewardId, lensId);
            var recipes = Recipes.ToList();
            // A nonempty reward without a bank gets a zero bank here; ApplyEvent later throws if a
            // selected slot has no bank.
            if (rewardId.Length != 0 && !recipes.Any(recipe => recipe.Id == ProphecyCatalogue.RecipeId(slot, rewardId, lensId)))
                recipes.Add(new ProphecyRecipe(slot, rewardId, lensId, 0, 0, 0, 0));
            return Next(FavorUnits, LifetimeFavorUnits, XpRemainder, slots, Unlocks, recipes, Streams, Pending);
        }
        /// <summary>
        /// The catalogue lookup's result is discarded. An unlocked lens returns this unchanged and
        /// any other throws, so this never alters state or spends Favor.
        /// </summary>
        public ProphecyProgress BuyLens(string id)
        {
            ProphecyCatalogue.Lens(id);
            if (Unlocks.Contains(id)) return this;
            throw new InvalidOperationException("Lenses unlock automatically from lifetime Favor. Equipping never spends Favor.");
        }

        /// <summary>
        /// Credits one event in strict per-stream order. A duplicate returns this; otherwise Favor
        /// rises, each active slot's bank gains progress and charges, and eligible slots may freeze
        /// a packet through materialize. Any throw along the way leaves this instance untouched and
        /// the stream not advanced, so the same event can be retried.
        /// </summary>
        public ProphecyProgress ApplyEvent(ProphecyEvent credit, Func<ProphecyReservation, string[]> materialize)
        {
            if (credit == null || materialize == null) throw new ArgumentNullException();
            ValidateEvent(credit);
            if (HasProcessed(credit.Stream, credit.Sequence)) return this;
            var prior = Streams.FirstOrDefault(stream => stream.Id == credit.Stream);
            // Unlike RetireEvent, the two cases are spelled out, but the rule is the same: exactly
            // one past the watermark, or 1 for a stream not yet seen.
            if ((prior != null && credit.Sequence != prior.Sequence + 1) || (prior == null && credit.Sequence != 1))
                throw new InvalidOperationException("Prophecy event ordering has a gap; exact authorization must be retried in order.");
            if (prior == null && Streams.Count >= 128)
                throw new InvalidOperationException("Prophecy stream evidence is full; original retained without pruning.");
            // Integer division, so a rate that does not divide 1_000 truncates the divisor.
            var divisor = 1_000 / credit.XpPerFavor;
            // If XpPerFavor were 250, the divisor is 4; XpMilli 1_234 with a carried remainder of
            // 37 gives 4_936 + 37 = 4_973, so 49 Favor units are granted and 73 is carried
            // forward.
            var xpNumerator = checked(credit.XpMilli * divisor + XpRemainder);
            var grantedFavor = xpNumerator / XpRemainderDenominator;
            var nextFavor = checked(FavorUnits + grantedFavor);
            var nextLifetimeFavor = checked(LifetimeFavorUnits + grantedFavor);
            // Both totals are checked before any recipe work, so an over-limit grant throws
            // without partial effects.
            if (nextFavor > 9_000_000_000_000_000L || nextLifetimeFavor > 9_000_000_006_000_000L)
                throw new InvalidOperationException("Prophecy Favor exceeds its safe bound; authorization retained.");
            // Early-rift events only add Favor and advance the watermark; recipes, counters and
            // pending packets are left as they are.
            if (credit.EarlyRift)
                return Next(nextFavor, nextLifetimeFavor, (int)(xpNumerator % XpRemainderDenominator),
                    Slots, Unlocks, Recipes, Streams.Where(stream => stream.Id != credit.Stream)
                        .Concat(new[] { new ProphecyStream(credit.Stream, credit.Sequence) }), Pending);

            var recipes = Recipes.ToList();
            var pending = Pending.ToList();
            // These running totals grow as packets are added in the loop, so later slots only see
            // the room the earlier slots left.
            var pendingItems = PendingItemCount;
            var pendingPayloadBytes = Pending.Sum(packet => packet.Payloads.Sum(payload => payload.Length));
            // Sums the shared bonus of every unlocked slot that holds a reward; each slot below
            // receives the bonuses of the others.
            var sharedPercent = Slots.Where((selection, slot) => IsSlotUnlocked(slot) && selection.RewardId.Length != 0)
                .Sum(selection => ProphecyLensRules.SharedBonusPercent(selection.LensId));
            for (var slot = 0; slot < Slots.Count; slot++)
            {
                var selected = Slots[slot];
                if (!IsSlotUnlocked(slot) || selected.RewardId.Length == 0) continue;
                var index = recipes.FindIndex(recipe => recipe.Id == ProphecyCatalogue.RecipeId(slot, selected.RewardId, selected.LensId));
                if (index < 0) throw new InvalidOperationException("Selected prophecy has no retained recipe.");
                var recipe = recipes[index];
                var progress = recipe.ProgressUnits;
                var remainder = recipe.Remainder;
                var charges = recipe.Charges;
                var counter = recipe.Counter;
                // Taken from the pre-event Recipes, so it covers every bank on this slot; only
                // this slot's bank changes during its own iteration.
                var existing = Recipes.Where(value => value.Slot == slot).Sum(value => value.Charges);
                // A slot already at 99 charges, or an event with no XP, gains no progress.
                if (existing < 99 && credit.XpMilli > 0)
                {
                    // The slot's own rate plus the shared bonuses of the other active slots;
                    // subtracting its own share keeps it from counting itself. With an own rate of
                    // 100 and another slot sharing 10, the rate is 110.
                    var rate = ProphecyLensRules.RatePercent(selected.LensId) + sharedPercent - ProphecyLensRules.SharedBonusPercent(selected.LensId);
                    // With divisor 4, XpMilli 1_000 and rate 110, the numerator is 440_000 plus
                    // the old remainder, adding 44 progress units and leaving the rest below
                    // 10_000.
                    var numerator = checked(credit.XpMilli * divisor * rate + remainder);
                    progress = checked(progress + numerator / RecipeRemainderDenominator);
                    remainder = (int)(numerator % RecipeRemainderDenominator);
                    var cost = ProphecyCatalogue.ChargeCost(recipe.RewardId, recipe.LensId);
                    // If progress is 250, the cost is 100 and the slot already holds 97 charges,
                    // gained is min(2, 2) = 2 and progress falls to 50.
                    var gained = (int)Math.Min(99 - existing, progress / cost);
                    charges += gained;
                    progress -= gained * cost;
                    // On reaching the cap the bank's progress and remainder are discarded rather
                    // than banked.
                    if (existing + gained == 99) { progress = 0; remainder = 0; }
                }
                // Slot 0 counts shrine events, slot 1 named kills and slot 2 boss kills (both only
                // when the event is neither clear nor shrine), and slot 3 clear events.
                var eligible = slot == 0 ? credit.Shrine :
                    slot == 1 ? !credit.Clear && !credit.Shrine && credit.Named :
                    slot == 2 ? !credit.Clear && !credit.Shrine && credit.Boss : credit.Clear;
                // The counter only moves while the bank has a charge to spend, including charges
                // gained earlier in this same event.
                if (charges > 0 && eligible)
                {
                    var required = ProphecyLensRules.RequiredCount(slot, selected.LensId);
                    // Capped at required, so a full counter stays full while a delivery waits for
                    // room.
                    counter = Math.Min(required, counter + 1);
                    if (counter == required)
                    {
                        var quantity = ProphecyLensRules.ItemsPerCharge(selected.LensId);
                        // At most five charges per packet, limited by free item room: with 29
                        // items pending and 2 items per charge, (32 - 29) / 2 = 1 charge.
                        var available = Math.Min(Math.Min(charges, 5), (32 - pendingItems) / quantity);
                        // With no room, charges are kept and the full counter retries on the next
                        // eligible event.
                        if (available > 0)
                        {
                            // The packet id is derived from the event and the bank, so retrying
                            // the same event yields the same id; the payload budget is whatever is
                            // left of 160_000 characters.
                            var reservation = new ProphecyReservation(PacketIdentity(credit, recipe), credit, slot, recipe.RewardId, recipe.LensId,
                                available, 160_000 - pendingPayloadBytes);
                            var payloads = materialize(reservation);
                            // A null result means no packet this time: charges and the full
                            // counter stay in the bank for a later eligible event.
                            if (payloads != null)
                            {
                                // A wrong count, a malformed payload or an over-budget total
                                // throws, which aborts the whole event before the watermark moves.
                                if (payloads.Length != reservation.ItemCount ||
                                    !ValidPayloads(payloads) || payloads.Sum(payload => payload.Length) > reservation.PayloadBudget)
                                    throw new InvalidOperationException("Frozen prophecy reward does not fit its native bound; exact event and payload must be retained.");
                                pending.Add(new ProphecyPacket(reservation.PacketId, credit.EventId, slot, recipe.RewardId, recipe.LensId,
                                    credit.Floor, credit.RewardTier, available, payloads));
                                charges -= available;
                                counter = 0;
                                // The running totals are advanced so the next slot's room and
                                // budget account for this packet.
                                pendingItems += payloads.Length;
                                pendingPayloadBytes += payloads.Sum(payload => payload.Length);
                            }
                        }
                    }
                }
                // Every active bank is rewritten, even when nothing changed, because progress,
                // remainder, charges and counter are carried as locals.
                recipes[index] = new ProphecyRecipe(slot, recipe.RewardId, recipe.LensId, progress, remainder, charges, counter);
            }
            // The stream's old watermark is replaced, not added to, so each stream keeps exactly
            // one entry.
            var nextStreams = Streams.Where(stream => stream.Id != credit.Stream).Concat(new[] { new ProphecyStream(credit.Stream, credit.Sequence) });
            return Next(nextFavor, nextLifetimeFavor, (int)(xpNumerator % XpRemainderDenominator), Slots, Unlocks, recipes, nextStreams, pending);
        }
        /// <summary>
        /// Claiming and archiving share RemovePending, so both simply drop packets from Pending.
        /// </summary>
        public ProphecyProgress CompleteClaim(IEnumerable<string> packetIds) { return RemovePending(packetIds); }
        private ProphecyProgress RemovePending(IEnumerable<string> packetIds)
        {
            if (packetIds == null) throw new ArgumentNullException("packetIds");
            // Ordinal matching; duplicate ids collapse into one.
            var ids = new HashSet<string>(packetIds, StringComparer.Ordinal);
            // An empty id list returns this without a revision bump.
            if (ids.Count == 0) return this;
            // All ids must be pending or nothing is removed, so a packet cannot be removed twice.
            if (ids.Any(id => Pending.All(packet => packet.PacketId != id)))
                throw new InvalidOperationException("Pending gift is missing; no replay is authorized.");
            return Next(FavorUnits, LifetimeFavorUnits, XpRemainder, Slots, Unlocks, Recipes, Streams, Pending.Where(packet => !ids.Contains(packet.PacketId)));
        }

        /// <summary>
        /// Same all-or-nothing removal as CompleteClaim, for a single id.
        /// </summary>
        public ProphecyProgress ArchiveBlockedGift(string packetId) { return RemovePending(new[] { packetId }); }

        /// <summary>
        /// The overload without lifetime Favor accepts only the schema 1 layout; lifetime Favor is
        /// rebuilt in RestoreLegacy.
        /// </summary>
        public static ProphecyProgress Restore(int schema, string catalogue, long revision, long favorUnits, int xpRemainder,
            IEnumerable<ProphecySelection> slots, IEnumerable<string> unlocks, IEnumerable<ProphecyRecipe> recipes, IEnumerable<ProphecyStream> streams, IEnumerable<ProphecyPacket> pending)
        {
            if (schema != LegacySchema || catalogue != LegacyCatalogue) throw new ArgumentException("Prophecy lifetime evidence is required for the current schema; original retained.");
            return RestoreLegacy(revision, favorUnits, xpRemainder, slots, unlocks, recipes, streams, pending);
        }

        /// <summary>
        /// Schemas 2 and 3 go through migration; otherwise only schema 4 with its own catalogue
        /// passes, and the result is fully validated.
        /// </summary>
        public static ProphecyProgress Restore(int schema, string catalogue, long revision, long favorUnits, long lifetimeFavorUnits, int xpRemainder,
            IEnumerable<ProphecySelection> slots, IEnumerable<string> unlocks, IEnumerable<ProphecyRecipe> recipes, IEnumerable<ProphecyStream> streams, IEnumerable<ProphecyPacket> pending)
        {
            if (schema == PreviousSchema && catalogue == PreviousCatalogue)
                return RestoreOlder(PreviousSchema, revision, favorUnits, lifetimeFavorUnits, xpRemainder, slots, unlocks, recipes, streams, pending);
            if (schema == QualitySchema && catalogue == QualityCatalogue)
                return RestoreOlder(QualitySchema, revision, favorUnits, lifetimeFavorUnits, xpRemainder, slots, unlocks, recipes, streams, pending);
            // Every check here comes before any collection is read, so a bad header throws without
            // enumerating the inputs.
            if (schema != Schema || catalogue != Catalogue || revision < 0 || revision >= long.MaxValue - 1 || favorUnits < 0 ||
                favorUnits > 9_000_000_000_000_000L || lifetimeFavorUnits < favorUnits || lifetimeFavorUnits > 9_000_000_006_000_000L ||
                xpRemainder < 0 || xpRemainder >= XpRemainderDenominator) throw new ArgumentException("Unsupported or corrupt prophecy state; original retained.");
            var unlockedList = new List<string>(unlocks);
            // Each recorded unlock must be a distinct known lens whose cost fits within lifetime
            // Favor.
            if (unlockedList.Count > ProphecyLensRules.Definitions.Count || unlockedList.Distinct(StringComparer.Ordinal).Count() != unlockedList.Count ||
                unlockedList.Any(id => !ProphecyCatalogue.IsLens(id) || ProphecyCatalogue.Lens(id).CostUnits > lifetimeFavorUnits))
                throw new ArgumentException("Unsupported prophecy lens unlock evidence; original retained.");
            // Any lens whose cost lifetime Favor already covers is added, so unlocks follow
            // lifetime Favor even when not recorded.
            foreach (var definition in ProphecyLensRules.Definitions)
                if (definition.CostUnits <= lifetimeFavorUnits && !unlockedList.Contains(definition.Id))
                    unlockedList.Add(definition.Id);
            // Validate runs on the built instance because it checks through instance members such
            // as SelectedRecipe and TotalCharges.
            var state = new ProphecyProgress(revision, favorUnits, lifetimeFavorUnits, xpRemainder, slots, unlockedList, recipes, streams, pending);
            state.Validate();
            return state;
        }

        /// <summary>
        /// Schema 1 has no lifetime value, so it is rebuilt as current Favor plus the legacy cost
        /// of every unlocked lens times 10_000. With 30_000 Favor and lenses whose legacy costs are
        /// 0 and 10, lifetime becomes 130_000. Checked arithmetic throws on overflow.
        /// </summary>
        private static ProphecyProgress RestoreLegacy(long revision, long favorUnits, int xpRemainder,
            IEnumerable<ProphecySelection> slots, IEnumerable<string> unlocks, IEnumerable<ProphecyRecipe> recipes, IEnumerable<ProphecyStream> streams, IEnumerable<ProphecyPacket> pending)
        {
            var unlockedArray = unlocks.ToArray();
            var legacyLifetimeFavor = checked(favorUnits + unlockedArray.Sum(id => checked(ProphecyLensRules.LegacyPaidCost(id) * 10_000L)));
            return RestoreOlder(LegacySchema, revision, favorUnits, legacyLifetimeFavor, xpRemainder, slots, unlockedArray, recipes, streams, pending);
        }

        /// <summary>
        /// Lens ids valid under schemas 1 and 2; the second list is the schema 3 set, which has no
        /// "abundance".
        /// </summary>
        private static readonly string[] OldLenses = new[] { "clear", "deep", "kindred", "swift", "keen", "echo", "ardent", "focused", "prismatic", "abundance", "radiance", "destiny" },
            QualityLenses = new[] { "clear", "swift", "deep", "kindred", "keen", "echo", "ardent", "focused", "prismatic", "radiance", "destiny" };

        /// <summary>
        /// Checks an old state under the rules of its own schema, then builds a schema-4 state from
        /// it. Only revision, Favor, lifetime Favor, the XP remainder and stream watermarks carry
        /// over; selections, banks and pending packets are checked and then dropped. Unlocks
        /// restart at "clear" and Restore re-derives the rest from lifetime Favor. The revision is
        /// not bumped.
        /// </summary>
        private static ProphecyProgress RestoreOlder(int schema, long revision, long favor, long lifetime, int remainder, IEnumerable<ProphecySelection> selections,
            IEnumerable<string> unlocked, IEnumerable<ProphecyRecipe> banked, IEnumerable<ProphecyStream> receipts, IEnumerable<ProphecyPacket> rewards)
        {
            bool versionOne = schema == LegacySchema, quality = schema == QualitySchema;
            // Schema 1 kept its XP remainder in tenths rather than hundredths.
            var oldLifetime = lifetime; var oldRemainderDenominator = versionOne ? 10 : XpRemainderDenominator;
            // Each delegate picks the schema 3 rule when quality is set and the schema 1 or 2 rule
            // otherwise, so the checks below read the same for all three.
            Func<string, bool> oldLens = id => quality ? QualityLenses.Contains(id) : OldLens(id);
            Func<int, string, bool> oldAllowed = (slot, id) => quality ? slot >= 0 && slot < 4 && oldLens(id) : OldAllowed(slot, id);
            Func<string, long> oldThreshold = id => quality ? QualityThreshold(id) : OldThreshold(id);
            Func<string, string, long> oldChargeCost = (reward, lens) => quality ? checked(OldBaseCost(reward) * 10) : OldChargeCost(reward, lens);
            Func<int, string, int> oldRequired = (slot, id) => quality ? (slot == 1 ? 3 : slot == 0 ? 25 : 1) : OldRequired(slot, id);
            var selectionArray = selections.ToArray(); var unlockedArray = unlocked.ToArray(); var recipeArray = banked.ToArray();
            var streamArray = receipts.ToArray(); var packetArray = rewards.ToArray();
            if (revision < 0 || revision >= long.MaxValue - 1 || favor < 0 || favor > 9_000_000_000_000_000L ||
                oldLifetime < favor || oldLifetime > 9_000_000_006_000_000L || remainder < 0 || remainder >= oldRemainderDenominator ||
                selectionArray.Length != 4 || unlockedArray.Length > (versionOne ? 5 : quality ? 11 : 12) ||
                unlockedArray.Distinct(StringComparer.Ordinal).Count() != unlockedArray.Length ||
                unlockedArray.Any(id => !oldLens(id) || (versionOne ? !ProphecyLensRules.IsLegacyLens(id) :
                    (quality || !ProphecyLensRules.IsLegacyLens(id)) && oldThreshold(id) > oldLifetime)) ||
                (versionOne && !unlockedArray.Contains("clear")) || recipeArray.Length > (versionOne ? 800 : quality ? 2244 : 2448) || streamArray.Length > 128 ||
                packetArray.Length > 32) throw new ArgumentException("Unsupported or corrupt old prophecy state; original retained without reset.");

            // This set is used only to check old selections, banks and packets; the migrated state
            // does not keep it.
            var allowedLenses = new HashSet<string>(unlockedArray, StringComparer.Ordinal);
            // Preserve previously earned lens evidence once, but never spend Favor here.
            if (!versionOne) foreach (var id in (quality ? QualityLenses : OldLenses)) if (oldThreshold(id) <= oldLifetime) allowedLenses.Add(id);
            var rewardsUnlocked = new HashSet<string>(StringComparer.Ordinal);
            var lensesSelected = new HashSet<string>(StringComparer.Ordinal);
            // The same slot rules as Validate, applied with the old lens rules and the reward list
            // of the matching version.
            for (var slot = 0; slot < 4; slot++)
            {
                var selection = selectionArray[slot];
                if (selection == null || !oldAllowed(slot, selection.LensId) || !allowedLenses.Contains(selection.LensId) ||
                    (selection.RewardId.Length == 0 && selection.LensId != "clear") ||
                    (selection.RewardId.Length != 0 && (!(versionOne ? ProphecyCatalogue.IsVersionOneReward(selection.RewardId) : ProphecyCatalogue.IsVersionTwoReward(selection.RewardId)) ||
                        !rewardsUnlocked.Add(selection.RewardId))) || (selection.LensId != "clear" && !lensesSelected.Add(selection.LensId)))
                    throw new ArgumentException("Invalid old prophecy selection; original retained without reset.");
            }
            var recipeIds = new HashSet<string>(StringComparer.Ordinal);
            var charges = new int[4];
            // Banks must be unique, below their old charge cost in progress, within their
            // remainder base, at most 99 charges, and have a zero counter when they hold no
            // charges.
            foreach (var recipe in recipeArray)
            {
                if (recipe == null || !(versionOne ? ProphecyCatalogue.IsVersionOneReward(recipe.RewardId) : ProphecyCatalogue.IsVersionTwoReward(recipe.RewardId)) || !oldAllowed(recipe.Slot, recipe.LensId) ||
                    !allowedLenses.Contains(recipe.LensId) || !recipeIds.Add(recipe.Id) || recipe.ProgressUnits < 0 ||
                    recipe.ProgressUnits >= oldChargeCost(recipe.RewardId, recipe.LensId) || recipe.Remainder < 0 || recipe.Remainder >= (versionOne ? 1_000 : RecipeRemainderDenominator) || recipe.Charges < 0 ||
                    recipe.Charges > 99 || recipe.Counter < 0 ||
                    recipe.Counter > oldRequired(recipe.Slot, recipe.LensId) || (recipe.Charges == 0 && recipe.Counter != 0))
                    throw new ArgumentException("Invalid old prophecy recipe; original retained without reset.");
                // oldAllowed has already confirmed the slot is 0 to 3, so the index is in range.
                charges[recipe.Slot] += recipe.Charges;
            }
            // Each slot's total across all its banks must stay within 99, and a selected reward
            // must have its exact bank.
            for (var slot = 0; slot < 4; slot++) if (charges[slot] > 99 || (selectionArray[slot].RewardId.Length != 0 &&
                !recipeIds.Contains(ProphecyCatalogue.RecipeId(slot, selectionArray[slot].RewardId, selectionArray[slot].LensId))))
                throw new ArgumentException("Invalid old prophecy slot ledger; original retained without reset.");
            var streamIds = new HashSet<string>(StringComparer.Ordinal);
            // Watermarks must be unique, bounded identities with a sequence from 1 up to below
            // long.MaxValue; these are the only entries the migration keeps.
            foreach (var stream in streamArray) if (stream == null || !ProphecyCatalogue.ValidIdentity(stream.Id, 192) ||
                stream.Sequence < 1 || stream.Sequence == long.MaxValue || !streamIds.Add(stream.Id))
                throw new ArgumentException("Invalid old prophecy watermark; original retained without reset.");
            var packetIds = new HashSet<string>(StringComparer.Ordinal);
            var packetCount = 0; var payloadBudget = 0;
            // Schema 3 packets hold one payload per charge; older ones use OldQuantity per charge.
            foreach (var packet in packetArray)
            {
                if (packet == null || !ProphecyCatalogue.ValidIdentity(packet.PacketId, 64) ||
                    !packetIds.Add(packet.PacketId) || !ProphecyCatalogue.ValidIdentity(packet.EventId, 192) ||
                    !(versionOne ? ProphecyCatalogue.IsVersionOneReward(packet.RewardId) : ProphecyCatalogue.IsVersionTwoReward(packet.RewardId)) || !oldAllowed(packet.Slot, packet.LensId) ||
                    !allowedLenses.Contains(packet.LensId) || packet.Floor < 1 || packet.Floor > 20 || packet.RewardTier < 0 || packet.RewardTier > 10 ||
                    packet.Charges < 1 || packet.Charges > 5 ||
                    (packet.Payloads.Count != packet.Charges * (quality ? 1 : OldQuantity(packet.LensId)) || !ValidPayloads(packet.Payloads)))
                    throw new ArgumentException("Invalid old frozen prophecy reward; original retained without reset.");
                packetCount += packet.Payloads.Count; payloadBudget += packet.Payloads.Sum(item => item.Length);
            }
            // Old packets must have fit the same bounds as current ones, 32 items and 160_000
            // characters, before they are dropped.
            if (packetCount > 32 || payloadBudget > 160_000)
                throw new ArgumentException("Old frozen prophecy rewards exceed their bound; original retained without reset.");
            // Schema 1's remainder is scaled to hundredths, so 7 tenths becomes 70. The call goes
            // through the schema-4 Restore, which validates the result again.
            return Restore(Schema, Catalogue, revision, favor, oldLifetime, versionOne ? remainder * 10 : remainder,
                Enumerable.Range(0, 4).Select(_ => new ProphecySelection("", "clear")), new[] { "clear" },
                Array.Empty<ProphecyRecipe>(), streamArray, Array.Empty<ProphecyPacket>());
        }

        /// <summary>
        /// Schema 3 lens thresholds, multiplied by 10_000 to compare with lifetime Favor: "echo"
        /// needs 200_000_000. Unknown ids throw.
        /// </summary>
        private static long QualityThreshold(string id)
        {
            long threshold;
            switch (id)
            {
                case "clear": threshold = 0; break;
                case "swift": threshold = 1_000; break;
                case "deep": threshold = 2_000; break;
                case "kindred": threshold = 5_000; break;
                case "keen": threshold = 10_000; break;
                case "echo": threshold = 20_000; break;
                case "ardent": threshold = 50_000; break;
                case "focused": threshold = 100_000; break;
                case "prismatic": threshold = 200_000; break;
                case "radiance": threshold = 500_000; break;
                case "destiny": threshold = 1_000_000; break;
                default: throw new ArgumentException("Unknown rules-three prophecy lens.");
            }
            return threshold * 10_000L;
        }
        private static bool OldLens(string id) { return OldLenses.Contains(id); }
        /// <summary>
        /// "keen" is allowed only in slot 2 and "focused" only in slots 0 and 1.
        /// </summary>
        private static bool OldAllowed(int slot, string id) { return slot >= 0 && slot < 4 && OldLens(id) && !(id == "keen" && slot != 2) && !(id == "focused" && slot > 1); }
        /// <summary>
        /// Slot 1 needs 3 events (2 with "focused"), slot 0 needs 25 (15 with "focused"), and the
        /// other slots need 1.
        /// </summary>
        private static int OldRequired(int slot, string id) { return slot == 1 ? id == "focused" ? 2 : 3 : slot == 0 ? id == "focused" ? 15 : 25 : 1; }
        /// <summary>
        /// These four lenses packed two payloads per charge in old packets; every other lens packed
        /// one.
        /// </summary>
        private static int OldQuantity(string id) { return id == "deep" || id == "echo" || id == "abundance" || id == "destiny" ? 2 : 1; }
        /// <summary>
        /// Cost is the base times 2 for "deep", or times 3 then halved for "echo": "jewels" with
        /// "echo" gives 1_500_000 * 3 / 2 = 2_250_000.
        /// </summary>
        private static long OldChargeCost(string reward, string lens) { return checked(OldBaseCost(reward) * (lens == "deep" ? 2 : lens == "echo" ? 3 : 1)) / (lens == "echo" ? 2 : 1); }
        /// <summary>
        /// "runes", "jewels" and "sigils" have their own bases, and any other reward falls back to
        /// 100; all are scaled by 10_000.
        /// </summary>
        private static long OldBaseCost(string reward) { return (reward == "runes" ? 20L : reward == "jewels" ? 150L : reward == "sigils" ? 50L : 100L) * 10_000L; }
        /// <summary>
        /// Schema 1 and 2 thresholds, scaled by 10_000 like QualityThreshold; unknown ids throw.
        /// </summary>
        private static long OldThreshold(string id)
        {
            long threshold;
            switch (id)
            {
                case "clear": threshold = 0; break; case "deep": threshold = 10; break; case "kindred": threshold = 30; break; case "swift": threshold = 100; break; case "keen": threshold = 300; break;
                case "echo": threshold = 1_000; break; case "ardent": threshold = 3_000; break; case "focused": threshold = 10_000; break; case "prismatic": threshold = 30_000; break;
                case "abundance": threshold = 100_000; break; case "radiance": threshold = 300_000; break; case "destiny": threshold = 1_000_000; break;
                default: throw new ArgumentException("Unknown original prophecy lens.");
            }
            return threshold * 10_000L;
        }

        /// <summary>
        /// Checks every invariant of a schema-4 state and throws ArgumentException on the first
        /// failure; the new object is then never returned.
        /// </summary>
        private void Validate()
        {
            if (Slots.Count != 4 || Unlocks.Count > ProphecyLensRules.Definitions.Count || Unlocks.Distinct(StringComparer.Ordinal).Count() != Unlocks.Count || !Unlocks.Contains("clear") ||
                Unlocks.Any(id => !ProphecyCatalogue.IsLens(id)) || Recipes.Count > ProphecyCatalogue.RecipeLimit || Streams.Count > 128 || Pending.Count > 32)
                throw new ArgumentException("Invalid prophecy collection; original retained.");
            var rewards = new HashSet<string>(StringComparer.Ordinal); var lenses = new HashSet<string>(StringComparer.Ordinal);
            for (var slot = 0; slot < Slots.Count; slot++)
            {
                var selection = Slots[slot];
                if (selection == null || !ProphecyCatalogue.LensAllowed(slot, selection.LensId) || !Unlocks.Contains(selection.LensId) ||
                    (selection.RewardId.Length == 0 && selection.LensId != "clear") || (selection.RewardId.Length != 0 &&
                    (!ProphecyCatalogue.IsReward(selection.RewardId) || !rewards.Add(selection.RewardId)) || (selection.LensId != "clear" && !lenses.Add(selection.LensId))))
                    throw new ArgumentException("Invalid prophecy slot; original retained.");
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var recipe in Recipes)
            {
                if (recipe == null || !ProphecyCatalogue.IsReward(recipe.RewardId) || !ProphecyCatalogue.LensAllowed(recipe.Slot, recipe.LensId) ||
                    !Unlocks.Contains(recipe.LensId) || !ids.Add(recipe.Id) || recipe.ProgressUnits < 0 ||
                    recipe.ProgressUnits >= ProphecyCatalogue.ChargeCost(recipe.RewardId, recipe.LensId) || recipe.Remainder < 0 || recipe.Remainder >= RecipeRemainderDenominator ||
                    recipe.Charges < 0 || recipe.Charges > 99 || recipe.Counter < 0 ||
                    recipe.Counter > (recipe.Slot == 0 ? 25 : ProphecyLensRules.RequiredCount(recipe.Slot, recipe.LensId)) ||
                    (recipe.Charges == 0 && recipe.Counter != 0)) throw new ArgumentException("Invalid prophecy recipe; original retained.");
            }
            // Each slot's charges across all banks must stay within 99, and a selected reward must
            // have its exact bank.
            for (var slot = 0; slot < 4; slot++) if (TotalCharges(slot) > 99 ||
                (Slots[slot].RewardId.Length != 0 && SelectedRecipe(slot) == null)) throw new ArgumentException("Invalid prophecy slot charge ledger; original retained.");
            var streamIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var stream in Streams) if (stream == null || !ProphecyCatalogue.ValidIdentity(stream.Id, 192) ||
                stream.Sequence < 1 || stream.Sequence == long.MaxValue || !streamIds.Add(stream.Id))
                throw new ArgumentException("Invalid prophecy stream evidence; original retained.");
            var packets = new HashSet<string>(StringComparer.Ordinal); int pendingItems = 0; int pendingPayloadBytes = 0;
            foreach (var packet in Pending)
            {
                if (packet == null || !ProphecyCatalogue.ValidIdentity(packet.PacketId, 64) ||
                    !packets.Add(packet.PacketId) || !ProphecyCatalogue.ValidIdentity(packet.EventId, 192) ||
                    !ProphecyCatalogue.IsReward(packet.RewardId) || !ProphecyCatalogue.LensAllowed(packet.Slot, packet.LensId) || !Unlocks.Contains(packet.LensId) || packet.Floor < 1 ||
                    packet.Floor > 20 || packet.RewardTier < 0 || packet.RewardTier > 10 || packet.Charges < 1 ||
                    packet.Charges > 5 || packet.Payloads.Count != packet.Charges * ProphecyLensRules.ItemsPerCharge(packet.LensId) ||
                    !ValidPayloads(packet.Payloads)) throw new ArgumentException("Invalid frozen prophecy packet; original retained.");
                pendingItems += packet.Payloads.Count; pendingPayloadBytes += packet.Payloads.Sum(payload => payload.Length);
            }
            if (pendingItems > 32 || pendingPayloadBytes > 160_000)
                throw new ArgumentException("Prophecy pending rewards exceed their bound; original retained.");
        }
        /// <summary>
        /// Rejects malformed events before any state is read. Early-rift events must be tier 0 on
        /// the tier-0 loot floor and be neither clear nor shrine; clear and shrine events carry no
        /// XP and cannot also be named or boss kills.
        /// </summary>
        private static void ValidateEvent(ProphecyEvent credit)
        {
            if (!ProphecyCatalogue.ValidIdentity(credit.EventId, 192) ||
                !ProphecyCatalogue.ValidIdentity(credit.Stream, 192) || credit.Sequence < 1 || credit.Sequence == long.MaxValue ||
                credit.XpMilli < 0 || credit.XpMilli > 1_000_000_000_000L || !ProphecyCatalogue.IsFavorXpRate(credit.XpPerFavor) ||
                credit.Floor < 1 || credit.Floor > 20 || credit.RewardTier < 0 || credit.RewardTier > 10 ||
                (credit.EarlyRift && (credit.RewardTier != 0 || credit.Floor != RiftTierProfile.LootFloor(0)
                    || credit.Clear || credit.Shrine)) ||
                (credit.Clear && (credit.XpMilli != 0 || credit.Named || credit.Boss || credit.Shrine)) ||
                (credit.Shrine && (credit.XpMilli != 0 || credit.Named || credit.Boss || credit.Floor == 0)))
                throw new ArgumentException("Invalid authenticated prophecy event.");
        }
        /// <summary>
        /// Each payload must be non-empty, at most 8192 characters, and decode as Base64 to at
        /// least one byte.
        /// </summary>
        private static bool ValidPayloads(IEnumerable<string> payloads)
        {
            foreach (var payload in payloads)
            {
                if (string.IsNullOrEmpty(payload) || payload.Length > 8192) return false;
                // A FormatException from decoding counts as invalid rather than escaping to the
                // caller.
                try { if (Convert.FromBase64String(payload).Length == 0) return false; } catch (FormatException) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Every transition ends here: the revision goes up by one and the candidate passes through
        /// the schema-4 Restore, so no invalid state is ever returned.
        /// </summary>
        private ProphecyProgress Next(long favor, long lifetime, int remainder, IEnumerable<ProphecySelection> slots, IEnumerable<string> unlocks,
            IEnumerable<ProphecyRecipe> recipes, IEnumerable<ProphecyStream> streams, IEnumerable<ProphecyPacket> pending)
        {
            return Restore(Schema, Catalogue, checked(Revision + 1), favor, lifetime, remainder, slots, unlocks, recipes, streams, pending);
        }
        /// <summary>
        /// Slots are fixed at four, numbered 0 to 3.
        /// </summary>
        private static void CheckSlot(int slot) { if (slot < 0 || slot >= 4) throw new ArgumentOutOfRangeException("slot"); }
        /// <summary>
        /// Hashes the length-prefixed event and bank description with SHA-256, so the same event
        /// and bank always give the same packet id.
        /// </summary>
        private static string PacketIdentity(ProphecyEvent credit, ProphecyRecipe recipe)
        {
            // Length-delimit both fields so no delimiter choice can alias
            // multiple exact events/recipes. Stream is already identity-bounded.
            var material = "beyond-prophecies-4:" + credit.Stream.Length + ":" + credit.Stream + ":" + credit.Sequence + ":" + credit.EventId.Length + ":" + credit.EventId + ":" + recipe.Id;
            // The digest becomes 64 lowercase hex characters, which fits the 64-character identity
            // bound Validate applies to packet ids.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "").ToLowerInvariant();
        }
    }
}
