namespace Beyond.Plugin.Integration;

/// <summary>
/// Orders prophecy shrine activations against numbered proofs. A live shrine records Before, the
/// proof order that was next when it activated; the original "shrine" record kind carries no
/// frontier and keeps Before at -1. A proof with an order below Before came earlier and must
/// finish the shrine's character before the shrine is issued; a later proof waits for the shrine
/// instead. A shrine without a frontier waits for every matching proof and blocks none.
/// </summary>
internal static class ProphecyShrineOrder
{
    internal static string RecordKind(int before) => before < 0 ? "shrine" : "shrine-v2";

    /// <summary>
    /// "shrine" records carry no frontier; "shrine-v2" records name a frontier no later than the
    /// next proof order known at the point they were read.
    /// </summary>
    internal static bool ValidFrontier(string kind, int before, int nextProof)
        => kind == "shrine" ? before == -1 : kind == "shrine-v2" && before >= 0 && before <= nextProof;

    /// <summary>The proof came before the shrine, so the shrine waits for it.</summary>
    internal static bool Precedes(int before, int order) => before < 0 || order < before;

    /// <summary>An unissued shrine holds back the proofs that came after it.</summary>
    internal static bool BlocksProof(int before, int order, bool issued)
        => !issued && before >= 0 && order >= before;

    /// <summary>A proof is kept while an unissued shrine still waits for it.</summary>
    internal static bool RetainsProof(int before, int order, bool issued)
        => !issued && Precedes(before, order);

    /// <summary>
    /// The shrine and the proof concern the same run, character and character epoch; a shrine
    /// without a frontier that recorded no epoch matches any epoch.
    /// </summary>
    internal static bool SameRecipient(int before, string shrineRun, long shrineCharacter, string shrineEpoch,
        string proofRun, long proofCharacter, string proofEpoch)
        => shrineRun == proofRun && shrineCharacter == proofCharacter
            && (shrineEpoch == proofEpoch || (before < 0 && string.IsNullOrEmpty(shrineEpoch)));
}
