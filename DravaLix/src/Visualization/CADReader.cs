/*
 * Splits one triangle patch into connected, nearly coplanar surfaces, outlines each surface with
 * its unshared edges and finds edges that outlines have in common. ProcessMeshes2 expects every
 * triangle in patches[0]. It flood-fills from seed triangles across shared edges whose triangles
 * face within 15 degrees of each other and records a region number per triangle in indices. It
 * then replaces patches[0] with one patch per region. GenerateBorderStripFromSurface collects each
 * patch's open edges and chains them with PutInOrder and SortLineStrip, and
 * FindIntersectionsFromBorders matches those chains across patches into intersections. Point and
 * length comparisons use an absolute tolerance of 0.5 model units, while angles have their own
 * thresholds.
 */
using System;
using System.Collections.Generic;

namespace Visualization
{
    public abstract class CADReader
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public int nrOfTriangles;
        public List<POLYGON> polys;

        /// <summary>
        /// Input and output of ProcessMeshes2: on entry patches[0] holds every triangle, and
        /// afterwards each entry is one region with its border strips.
        /// </summary>
        public List<PATCH> patches;

        /// <summary>
        /// Fifteen fixed colours, filled by ProcessMeshes2 and picked as i % 15 per region only
        /// when its randomize flag is set.
        /// </summary>
        private DataTypes.Vector3[] colorSamples = new DataTypes.Vector3[15];

        private List<List<POLYGON>> surfaces = new List<List<POLYGON>>();
        /// <summary>
        /// Groups of matching edges added by FindIntersectionsFromBorders; it only appends, so
        /// repeated calls accumulate groups.
        /// </summary>
        public List<List<Line>> intersections = new List<List<Line>>();

        /// <summary>
        /// One flood-fill record per triangle of patches[0], indexed like patches[0].polys and
        /// rebuilt at the start of each ProcessMeshes2.
        /// </summary>
        private IndexPoly[] indices;
        /// <summary>
        /// Number of regions found so far; FloodFill stamps it on triangles as their region number
        /// and then increments it, and ProcessMeshes2 uses it as the bound when building patches.
        /// </summary>
        private int nrOfMeshes = 0;
        /// <summary>
        /// Work queue for FloodFill: triangles are taken from the front and appended at the back,
        /// so a region grows breadth-first; a triangle may be queued more than once, and the
        /// complete check drops later copies.
        /// </summary>
        private List<int> pToGo = new List<int>();

        public bool flagProcessData = false;

        public CADReader()
        {}

        ~CADReader()
        {}

        /// <summary>
        /// Reads part 0 and discards the six-value bounding box.
        /// </summary>
        public int ReadFile(string filename)
        {
            double[] dummy = new double[6];
            return ReadFile(filename, 0, ref dummy);
        }
        /// <summary>
        /// Format readers override this; the IGES override writes six values into boundingBox,
        /// while this base version loads nothing and returns 41.
        /// </summary>
        public virtual int ReadFile(string filename, int partNr, ref double[] boundingBox)
        {
            return 41;
        }

