/*
 * Pure yes-or-no checks over world, user, id, epoch, schema and sequence values. Nothing is
 * stored, so calls can come in any order. KnownEpoch, which accepts only 0 or Epoch, underlies the
 * epoch checks. Matches is the base identity comparison, which CanBind widens and
 * IndependentCurrent narrows. A zero tagged field usually means no tag was recorded.
 */
using System.Globalization;

namespace Beyond.Plugin.Integration;

/// <summary>
/// Exact arithmetic preconditions for POV-67 island identity.
/// </summary>
internal static class Pov6IslandIdentityRules
{
    internal const int Epoch = 67;

    internal static bool KnownEpoch(int epoch)
    {
        return epoch == 0 || epoch == Epoch;
    }

    internal static bool AdoptionTransition(
        long world, long oldUser, uint oldId, long user, uint id,
        int schema, long taggedWorld, long taggedUser, long taggedId)
    {
        // All five ids must be nonzero. Each tagged field is checked on its own, so a tag that
        // pairs the old user with the new id also passes.
        if (world == 0 || oldUser == 0 || oldId == 0 || user == 0 || id == 0 || schema is not (0 or 1))
            return false;
        return (taggedWorld == 0 || taggedWorld == world) &&
               (taggedUser == 0 || taggedUser == oldUser || taggedUser == user) &&
               (taggedId == 0 || taggedId == oldId || taggedId == id);
    }

    internal static bool CompletionFrontier(
        int schema, long sequence, string challenge, long retiredSequence,
        long? lastDoneSequence, long? pendingSequence = null)
    {
        // Schema 1 needs no sequence data. Only schema 2 is checked further, and any other schema
        // fails.
        if (schema == 1)
            return true;
        // A null lastDoneSequence makes the lifted < comparison false, so the following clause
        // covers it. Example: sequence 5 with retired 5 passes when lastDone is 4 or null, while
        // retired 3 needs lastDone to be exactly 5.
        if (schema != 2 || sequence < 0 ||
            !System.Guid.TryParseExact(challenge, "N", out var parsed) ||
            parsed == System.Guid.Empty ||
            retiredSequence < 0 || retiredSequence > sequence ||
            !(lastDoneSequence == sequence ||
              (sequence == retiredSequence && lastDoneSequence < sequence) ||
              (lastDoneSequence is null && sequence == retiredSequence)))
            return false;
        // A pending step, if given, must be exactly sequence + 1, such as 5 then 6. The MaxValue
        // guard keeps the addition from overflowing, and pending 0 is accepted only alongside
        // sequence 0.
        return pendingSequence is null ||
               (pendingSequence == 0 && sequence == 0) ||
               (sequence < long.MaxValue && pendingSequence == sequence + 1);
    }

    internal static bool CurrentEpoch(int authorization, int actor)
    {
        return KnownEpoch(authorization) && authorization == actor;
    }

    internal static bool AdditivePrivateChest(bool completeCensus, bool exactAnchor, bool present, bool linked)
    {
        return completeCensus && exactAnchor && !present && !linked;
    }

    internal static bool NativePrivateCanonical(
        long world, int selectedEpoch, int actorEpoch, int identitySchema,
        long taggedWorld, long taggedUser, long taggedId)
    {
        // The tagged id is a long that must fit a nonzero uint, so 0 or anything above
        // uint.MaxValue fails.
        return world != 0 && KnownEpoch(selectedEpoch) && actorEpoch == selectedEpoch &&
               identitySchema == 1 && taggedWorld == world && taggedUser != 0 &&
               taggedId > 0 && taggedId <= uint.MaxValue;
    }

