/*
 * Holds one or more mesh primitives for a static object, plus border strips grouped per mesh and a
 * single flat list of intersection strips, and resolves picking along a segment.
 * TestIntersectionSegment finds the nearest mesh with TestPrimitives. Then, depending on the
 * Blackboard selection mode, it picks the nearest border strip on that mesh or the nearest
 * intersection strip and passes its polyline to Blackboard.SelectionAddCurve. TestMouseOver runs
 * the same searches only for the hit flags they set. UpdatePosition applies one pose matrix to
 * primitives, borders and intersections alike, and UpdateGraphics redraws them all.
 */
using log4net;
using System;
using System.Collections.Generic;

using System.Reflection;

using DataTypes;
using DravaLix;

namespace CollisionDetection
{
    public class CollisionObjectStatic : CollisionObject
    {
        /// <summary>
        /// One inner list per mesh, kept index-aligned with primitives by SetNumberOfMeshes; the
        /// constructor adds a mesh but no border list.
        /// </summary>
        public List<List<CAD.CADBorderStrip>> borders = new List<List<CAD.CADBorderStrip>>();
        /// <summary>
        /// Not grouped by mesh: intersection picking searches this whole list whatever mesh was
        /// hit.
        /// </summary>
        public List<CAD.CADBorderStrip> intersections = new List<CAD.CADBorderStrip>();

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CollisionObjectStatic(string nm, string ty)
        {
            this.name = nm;
            this.type = ty;

            CollisionPrimitive mesh1 = new CollisionPrimitiveMesh();
            mesh1.name = this.name;
            primitives.Add(mesh1);
        }
        /// <summary>
        /// Clears all three lists and rebuilds nr meshes, each named with its index, each with an
        /// empty border list, so borders[i] belongs to primitives[i].
        /// </summary>
        public void SetNumberOfMeshes(int nr)
        {
            this.primitives.Clear();
            this.borders.Clear();
            this.intersections.Clear();
            for (int i = 0; i < nr; i++)
            {
                CollisionPrimitive mesh1 = new CollisionPrimitiveMesh();
                mesh1.name = this.name + i.ToString();
                primitives.Add(mesh1);

                List<CAD.CADBorderStrip> bor = new List<CAD.CADBorderStrip>();
                borders.Add(bor);
            }
        }
        /// <summary>
        /// Only primitives[0] is tested, once for each primitive of co, under a lock on that
        /// primitive; the results are discarded and 0 is always returned.
        /// </summary>
        public override int TestCollision(CollisionObject co)//do not interrupt when no collision!
        {
            for (int i = 0; i < co.primitives.Count; i++)
            {
                lock (this.primitives[0])
                {
                    this.primitives[0].TestCollision(co.primitives[i]);
                }
            }
            return 0;
        }

        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            // A negative index means no mesh was hit; it is passed straight back to the caller.
            int relevantMesh = TestPrimitives(start, end, ref intsectp);
            if (relevantMesh < 0)
            {
                return relevantMesh;
            }
            SelectionMode sMode = Blackboard.Instance.selectionMode;
            if (sMode == SelectionMode.None)
            {
                return relevantMesh;
            }
            else if (sMode == SelectionMode.Surface)
            {
                return relevantMesh;
            }
            else if (sMode == SelectionMode.Border)
            {
                // If no border strip is found, the mesh index is still returned, but no curve is
                // added to the selection.
                int relevantBorder = TestBorders(relevantMesh, start, end);
                if (relevantBorder < 0)
                {
                    return relevantMesh;
                }
                // The curve gets one point per line start plus one for the last line's end, so
                // three lines give four points.
                int nrOfLines = borders[relevantMesh][relevantBorder].lines.Count;
                List<BorderPoint> points = new List<BorderPoint>();
                Matrix44 ori = new Matrix44(borders[relevantMesh][relevantBorder].position);
                BorderPoint point = new BorderPoint();
                for (int i = 0; i < nrOfLines; i++)
                {
                    point = new BorderPoint();
                    // pos is the line start transformed by the strip's pose; forward is the
                    // transformed end minus the transformed start; normal1 is copied as stored.
                    point.pos = new Vector3(borders[relevantMesh][relevantBorder].position * borders[relevantMesh][relevantBorder].lines[i].start);
                    point.forward = new Vector3(ori * borders[relevantMesh][relevantBorder].lines[i].end - ori * borders[relevantMesh][relevantBorder].lines[i].start);
                    point.normal1 = new Vector3(borders[relevantMesh][relevantBorder].lines[i].normal1);
                    points.Add(point);
                }
                point = new BorderPoint();
                // The closing point reuses the last line's direction and normal at that line's
                // end.
                point.pos = new Vector3(borders[relevantMesh][relevantBorder].position * borders[relevantMesh][relevantBorder].lines[nrOfLines - 1].end);
                point.forward = new Vector3(ori * borders[relevantMesh][relevantBorder].lines[nrOfLines - 1].end - ori * borders[relevantMesh][relevantBorder].lines[nrOfLines - 1].start);
                point.normal1 = new Vector3(borders[relevantMesh][relevantBorder].lines[nrOfLines - 1].normal1);
                points.Add(point);

                Blackboard.Instance.SelectionAddCurve(points);
            }
            else if (sMode == SelectionMode.Intersection)
            {
                int nrIntersections = this.intersections.Count;
                // This search ignores relevantMesh and looks at every intersection strip.
                int relevantIntersection = TestIntersections(start, end);
                if (relevantIntersection < 0)
                {
                    return relevantMesh;
                }
                int nrOfLines = intersections[relevantIntersection].lines.Count;
                List<BorderPoint> points = new List<BorderPoint>();
                Matrix44 ori = new Matrix44(intersections[relevantIntersection].position);
                Matrix44 ori0 = new Matrix44(intersections[relevantIntersection].position);
                ori0.SetColumnVector(3, new Vector3(0, 0, 0));
                
                BorderPoint point = new BorderPoint();
                for (int i = 0; i < nrOfLines; i++)
                {
                    point = new BorderPoint();
                    point.pos = new Vector3(intersections[relevantIntersection].position * intersections[relevantIntersection].lines[i].start);
                    point.forward = new Vector3(ori * intersections[relevantIntersection].lines[i].end - ori * intersections[relevantIntersection].lines[i].start);
                    point.normal1 = new Vector3(intersections[relevantIntersection].lines[i].normal1);
                    // Intersection points also carry normal2, which border points do not.
                    point.normal2 = new Vector3(intersections[relevantIntersection].lines[i].normal2);
                    points.Add(point);
                }
                point = new BorderPoint();
                point.pos = new Vector3(intersections[relevantIntersection].position * intersections[relevantIntersection].lines[nrOfLines - 1].end);
                point.forward = new Vector3(ori * intersections[relevantIntersection].lines[nrOfLines - 1].end - ori * intersections[relevantIntersection].lines[nrOfLines - 1].start);
                point.normal1 = new Vector3(intersections[relevantIntersection].lines[nrOfLines - 1].normal1);
                point.normal2 = new Vector3(intersections[relevantIntersection].lines[nrOfLines - 1].normal2);
                points.Add(point);

                Blackboard.Instance.SelectionAddCurve(points);
                // Logs the chosen index together with the total count of intersection strips.
                log.InfoFormat(App.LoadString("RobotCollisionObject_Intersections", relevantIntersection.ToString(), nrIntersections.ToString()));
            }
            return relevantMesh;
        }
        public void TestMouseOver(Vector3 start, Vector3 end)
        {
            int relevantMesh = -1;
            Vector3 ispoint = new Vector3();
            // Only the hit flags set by these searches matter here; every return value is dropped.
            relevantMesh = TestPrimitives(start, end, ref ispoint);

            SelectionMode sMode = Blackboard.Instance.selectionMode;
            if (sMode == SelectionMode.None)
            {
            }
            else if (sMode == SelectionMode.Surface)
            {
            }
            else if (sMode == SelectionMode.Border)
            {
                // When no mesh was hit, relevantMesh is -1; the indexing inside TestBorders then
                // throws, its catch returns -1, and the earlier hit flags are left as they were.
                TestBorders(relevantMesh, start, end);
            }
            else if (sMode == SelectionMode.Intersection)
            {
                TestIntersections(start, end);
            }
        }
        /// <summary>
        /// Returns the index of the primitive with the smallest positive distance along the
        /// segment, or -1; isp gets that hit point, or a new default Vector3 when nothing was hit.
        /// </summary>
        public int TestPrimitives(Vector3 start, Vector3 end, ref Vector3 isp)
        {
            int relevantMesh = -1;
            double relevantDist = 999999.9;
            double dist = 0.0;
            int nr = primitives.Count;
            Vector3 tempp = new Vector3();
            for (int i = 0; i < nr; i++)
            {
                Vector3 tempp1 = new Vector3();
                // The endpoints are passed as (end, start), the reverse of this method's parameter
                // order.
                dist = primitives[i].TestIntersectionWithSegment(end, start, ref tempp1);
                // Each primitive's hit is reset to -1 whether or not it was hit.
                primitives[i].hit = -1;
                // Only distances above 0 and below the 999999.9 cap count, so a far hit beyond the
                // cap is treated as a miss.
                if (dist > 0 && dist < relevantDist)
                {
                    relevantDist = dist;
                    relevantMesh = i;
                    tempp = new Vector3(tempp1);
                }
            }
            dist = relevantDist;
            isp = new Vector3(tempp);
            return relevantMesh;
        }
        /// <summary>
        /// Picks the border strip on one mesh that is closest to the mouse beam, sets its hit to 1
        /// and every other strip's hit to -1, and returns its index.
        /// </summary>
        public int TestBorders(int primitive, Vector3 start, Vector3 end)
        {
            int relevantBorder = -1;
            if (this.borders.Count == 0)
            {
                return -1;
            }
            try
            {
                int relevantMesh = primitive;
                // The fallback is 0, so if no strip reports a positive distance, strip 0 is still
                // marked and returned; for distances [0, 12.5, 8.0], index 2 wins.
                int relevantBorderL = 0;
                double relevantDist = 999999.9;
                double dist = 0.0;
                int count = borders[relevantMesh].Count;
                for (int j = 0; j < count; j++)
                {
                    dist = borders[relevantMesh][j].TestMouseBeam(start, end);
                    if (dist > 0 && dist < relevantDist)
                    {
                        relevantDist = dist;
                        relevantBorderL = j;
                    }
                }

                dist = relevantDist;
                count = borders.Count;
                // The hit flags are cleared on every mesh's strips, not just this mesh's, so at
                // most one border is marked at a time.
                for (int j = 0; j < count; j++)
                {
                    for (int k = 0; k < borders[j].Count; k++)
                    {
                        borders[j][k].hit = -1;
                    }
                }
                borders[relevantMesh][relevantBorderL].hit = 1;
                relevantBorder = relevantBorderL;
            }
            catch (Exception)
            {
            }
            return relevantBorder;
        }
        /// <summary>
        /// Same nearest-strip search as TestBorders, run over the flat intersection list.
        /// </summary>
        public int TestIntersections(Vector3 start, Vector3 end)
        {
            int relevantIntersection = -1;
            if (this.intersections.Count == 0)
            {
                return -1;
            }
            try
            {
                // As in TestBorders, index 0 is chosen when no intersection reports a positive
                // distance.
                int relevantIntersectionL = 0;
                double relevantDist = 999999.9;
                double dist = 0.0;
                int count = intersections.Count;
                for (int j = 0; j < count; j++)
                {
                    dist = intersections[j].TestMouseBeam(start, end);
                    if (dist > 0 && dist < relevantDist)
                    {
                        relevantDist = dist;
                        relevantIntersectionL = j;
                    }
                }

                dist = relevantDist;

                for (int j = 0; j < count; j++)
                {
                    intersections[j].hit = -1;
                }
                intersections[relevantIntersectionL].hit = 1;
                relevantIntersection = relevantIntersectionL;
            }
            catch (Exception)
            {
            }
            return relevantIntersection;
        }