        /// <summary>
        /// Requires patches to hold at least one patch of triangles; with no patches or no
        /// polygons, patches[0] or indices[0] throws.
        /// </summary>
        public int ProcessMeshes2()
        {
            bool randomize = false;
            log.Info("");

            log.InfoFormat("CADReader: Starting to process triangle file");
            DateTime start = DateTime.Now;

            int i = 0, j;
            int nrOfTriangles = patches.Count;
            int nrOfPolys = patches[0].polys.Count;

            indices = new IndexPoly[nrOfPolys];
            for (i = 0; i < nrOfPolys; i++)
            {
                indices[i] = new IndexPoly();
            }

            // FloodFill returns how many triangles it assigned, so nr counts assigned triangles
            // and the loop ends once all nrOfPolys have a region.
            int nr = FloodFill(0);

            // Next seed
            while (nr < nrOfPolys)
            {
                // The first triangle not yet complete becomes the next seed; each FloodFill
                // assigns at least its seed, so the loop ends. Example: triangles 0 and 1 coplanar
                // and 2 tilted: FloodFill(0) returns 2, the scan picks 2, FloodFill(2) returns 1
                // and nr reaches 3.
                for (i = 0; i < nrOfPolys; i++)
                    if (!indices[i].complete)
                        break;

                nr += FloodFill(i);
            }


            colorSamples[0] = new DataTypes.Vector3(1.0, 0, 0);
            colorSamples[1] = new DataTypes.Vector3(0, 1.0, 0);
            colorSamples[2] = new DataTypes.Vector3(0, 0, 1.0);
            colorSamples[3] = new DataTypes.Vector3(1.0, 1.0, 0);
            colorSamples[4] = new DataTypes.Vector3(0, 1.0, 1.0);
            colorSamples[5] = new DataTypes.Vector3(1.0, 0, 1.0);
            colorSamples[6] = new DataTypes.Vector3(1.0, 1.0, 1.0);
            colorSamples[7] = new DataTypes.Vector3(0.5, 0, 0);
            colorSamples[8] = new DataTypes.Vector3(0, 0.5, 0);
            colorSamples[9] = new DataTypes.Vector3(0, 0.0, 0.5);
            colorSamples[10] = new DataTypes.Vector3(0.5, 0.5, 0.0);
            colorSamples[11] = new DataTypes.Vector3(0.0, 0.5, 0.5);
            colorSamples[12] = new DataTypes.Vector3(0.5, 0.5, 0.5);
            colorSamples[13] = new DataTypes.Vector3(1.0, 0.5, 0.0);
            colorSamples[14] = new DataTypes.Vector3(0.0, 1.0, 0.5);

            // The colour is copied before patches is appended to, and randomize is false here, so
            // each region inherits the original patch colour.
            DataTypes.Vector3 oldColor = new DataTypes.Vector3(patches[0].color);
            for (i = 0; i < nrOfMeshes; i++)
            {
                PATCH patch = new PATCH();
                if (randomize)
                {
                    patch.color = new DataTypes.Vector3(colorSamples[i % 15]);
                }
                else
                {
                    patch.color = new DataTypes.Vector3(oldColor);
                }
                patch.polys = new List<POLYGON>();

                // Each region scans every triangle, and triangles keep their patches[0] order
                // within a region.
                for (j = 0; j < nrOfPolys; j++)
                {
                    if (indices[j].meshNr == i)
                    {
                        patch.polys.Add(patches[0].polys[j]);
                    }
                }

                if (patch.polys.Count > 0)
                {
                    patches.Add(patch);
                }
            }
            // The combined patch is removed only after the loop above has read from it; the region
            // patches then start at index 0.
            patches.RemoveAt(0);

            // Every patch needs its border strips before FindIntersectionsFromBorders compares
            // them.
            for (i = 0; i < patches.Count; i++)
            {
                GenerateBorderStripFromSurface(i);
            }

            DateTime end = DateTime.Now;
            log.InfoFormat("Found {0} surfaces in {1} ms", nrOfMeshes, (int)((end - start).TotalMilliseconds));
            start = DateTime.Now;

            int nrIntersections = FindIntersectionsFromBorders();

            end = DateTime.Now;
            log.InfoFormat("Found {0} intersections in {1} ms", nrIntersections, (int)((end - start).TotalMilliseconds));
            log.Info(" ");

            return 0;
        }

