/*
 * Maps a valid commerce operation to a protected slot. Entries give "entry". Purchases whose
 * source is "anvil:" or "runechest:" followed by the operation's own id give "private" or
 * "runicchest". Everything else gives null.
 */
namespace Beyond.Core;

public static class FinancialCompletionSlots
{
    public static string? ProtectedSlot(CommerceOperation? operation)
    {
        if (operation == null || !operation.Valid) return null;
        if (operation.kind == "entry") return "entry";
        if (operation.kind != "purchase") return null;
        if (operation.source == "anvil:" + operation.id) return "private";
        if (operation.source == "runechest:" + operation.id) return "runicchest";
        return null;
    }
}
