using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using DataTypes;

namespace Visualization
{
    /// <summary>
    /// Reads an .stl mesh, ASCII (solid/facet/vertex) or binary (80-byte header, triangle count,
    /// 50 bytes per triangle). All triangles go into patches[0], coloured with the default
    /// material; with flagProcessData set, ProcessMeshes2 then splits them into surfaces with
    /// their borders and intersections.
    /// </summary>
    public class CADReaderSTL : CADReader
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public CADReaderSTL() : base()
        {
            polys = new List<POLYGON>();
            patches = new List<PATCH>();
            nrOfTriangles = 0;
        }

        /// <summary>
        /// Fills patches and boundingBox (min/max pairs of x, y and z); partNr is not used, an .stl
        /// file holds one part. Throws if the file holds no triangle or is ill-formed.
        /// </summary>
        public override int ReadFile(string filename, int partNr, ref double[] boundingBox)
        {
            byte[] data = File.ReadAllBytes(filename);
            double[] bb = new double[] { double.MaxValue, double.MinValue, double.MaxValue, double.MinValue, double.MaxValue, double.MinValue };

            PATCH patch = new PATCH();
            patch.name = Path.GetFileNameWithoutExtension(filename);
            patch.color = new Vector3(new ObjMaterial().kd);
            patches = new List<PATCH> { patch };
            polys = patch.polys;

            if (IsBinary(data))
                ReadBinary(data, patch, filename);
            else
                ReadAscii(data, patch, filename);

            nrOfTriangles = patch.polys.Count;
            if (nrOfTriangles == 0)
                throw new Exception(string.Format("Could not load .stl CAD file ({0}): no triangles found", filename));

            foreach (POLYGON p in patch.polys)
                for (int c = 0; c < 3; c++) CADReaderOBJ.Grow(bb, p.Verts[c].Pos);
            for (int i = 0; i < 6 && i < boundingBox.Length; i++) boundingBox[i] = bb[i];
            log.DebugFormat("Read {0} triangles from {1}", nrOfTriangles, filename);

            if (flagProcessData)
            {
                ProcessMeshes2();
            }
            return 0;
        }

        /// <summary>
        /// Binary when the size matches the triangle count of the header exactly; a binary file
        /// whose header happens to start with "solid" is recognised this way too.
        /// </summary>
        private static bool IsBinary(byte[] data)
        {
            if (data.Length >= 84)
            {
                uint count = BitConverter.ToUInt32(data, 80);
                if (84L + 50L * count == data.Length) return true;
            }
            string head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 5));
            return !head.Equals("solid", StringComparison.OrdinalIgnoreCase) && data.Length >= 84;
        }

        private static void ReadBinary(byte[] data, PATCH patch, string filename)
        {
            uint count = BitConverter.ToUInt32(data, 80);
            if (84L + 50L * count > data.Length)
                throw new Exception(string.Format("Could not load .stl CAD file ({0}): file shorter than its {1} triangles", filename, count));
            int o = 84;
            for (uint i = 0; i < count; i++)
            {
                Vector3 n = new Vector3(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8));
                Vector3 a = new Vector3(BitConverter.ToSingle(data, o + 12), BitConverter.ToSingle(data, o + 16), BitConverter.ToSingle(data, o + 20));
                Vector3 b = new Vector3(BitConverter.ToSingle(data, o + 24), BitConverter.ToSingle(data, o + 28), BitConverter.ToSingle(data, o + 32));
                Vector3 c = new Vector3(BitConverter.ToSingle(data, o + 36), BitConverter.ToSingle(data, o + 40), BitConverter.ToSingle(data, o + 44));
                patch.polys.Add(MakeTriangle(a, b, c, n));
                o += 50;
            }
        }

        private static void ReadAscii(byte[] data, PATCH patch, string filename)
        {
            string[] tok = Encoding.ASCII.GetString(data).Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length == 0 || !tok[0].Equals("solid", StringComparison.OrdinalIgnoreCase))
                throw new Exception(string.Format("Could not load .stl CAD file ({0}): neither ASCII nor binary STL", filename));

            Vector3 normal = null;
            List<Vector3> corners = new List<Vector3>();
            for (int i = 1; i < tok.Length; i++)
            {
                switch (tok[i].ToLowerInvariant())
                {
                    case "facet":
                        // facet normal nx ny nz
                        if (i + 4 >= tok.Length || !tok[i + 1].Equals("normal", StringComparison.OrdinalIgnoreCase))
                            throw new Exception(string.Format("Could not load .stl CAD file ({0}): ill-formed facet", filename));
                        normal = ParseVector(tok, i + 2, filename);
                        corners.Clear();
                        i += 4;
                        break;
                    case "vertex":
                        if (i + 3 >= tok.Length)
                            throw new Exception(string.Format("Could not load .stl CAD file ({0}): ill-formed vertex", filename));
                        corners.Add(ParseVector(tok, i + 1, filename));
                        i += 3;
                        break;
                    case "endfacet":
                        if (corners.Count != 3)
                            throw new Exception(string.Format("Could not load .stl CAD file ({0}): facet with {1} corners", filename, corners.Count));
                        patch.polys.Add(MakeTriangle(corners[0], corners[1], corners[2], normal));
                        break;
                    default:
                        // outer loop, endloop, endsolid and the solid's name
                        break;
                }
            }
        }

        private static Vector3 ParseVector(string[] tok, int i, string filename)
        {
            try
            {
                return new Vector3(double.Parse(tok[i], CultureInfo.InvariantCulture),
                    double.Parse(tok[i + 1], CultureInfo.InvariantCulture),
                    double.Parse(tok[i + 2], CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                throw new Exception(string.Format("Could not load .stl CAD file ({0}): number expected at '{1}'", filename, tok[i]));
            }
        }

        /// <summary>
        /// The file's facet normal is used when it is set, the computed face normal otherwise.
        /// </summary>
        private static POLYGON MakeTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            if (n != null && Vector3.Magnitude(n) == 0) n = null;
            return CADReaderOBJ.MakeTriangle(a, b, c, n, n, n);
        }
    }
}