        /// <summary>
        /// Grows one region from seedPoly and returns how many triangles it stamped with the
        /// current nrOfMeshes. Each dequeued triangle's three edges are compared with every edge of
        /// every incomplete triangle. A match records the neighbour, and if Parallel also holds,
        /// the neighbour is queued.
        /// </summary>
        private int FloodFill(int seedPoly)
        {
            pToGo.Clear();
            pToGo.Add(seedPoly);

            PATCH p = patches[0];
            int nrP = p.polys.Count;

            int totIter = 0;
            while (pToGo.Count > 0)
            {
                int poly = pToGo[0];
                // Already-assigned triangles, including duplicate queue entries, are dropped
                // without counting toward totIter.
                if (indices[poly].complete)
                {
                    pToGo.RemoveAt(0);
                    continue;
                }
                indices[poly].meshNr = nrOfMeshes;
                for (int j = 0; j < nrP; j++)
                {
                    if (j == poly) continue;
                    // Triangles already in a region are skipped, so a shared edge with them is not
                    // recorded in neighbors.
                    if (indices[j].complete) continue;
                    for (int jj = 0; jj < 3; jj++)
                    {
                        for (int jjj = 0; jjj < 3; jjj++)
                        {
                            if (IdenticalSegments(p.polys[poly].Verts[jj].Pos, p.polys[poly].Verts[(1 + jj) % 3].Pos,
                                p.polys[j].Verts[jjj].Pos, p.polys[j].Verts[(1 + jjj) % 3].Pos))
                            {
                                // Edge jj runs from vertex jj to vertex (jj + 1) % 3;
                                // neighbors[jj] keeps the last matching triangle index.
                                indices[poly].neighbors[jj] = j;
                                if (Parallel(p.polys[poly], p.polys[j]))
                                {
                                    indices[poly].border[jj] = true;
                                    pToGo.Add(j);
                                }
                                else
                                {
                                    indices[poly].border[jj] = false;
                                }
                             }
                        }
                    }
                    // Once all three edges have a neighbour the triangle is marked complete, but
                    // the scan over the remaining j continues.
                    if ((indices[poly].neighbors[0] >= 0) &&
                        (indices[poly].neighbors[1] >= 0) &&
                        (indices[poly].neighbors[2] >= 0))
                    {
                        indices[poly].complete = true;
                    }
                }
                // Marking complete before dequeuing stops the triangle being stamped again when
                // reached by another path.
                indices[poly].complete = true;
                totIter++;
                pToGo.RemoveAt(0);
            }
            // Advancing here gives the next FloodFill call a fresh region number, so regions are
            // numbered in seed order.
            nrOfMeshes++;
            return totIter;
        }

        /// <summary>
        /// For each polygon in a patch, find the edges that 
        /// are not shared with another polygon in the same patch.
        /// The result is a border for the patch.
        /// </summary>
        /// <param name="nr"></param>
        public void GenerateBorderStripFromSurface(int nr)
        {
            List<Line> border = new List<Line>();

            Line l = new Line();

            // Assumes every polygon is a triangle; only vertices 0 to 2 are read.
            List<POLYGON> p = patches[nr].polys;
            int nrP = p.Count;

            try
            {
                for (int i = 0; i < nrP; i++)
                {
                    // Every polygon has 3 edges
                    for (int ii = 0; ii < 3; ii++)
                    {
                        DataTypes.Vector3 p1 = new DataTypes.Vector3(p[i].Verts[ii].Pos);
                        DataTypes.Vector3 p2 = new DataTypes.Vector3(p[i].Verts[(ii + 1) % 3].Pos);
                        // A triangle alone in its patch has no j to test, so found_boundary stays
                        // true and all of its edges count as border edges.
                        bool found_boundary = true;

                        // For each edge, project it on all the other polygons
                        // in the same patch. If it overlaps with any of the
                        // polygons, reject it. Otherwise, save it as a border.
                        for (int j = 0; j < nrP; j++)
                        {
                            if (i == j)
                            {
                                continue;
                            }
                            found_boundary = true;
                            // Partial overlaps count only when both edges point the same way, as
                            // OverlappingSegments requires.
                            if (OverlappingSegments(p1, p2, p[j].Verts[0].Pos, p[j].Verts[1].Pos) ||
                                OverlappingSegments(p1, p2, p[j].Verts[1].Pos, p[j].Verts[2].Pos) ||
                                OverlappingSegments(p1, p2, p[j].Verts[2].Pos, p[j].Verts[0].Pos))
                            {
                                found_boundary = false;
                            }
                            if (!found_boundary)
                            {
                                break;
                            }
                        }
                        if (found_boundary)
                        {
                            l = new Line();
                            l.start = new DataTypes.Vector3(p1);
                            l.end = new DataTypes.Vector3(p2);
                            // Only the normal of the edge's start vertex is kept.
                            l.normal1 = new DataTypes.Vector3(p[i].Verts[ii].Nor);
                            border.Add(l);
                        }
                    }
                }
                List<List<Line>> orderedBorder = new List<List<Line>>();
                // PutInOrder rewrites border in place into the first ordered chain and returns any
                // further chains in orderedBorder.
                PutInOrder(border, ref orderedBorder);
                int nrOfLs = border.Count;

                // Assign sorted border, then the remaining strips
                patches[nr].borders.Add(border);
                int nrOrdered = orderedBorder.Count;
                for (int i = 0; i < nrOrdered; i++)
                {
                    patches[nr].borders.Add(orderedBorder[i]);
                    nrOfLs += orderedBorder[i].Count;
                }

            }
            catch (Exception e)
            {
                // A failure here, such as an empty border list making SortLineStrip read ls[0], is
                // logged and swallowed, and this call adds no strips to the patch.
                log.ErrorFormat("In GenerateBorderStripFromSurface: {0}", e);
            }
        }

