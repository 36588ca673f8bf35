/*
 * Keeps the state of one checkpoint exchange as an immutable value. The state holds an identity, a
 * 32-hex session, a Committed record and at most one pending record. Every reducer first checks
 * the caller's identity and session, then returns Rejected, Duplicate or Changed. It hands back
 * the same instance through `next` unless the outcome is Changed. The usual path is Prepare, which
 * adds a Prepared record at committed sequence + 1, then StageResult, which attaches a digest,
 * then CommitResult, which promotes the pending record and clears it. MarkAmbiguous may flag the
 * pending record before the commit. Restore rebuilds persisted records and throws on the same
 * sequence rules.
 */
using System;

namespace Beyond.Core
{
    // Proof of one exchange. Preparation and ambiguity retain the same proof;
    // only the lifecycle phase distinguishes them.
    public sealed class ServerCharacterCheckpointRecord
    {
        /// <summary>
        /// The constructor assigns every property first and then checks Valid, so an invalid token,
        /// phase or digest combination throws instead of producing a record.
        /// </summary>
        public ServerCharacterCheckpointRecord(ServerCharacterCheckpointToken token, ServerCharacterCheckpointPhase phase, string resultDigest = "")
        {
            Token = token;
            Phase = phase;
            ResultDigest = resultDigest;
            if (!Valid)
                throw new ArgumentException("Invalid server-character checkpoint record.");
        }

        public ServerCharacterCheckpointToken Token { get; }
        public ServerCharacterCheckpointPhase Phase { get; }
        public string ResultDigest { get; }

        /// <summary>
        /// Prepared requires an empty digest, Ambiguous accepts an empty or well-formed digest, and
        /// ResultStaged and Committed require a well-formed one; any other phase value is invalid.
        /// For example, a Committed record with "" fails.
        /// </summary>
        public bool Valid => Token.Valid &&
            ((Phase == ServerCharacterCheckpointPhase.Prepared && ResultDigest == "") ||
             (Phase == ServerCharacterCheckpointPhase.Ambiguous && (ResultDigest == "" || ServerCharacterCheckpointState.Digest(ResultDigest))) ||
             ((Phase == ServerCharacterCheckpointPhase.ResultStaged || Phase == ServerCharacterCheckpointPhase.Committed)
                && ServerCharacterCheckpointState.Digest(ResultDigest)));
    }

    // One authenticated thread for one portable save. Session rebind,
    // prepare, stage, commit, and ambiguity are deterministic reducers over
    // this same state.
    public sealed class ServerCharacterCheckpointState
    {
        /// <summary>
        /// The constructor performs no checks. It is reached only through Restore, which validates,
        /// or through reducers that build records under the same rules.
        /// </summary>
        private ServerCharacterCheckpointState(
            ServerCharacterCheckpointIdentity identity,
            string session,
            ServerCharacterCheckpointRecord committed,
            ServerCharacterCheckpointRecord pending)
        {
            Identity = identity;
            Session = session;
            Committed = committed;
            Pending = pending;
        }

        public ServerCharacterCheckpointIdentity Identity { get; }
        public string Session { get; }
        public ServerCharacterCheckpointRecord Committed { get; }
        public ServerCharacterCheckpointRecord Pending { get; }
        /// <summary>
        /// The value is 0 when nothing is committed, so the first Prepare must carry sequence 1.
        /// </summary>
        public long CommittedSequence => Committed?.Token.Sequence ?? 0;
        /// <summary>
        /// The flag is true for a pending record in any phase, including Ambiguous.
        /// </summary>
        public bool MutationBlocked => Pending != null;

        public static ServerCharacterCheckpointState Create(
            ServerCharacterCheckpointIdentity identity,
            string session)
            => Restore(identity, session, null, null);

