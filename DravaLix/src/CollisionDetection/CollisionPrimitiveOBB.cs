using System;
using System.Linq;
using DataTypes;
using OpenTK.Graphics.OpenGL;

namespace CollisionDetection
{
    /// <summary>
    /// Collision Primitive consisting of a Oriented Bounding Box (OBB)
    /// </summary>
    public class CollisionPrimitiveOBB : CollisionPrimitive
    {
        /// <summary>
        /// Oriented box defined by center c, axes u and half widths e, with its eight corners
        /// cached in ep for drawing.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Definition of the Oriented Bounding Box:
        /// A center point together with three vectors we define the OBB
        /// </summary>
        public Vector3 c; //position of center as offset to position stored in CollisionPrimitive base class (field position) 
        /// <summary>
        /// Expected to be orthonormal. The separating axis tests project onto these axes and give
        /// wrong answers if they are scaled or skewed.
        /// </summary>
        public Vector3[] u; //local orientation axis
        /// <summary>
        /// Half widths, not full sizes: the default 50 gives a box 100 wide along x.
        /// </summary>
        public Vector3 e; //axis length
        /// <summary>
        /// the edgepoints of the OBB
        /// </summary>
        private Vector3[] ep;
        /// <summary>
        /// Constructor
        /// </summary>
        public CollisionPrimitiveOBB()
        {
            // Must be set here because the base class dispatches on type, not on the runtime
            // class.
            type = collPrimitiveTypes.OBB;
            c = new Vector3(200, 100, 200);
            u = new Vector3[3];
            u[0] = new Vector3(1, 0, 0); //local x-axis
            u[1] = new Vector3(0, 1, 0); //local y-axis
            u[2] = new Vector3(0, 0, 1); //local z-axis
            e = new Vector3(50, 20, 30); //half width x,y,z
            // The corners are created before ComputeEdgePoints runs, because that method writes
            // into ep[0..7].
            ep = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                ep[i] = new Vector3();
            }
            // hitTime starts at now, so a new box is drawn for the first 500 ms even without a
            // hit.
            hitTime = DateTime.Now;
            ComputeEdgePoints();
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~CollisionPrimitiveOBB()
        {
        }
        /// <summary>
        /// Set the position of the Primitve:
        /// We set 
        /// a) the position of the center of the OBB
        /// b) the orientation axis
        /// </summary>
        /// <param name="m">Matrix with orientation and position of the primitve</param>
        public override void SetPosition(Matrix44 m)
        {
            //object center
            c.x = m[0, 3];
            // The translation column becomes the center, and any earlier offset in c is replaced.
            c.y = m[1, 3];
            c.z = m[2, 3];

            //extract orientation given by axis
            this.u[0].x = m[0, 0];
            // Each column of the upper 3x3 becomes one local axis. Scale in the matrix would
            // stretch u and break the half width tests.
            this.u[0].y = m[1, 0];
            this.u[0].z = m[2, 0];

            this.u[1].x = m[0, 1];
            this.u[1].y = m[1, 1];
            this.u[1].z = m[2, 1];

            this.u[2].x = m[0, 2];
            this.u[2].y = m[1, 2];
            this.u[2].z = m[2, 2];
            // The corners are cached, so they must be recomputed after every change of c or u, or
            // the drawn box lags behind.
            ComputeEdgePoints();
        }
        /// <summary>
        /// Compute the Edge points of the OBB
        /// </summary>
        public void ComputeEdgePoints()
        {
            // Corners are c + M*(±e.x, ±e.y, ±e.z). Flipping one sign at a time walks all eight
            // sign combinations: 0-3 have +z, 4-7 have -z.
            Matrix33 M = new Matrix33(u[0], u[1], u[2]);
            Vector3 ev = new Vector3(e);

            //macke alle Kombinationen von e und rechne mit der Orientierung
            ep[0] = c + M * ev;

            // With e = (50,20,30): ep[0] uses (50,20,30), ep[1] uses (-50,20,30), ep[2] uses
            // (-50,-20,30), and ep[3] uses (50,-20,30).
            ev.x = ev.x * -1.0f;
            ep[1] = c + M * ev;

            ev.y = ev.y * -1.0f;
            ep[2] = c + M * ev;

            ev.x = ev.x * -1.0f;
            ep[3] = c + M * ev;

            // Both y and z flip here, so ev becomes (50,20,-30) and the second face repeats the
            // same x/y walk at -z.
            ev.y = ev.y * -1.0f;
            ev.z = ev.z * -1.0f;
            ep[4] = c + M * ev;

            ev.x = ev.x * -1.0f;
            ep[5] = c + M * ev;

            ev.y = ev.y * -1.0f;
            ep[6] = c + M * ev;

            ev.x = ev.x * -1.0f;
            ep[7] = c + M * ev;
        }
        //////////////////////////////
        /// COLLISION DETECTION
        //////////////////////////////
        /// <summary>
        /// Simple collision test with mesh
        /// </summary>
        /// <param name="cpm">Mesh-Collisionprimitive</param>
        /// <returns>1 = hit</returns>
        public override int TestCollisionWithMesh(CollisionPrimitiveMesh cpm)
        {
            // Returns 1 if any triangle overlaps the box. All triangles are checked even after a
            // hit.
            int hit = 0;
            // Cheap rejection first: the mesh's own box must overlap this box before any triangle
            // is tested.
            if (TestCollisionWithOBB(cpm.bbox) == 0)
                return 0; //bounding boxes dont hit, so mesh cant
            // A mesh with no triangles returns 0 even when its box overlaps.
            int nT = cpm.tris.Count;
            for (int i = 0; i < nT; i++)
            {
                //test for collision
                if (TestTriangleOBB(cpm.tris[i]) == 1)
                    hit = 1;
            }
            return hit;
        }
        /// <summary>
        /// Test intersection of a triangle with the OBB in the local coordinate system of the OBB
        /// </summary>
        /// <param name="tri">Array of 3 vertices of the triangle</param>
        /// <returns>1 = hit</returns>
        private int TestTriangleOBB(triangle tri)
        {
            //NOTE: first define the OBB in the coordinate system of the bounding volume
            //center of OBB relative to local bounding volume coordinate system, and same goes for axis
            Vector3 objCenter = c;
            // Triangle vertices are taken as they are, so they must be in the same frame as c and
            // u.
            Vector3[] objAxis = new Vector3[3];
            objAxis[0] = new Vector3(u[0]);
            objAxis[1] = new Vector3(u[1]);
            objAxis[2] = new Vector3(u[2]);
            float[] objExtent = new float[3];
            objExtent[0] = e.x;
            objExtent[1] = e.y;
            objExtent[2] = e.z;

            //both obb's relative to local coordinates, so the triangle is given relative to its local coordinates
            Vector3[] tpoints = new Vector3[3];
            tpoints[0] = new Vector3(tri.a);
            tpoints[1] = new Vector3(tri.b);
            tpoints[2] = new Vector3(tri.c);

            //the triangle is given relative to the bounding volume coordinates
            //now some edges of the triangle
            Vector3[] edges = new Vector3[3];
            // edges[2] equals c - b, the third side. It is not read in the tests below.
            edges[0] = new Vector3(tpoints[1] - tpoints[0]);
            edges[1] = new Vector3(tpoints[2] - tpoints[0]);
            edges[2] = new Vector3(edges[1] - edges[0]);

            //compute the triangle normal
            Vector3 tnormal = Vector3.Cross(edges[0], edges[1]);
            // The normal is used without a length check, so a degenerate triangle whose edges are
            // parallel yields a zero or undefined normal here.
            Vector3.Normalize(ref tnormal);

            Vector3 objToTriStart = tpoints[0] - objCenter;
            float separation0 = Vector3.Dot(tnormal, objToTriStart);
            // separation1 is the projected radius of the box onto the triangle normal. If the
            // plane distance is larger, the plane misses the box.
            float separation1 = (float)(objExtent[0] * Math.Abs(Vector3.Dot(tnormal, objAxis[0]))
                            + objExtent[1] * Math.Abs(Vector3.Dot(tnormal, objAxis[1]))
                            + objExtent[2] * Math.Abs(Vector3.Dot(tnormal, objAxis[2])));

            // Face direction of the triangle prism
            if (Math.Abs(separation0) > separation1)
                return 0;

            //face directions of the bounding volume
            for (int i = 0; i < 3; i++)
            {
                // Per box axis: separation0 is the distance of vertex a from the center. Adding
                // sideP0 or sideP1 gives vertices b and c. The triangle is rejected only if all
                // three lie beyond the same face.
                separation0 = Vector3.Dot(objAxis[i], objToTriStart);

                float sideP0 = Vector3.Dot(objAxis[i], edges[0]);
                float sideP1 = Vector3.Dot(objAxis[i], edges[1]);
                float oExtent = objExtent[i];
                if (separation0 > oExtent)
                {
                    // Both other vertices lie further out than a, so all three are beyond +extent.
                    if (sideP0 >= 0)
                    {
                        if (sideP1 >= 0)
                            return 0;
                        else if ((separation0 + sideP1) > oExtent)
                            return 0;
                    }
                    else if (sideP1 <= sideP0)
                    {
                        // The vertex with the smaller projection decides. If even that one is
                        // beyond the face, the whole triangle is.
                        if ((separation0 + sideP1) > oExtent)
                            return 0;
                    }
                    else if ((separation0 + sideP0) > oExtent)
                        return 0;
                }
                else if (separation0 < -oExtent)
                {
                    // Mirror of the positive case for the -extent face.
                    if (sideP0 <= 0)
                    {
                        if (sideP1 <= 0)
                            return 0;
                        else if ((separation0 + sideP1) < -oExtent)
                            return 0;
                    }
                    else if (sideP1 >= sideP0)
                    {
                        if ((separation0 + sideP1) < -oExtent)
                            return 0;
                    }
                    else if ((separation0 + sideP0) < -oExtent)
                        return 0;
                }
            }
            // Only the plane and the three box axes are tested, not the edge cross products, so
            // some near misses can be reported as hits.
            return 1;
        }
        /// <summary>
        /// OBB-OBB-Collision-Detection
        /// </summary>
        /// <param name="b">collision primitive obb</param>
        /// <returns>1 = hit</returns>
        public override int TestCollisionWithOBB(CollisionPrimitiveOBB b)
        {
            //problem is parallel edges, so we take a small value for problem solvation 
            float epsilon = 0.000001f;
            //perform separating axis tests
            //we use the A coordinate system for our tests, so we define the B orientation axes relation to A
            Matrix33 R = new Matrix33();
            // AbsR holds |R| plus epsilon, so near-parallel axes, whose cross product is close to
            // zero, do not cause false separations.
            Matrix33 AbsR = new Matrix33();
            Vector3 t;
            for (int i = 0; i < 3; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    // R[i,k] is the cosine between A's axis i and B's axis k, which expresses B's
                    // axes in A's frame.
                    R[i, k] = Vector3.Dot(this.u[i], b.u[k]);
                }
            }
            //compute translation vector t
            t = b.c - this.c;
            //bring translation into coordinate frame of A
            t = new Vector3(Vector3.Dot(t, this.u[0]), Vector3.Dot(t, this.u[1]), Vector3.Dot(t, this.u[2]));
            //Now compute common subexpressions. 
            //add an epsilon term to counteract arithmetic errors when two edges are parallel and their cross products are (near) null
            for (int i = 0; i < 3; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    // This must come after R is filled. Every rb below uses AbsR, while the
                    // sign-sensitive left sides use R.
                    AbsR[i, k] = (float)Math.Abs(R[i, k]) + epsilon;
                }
            }
            float ra, rb;

