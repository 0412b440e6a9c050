// Replacement for the IxMilia.Stl package, which no registry here serves: reads and writes ASCII
// and binary STL files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxMilia.Stl
{
    public struct StlVertex
    {
        public float X, Y, Z;
        public StlVertex(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class StlTriangle
    {
        public StlVertex Normal, Vertex1, Vertex2, Vertex3;
        public StlTriangle(StlVertex normal, StlVertex v1, StlVertex v2, StlVertex v3) { Normal = normal; Vertex1 = v1; Vertex2 = v2; Vertex3 = v3; }
    }

    public class StlFile
    {
        public string SolidName;
        public string FileName;
        public List<StlTriangle> Triangles = new List<StlTriangle>();

        // A file whose length fits the triangle count after the 80-byte header is binary.
        public static StlFile Load(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            var bytes = data.ToArray();
            var file = new StlFile { FileName = (stream as FileStream)?.Name };
            if (bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length)
            {
                file.SolidName = Encoding.ASCII.GetString(bytes, 0, 80).Trim('\0', ' ');
                var r = new BinaryReader(new MemoryStream(bytes, 84, bytes.Length - 84));
                StlVertex V() => new StlVertex(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (long i = (bytes.Length - 84) / 50; i > 0; i--)
                {
                    file.Triangles.Add(new StlTriangle(V(), V(), V(), V()));
                    r.ReadUInt16();
                }
                return file;
            }
            var words = Encoding.ASCII.GetString(bytes).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var v = new List<StlVertex>();
            StlVertex Read(int i) => new StlVertex(F(words[i]), F(words[i + 1]), F(words[i + 2]));
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i] == "solid") file.SolidName = i + 1 < words.Length && words[i + 1] != "facet" ? words[i + 1] : "";
                else if (words[i] == "normal" || words[i] == "vertex") v.Add(Read(i + 1));
                if (v.Count == 4)
                {
                    file.Triangles.Add(new StlTriangle(v[0], v[1], v[2], v[3]));
                    v.Clear();
                }
            }
            return file;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public void Save(Stream stream, bool asAscii)
        {
            if (asAscii)
            {
                var w = new StreamWriter(stream);
                string S(StlVertex p) => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", p.X, p.Y, p.Z);
                w.WriteLine("solid " + SolidName);
                foreach (var t in Triangles)
                    w.WriteLine($"facet normal {S(t.Normal)}\nouter loop\nvertex {S(t.Vertex1)}\nvertex {S(t.Vertex2)}\nvertex {S(t.Vertex3)}\nendloop\nendfacet");
                w.WriteLine("endsolid " + SolidName);
                w.Flush();
                return;
            }
            var b = new BinaryWriter(stream);
            b.Write(Encoding.ASCII.GetBytes((SolidName ?? "").PadRight(80, ' ')), 0, 80);
            b.Write(Triangles.Count);
            foreach (var t in Triangles)
            {
                foreach (var p in new[] { t.Normal, t.Vertex1, t.Vertex2, t.Vertex3 })
                {
                    b.Write(p.X);
                    b.Write(p.Y);
                    b.Write(p.Z);
                }
                b.Write((ushort)0);
            }
            b.Flush();
        }
    }
}