        public static ServerCharacterCheckpointState Restore(
            ServerCharacterCheckpointIdentity identity,
            string session,
            ServerCharacterCheckpointRecord committed,
            ServerCharacterCheckpointRecord pending)
        {
            // A committed record must be in the Committed phase. A pending record may be in any
            // valid phase other than Committed.
            if (!identity.Valid || !GuidIdentity(session) ||
                (committed != null && (!committed.Valid || committed.Phase != ServerCharacterCheckpointPhase.Committed)) ||
                (pending != null && (!pending.Valid || pending.Phase == ServerCharacterCheckpointPhase.Committed)))
                throw new ArgumentException("Unsupported server-character checkpoint identity or phase.");
            // The pending record must be exactly one past the committed sequence and must use a
            // different operation. For example, committed sequence 4 allows only a pending 5. The
            // long.MaxValue test stops the + 1 from overflowing.
            long committedSequence = committed?.Token.Sequence ?? 0;
            if (pending != null && (committedSequence == long.MaxValue ||
                pending.Token.Sequence != committedSequence + 1 ||
                (committed != null && pending.Token.Operation == committed.Token.Operation)))
                throw new ArgumentException("Conflicting server-character checkpoint sequence retained.");
            return new ServerCharacterCheckpointState(identity, session, committed, pending);
        }

        // A live server session may replace the connection epoch
        // for the same stable account/save/character/operator identity.
        public ServerCharacterCheckpointDecision RebindSession(
            ServerCharacterCheckpointIdentity identity,
            string expectedSession,
            string nextSession,
            out ServerCharacterCheckpointState next)
        {
            // Starting from `next = this` means every Rejected or Duplicate outcome leaves the
            // caller holding the unchanged state.
            next = this;
            if (!Bound(identity, expectedSession) || !GuidIdentity(nextSession))
                return ServerCharacterCheckpointDecision.Rejected;
            // Rebinding to the current session again is reported as Duplicate and allocates
            // nothing.
            if (nextSession == Session)
                return ServerCharacterCheckpointDecision.Duplicate;
            // Only the session changes. The committed and pending records carry over, so an
            // exchange in flight survives the rebind, while calls using the old session now fail
            // Bound.
            next = new ServerCharacterCheckpointState(Identity, nextSession, Committed, Pending);
            return ServerCharacterCheckpointDecision.Changed;
        }

        public ServerCharacterCheckpointDecision Prepare(
            ServerCharacterCheckpointIdentity identity,
            string session,
            ServerCharacterCheckpointToken token,
            out ServerCharacterCheckpointState next)
        {
            next = this;
            if (!Bound(identity, session) || !token.Valid)
                return ServerCharacterCheckpointDecision.Rejected;
            // While a record is pending, only a retry whose token matches it counts as Duplicate.
            // Any other token is refused, so only one preparation exists at a time.
            if (Pending != null)
            {
                if (!Pending.Token.Matches(token))
                    return ServerCharacterCheckpointDecision.Rejected;
                return ServerCharacterCheckpointDecision.Duplicate;
            }
            // Replaying the already committed token is reported as Duplicate rather than Rejected.
            if (Committed?.Token.Matches(token) == true)
                return ServerCharacterCheckpointDecision.Duplicate;
            // The authority expects exactly the next sequence. A competing relink
            // for the same save-generation or a dishonest/stopped client gap is
            // rejected before it can create an ordered preparation.
            if (CommittedSequence == long.MaxValue || token.Sequence != CommittedSequence + 1 ||
                (Committed != null && token.Operation == Committed.Token.Operation))
                return ServerCharacterCheckpointDecision.Rejected;
            // The new pending record starts Prepared with an empty digest, as Valid requires.
            next = new ServerCharacterCheckpointState(
                Identity, Session, Committed,
                new ServerCharacterCheckpointRecord(token, ServerCharacterCheckpointPhase.Prepared));
            return ServerCharacterCheckpointDecision.Changed;
        }