            //test axes L = A0, L = A1, L = A2
            for (int i = 0; i < 3; i++)
            {
                // On A's own axes, A's radius is its half width, and B's radius is its half widths
                // projected through AbsR.
                ra = e[i];
                rb = b.e[0] * AbsR[i, 0] + b.e[1] * AbsR[i, 1] + b.e[2] * AbsR[i, 2];
                if (Math.Abs(t[i]) > ra + rb)
                    return 0;
            }
            //test axes L = B0, L = B1, L = B2
            for (int k = 0; k < 3; k++)
            {
                // On B's axes, A is projected and t is rotated into B's frame by the column
                // R[.,k].
                ra = e[0] * AbsR[0, k] + e[1] * AbsR[1, k] + e[2] * AbsR[2, k];
                rb = b.e[k];
                if (Math.Abs(t[0] * R[0, k] + t[1] * R[1, k] + t[2] * R[2, k]) > ra + rb)
                    return 0;
            }
            //Test axis L = A0 x B0
            ra = e[1] * AbsR[2, 0] + e[2] * AbsR[1, 0];
            rb = b.e[1] * AbsR[0, 2] + b.e[2] * AbsR[0, 1];
            if (Math.Abs(t[2] * R[1, 0] - t[1] * R[2, 0]) > ra + rb)
                return 0;
            //test axis L = A0 x B1
            ra = e[1] * AbsR[2, 1] + e[2] * AbsR[1, 1];
            rb = b.e[0] * AbsR[0, 2] + b.e[2] * AbsR[0, 0];
            if (Math.Abs(t[2] * R[1, 1] - t[1] * R[2, 1]) > ra + rb)
                return 0;
            //test axis L = A0 x B2
            ra = e[1] * AbsR[2, 2] + e[2] * AbsR[1, 2];
            rb = b.e[0] * AbsR[0, 1] + b.e[1] * AbsR[0, 0];
            if (Math.Abs(t[2] * R[1, 2] - t[1] * R[2, 2]) > ra + rb)
                return 0;
            //test axis L = A1 x B0
            ra = e[0] * AbsR[2, 0] + e[2] * AbsR[0, 0];
            rb = b.e[1] * AbsR[1, 2] + b.e[2] * AbsR[1, 1];
            if (Math.Abs(t[0] * R[2, 0] - t[2] * R[0, 0]) > ra + rb)
                return 0;
            //test axis L = A1 x B1
            ra = e[0] * AbsR[2, 1] + e[2] * AbsR[0, 1];
            rb = b.e[0] * AbsR[1, 2] + b.e[2] * AbsR[1, 0];
            if (Math.Abs(t[0] * R[2, 1] - t[2] * R[0, 1]) > ra + rb)
                return 0;
            //test axis L = A1 x B2
            ra = e[0] * AbsR[2, 2] + e[2] * AbsR[0, 2];
            rb = b.e[0] * AbsR[1, 1] + b.e[1] * AbsR[1, 0];
            if (Math.Abs(t[0] * R[2, 2] - t[2] * R[0, 2]) > ra + rb)
                return 0;
            //test axis L = A2 x B0
            ra = e[0] * AbsR[1, 0] + e[1] * AbsR[0, 0];
            rb = b.e[1] * AbsR[2, 2] + b.e[2] * AbsR[2, 1];
            if (Math.Abs(t[1] * R[0, 0] - t[0] * R[1, 0]) > ra + rb)
                return 0;
            //test axis L = A2 x B1
            ra = e[0] * AbsR[1, 1] + e[1] * AbsR[0, 1];
            rb = b.e[0] * AbsR[2, 2] + b.e[2] * AbsR[2, 0];
            if (Math.Abs(t[1] * R[0, 1] - t[0] * R[1, 1]) > ra + rb)
                return 0;
            //test axis L = A2 x B2
            ra = e[0] * AbsR[1, 2] + e[1] * AbsR[0, 2];
            rb = b.e[0] * AbsR[2, 1] + b.e[1] * AbsR[2, 0];
            if (Math.Abs(t[1] * R[0, 2] - t[0] * R[1, 2]) > ra + rb)
                return 0;

