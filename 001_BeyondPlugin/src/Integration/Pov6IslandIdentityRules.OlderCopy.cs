using System;
using System.Globalization;

namespace Beyond.Plugin.Integration
{
    /// <summary>Identity, epoch and reset rules for the island services.</summary>
    internal static class Pov6IslandIdentityRules
    {
        internal const int Epoch = 67;

        /// <summary>
        /// Epoch 0 is the unversioned state, and 67 the current one; all others are rejected.
        /// </summary>
        internal static bool KnownEpoch(int epoch) => epoch == 0 || epoch == Epoch;

        /// <summary>
        /// An identity may move from its old user/id to a new one when every tagged component
        /// is unset or agrees with either side.
        /// </summary>
        internal static bool AdoptionTransition(long world, long oldUser, uint oldId,
            long user, uint id, int schema, long taggedWorld, long taggedUser, long taggedId)
        {
            // All identity parts must be nonzero; only schemas 0 and 1 may adopt.
            var valid = world != 0 && oldUser != 0 && oldId != 0 && user != 0 && id != 0 &&
                (schema == 0 || schema == 1);
            // Zero in a tagged field means unset, which agrees with anything.
            valid = valid && (taggedWorld == 0 || taggedWorld == world) &&
                (taggedUser == 0 || taggedUser == oldUser || taggedUser == user) &&
                (taggedId == 0 || taggedId == oldId || taggedId == id);
            return valid;
        }

        /// <summary>
        /// Schema 1 is accepted as is. Schema 2 must carry a nonce and a sequence that agrees
        /// with the completion cursor and the pending sequence.
        /// </summary>
        internal static bool CompletionFrontier(int schema, long sequence, string challenge,
            long retiredSequence, long? lastDoneSequence, long? pendingSequence)
        {
            var contract = schema == 1 || schema == 2;
            var valid = sequence >= 0 &&
                Guid.TryParseExact(challenge, "N", out var parsed) && parsed != Guid.Empty &&
                retiredSequence >= 0 && retiredSequence <= sequence;
            // && binds tighter than ||. The cursor is valid when the last done sequence equals
            // this one, or when this is the retired sequence and nothing newer is done.
            var cursor = lastDoneSequence == sequence ||
                sequence == retiredSequence && (!lastDoneSequence.HasValue || lastDoneSequence < sequence);
            // Pending is absent, both are zero, or pending is sequence plus one. The guard against
            // long.MaxValue keeps sequence + 1 from overflowing.
            var incomingPending = !pendingSequence.HasValue || pendingSequence == 0 &&
                sequence == 0 || sequence < long.MaxValue && pendingSequence == sequence + 1;
            // Schema 1 skips the nonce and sequence checks entirely.
            return contract && (schema == 1 || valid && cursor && incomingPending);
        }

        internal static bool CurrentEpoch(int authorization, int actor) =>
            KnownEpoch(authorization) && authorization == actor;

        /// <summary>
        /// A private chest may be added only after a complete census at the exact anchor,
        /// when none is present or linked yet.
        /// </summary>
        internal static bool AdditivePrivateChest(bool completeCensus, bool exactAnchor,
            bool present, bool linked) => completeCensus && exactAnchor && !present && !linked;

        /// <summary>
        /// Canonical private identity: schema 1, tagged with this world, a user and a positive
        /// 32-bit id, in the selected known epoch.
        /// </summary>
        internal static bool NativePrivateCanonical(long world, int selectedEpoch, int actorEpoch,
            int identitySchema, long taggedWorld, long taggedUser, long taggedId)
            => world != 0 && KnownEpoch(selectedEpoch) && actorEpoch == selectedEpoch &&
                identitySchema == 1 && taggedWorld == world && taggedUser != 0 &&
                taggedId > 0 && taggedId <= uint.MaxValue;

