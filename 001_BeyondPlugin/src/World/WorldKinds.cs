/*
 * Holds interaction and portal style kinds plus scenery material limits.
 */
namespace Beyond.Plugin.World;

internal enum InteractionKind { Stone, Gate, Trader, Exit, ShopPortal, RealmExit, Prophecy }

internal enum RiftPortalStyle { Tear, CosmicTrader, QuestMine, Empowered, CorruptedEmpowered, UberEmpowered }

internal static class SceneryMaterialLimits
{
    internal const int Templates = 64;
    internal const int PerTemplate = 128;
    /// <summary>
    /// Equals Templates times PerTemplate: 64 × 128 = 8192.
    /// </summary>
    internal const int Catalogue = 8192;
    internal const int EcologyTemplates = 58;
}