        /// <summary>
        /// Find cases where the same line (same start, same end) appears
        /// in more than one patch.
        /// </summary>
        /// <returns></returns>
        public int FindIntersectionsFromBorders()
        {
            // Every ordered pair of distinct strips is compared, including two strips of one
            // patch, and each pair with a matching segment becomes one group; strips A and B give
            // both an A-B and a B-A group, and nrI counts both.
            int nrI = 0;
            int nrP = patches.Count;
            for (int i = 0; i < nrP; i++)
            {
                int nrS = patches[i].borders.Count;
                for (int k = 0; k < nrS; k++)
                {
                    int nrI1 = patches[i].borders[k].Count;
                    for (int j = 0; j < nrP; j++)
                    {
                        int nrSJ = patches[j].borders.Count;
                        for (int l = 0; l < nrSJ; l++)
                        {
                            if ((i == j) && (k == l))
                            {
                                continue;
                            }
                            List<Line> intersectingL = new List<Line>();
                            int nrI2 = patches[j].borders[l].Count;

                            for (int ii = 0; ii < nrI1; ii++)
                            {
                                for (int jj = 0; jj < nrI2; jj++)
                                {
                                    Line l1 = patches[i].borders[k][ii];
                                    Line l2 = patches[j].borders[l][jj];
                                    if (IdenticalSegments(l1.start, l1.end, l2.start, l2.end))
                                    {
                                        // The copy keeps this strip's start-vertex normal as
                                        // normal1 and the other strip's as normal2.
                                        Line l3 = new Line(l1);
                                        l3.normal1 = new DataTypes.Vector3(l1.normal1);
                                        l3.normal2 = new DataTypes.Vector3(l2.normal1);
                                        intersectingL.Add(l3);
                                    }
                                }
                            }
                            if (intersectingL.Count > 0)
                            {
                                nrI++;
                                intersections.Add(intersectingL);
                            }
                        }
                    }
                }
            }
            return nrI;
        }

        /// <summary>
        /// This should order the given line segments. 
        /// REQUIRES the segments to form a closed line.
        /// That is - towards the end there should not
        /// be stray segments.
        /// </summary>
        /// <param name="ls"></param>
        /// <param name="results"></param>
        public void PutInOrder(List<Line> ls, ref List<List<Line>> results)
        {
            List<Line> remaining = new List<Line>();
            // results receives only the chains after the first, because the first replaces the
            // contents of ls.
            results.Clear();
            SortLineStrip(ref ls, ref remaining);

            // Each SortLineStrip call removes at least one line, so remaining shrinks every pass;
            // lines that never touch a chain start a chain of their own.
            while (remaining.Count > 0)
            {
                List<Line> newRemaining = new List<Line>();
                // remaining is reordered in place into the next chain before being stored, and
                // newRemaining holds what is still unchained.
                SortLineStrip(ref remaining, ref newRemaining);
                results.Add(remaining);
                remaining = newRemaining;
            }
        }