        /// <summary>
        /// The encounter key must name this world, epoch and service, and the actor must match
        /// the anchor's level and position exactly.
        /// </summary>
        internal static bool NativePrivateEncounter(long world, int epoch, string encounter,
            int anchorLevel, int actorLevel, float anchorX, float anchorY, float anchorZ,
            float actorX, float actorY, float actorZ,
            string service = "anvil")
            => (service == "anvil" || service == "runechest") && world != 0 && KnownEpoch(epoch) &&
                anchorLevel >= 1 && anchorLevel <= 1000 && actorLevel == anchorLevel &&
                float.IsFinite(anchorX) && float.IsFinite(anchorY) && float.IsFinite(anchorZ) &&
                anchorX == actorX && anchorY == actorY && anchorZ == actorZ &&
                encounter == "beyond-island:" + world.ToString(CultureInfo.InvariantCulture) +
                    (epoch == 0 ? ":" : ":pov67:") + service;

        /// <summary>
        /// Authorization and actor must both be on the selected, known epoch.
        /// </summary>
        internal static bool HostEpoch(int authorization, int actor, int selected) =>
            KnownEpoch(selected) && authorization == selected && actor == selected;

        /// <summary>
        /// Legacy handling applies only to participants that are neither authorized, completed,
        /// resetting nor on the current epoch.
        /// </summary>
        internal static bool LegacyCompatibility(bool legacy, bool authorized, bool completed,
            bool resetBegun, bool currentActor) =>
            legacy && !authorized && !completed && !resetBegun && !currentActor;

        /// <summary>
        /// Current consent must name this exact world, epoch 67 and the island services scope.
        /// </summary>
        internal static bool ResetAuthorization(int schema, long world, long authorizedWorld,
            int epoch, string scope) =>
            schema == 1 && world != 0 && authorizedWorld == world && epoch == Epoch &&
                scope == "island-services-and-stored-contents";

        /// <summary>
        /// Schema 0 must be untagged with equal native and expected identities; schema 1 must be
        /// tagged with this world and the expected user and id.
        /// </summary>
        internal static bool Matches(long world, long nativeUser, uint nativeId,
            long expectedUser, uint expectedId, int schema, long taggedWorld,
            long taggedUser, long taggedId)
        {
            // Any zero identity part never matches.
            if (world == 0 || nativeUser == 0 || nativeId == 0 || expectedUser == 0 ||
                expectedId == 0)
                return false;
            if (schema == 0)
                return taggedWorld == 0 && taggedUser == 0 && taggedId == 0 &&
                    nativeUser == expectedUser && nativeId == expectedId;
            // The uint id is widened through ulong, so ids above int.MaxValue compare as positive
            // longs.
            return schema == 1 && taggedWorld == world && taggedUser == expectedUser &&
                taggedId == (long)(ulong)expectedId;
        }

        internal static bool CanBind(long world, long nativeUser, uint nativeId,
            long expectedUser, uint expectedId, int schema, long taggedWorld,
            long taggedUser, long taggedId, bool recordedIntent)
        {
            if (Matches(world, nativeUser, nativeId, expectedUser, expectedId, schema,
                taggedWorld, taggedUser, taggedId)) return true;
            // A nonzero identity that failed Matches may still bind in the two cases below.
            if (world == 0 || nativeUser == 0 || nativeId == 0 || expectedUser == 0 ||
                expectedId == 0) return false;
            // An untagged legacy identity owned by user 1 may always be bound.
            if (nativeUser == 1 && schema == 0 && taggedWorld == 0 && taggedUser == 0 &&
                taggedId == 0) return true;
            // With recorded intent, user 1 or the exact expected identity may bind, as long as
            // each tag is unset or agrees with this world and the expected user and id.
            return recordedIntent && (nativeUser == 1 ||
                nativeUser == expectedUser && nativeId == expectedId) &&
                (schema == 0 || schema == 1) &&
                (taggedWorld == 0 || taggedWorld == world) &&
                (taggedUser == 0 || taggedUser == expectedUser) &&
                (taggedId == 0 || taggedId == (long)(ulong)expectedId);
        }
    }
}
