namespace Beyond.Core;


// Stable facts about the mine stone texture: its resource, asset path,
// expected hash and sizes, and which scenery pieces use it.
public static class QuestMineStoneArt
{
    public const string Resource = "Beyond.Quest.MineStone.png";
    public const string AssetPath = "assets/quests/stone/mine-stone-v1.png";
    public const string Sha256 = "93C4C44BCF78EF59F5C7DE4D59D131CAAA730B8F8A17166B57FA323112DAF3C2";
    public const int Size = 1254;
    public const int EncodedBytes = 3379085;
    public const float TextureScale = .7f;

    // Only walls receive the reduced texture scale.
    public static float ScaleFor(QuestSceneryPiece piece) =>
        piece.Kind == QuestSceneryKind.Wall ? TextureScale : 1;

    /// <summary>
    /// Membership follows the material family reported by the mesh, not the piece kind.
    /// </summary>
    public static bool Uses(QuestSceneryPiece piece)
    {
        var family = QuestSceneryMesh.MaterialFamily(piece);
        return family is "stone" or "masonry";
    }
}