        public void SortLineStrip(ref List<Line> ls, ref List<Line> remaining)
        {
            // Endpoints closer than 0.5 units count as joined.
            double Epsilon = 0.5;
            remaining = new List<Line>();
            List<Line> sorted = new List<Line>();

            // The chain is seeded with ls[0], so an empty ls throws here.
            sorted.Add(ls[0]);

            ls.RemoveAt(0);

            // This while loop runs until I have been able to insert one
            // line from ls into sorted during an iteration.
            int nrIn = 1;
            // A pass attaches at most one line and then restarts with fresh chain ends; the loop
            // ends after a pass that attaches nothing.
            while (nrIn > 0)
            {
                // Ends of line to be extended
                DataTypes.Vector3 endE = sorted[sorted.Count - 1].end;
                DataTypes.Vector3 startE = sorted[0].start;
                nrIn = 0;

                // Go through the list of lines that have not yet been sorted,
                // till we find one that can be inserted at the end or
                // at the start of the sorted list.
                for (int i = 0; i < ls.Count; i++)
                {
                    DataTypes.Vector3 start1 = new DataTypes.Vector3(ls[i].start);
                    DataTypes.Vector3 end1 = new DataTypes.Vector3(ls[i].end);

                    // Lines are oriented so neighbours meet end to start: at the tail a line is
                    // appended as is if its start matches and reversed if its end matches; at the
                    // head it is reversed if its start matches and kept if its end matches.
                    // Example: chain (0,0)-(1,0) and line (2,0)-(1,0): its end matches the tail,
                    // so (1,0)-(2,0) is appended.
                    if (DataTypes.Vector3.Magnitude(endE - start1) < Epsilon)
                    {
                        // Rebuilt lines carry start, end and normal1 only.
                        Line l = new Line();
                        l.start = new DataTypes.Vector3(start1);
                        l.end = new DataTypes.Vector3(end1);
                        l.normal1 = new DataTypes.Vector3(ls[i].normal1);
                        sorted.Add(l);
                        ls.RemoveAt(i);
                        nrIn++;
                        break;
                    }
                    else if (DataTypes.Vector3.Magnitude(endE - end1) < Epsilon)
                    {
                        Line l = new Line();
                        l.start = new DataTypes.Vector3(end1);
                        l.end = new DataTypes.Vector3(start1);
                        l.normal1 = new DataTypes.Vector3(ls[i].normal1);
                        sorted.Add(l);
                        ls.RemoveAt(i);
                        nrIn++;
                        break;
                    }
                    else if (DataTypes.Vector3.Magnitude(startE - start1) < Epsilon)
                    {
                        Line l = new Line();
                        l.start = new DataTypes.Vector3(end1);
                        l.end = new DataTypes.Vector3(start1);
                        l.normal1 = new DataTypes.Vector3(ls[i].normal1);
                        sorted.Insert(0, l);
                        ls.RemoveAt(i);
                        nrIn++;
                        break;
                    }
                    else if (DataTypes.Vector3.Magnitude(startE - end1) < Epsilon)
                    {
                        Line l = new Line();
                        l.start = new DataTypes.Vector3(start1);
                        l.end = new DataTypes.Vector3(end1);
                        l.normal1 = new DataTypes.Vector3(ls[i].normal1);
                        sorted.Insert(0, l);
                        ls.RemoveAt(i);
                        nrIn++;
                        break;
                    }
                }
            }

            // Unchained lines are copied into remaining, and ls is refilled with the chain, so the
            // caller's list now holds the ordered strip.
            int nrS = ls.Count;

            if (nrS > 0)
            {
                remaining.Clear();
                for (int j = 0; j < nrS; j++)
                {
                    remaining.Add(new Line(ls[j]));
                }
                ls.Clear();
            }
            ls.Clear();
            for (int i = 0; i < sorted.Count; i++)
            {
                ls.Add(sorted[i]);
            }
        }

        /// <summary>
        /// The segments should be the same. Either by identical start
        /// and end vectors, or flipped.
        /// </summary>
        /// <param name="l1s"></param>
        /// <param name="l1e"></param>
        /// <param name="l2s"></param>
        /// <param name="l2e"></param>
        /// <returns></returns>
        public bool IdenticalSegments(DataTypes.Vector3 l1s,
            DataTypes.Vector3 l1e, DataTypes.Vector3 l2s, DataTypes.Vector3 l2e)
        {
            // Each endpoint must lie within 0.5 units of its partner, in the same or the flipped
            // order. Example: (0,0,0)-(10,0,0) and (10,0.3,0)-(0,0,0.2) fail the direct test but
            // pass the flipped one with distances 0.2 and 0.3.
            double Epsilon = 0.5;
            double dist1 = DataTypes.Vector3.Magnitude(l1s - l2s);
            double dist2 = DataTypes.Vector3.Magnitude(l1e - l2e);

            if ((dist1 < Epsilon) && (dist2 < Epsilon))
            {
                return true;
            }
            double dist3 = DataTypes.Vector3.Magnitude(l1s - l2e);
            double dist4 = DataTypes.Vector3.Magnitude(l1e - l2s);

            if ((dist3 < Epsilon) && (dist4 < Epsilon))
            {
                return true;
            }
            return false;
        }