        public ServerCharacterCheckpointDecision StageResult(
            ServerCharacterCheckpointIdentity identity,
            string session,
            ServerCharacterCheckpointToken token,
            string resultDigest,
            out ServerCharacterCheckpointState next)
        {
            next = this;
            if (!Bound(identity, session) || !token.Valid || !Digest(resultDigest))
                return ServerCharacterCheckpointDecision.Rejected;
            // With nothing pending, the only accepted call is a replay of the committed token with
            // the identical digest.
            if (Pending == null)
            {
                if (Committed != null && Committed.Token.Matches(token) &&
                    Committed.ResultDigest == resultDigest)
                    return ServerCharacterCheckpointDecision.Duplicate;
                return ServerCharacterCheckpointDecision.Rejected;
            }
            if (!Pending.Token.Matches(token))
                return ServerCharacterCheckpointDecision.Rejected;
            // Once a digest is staged it is fixed. Resending the same digest is Duplicate, and a
            // different digest is Rejected.
            if (Pending.ResultDigest != "")
                return Pending.ResultDigest == resultDigest
                    ? ServerCharacterCheckpointDecision.Duplicate
                    : ServerCharacterCheckpointDecision.Rejected;
            // An Ambiguous record stays Ambiguous but gains the digest. A Prepared record moves to
            // ResultStaged.
            next = new ServerCharacterCheckpointState(
                Identity, Session, Committed,
                new ServerCharacterCheckpointRecord(
                    token,
                    Pending.Phase == ServerCharacterCheckpointPhase.Ambiguous
                        ? ServerCharacterCheckpointPhase.Ambiguous
                        : ServerCharacterCheckpointPhase.ResultStaged,
                    resultDigest));
            return ServerCharacterCheckpointDecision.Changed;
        }

        public ServerCharacterCheckpointDecision CommitResult(
            ServerCharacterCheckpointIdentity identity,
            string session,
            ServerCharacterCheckpointToken token,
            string resultDigest,
            out ServerCharacterCheckpointState next)
        {
            next = this;
            if (!Bound(identity, session) || !token.Valid || !Digest(resultDigest))
                return ServerCharacterCheckpointDecision.Rejected;
            if (Pending == null)
            {
                if (Committed != null && Committed.Token.Matches(token) &&
                    Committed.ResultDigest == resultDigest)
                    return ServerCharacterCheckpointDecision.Duplicate;
                return ServerCharacterCheckpointDecision.Rejected;
            }
            // The committed digest must equal the one already held on the pending record. That
            // record may be ResultStaged or Ambiguous.
            if (!Pending.Token.Matches(token) || Pending.ResultDigest != resultDigest)
                return ServerCharacterCheckpointDecision.Rejected;
            // The pending record becomes the new Committed record and the pending slot empties,
            // which unblocks mutation and raises CommittedSequence by one.
            next = new ServerCharacterCheckpointState(Identity, Session,
                new ServerCharacterCheckpointRecord(token, ServerCharacterCheckpointPhase.Committed, resultDigest), null);
            return ServerCharacterCheckpointDecision.Changed;
        }

        public ServerCharacterCheckpointDecision MarkAmbiguous(
            ServerCharacterCheckpointIdentity identity,
            string session,
            ServerCharacterCheckpointToken token,
            out ServerCharacterCheckpointState next)
        {
            next = this;
            // The call needs an existing pending record that matches the token. Marking is
            // idempotent and keeps whatever digest was already staged.
            if (!Bound(identity, session) || Pending == null || !Pending.Token.Matches(token))
                return ServerCharacterCheckpointDecision.Rejected;
            if (Pending.Phase == ServerCharacterCheckpointPhase.Ambiguous)
                return ServerCharacterCheckpointDecision.Duplicate;
            next = new ServerCharacterCheckpointState(Identity, Session, Committed,
                new ServerCharacterCheckpointRecord(token, ServerCharacterCheckpointPhase.Ambiguous, Pending.ResultDigest));
            return ServerCharacterCheckpointDecision.Changed;
        }

        /// <summary>
        /// Both the stored identity and the session must equal the caller's, and the session must
        /// also be well formed.
        /// </summary>
        private bool Bound(ServerCharacterCheckpointIdentity identity, string session)
            => Identity.Matches(identity) && Session == session && GuidIdentity(session);

        /// <summary>
        /// The value must be exactly 32 hex digits, not all zero, and must round-trip through
        /// ToString("N"). Because that output is lowercase, an uppercase string is rejected even
        /// though it parses.
        /// </summary>
        public static bool GuidIdentity(string value)
            => value != null && value.Length == 32 && Guid.TryParseExact(value, "N", out Guid parsed) &&
                parsed != Guid.Empty && value == parsed.ToString("N");
        /// <summary>
        /// Digest format checking is delegated entirely to RecreationCommit.Digest.
        /// </summary>
        public static bool Digest(string value) => RecreationCommit.Digest(value);
    }
}
