/*
 * Decides mirror rune drops deterministically: Identity hashes the recreation identity fragment
 * under a fixed prefix into a 32-character GUID, and Drops hashes that GUID again so that about
 * one identity in 1000 drops. MirrorOperationProof checks that a proof record is well formed and
 * matches another.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace Beyond.Core;

public static class MirrorDropRules
{
    public const int Quantity = 1;
    public const int OneIn = 1000;

    public static bool Eligible(int tier, string creatureId, bool named) =>
        RecreationDropRules.Eligible(tier, creatureId, named);

    public static bool CanBegin(int tier, string? creatureId, bool named,
        bool credited, bool hasProof, bool cheated, bool attempted) =>
        Eligible(tier, creatureId!, named) && credited && hasProof && !cheated && !attempted;

    public static string Identity(string run, string encounters, int actor, long user, uint serial)
    {
        string fragment = RecreationDropRules.Identity(run, encounters, actor, user, serial);
        using var sha = SHA256.Create();
        var hashed = sha.ComputeHash(Encoding.UTF8.GetBytes("beyond-rift-mirroring-rune-v1|" + fragment));
        var bytes = new byte[16];
        // Keeps the first 16 of the 32 SHA-256 bytes, so the same inputs always give the same
        // identity.
        Array.Copy(hashed, bytes, bytes.Length);
        return new Guid(bytes).ToString("N");
    }

    public static bool Drops(string identity)
    {
        if (!Guid.TryParseExact(identity, "N", out var guid))
            throw new ArgumentException("Invalid mirror drop identity.");
        using var sha = SHA256.Create();
        var id = sha.ComputeHash(guid.ToByteArray());
        // Reads the first four hash bytes as a little-endian unsigned value; the drop happens when
        // it is a multiple of 1000.
        return (uint)(id[0] | id[1] << 8 | id[2] << 16 | id[3] << 24) % OneIn == 0;
    }
}

public sealed class MirrorOperationProof
{
    public int schema = 1;
    public string id = "", before = "", original = "", result = "", rune = "";
    public long character;
    public bool Valid => schema == 1 && character != 0 &&
        Guid.TryParseExact(id, "N", out _) && Digest(before) && Digest(original) &&
        Digest(result) && Digest(rune);
    /// <summary>
    /// Both proofs must be valid and agree on every field.
    /// </summary>
    public bool Covers(MirrorOperationProof? other) => other is not null &&
        Valid && other.Valid && character == other.character && id == other.id &&
        before == other.before && original == other.original && result == other.result && rune == other.rune;
    /// <summary>
    /// Requires exactly 64 lowercase hex characters, the form of a SHA-256 hex digest; uppercase
    /// fails.
    /// </summary>
    private static bool Digest(string? value)
    {
        if (value is null || value.Length != 64) return false;
        foreach (var c in value)
            if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
        return true;
    }
}