        /// <summary>
        /// Stores t and o, builds a single Matrix44 from them and pushes it to every primitive,
        /// border strip and intersection strip.
        /// </summary>
        public override void UpdatePosition(Vector3 t, Vector3 o)
        {
            try
            {
                this.offsetPos = t;
                this.offsetOri = o;
                Matrix44 pos = new Matrix44(t, o);
                int count = this.primitives.Count;
                for (int i = 0; i < count; i++)
                {
                    primitives[i].SetPosition(pos);
                }
                count = borders.Count;
                for (int i = 0; i < count; i++)
                {
                    int count1 = borders[i].Count;
                    for (int j = 0; j < count1; j++)
                    {
                        borders[i][j].UpdatePosition(pos);
                    }
                }
                count = intersections.Count;
                for (int i = 0; i < count; i++)
                {
                    intersections[i].UpdatePosition(pos);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Redraws primitives, then borders, then intersections; an exception stops the rest of the
        /// pass without reaching the caller.
        /// </summary>
        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            try
            {
                int count = primitives.Count;
                for (int i = 0; i < count; i++)
                {
                    primitives[i].UpdateGraphics(vizAlwaysOn);
                }
                count = borders.Count;
                for (int i = 0; i < count; i++)
                {
                    for (int j = 0; j < borders[i].Count; j++)
                    {
                        borders[i][j].UpdateGraphics();
                    }
                }
                count = intersections.Count;
                for (int i = 0; i < count; i++)
                {
                    intersections[i].UpdateGraphics();
                }
            }
            catch (Exception)
            {
            }
        }


    }
}
