/*
 * Rules for the Rune of Recreation. They cover commit records ordered per character and epoch,
 * drop eligibility, and a deterministic drop identity. A tracker holds each started drop to one
 * frozen payload hash until it is published or abandoned. The file also covers the shop price
 * migration and a spawn command parser. Hashes are 64 lowercase hex digits, and ids are GUIDs in N
 * form.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Beyond.Core;

public sealed class RecreationCommit
{
    public int schema = 1;
    public string epoch = "";
    public string id = "";
    public string beforeHash = "";
    public string resultHash = "";
    public long character;
    public long sequence;

    public bool Valid => schema == 1 && character != 0 &&
        Guid.TryParseExact(epoch, "N", out _) &&
        Guid.TryParseExact(id, "N", out _) &&
        sequence > 0 && Digest(beforeHash) && Digest(resultHash);

    /// <summary>
    /// A valid commit covers any earlier sequence of the same character and epoch; at an equal
    /// sequence it covers only an identical operation.
    /// </summary>
    public bool Covers(RecreationCommit operation) => Valid && operation.Valid &&
        character == operation.character && epoch == operation.epoch &&
        (sequence > operation.sequence ||
         (sequence == operation.sequence && id == operation.id &&
          beforeHash == operation.beforeHash && resultHash == operation.resultHash));

    /// <summary>
    /// Uppercase hex fails, so digests must be lowercase.
    /// </summary>
    public static bool Digest(string? value) => value is
        { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

public static class RecreationDropRules
{
    public const int Quantity = 1;

    /// <summary>
    /// Needs a named creature with a boss rule whose minimum tier is at least 8; tier must be 8 to
    /// 10 and not below that minimum.
    /// </summary>
    public static bool Eligible(int tier, string? creatureId, bool named)
        => tier is >= 8 and <= 10 && named &&
           RiftBossTierRules.HasBossRule(creatureId) &&
           RiftBossTierRules.MinimumTier(creatureId) >= 8 &&
           tier >= RiftBossTierRules.MinimumTier(creatureId);
    /// <summary>
    /// The non-short-circuit &amp; evaluates Eligible even when a later flag already rules the drop
    /// out.
    /// </summary>
    public static bool CanBegin(int tier,string? creatureId,bool named,
        bool credited,bool hasProof,bool cheated,bool attempted)=>
        Eligible(tier,creatureId,named)&credited&hasProof&!cheated&!attempted;
    public static string Identity(string run,string encounterHash,int actor,
        long user,uint serial)
    {
        if(!Guid.TryParseExact(run,"N",out Guid parsedRun))
            throw new ArgumentException("Invalid Rift run.",nameof(run));
        // The hash is lowercased before both validation and hashing, so uppercase input is
        // accepted and yields the same identity.
        if(encounterHash is null || !DigestValid(encounterHash.ToLowerInvariant()))
            throw new ArgumentException("Invalid encounter identity.",nameof(encounterHash));
        if(actor is < 0 or >= 2000 || user==0 || serial==0)
            throw new ArgumentOutOfRangeException(nameof(actor));
        // Re-formatting the parsed run normalizes its case, and the fixed prefix keeps this hash
        // input distinct.
        string domain="beyond-rift-recreation-rune-v1|"+parsedRun.ToString("N")
            +"|"+ encounterHash.ToLowerInvariant()+"|"+
            actor.ToString(CultureInfo.InvariantCulture)+"|"+
            user.ToString(CultureInfo.InvariantCulture)+"|"+
            serial.ToString(CultureInfo.InvariantCulture);
        using var sha256=SHA256.Create();
        byte[] hash=sha256.ComputeHash(Encoding.UTF8.GetBytes(domain));
        // The first 16 digest bytes become a GUID; the constructor reads its first three fields
        // little-endian, so the N string is not the plain hex of those bytes.
        byte[] bytes=new byte[16]; Array.Copy(hash,bytes,16);
        var id=new Guid(bytes); return id.ToString("N");
    }
    internal static bool DigestValid(string? value) => value is
        { Length: 64 } && value.All(c=>c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

public sealed class RecreationDropPublications
{
    /// <summary>
    /// Null means started with no intent yet; an entry stays until Published or
    /// FailedBeforePublication removes it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,string?> _pending=
        new(StringComparer.Ordinal);

    public void Started(string identity)
    {
        // At most 2000 operations can be pending, and a pending identity cannot be started again.
        if(!Guid.TryParseExact(identity,"N",out _) || _pending.ContainsKey(identity)
           || _pending.Count>=2000)
            throw new InvalidOperationException(
                "Invalid or repeated Rune of Recreation publication identity.");
        _pending.Add(identity,null);
    }
    public void Intent(string identity,string hash)
    {
        // Intent can be recorded only once per started identity.
        if(!_pending.TryGetValue(identity,out string? existing) || existing is not null ||
           !RecreationDropRules.DigestValid(hash))
            throw new InvalidOperationException(
                "Rune of Recreation payload intent differs from its exact started operation.");
        _pending[identity]=hash;
    }
    public void Published(string identity,string intended,string actual)
    {
        // Both intended and actual must equal the frozen hash; on any mismatch the entry stays
        // pending, so Unresolved remains true.
        if(!_pending.TryGetValue(identity,out string? existing) || existing is null ||
           existing!=intended || existing!=actual)
            throw new InvalidOperationException(
                "Rune of Recreation publication differs from its frozen payload; evidence retained.");
        _pending.Remove(identity);
    }
    public void FailedBeforePublication(string identity)
    {
        if(!_pending.Remove(identity))
            throw new InvalidOperationException(
                "Rune of Recreation has no exact unpublished operation.");
    }
    public bool Unresolved=>_pending.Count!=0;
}

public static class RecreationShopRules
{
    public const string StockId="mellarel.beyond.rune-recreation";
    public const string CarrierId="PT_GreatRuneOfFate";
    public const int Floor=20;
    public const int DefaultPrice=10000;
    public const int PreviousDefaultPrice=25000;
    public const int PriceMigrationRevision=2;

    // Revision 2 corrects the first public shipment without overwriting an
    // administrator-selected value.
    public static int MigrateDefaultPrice(int configuredPrice, int shopRevision)
        => shopRevision<PriceMigrationRevision && configuredPrice==PreviousDefaultPrice
            ? DefaultPrice
            : configuredPrice;
}

public static class RecreationSpawnRules
{
    public const string Alias="Beyond_RuneOfRecreation";
    public const int MaximumAmount=100;
    public static bool Matches(string? command,string item)=>
        string.Equals(command,"spawn",StringComparison.OrdinalIgnoreCase) &&
        string.Equals(item,Alias,StringComparison.OrdinalIgnoreCase);
    public static bool TryAmount(System.Collections.Generic.IReadOnlyList<string> args,int start,out int amount)
    {
        amount=0;
        // At most one argument may follow start, and with none the amount is 1. "5" gives 5, but
        // "+5" fails because NumberStyles.None forbids signs. "0" and "101" fail the 1 to 100
        // range.
        if(start<0 || start>args.Count || args.Count-start>1) return false;
        if(start==args.Count){amount=1;return true;}
        return int.TryParse(args[start],NumberStyles.None,CultureInfo.InvariantCulture,out amount) &&
               amount>=1 && amount<=MaximumAmount;
    }
}
