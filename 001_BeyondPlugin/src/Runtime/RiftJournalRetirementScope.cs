/*
 * Decides whether a new Rift journal may start, by checking the target directory for retirement
 * evidence that still covers the same identity. RequireFresh validates the identity, then looks
 * for scoped manifests or backups named after the run or expedition, and then reads any unscoped
 * pending retirement through CompletedRecordRetirementFiles.Resume. Each retained candidate must
 * pass KnownScope's exact shape checks, or an exception is thrown rather than a journal allowed.
 * RoomJournalId derives the deterministic journal id that room candidates are matched against.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Plugin.Integration;
using Newtonsoft.Json.Linq;
using Beyond.Core;

namespace Beyond.Plugin.Runtime;

/// <summary>Protects fresh Rift journals until manifest-described retention is complete.</summary>
internal static class RiftJournalRetirementScope
{
    /// <summary>
    /// Throws InvalidDataException whenever a fresh journal must not be created; returning normally
    /// means none of the checks found a conflict.
    /// </summary>
    internal static void RequireFresh(string directory, long world, string run, string expedition)
    {
        CompletedRecordRetirementFiles.Guard(directory);
        // World 0 is rejected, and run and any non-empty expedition must be 32-digit "N" format
        // GUIDs; an empty expedition means a journal with no parent.
        if (world == 0 || !System.Guid.TryParseExact(run, "N", out _) ||
            (expedition.Length > 0 && !System.Guid.TryParseExact(expedition, "N", out _)))
            throw new InvalidDataException("Invalid fresh Rift journal identity.");
        // Any retained scoped checkpoint for this identity blocks a fresh journal.
        if (ScopedEvidence(directory, run) || (expedition.Length > 0 && ScopedEvidence(directory, expedition)))
            throw new InvalidDataException("This Rift identity still has a pending retirement checkpoint; retained.");
        // LegacyPendingId returns "" when nothing is pending, and run is always a non-empty GUID
        // here, so the empty result cannot match it; the expedition comparisons are guarded by its
        // own length check.
        string pending = LegacyPendingId(directory, world, out string pendingExpedition);
        if (pending == run || pendingExpedition == run ||
            (expedition.Length > 0 && (pending == expedition || pendingExpedition == expedition)))
            throw new InvalidDataException("This Rift identity is already covered by pending retirement evidence; retained.");
    }

    /// <summary>
    /// A scope counts as retained if its manifest is pending or a ".bak" file or directory of that
    /// manifest name exists.
    /// </summary>
    private static bool ScopedEvidence(string directory, string scope)
    {
        string backup = Path.Combine(directory, CompletedRecordRetirementFiles.ScopedManifestName(scope) + ".bak");
        return CompletedRecordRetirementFiles.Pending(directory, scope) || File.Exists(backup) ||
            Directory.Exists(backup);
    }

    /// <summary>
    /// Public form that only needs the pending id and discards the parent expedition.
    /// </summary>
    internal static string LegacyPendingId(string directory, long world)
        => LegacyPendingId(directory, world, out _);

    /// <summary>
    /// Returns "" only when there is no unscoped pending manifest and no
    /// "completed-retirement.json.bak" file or directory. Otherwise it must identify exactly a
    /// known candidate or it throws.
    /// </summary>
    private static string LegacyPendingId(string directory, long world, out string expedition)
    {
        expedition = "";
        if (!CompletedRecordRetirementFiles.Pending(directory, null) &&
            !File.Exists(Path.Combine(directory, "completed-retirement.json.bak")) &&
            !Directory.Exists(Path.Combine(directory, "completed-retirement.json.bak")))
            return "";
        string pending = "", parent = "";
        CompletedRecordRetirementFiles.Resume(directory, candidate =>
        {
            // An unrecognised candidate aborts the whole check instead of being skipped.
            if (!KnownScope(directory, world, candidate))
                throw new InvalidDataException("Unrecognized retained Rift journal scope; no fresh journal was created.");
            pending = candidate.Id;
            // For a room candidate, the parent expedition comes from the fence, so RequireFresh
            // can also block that expedition.
            if (candidate.Kind == "rift-room") parent = ((JToken)candidate.Fence).Value<string>("expedition") ?? "";
            return false;
        }, null);
        // Pending evidence that yielded no candidate id is treated as an error, not as nothing
        // pending.
        if (pending.Length == 0) throw new InvalidDataException("Retained Rift journal scope could not be established.");
        expedition = parent;
        return pending;
    }

    /// <summary>
    /// Common checks: the id is an "N" GUID, there are no directories, the only path is
    /// "&lt;id&gt;.jsonl" in this directory, schema is 1, world matches, and the fence's run equals
    /// the candidate id.
    /// </summary>
    private static bool KnownScope(string directory, long world, CompletedRecordRetirementFiles.Candidate candidate)
    {
        JObject fence = candidate.Fence;
        if (!System.Guid.TryParseExact(candidate.Id, "N", out _) || candidate.Directories.Length != 0 ||
            !CompletedRecordRetirementFiles.ExactPaths(candidate,
                new[] { Path.Combine(directory, candidate.Id + ".jsonl") }, null) ||
            ((JToken)fence).Value<int?>("schema") != 1 || ((JToken)fence).Value<long?>("world") != world ||
            ((JToken)fence).Value<string>("run") != candidate.Id)
            return false;
        // A run fence must have exactly 8 properties, terminal "run-closed" and a financial array
        // of at most 128 objects. everEntered and noEntryClosed must be booleans that are not both
        // true. payment must be a GUID, or "" only when both flags are false.
        if (candidate.Kind == "rift-run")
        {
            if (((JContainer)fence).Count != 8 || ((JToken)fence).Value<string>("terminal") != "run-closed" ||
                (fence["financial"] as JArray) is not { Count: <= 128 } financial ||
                !financial.All(row => row is JObject) || fence["everEntered"]?.Type != JTokenType.Boolean ||
                fence["noEntryClosed"]?.Type != JTokenType.Boolean ||
                (((JToken)fence).Value<bool>("everEntered") && ((JToken)fence).Value<bool>("noEntryClosed")) ||
                fence["payment"]?.Type != JTokenType.String ||
                !(System.Guid.TryParseExact(((JToken)fence).Value<string>("payment"), "N", out _) ||
                  ((JToken)fence).Value<string>("payment") == "" && !((JToken)fence).Value<bool>("everEntered") &&
                  !((JToken)fence).Value<bool>("noEntryClosed")))
                return false;
        }
        else if (candidate.Kind == "rift-room")
        {
            // A room fence must have exactly 6 properties, terminal "actor-state-settled", a GUID
            // expedition and a logicalRoom that EndlessRiftStreamPlanner can decode. Its id must
            // equal RoomJournalId(expedition, room).
            string? expedition = ((JToken)fence).Value<string?>("expedition");
            long? encoded = ((JToken)fence).Value<long?>("logicalRoom");
            return ((JContainer)fence).Count == 6 && ((JToken)fence).Value<string>("terminal") == "actor-state-settled" &&
                expedition != null && System.Guid.TryParseExact(expedition, "N", out _) &&
                encoded is { } room && EndlessRiftStreamPlanner.TryDecode(room, out _, out _) &&
                RoomJournalId(expedition, room) == candidate.Id;
        }
        else return false;
        // Reached only by run candidates that passed every check.
        return true;
    }

    /// <summary>
    /// Hashes "beyond-continuous-room/&lt;run&gt;/&lt;room&gt;" with SHA-256 and turns the first 16
    /// bytes into a Guid, so the same run and room always give the same id. Guid's byte constructor
    /// reorders the first three groups, so the "N" text is not simply the hash prefix in hex.
    /// </summary>
    internal static string RoomJournalId(string run, long room)
    {
        using SHA256 sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("beyond-continuous-room/" +
            run + "/" + room.ToString(CultureInfo.InvariantCulture)));
        byte[] id = new byte[16];
        System.Array.Copy(hash, id, 16);
        return new System.Guid(id).ToString("N");
    }
}
