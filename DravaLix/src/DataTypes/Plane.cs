/*
 * Holds a plane as a unit normal n and an offset d, so a point x lies on it when n·x = d;
 * IntersectSegmentPlane finds where segment pa-pb meets it.
 */
using DravaLix;
using System;

namespace DataTypes
{
    public class  Plane
    {
        public Vector3 n = new Vector3();
        public float d;

        public Plane(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            n = new Vector3(Vector3.Cross(p2 - p1, p3 - p1));
            Vector3.Normalize(ref n);
            d = Vector3.Dot(n, p1);
        }

        public Plane(Vector3 normal, Vector3 p1)
        {
            n = new Vector3(normal);
            Vector3.Normalize(ref n);
            d = Vector3.Dot(n, p1);
        }

        public int IntersectSegmentPlane(Vector3 pa, Vector3 pb, ref float t, ref Vector3 q)
        {
            Vector3 ab = new Vector3(pb - pa);
            t = (d - Vector3.Dot(this.n, pa)) / Vector3.Dot(n, ab);

            q = new Vector3(pa + t * ab);

            // t and q are written even outside the segment; for example, n (0,0,1), d 1, pa at the
            // origin and pb (0,0,4) give t 0.25, q (0,0,1) and a result of 1.
            if (t >= 0 && t <= 1)
            {
                return 1;
            }//defined by segment
            return 0; //undefined
        }
    }
}
