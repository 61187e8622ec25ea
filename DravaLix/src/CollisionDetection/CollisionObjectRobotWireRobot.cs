/*
 * Builds a fixed set of five oriented-box primitives and answers collision, segment and pose
 * queries against them. The constructor adds four boxes named Stand01 to Stand04, with c values at
 * x = ±9500 and y = ±7000, then a fifth box named Center. TestCollision adds up the results of
 * every pairing of this object's primitives with another object's primitives.
 * TestIntersectionSegment reports 1 if any primitive meets the segment. SetPosition moves only the
 * fifth box, so the four stands never move after construction.
 */
using log4net;
using System.Reflection;
using DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotWireRobot : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CollisionObjectRobotWireRobot(string nm, string ty)
        {
            this.name = nm;
            this.type = ty;

            // The order of the Add calls matters: SetPosition casts primitives[4], so the Center
            // box must stay the fifth one added.
            CollisionPrimitiveOBB obb;
            obb = new CollisionPrimitiveOBB();
            obb.name = "Stand01" + name;
            obb.c = new Vector3(-9500.0f, 7000, 4000);
            obb.e = new Vector3(300, 300, 4000);
            // ComputeEdgePoints is called after c and e are set, so the box is set up from its
            // final values.
            obb.ComputeEdgePoints();
            primitives.Add(obb);

            obb = new CollisionPrimitiveOBB();
            obb.name = "Stand02" + name;
            obb.c = new Vector3(9500.0f, 7000, 4000);
            obb.e = new Vector3(300, 300, 4000);
            obb.ComputeEdgePoints();
            primitives.Add(obb);

            obb = new CollisionPrimitiveOBB();
            obb.name = "Stand03" + name;
            obb.c = new Vector3(9500.0f, -7000, 4000);
            obb.e = new Vector3(300, 300, 4000);
            obb.ComputeEdgePoints();
            primitives.Add(obb);

            obb = new CollisionPrimitiveOBB();
            obb.c = new Vector3(-9500.0f, -7000, 4000);
            obb.e = new Vector3(300, 300, 4000);
            obb.ComputeEdgePoints();
            obb.name = "Stand04" + name;
            primitives.Add(obb);

            obb = new CollisionPrimitiveOBB();
            obb.name = "Center" + name;
            obb.c = new Vector3(0, 0, 3300);
            obb.e = new Vector3(500, 500, 300);
            obb.ComputeEdgePoints();
            primitives.Add(obb);
        }

        /// <summary>
        /// Every pair of primitives is tested. Returns the number of colliding pairs.
        /// </summary>
        public override int TestCollision(CollisionObject co)
        {
            int hits = 0;
            for (int i = 0; i < this.primitives.Count; i++)
            {
                for (int j = 0; j < co.primitives.Count; j++)
                {
                    // Each pair's result is added, so five own primitives against three foreign
                    // ones means fifteen tests summed into one count.
                    hits += this.primitives[i].TestCollision(co.primitives[j]);
                }
            }
            return hits;
        }
        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int intersect = 0;
            for (int i = 0; i < this.primitives.Count; i++)
            {
                // The loop does not stop at the first hit, so every later primitive is still
                // tested with the same ref intsectp.
                if (this.primitives[i].TestIntersectionWithSegment(start, end, ref intsectp) > 0)
                {
                    intersect = 1;
                }
            }
            return intersect;
        }
        public override void SetPosition(RobotState p)
        {
            // Column 3 of the robot's pose matrix is taken as the position, and its z is raised by
            // 300 before the Center box is moved there.
            Vector3 pos = new Vector3(p.mat.GetColumnVector(3));
            pos.z += 300;
            ((CollisionPrimitiveOBB)this.primitives[4]).c = new Vector3(pos);
            ((CollisionPrimitiveOBB)this.primitives[4]).ComputeEdgePoints();
        }
        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            for (int i = 0; i < this.primitives.Count; i++)
            {
                primitives[i].UpdateGraphics(vizAlwaysOn);
            }
        }
    }
}
