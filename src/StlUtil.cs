/*
 * Works on STL triangle data: bounds of all vertices, display meshes in chunks, merged files, and
 * files moved by an offset and a matrix. Each call builds new objects and leaves the files passed
 * in unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using IxMilia.Stl;
using UnityEngine;

public static class StlUtil
{
    // A mesh holds at most 65,535 vertices, three for each triangle.
    const int MeshTriangles = 65535 / 3;

    public static Bounds GetBounds(StlFile file)
    {
        var points = file.Triangles.SelectMany(t => new[] { t.Vertex1, t.Vertex2, t.Vertex3 }).Select(ToVector).ToList();
        // An empty file gives a default Bounds at the origin; otherwise min and max are taken per
        // axis across all vertices.
        return points.Count == 0 ? new Bounds() : new Bounds { min = points.Aggregate(Vector3.Min), max = points.Aggregate(Vector3.Max) };
    }

    public static IEnumerable<Mesh> ToMesh(StlFile file, Vector3 offset)
    {
        // With 50,000 triangles the chunks hold 21,845, 21,845 and 6,310 triangles, giving three
        // meshes.
        for (int i = 0; i < file.Triangles.Count; i += MeshTriangles)
        {
            var vertices = file.Triangles.Skip(i).Take(MeshTriangles)
                .SelectMany(t => new[] { t.Vertex1, t.Vertex2, t.Vertex3 }).Select(v => ToVector(v) + offset).ToArray();
            // Vertices are not shared, so triangle k uses indices 3k, 3k+1 and 3k+2.
            yield return new Mesh { vertices = vertices, triangles = Enumerable.Range(0, vertices.Length).ToArray() };
        }
    }

    public static StlFile Merge(IEnumerable<StlFile> files, string name)
    {
        // The merged file reuses the input files' triangle objects in the given order.
        return new StlFile { SolidName = name, Triangles = files.SelectMany(f => f.Triangles).ToList() };
    }

    public static Matrix4x4 CreateMatrix(Vector3 position, Vector3 eulerAngles, Vector3 scale)
    {
        return Matrix4x4.TRS(position, Quaternion.Euler(eulerAngles), scale);
    }

    /// <summary>The file's triangles moved by the offset, then by the matrix; normals turned too.</summary>
    public static StlFile Transform(StlFile file, Vector3 offset, Matrix4x4 matrix)
    {
        // The offset is added before the matrix, so a file centred by its offset is then moved,
        // turned and scaled about that centre.
        StlVertex Point(StlVertex v) => ToStl(matrix.MultiplyPoint3x4(ToVector(v) + offset));
        return new StlFile
        {
            SolidName = file.SolidName,
            FileName = file.FileName,
            Triangles = file.Triangles.Select(t => new StlTriangle(ToStl(matrix.MultiplyVector(ToVector(t.Normal)).normalized),
                Point(t.Vertex1), Point(t.Vertex2), Point(t.Vertex3))).ToList()
        };
    }

    static Vector3 ToVector(StlVertex v) => new Vector3(v.X, v.Y, v.Z);

    static StlVertex ToStl(Vector3 v) => new StlVertex(v.x, v.y, v.z);
}
