/*
 * Mutable holder for a part's finish, solidity, name and mesh.
 */
namespace Beyond.Core;

public sealed class AuricPart
{
    public AuricFinish Finish;
    public bool Solid;
    public string Name = "";
    public RealmSurfaceMesh Mesh = new RealmSurfaceMesh();
}
