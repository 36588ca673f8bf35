/*
 * Builds the triangle index list for a row-major grid of 49 x 103 vertices, two triangles per
 * cell, for the ground heightfield mesh.
 */
namespace Beyond.Core;

/// <summary>
/// Triangle indices for the Columns x Rows ground heightfield grid.
/// </summary>
public static class NumberedGroundGeometry
{
    public const int Columns = 49, Rows = 103;

    public static int[] TopTriangles()
    {
        // The array holds 102 x 48 cells x 6 indices = 29,376 entries. A vertex's index is row *
        // Columns + column.
        var triangles = new int[(Rows - 1) * (Columns - 1) * 6];
        var index = 0;
        for (var row = 0; row < Rows - 1; row++)
            for (var column = 0; column < Columns - 1; column++)
            {
                int topLeft = row * Columns + column, topRight = topLeft + 1;
                int bottomLeft = topLeft + Columns, bottomRight = bottomLeft + 1;
                // Each cell is split along its topRight–bottomLeft diagonal, and both triangles
                // use the same winding.
                triangles[index++] = topLeft;
                triangles[index++] = bottomLeft;
                triangles[index++] = topRight;
                triangles[index++] = topRight;
                triangles[index++] = bottomLeft;
                triangles[index++] = bottomRight;
            }
        return triangles;
    }
}
