/*
 * Holds the shop's identifiers and default price; BoundCompletion requires a completed state whose
 * nonzero owner is this character and whose nonzero world is the current one.
 */
namespace Beyond.Core;

public static class MirrorShopRules
{
    public const string StockId = "mellarel.beyond.rune-mirroring";
    public const string CarrierId = "PT_GreatRuneOfFate";
    public const string BalrogDefeatKey = "mellarel.beyond.quest.balrog-defeated.v1";
    public const int DefaultPrice = 1000000;

    public static bool BoundCompletion(bool completed, long owner, long character,
        long world, long currentWorld) =>
        completed && owner != 0 && owner == character && world != 0 && world == currentWorld;
}