    internal static bool NativePrivateEncounter(
        long world, int epoch, string encounter, int anchorLevel,
        int actorLevel, float anchorX, float anchorY, float anchorZ,
        float actorX, float actorY, float actorZ, string service = "anvil")
    {
        // Coordinates must be finite and exactly equal, with no tolerance. Levels must match and
        // range from 1 to 1000.
        if (service is not ("anvil" or "runechest") ||
            world == 0 || !KnownEpoch(epoch) ||
            anchorLevel < 1 || anchorLevel > 1000 ||
            actorLevel != anchorLevel ||
            !float.IsFinite(anchorX) || !float.IsFinite(anchorY) || !float.IsFinite(anchorZ) ||
            anchorX != actorX || anchorY != actorY || anchorZ != actorZ)
            return false;
        var suffix = world.ToString(CultureInfo.InvariantCulture);
        // Example: world 42, epoch 67 and service runechest expect
        // beyond-island:42:pov67:runechest. Epoch 0 drops the pov67 segment.
        var expected = epoch == 0
            ? "beyond-island:" + suffix + ":"
            : "beyond-island:" + suffix + ":pov67:";
        return encounter == expected + service;
    }

    internal static bool HostEpoch(int authorization, int actor, int selected)
    {
        return KnownEpoch(selected) && authorization == selected && actor == selected;
    }

    internal static bool LegacyCompatibility(
        bool legacy, bool authorized, bool completed, bool resetBegun, bool currentActor)
    {
        return legacy && !authorized && !completed && !resetBegun && !currentActor;
    }

    internal static bool ResetAuthorization(
        int schema, long world, long authorizedWorld, int epoch, string scope)
    {
        // Unlike KnownEpoch, this rejects epoch 0. The scope must match this exact text.
        return schema == 1 && world != 0 && authorizedWorld == world &&
               epoch == Epoch && scope == "island-services-and-stored-contents";
    }

    internal static bool Matches(
        long world, long nativeUser, uint nativeId,
        long expectedUser, uint expectedId,
        int schema, long taggedWorld, long taggedUser, long taggedId)
    {
        if (world == 0 || nativeUser == 0 || nativeId == 0 ||
            expectedUser == 0 || expectedId == 0)
            return false;
        // Schema 0 means untagged: every tag must be 0, and the native pair must equal the
        // expected one. Schema 1 checks the tag instead and only needs the native ids to be
        // nonzero. Any other schema fails.
        return schema == 0
            ? taggedWorld == 0 && taggedUser == 0 && taggedId == 0 &&
              nativeUser == expectedUser && nativeId == expectedId
            : schema == 1 && taggedWorld == world && taggedUser == expectedUser &&
              taggedId == expectedId;
    }

    internal static bool CanBind(
        long world, long nativeUser, uint nativeId,
        long expectedUser, uint expectedId,
        int schema, long taggedWorld, long taggedUser, long taggedId,
        bool recordedIntent)
    {
        if (Matches(world, nativeUser, nativeId, expectedUser, expectedId,
                    schema, taggedWorld, taggedUser, taggedId))
            return true;
        // Repeats the nonzero guard because Matches can fail for either reason.
        if (world == 0 || nativeUser == 0 || nativeId == 0 ||
            expectedUser == 0 || expectedId == 0)
            return false;
        // Native user 1 with no tag binds without recordedIntent, whatever nonzero ids are
        // expected.
        if (nativeUser == 1 && schema == 0 && taggedWorld == 0 &&
            taggedUser == 0 && taggedId == 0)
            return true;
        return recordedIntent &&
               (nativeUser == 1 || (nativeUser == expectedUser && nativeId == expectedId)) &&
               (schema == 0 || schema == 1) &&
               (taggedWorld == 0 || taggedWorld == world) &&
               (taggedUser == 0 || taggedUser == expectedUser) &&
               (taggedId == 0 || taggedId == expectedId);
    }

    internal static bool IndependentCurrent(
        long world, long nativeUser, uint nativeId,
        long expectedUser, uint expectedId,
        int schema, long taggedWorld, long taggedUser, long taggedId)
    {
        // Also rejects schema 0 with native user 1, which under Matches means the expected user is
        // 1 as well.
        return Matches(world, nativeUser, nativeId, expectedUser, expectedId, schema,
                       taggedWorld, taggedUser, taggedId) &&
               (schema == 1 || nativeUser != 1);
    }
}