            // hitTime is stamped only when all 15 axes overlap, and this is what keeps the box
            // drawn red.
            hitTime = DateTime.Now;
            return 1;
        }
        /// <summary>
        /// Test intersection of the OBB with a line segment
        /// </summary>
        /// <param name="start">Start point of line segment</param>
        /// <param name="end">Endpoint of line segment</param>
        /// <param name="intsectp">Vector to store the intersection point</param>
        /// <returns>1 if the segment intersects the OBB, -1 otherwise</returns>
        public override double TestIntersectionWithSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            //transform line segment into the coordinate system of the obb
            Matrix44 M = Matrix44.inverse(new Matrix44(u[0], u[1], u[2], new Vector3(0.0f, 0.0f, 0.0f)));
            //transform start and end
            Vector3 tempVector = start - c;
            // Rotation is about c, so the segment ends up in a frame that is aligned with the axes
            // and still centered at c.
            tempVector = M * tempVector;
            Vector3 newStart = tempVector + c;

            tempVector = end - c;
            tempVector = M * tempVector;
            Vector3 newEnd = tempVector + c;

            //NOTE: from here on, everything is computated in the local coordinate system of the OBB!
            Vector3 center = this.c; //center
            // This local e shadows the field. It holds half widths, the same values as this.e.
            Vector3 e = this.e; //half width along each axis
            //compute segment midpoint
            Vector3 m = 0.5 * (newEnd + newStart);
            //find the difference between segment end points and box center
            Vector3 d = newEnd - m;
            //and shift the segment (and box center) to the origin
            m = m - center;

            //now perform the separating axis tests
            float adx = Math.Abs(d.x);
            //x
            if (Math.Abs(m.x) > e.x + adx)
                return -1;
            //y
            float ady = Math.Abs(d.y);
            // Separation on a box face axis means the midpoint is further from the center than the
            // half width plus the segment's half-projection.
            if (Math.Abs(m.y) > e.y + ady)
                return -1;
            //z
            float adz = Math.Abs(d.z);
            if (Math.Abs(m.z) > e.z + adz)
                return -1;

            //NOTE: since we are in 3d, we have to test not only the obb, but also the crossproducts of the edges of the segment with the edges of the obb
            //to overcome rounding errors, we add a factor to every side of the box
            adx += 0.00001f;
            // This padding is added only after the face tests, so it relaxes only the
            // cross-product axis tests.
            ady += 0.00001f;
            adz += 0.00001f;
            //x cross y
            if (Math.Abs(m.y * d.z - m.z * d.y) > (e.y * adz + e.z * ady))
                return -1;
            //y cross z
            if (Math.Abs(m.z * d.x - m.x * d.z) > (e.x * adz + e.z * adx))
                return -1;
            //z cross x
            if (Math.Abs(m.x * d.y - m.y * d.x) > (e.x * ady + e.y * adx))
                return -1;

            // A hit also refreshes hitTime, so segment hits light up the box as well.
            hitTime = DateTime.Now;

            return 1;
        }
        //-----------------
        //GRAPHICS ROUTINES
        //-----------------
        /// <summary>
        /// Render Gizmos for Bounding Volumes
        /// </summary>
        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            // Any exception during drawing is swallowed, so a GL failure leaves no log and the
            // frame simply skips this box.
            try
            {
                TimeSpan ts = DateTime.Now - this.hitTime;
                // Hits are shown for 500 ms unless vizAlwaysOn is set.
                if (!vizAlwaysOn && ts.TotalMilliseconds > 500.0f)
                    return;
                GL.LineWidth(1.00f);
                //use a red polygon mode for drawing the obb 
                GL.PolygonMode(MaterialFace.Front, PolygonMode.Line);
                // Wireframe for both faces, so each face's outline is drawn whichever way it faces
                // the camera.
                GL.PolygonMode(MaterialFace.Back, PolygonMode.Line);
                GL.Begin(PrimitiveType.Quads);
                GL.Color3(0.7f, 0.0f, 0.0f);
                //draw it
                GL.Vertex3(ep[0].x, ep[0].z, -ep[0].y); //v1
                GL.Vertex3(ep[1].x, ep[1].z, -ep[1].y); //v2
                GL.Vertex3(ep[2].x, ep[2].z, -ep[2].y); //v3
                GL.Vertex3(ep[3].x, ep[3].z, -ep[3].y); //v4

                // Each face is also emitted in reverse winding, which draws the same outline
                // twice.
                GL.Vertex3(ep[3].x, ep[3].z, -ep[3].y); //v4
                GL.Vertex3(ep[2].x, ep[2].z, -ep[2].y); //v3
                GL.Vertex3(ep[1].x, ep[1].z, -ep[1].y); //v2
                GL.Vertex3(ep[0].x, ep[0].z, -ep[0].y); //v1

                GL.Vertex3(ep[4].x, ep[4].z, -ep[4].y); //v5
                GL.Vertex3(ep[5].x, ep[5].z, -ep[5].y); //v6
                GL.Vertex3(ep[6].x, ep[6].z, -ep[6].y); //v7
                GL.Vertex3(ep[7].x, ep[7].z, -ep[7].y); //v8

                GL.Vertex3(ep[7].x, ep[7].z, -ep[7].y); //v8
                GL.Vertex3(ep[6].x, ep[6].z, -ep[6].y); //v7
                GL.Vertex3(ep[5].x, ep[5].z, -ep[5].y); //v6
                GL.Vertex3(ep[4].x, ep[4].z, -ep[4].y); //v5

                GL.Vertex3(ep[0].x, ep[0].z, -ep[0].y); //v1
                GL.Vertex3(ep[1].x, ep[1].z, -ep[1].y); //v2
                GL.Vertex3(ep[5].x, ep[5].z, -ep[5].y); //v6
                GL.Vertex3(ep[4].x, ep[4].z, -ep[4].y); //v5

                GL.Vertex3(ep[4].x, ep[4].z, -ep[4].y); //v5
                GL.Vertex3(ep[5].x, ep[5].z, -ep[5].y); //v6
                GL.Vertex3(ep[1].x, ep[1].z, -ep[1].y); //v2
                GL.Vertex3(ep[0].x, ep[0].z, -ep[0].y); //v1

                GL.Vertex3(ep[3].x, ep[3].z, -ep[3].y); //v4
                GL.Vertex3(ep[2].x, ep[2].z, -ep[2].y); //v3
                GL.Vertex3(ep[6].x, ep[6].z, -ep[6].y); //v7
                GL.Vertex3(ep[7].x, ep[7].z, -ep[7].y); //v8

                GL.Vertex3(ep[7].x, ep[7].z, -ep[7].y); //v8
                GL.Vertex3(ep[6].x, ep[6].z, -ep[6].y); //v7
                GL.Vertex3(ep[2].x, ep[2].z, -ep[2].y); //v3
                GL.Vertex3(ep[3].x, ep[3].z, -ep[3].y); //v4
                GL.End();
            }
            catch (Exception)
            {
            }
        }
    }
}
