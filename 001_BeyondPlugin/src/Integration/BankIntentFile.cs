/*
 * Keeps a per-character bank intent file that is written before any coins move, and decides
 * whether an existing intent blocks new bank work. Blocked first checks the dismissal fence and
 * passive recovery. It then reads and strictly validates the intent and treats it as resolved only
 * when either a completion checkpoint or the receipt stored in the player's custom data confirms
 * the same kind and amount. Begin refuses to write while Blocked is true. It passes the exact
 * bytes to the recovery hook, then writes them to a flushed temp file that is moved or replaced
 * into place.
 */
using System; using System.Globalization; using System.IO; using System.Text; using Beyond.Core; using Beyond.Plugin.World; using Newtonsoft.Json;
namespace Beyond.Plugin.Integration;

internal static class BankIntentFile
{
    /// <summary>
    /// schema defaults to 1 and must still be 1 when read back.
    /// </summary>
    sealed class Intent { public int schema = 1;
        public long character, world; public string transaction = "", kind = "";
        public int amount, beforeBalance; public long revision; }
    static string PathFor(Player player) { return Path.Combine(BeyondDataPaths.Character(
        player.GetPlayerID()), "bank-intent.json"); }
    public static bool Blocked(Player player)
    {
        if (!CharacterSave.DismissalFenceCurrent(player)) return true;
        if (CharacterIntentRecovery.PassiveBlocked(BeyondDataPaths.Character(player.GetPlayerID()),
            CharacterSave.Get(player).dismissedBefore)) return true;
        string path = PathFor(player);
        // With no intent file, nothing blocks. A file whose intent is already resolved also
        // returns false, so Begin may overwrite it.
        if (!File.Exists(path)) return false;
        // The size is checked before reading, with a 16 KiB limit. Bad files throw rather than
        // return true, and the file is left on disk.
        if (new FileInfo(path).Length > 16 * 1024)
            throw new InvalidDataException("Beyond bank intent exceeds its size bound; original retained.");
        // TypeNameHandling.None and ignored metadata stop the JSON from choosing .NET types, and
        // MaxDepth limits nesting.
        var intent = JsonConvert.DeserializeObject<Intent>(
            File.ReadAllText(path), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore, MaxDepth = 16 });
        // The transaction must be 32 hex digits (Guid format "N"). The amount must be 500 or 2000,
        // and the balance must be between 0 and 1,000,000,000. Any failure throws and leaves the
        // file in place.
        if (intent == null || intent.schema != 1 || intent.character != player.GetPlayerID()
            || !Guid.TryParseExact(intent.transaction,"N",out _)
            || (intent.kind != "deposit" && intent.kind != "withdraw")
            || (intent.amount != 500 && intent.amount != 2000) || intent.beforeBalance < 0
            || intent.beforeBalance > 1_000_000_000 || intent.revision < 0)
            throw new InvalidDataException("Invalid Beyond character bank intent; original retained. Manual recovery required.");
        // With a completion checkpoint, the intent is blocked unless the checkpoint matches its
        // kind, amount and revision, and the completed count, formatted as "done:<n>", resolves
        // it.
        if (FinancialCompletionCheckpoint.TryBank(player, intent.world, intent.transaction, out int completed))
            return !FinancialCompletionCheckpoint.MatchesBank(player, intent.world, intent.transaction,
                intent.kind, intent.amount, intent.revision)
                || !BankReceipt.ResolvesIntent(
                    "done:" + completed.ToString(CultureInfo.InvariantCulture), intent.kind, intent.amount);
        // With no checkpoint, a missing receipt for the transaction means blocked.
        return !player.m_customData.TryGetValue(
                "mellarel.beyond.bank.character." + intent.transaction, out string receipt)
            || !BankReceipt.ResolvesIntent(receipt, intent.kind, intent.amount);
    }
    public static void Begin(Player player, long world, string transaction, string kind,
        int amount, int balance, long revision)
    {
        long id = player.GetPlayerID(); string dir = BeyondDataPaths.Character(id); string path = PathFor(player);
        // The directory is created first because both the temp file and the recovery hook need it.
        Directory.CreateDirectory(dir); if (Blocked(player))
            throw new InvalidOperationException("Beyond character bank intent is ambiguous; original retained. No inventory replay.");
        var intent = new Intent { character = id, world = world, transaction = transaction, kind = kind,
            amount = amount, beforeBalance = balance, revision = revision };
        // The write completes before the inventory withdrawal that follows it.
        byte[] intentBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(intent));
        CharacterIntentRecovery.BeforeWrite(dir, "bank-intent.json", intentBytes,
            CharacterSave.Get(player).dismissedBefore);
        string temp = path + ".tmp";
        // FileShare.None keeps other handles off the temp file, and Flush(true) forces its bytes
        // to disk before the rename.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        { stream.Write(intentBytes, 0, intentBytes.Length); stream.Flush(true); }
        // File.Replace keeps the previous intent as a .bak file. A first write is a plain move.
        if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
    }
}
