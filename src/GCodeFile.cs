/*
 * Turns slicer G-code text into layers of polylines tagged by feature type. A LAYER comment closes
 * the current layer and opens the next, a TYPE comment opens a path of that type, a G0 with X and
 * Y opens a one-point path, and a G1 with X and Y extends the last path. A Z on a G0 sets the
 * height for every later point, across layers. Each layer is tidied before it is yielded.
 */
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;
using System.Numerics;
using System.Linq;
using System.Globalization;

public class GCodeFile
{
    public enum PathType
    {
        Wall_Outer, 
        Wall_Inner,
        Skin,
        Skirt,
        Fill,
        /// <summary>
        /// Type of the path that opens each layer, used until a TYPE comment appears.
        /// </summary>
        First, //首层（多余边界清除）
        Support
    }

    public class LayerPath
    {
        public PathType Type;
        public List<Vector3> Points = new List<Vector3>();
    }
    
    /// <summary>
    /// Layers are yielded lazily one at a time; each is flushed at the next LAYER marker or at the
    /// end of the file.
    /// </summary>
    public static IEnumerable<IEnumerable<LayerPath>> Load(StreamReader reader)
    {
        var reLayer = new Regex(@";LAYER:(-?\d+)");
        var reType = new Regex(@";TYPE:(\S*)");
        // Coordinates need a decimal point, so "X10 Y5" does not match. G0 must start the line,
        // while "G1" may appear anywhere in it.
        var reG0 = new Regex(@"^G0.*X(-?\d+\.\d+)\sY(-?\d+\.\d+)(\sZ(\d+\.\d+))?");
        var reG1 = new Regex(@"G1.*X(-?\d+\.\d+)\sY(-?\d+\.\d+)");

        var typeStrTable = new Dictionary<string, PathType>();
        typeStrTable.Add("SKIRT", PathType.Skirt);
        typeStrTable.Add("WALL-INNER", PathType.Wall_Inner);
        typeStrTable.Add("WALL-OUTER", PathType.Wall_Outer);
        typeStrTable.Add("SKIN", PathType.Skin);
        typeStrTable.Add("FILL", PathType.Fill);
        typeStrTable.Add("SUPPORT", PathType.Support);
        // Interface support folds into Support; any TYPE label not listed throws at the lookup
        // below.
        typeStrTable.Add("SUPPORT-INTERFACE", PathType.Support);

        float currentHeight = 0;

        List<LayerPath> layer = new List<LayerPath>();
        while (true)
        {
            string line = reader.ReadLine();
            // The end of the stream (a null line) is handled like a LAYER marker, so the last
            // layer is flushed before the loop ends.
            Match m = reLayer.Match(line ?? ""); 
            if(line == null || m.Success)
            {
                if (layer != null && layer.Count > 0)
                {
                    // Empty paths are dropped. A one-point path that is not last is dropped, but
                    // its point first starts the next path if that path's type differs. So [Fill:
                    // A][Skin: B,C] becomes [Skin: A,B,C].
                    for (int i = 0; i < layer.Count;)
                    {
                        if (layer[i].Points.Count == 0)
                        {
                            layer.RemoveAt(i);
                        }
                        else if (layer[i].Points.Count == 1 && i < layer.Count - 1)
                        {
                            if (layer[i + 1].Type != layer[i].Type)
                            {
                                layer[i + 1].Points.Insert(0, layer[i].Points.First());
                            }
                            layer.RemoveAt(i);
                        }
                        else
                            ++i;
                    }
                    if(layer.Count > 0 )
                        yield return layer;
                }
                if (line == null)
                {
                    break;
                }
                // A fresh First path lets moves before any TYPE comment attach somewhere.
                layer = new List<LayerPath>();
                LayerPath path = new LayerPath();
                path.Type = PathType.First;
                layer.Add(path);
            }
            
            // The LAYER line itself also passes through the type and move checks.
            m = reType.Match(line);
            if(m!=null && m.Success)
            {
                LayerPath path = new LayerPath();
                path.Type = typeStrTable[m.Groups[1].Value];
                layer.Add(path);
            }

            m = reG0.Match(line);
            if (m != null && m.Success)
            {
                var g = m.Groups;
                // Group 4 is empty when there is no Z, so TryParse fails and the height is kept.
                // The invariant culture keeps the '.' decimal point whatever culture App has set.
                if (float.TryParse(g[4].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float height))
                {
                    currentHeight = height;
                }
                LayerPath path = new LayerPath();
                // The travel path inherits the current feature type.
                path.Type = layer.Last().Type;

                var p = new Vector3(float.Parse(g[1].Value, CultureInfo.InvariantCulture), float.Parse(g[2].Value, CultureInfo.InvariantCulture), currentHeight);
                path.Points.Add(p);
                layer.Add(path);
            }
            m = reG1.Match(line);
            if (m != null)
            {
                if (m.Success)
                {
                    var p = new Vector3(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), currentHeight);
                    layer.Last().Points.Add(p);
                }

            }
        }
    }
}
