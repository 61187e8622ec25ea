/*
 * Reads an IGES file line by line and routes each fixed-width line by the section letter in column
 * 73. Start, Global and Terminate lines are only logged. Directory lines are read in pairs and
 * joined into Defs, and parameter lines are cut at the first ';' into Params. ParseD and ParseP
 * decode such strings into entity types and, for type 110, into Line objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Visualization
{
    public class CADReaderIGES : CADReader
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public int nrOfLines;
        /// <summary>
        /// Line segments decoded by ParseP from type-110 entries, with nrOfLines tracking their
        /// count.
        /// </summary>
        public List<Line> lines;
        /// <summary>
        /// Each directory entry as its two lines joined by a space.
        /// </summary>
        private List<String> Defs = new List<String>();
        /// <summary>
        /// Parameter lines cut at the first ';', one per file line, so a record spanning several
        /// lines is stored in pieces.
        /// </summary>
        private List<String> Params = new List<String>();

        public CADReaderIGES() : base()
        {
            // Sets up the base polys list as well as this reader's line list.
            polys = new List<POLYGON>();
            nrOfTriangles = 0;
            lines = new List<Line>();
            nrOfLines = 0;
        }
        ~CADReaderIGES()
        {}

        public override int ReadFile(string filename, int partNr, 
            ref double[] boundingBox)
        {
            StreamReader sr = null;
            string str = "", str2 = "";
            // BB[axis, 0] is the minimum and BB[axis, 1] the maximum; starting inverted lets any
            // real point replace both.
            double[,] BB = new double[3, 2];
            BB[0, 0] = 999999999999.0;
            BB[0, 1] = -999999999999.0;
            BB[1, 0] = 999999999999.0;
            BB[1, 1] = -999999999999.0;
            BB[2, 0] = 999999999999.0;
            BB[2, 1] = -999999999999.0;

            try
            {
                sr = File.OpenText(filename);
                str = sr.ReadLine();
                while (str != null)
                {
                    // Index 72 is column 73, which holds the IGES section letter; a line shorter
                    // than 73 characters throws and aborts the read.
                    char c = str[72];

                    if (c.Equals('S'))
                        ParseS(str);
                    else if (c.Equals('G'))
                    {
                        ParseG(str);
                    }
                    else if (c.Equals('D'))
                    {
                        // Directory entries span two lines, so the second is consumed here and the
                        // loop continues after it.
                        str2 = sr.ReadLine();
                        StoreDef(str, str2);
                    }
                    else if (c.Equals('P'))
                    {
                        StoreParams(str);
                    }
                    else if (c.Equals('T'))
                        log.DebugFormat("Terminate: {0}", str);
                    str = sr.ReadLine();
                }
            }
            catch (Exception e)
            {
                // The original exception is only logged, and callers receive a new Exception
                // naming the file.
                log.Error(e.Message);
                throw new Exception("Could not load .obj CAD file (" + filename + ")");
            }
            finally
            {
                if (sr != null)
                    sr.Dispose();
            }
            // Written as x min, x max, y min, y max, z min, z max, so boundingBox needs at least
            // six entries.
            boundingBox[0] = BB[0, 0];
            boundingBox[1] = BB[0, 1];
            boundingBox[2] = BB[1, 0];
            boundingBox[3] = BB[1, 1];
            boundingBox[4] = BB[2, 0];
            boundingBox[5] = BB[2, 1];
            return 42;
        }

        private void StoreDef(String str1, String str2)
        {
            Defs.Add(str1 + " " + str2);
        }

        private void StoreParams(String str)
        {
            string[] SR = str.Split((new char[] { ';' }));
            Params.Add(SR[0]);
        }
        private void ParseS(string str)
        {
            log.DebugFormat("Start: {0}", str);
        }

        private void ParseG(string str)
        {
            log.DebugFormat("General: {0}", str);
        }
        /// <summary>
        /// Cuts each directory line into ten 8-character fields and parses fields of both lines as
        /// integers; lines under 80 characters make Substring throw, and non-numeric fields make
        /// int.Parse throw. The switch only logs the entity type.
        /// </summary>
        private void ParseD(string str1, string str2)
        {
            string[] strX1 = new string[10];
            string[] strX2 = new string[10];

            for (int i = 0; i < 10; i++)
            {
                strX1[i] = str1.Substring(i * 8, 8);
                strX2[i] = str2.Substring(i * 8, 8);
            }
            int type = int.Parse(strX1[0]);
            int parameterData = int.Parse(strX1[1]);
            int status = int.Parse(strX2[2]);
            int repererenceToParam = int.Parse(strX2[3]);
            string label = strX2[7];
            switch (type)
            {
                case 102:
                    log.DebugFormat("compositecurve");
                    break;
                case 110:
                    log.DebugFormat("line");
                    break;
                case 126:
                    log.DebugFormat("rational bspline curve");
                    break;
                case 128:
                    log.DebugFormat("rationial bspline surface");
                    break;
                case 142:
                    log.DebugFormat("Curve on a parametric surface");
                    break;
                case 144:
                    log.DebugFormat("trimmed parametric surface");
                    break;
                case 314:
                    log.DebugFormat("color");
                    break;
                default:
                    log.DebugFormat("something else");
                    break;
            }
        }

        private void ParseP(string str)
        {
            // IGES ends records with ';' and separates parameters with ',', so strX[0] is the
            // entity type and, for a line, strX[1] to strX[6] are start and end coordinates.
            string[] strX = str.Split((new char[] { ';' }));
            strX = strX[0].Split((new char[] { ',' }));

            if (strX[0].Equals("110")) // Line
            {
                Line l = new Line();
                // Invariant culture makes '.' the decimal separator on any machine locale; each
                // value is parsed as a float.
                float x1 = float.Parse(strX[1], CultureInfo.InvariantCulture);
                float y1 = float.Parse(strX[2], CultureInfo.InvariantCulture);
                float z1 = float.Parse(strX[3], CultureInfo.InvariantCulture);
                l.start = new DataTypes.Vector3(x1, y1, z1);
                x1 = float.Parse(strX[4], CultureInfo.InvariantCulture);
                y1 = float.Parse(strX[5], CultureInfo.InvariantCulture);
                z1 = float.Parse(strX[6], CultureInfo.InvariantCulture);
                l.end = new DataTypes.Vector3(x1, y1, z1);
                lines.Add(l);
                nrOfLines++;
            }
        }

        private void ParseT(string str)
        {

        }
    }
}