        public bool OverlappingSegments(DataTypes.Vector3 l1s,
            DataTypes.Vector3 l1e, DataTypes.Vector3 l2s,
            DataTypes.Vector3 l2e)
        {
            // 0.05 degrees in radians, about 0.00087.
            double maxPdrAngle = 0.05 * Math.PI / 180.0;
            double Epsilon = 0.5;

            if (IdenticalSegments(l1s, l1e, l2s, l2e))
            {
                return true;
            }

            // construct the line segments
            CollisionDetection.LineSegment ls1 =
                new CollisionDetection.LineSegment(l1s, l1e);
            CollisionDetection.LineSegment ls2 =
                new CollisionDetection.LineSegment(l2s, l2e);

            DataTypes.Vector3 d1 = l1e - l1s;
            DataTypes.Vector3 d2 = l2e - l2s;
            // The cosine is clamped so rounding cannot push Math.Acos outside its domain; segments
            // running opposite ways give about π and fail unless IdenticalSegments already matched
            // them.
            double a = DataTypes.Vector3.Cos(d1, d2);
            if (a > 1.0) a = 1.0;
            if (a < -1.0) a = -1.0;
            a = Math.Acos(a);
            if (Math.Abs(a) > maxPdrAngle)
            {
                return false;
            }

            // Parallel segments count as overlapping when their closest points are at most 0.5
            // units apart and they share more than 0.5 units of length.
            double d = CollisionDetection.LineSegment.Distance(ls1, ls2);
            Epsilon = 0.5;
            if (d > Epsilon)
            {
                return false;
            }
            double len1 = DataTypes.Vector3.Magnitude(d1);
            // t1 and t2 place l2's endpoints along l1 from l1s, and clamping their span to [0,
            // len1] leaves the shared length. Example: l1 (0,0,0)-(10,0,0) and l2 (6,0,0)-(14,0,0)
            // give t1 6, t2 14 and overlap min(10,14) - max(0,6) = 4.
            double t1 = DataTypes.Vector3.Dot(l2s - l1s, d1) / len1;
            double t2 = DataTypes.Vector3.Dot(l2e - l1s, d1) / len1;
            double overlap = Math.Min(len1, Math.Max(t1, t2)) - Math.Max(0.0, Math.Min(t1, t2));
            if (overlap <= Epsilon)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Flood-fill state for one triangle of patches[0]. neighbors[k] is the triangle sharing
        /// edge k, or -1 when none was recorded. border[k] is true when that neighbour passed
        /// Parallel and the region grew across it. meshNr stays -1 until FloodFill stamps a region.
        /// </summary>
        public class IndexPoly
        {
            public bool complete = false;
            public int nrPoly = -1;
            public int[] neighbors = new int[3];
            public bool[] border = new bool[3];
            public int meshNr = -1;
            public IndexPoly()
            {
                neighbors[0] = neighbors[1] = neighbors[2] = -1;
                border[0] = border[1] = border[2] = false;
            }
            public override String ToString()
            {
                String str = neighbors[0].ToString() + ' ' +
                    neighbors[1].ToString() + ' ' +
                    neighbors[2].ToString();
                if (complete)
                    str += " complete";
                return str;
            }
        }

        public bool Parallel(POLYGON p1, POLYGON p2)
        {
            bool flag = false;
            // The threshold is 15 degrees in radians, compared through its cosine with the cosine
            // between the normals. Normals come from vertex winding, so flipped winding fails the
            // test.
            double dMaxDiffAngle = 15.0 * Math.PI / 180.0;
            DataTypes.Vector3 n1 = DataTypes.Vector3.Cross(p1.Verts[1].Pos - p1.Verts[0].Pos,
                p1.Verts[2].Pos - p1.Verts[0].Pos);
            DataTypes.Vector3 n2 = DataTypes.Vector3.Cross(p2.Verts[1].Pos - p2.Verts[0].Pos,
                p2.Verts[2].Pos - p2.Verts[0].Pos);

            // Cos(15°) is about 0.966, so normals 10 degrees apart pass and 20 degrees apart fail.
            double dAngle = DataTypes.Vector3.Cos(n1, n2);
            if (dAngle > Math.Cos(dMaxDiffAngle))
                flag = true;
            return flag;
        }
    }
}
