using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Shows the layers numbered MinDisplayLayer to MaxDisplayLayer, counting from 1, each as a mesh of
/// lines coloured by path type.
/// </summary>
public class GCodeRenderer : MonoBehaviour
{
    public List<IEnumerable<GCodeFile.LayerPath>> layers = new List<IEnumerable<GCodeFile.LayerPath>>();
    public Vector3 modelOffset;
    public int MinDisplayLayer;
    public int MaxDisplayLayer;

    // By GCodeFile.PathType: Wall_Outer, Wall_Inner, Skin, Skirt, Fill, First, Support.
    static readonly Color[] colors =
    {
        new Color(1, 0, 0), new Color(0, 1, 0), new Color(1, 1, 0), new Color(0, 1, 1),
        new Color(1, 0.5f, 0), new Color(0.5f, 0.5f, 0.5f), new Color(0, 0, 1)
    };

    // Each layer shown, with the object that holds its mesh.
    readonly List<(IEnumerable<GCodeFile.LayerPath> layer, GameObject obj)> meshes = new List<(IEnumerable<GCodeFile.LayerPath>, GameObject)>();

    void Update()
    {
        // Meshes are kept while the list starts with the same layers, and made for new ones.
        int same = 0;
        while (same < meshes.Count && same < layers.Count && meshes[same].layer == layers[same])
        {
            same++;
        }
        for (int i = meshes.Count - 1; i >= same; i--)
        {
            Destroy(meshes[i].obj);
            meshes.RemoveAt(i);
        }
        for (int i = same; i < layers.Count; i++)
        {
            meshes.Add((layers[i], Build(layers[i], i + 1)));
        }
        for (int i = 0; i < meshes.Count; i++)
        {
            meshes[i].obj.SetActive(i + 1 >= MinDisplayLayer && i + 1 <= MaxDisplayLayer);
        }
    }

    GameObject Build(IEnumerable<GCodeFile.LayerPath> layer, int number)
    {
        var vertices = new List<Vector3>();
        var lineColors = new List<Color>();
        foreach (var path in layer)
        {
            // The scene's x axis is mirrored against the printer's.
            var points = path.Points.Select(p => new Vector3(-p.X, p.Y, p.Z) + modelOffset).ToList();
            for (int i = 1; i < points.Count; i++)
            {
                vertices.Add(points[i - 1]);
                vertices.Add(points[i]);
                lineColors.Add(colors[(int)path.Type]);
                lineColors.Add(colors[(int)path.Type]);
            }
        }
        var mesh = new Mesh { vertices = vertices.ToArray(), colors = lineColors.ToArray() };
        mesh.SetIndices(Enumerable.Range(0, vertices.Count).ToArray(), MeshTopology.Lines, 0);
        var obj = new GameObject("layer " + number);
        obj.transform.SetParent(transform, false);
        obj.AddComponent<MeshFilter>().mesh = mesh;
        return obj;
    }
}
