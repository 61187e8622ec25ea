using System;
using System.Collections.Generic;
using DataTypes;

namespace CollisionDetection
{
    /// <summary>
    /// Base of the collision models of robots and static parts: a set of collision primitives
    /// placed by the object's pose (position) on its offset pose in the cell (offsetPos, offsetOri).
    /// </summary>
    public abstract class CollisionObject
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string name = "";
        public string type = "";
        public List<CollisionPrimitive> primitives = new List<CollisionPrimitive>();
        public RobotState position = new RobotState();

        /// <summary>Placement of the object in the cell: translation and A, B, C angles in degrees.</summary>
        public Vector3 offsetPos = new Vector3();
        public Vector3 offsetOri = new Vector3();

        /// <summary>Transformation chain of the links, filled by the subclasses.</summary>
        public Matrix44[] transMat;

        /// <summary>
        /// Index of the first primitive of the external axes: pairs (rail, carriage) for E1..E3.
        /// </summary>
        public int externalAxisFirstIdx = -1;

        /// <summary>External axes that are linear (E1..E3) and move the robot base (E1).</summary>
        public bool[] flagLinearAxis = new bool[3];
        public bool flagExtAxisIndependent = false;
        /// <summary>Direction of the linear axis about z in degrees: 0 = +y, 180 = -y, -90 = +x, 90 = -x.</summary>
        public double dirAngleLinAxis = 0.0;
        /// <summary>Offset of the robot base on the linear axis carriage.</summary>
        public double[] offsetLinearAxis = new double[3];

        protected CollisionObject()
        {
            transMat = new Matrix44[16];
            for (int i = 0; i < transMat.Length; i++)
            {
                transMat[i] = new Matrix44();
            }
        }

        /// <summary>
        /// Called by the subclasses after they read their file and meshes: places the primitives at
        /// the current pose.
        /// </summary>
        public virtual void Init(string fn)
        {
            try
            {
                SetPosition(position);
            }
            catch (Exception ex)
            {
                log.DebugFormat("Collision object {0}: start pose not set ({1})", name, ex.Message);
            }
        }

        /// <summary>Places the object at the robot state p.</summary>
        public virtual void SetPosition(RobotState p)
        {
            position = new RobotState(p);
        }

        /// <summary>New placement in the cell; the primitives follow at the current pose.</summary>
        public virtual void UpdatePosition(Vector3 t, Vector3 o)
        {
            offsetPos = new Vector3(t);
            offsetOri = new Vector3(o);
            SetPosition(position);
        }

        /// <summary>
        /// The primitives together with the loaded meshes of the given variable joints, so that
        /// a robot with variable joints tests those against other objects too.
        /// </summary>
        protected List<CollisionPrimitive> PrimitivesWithMeshes(params CollisionPrimitiveMesh[][] variableJoints)
        {
            List<CollisionPrimitive> all = new List<CollisionPrimitive>(primitives);
            foreach (CollisionPrimitiveMesh[] meshes in variableJoints)
            {
                all.AddRange(Array.FindAll(meshes, mesh => mesh != null));
            }
            return all;
        }

        /// <summary>
        /// Tests every primitive against every primitive of co; each hit is posted to the
        /// Blackboard by the primitive. Returns the number of hits.
        /// </summary>
        public virtual int TestCollision(CollisionObject co)
        {
            int hits = 0;
            for (int i = 0; i < primitives.Count; i++)
            {
                for (int j = 0; j < co.primitives.Count; j++)
                {
                    hits += primitives[i].TestCollision(co.primitives[j]);
                }
            }
            return hits;
        }

        /// <summary>Index of the primitive hit nearest to start, -1 for a miss; intsectp gets the point.</summary>
        public virtual int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int nearest = -1;
            double nearestDist = double.MaxValue;
            for (int i = 0; i < primitives.Count; i++)
            {
                Vector3 ip = new Vector3();
                double d = primitives[i].TestIntersectionWithSegment(start, end, ref ip);
                if (d >= 0.0 && d < nearestDist)
                {
                    nearestDist = d;
                    nearest = i;
                    intsectp = ip;
                }
            }
            return nearest;
        }

        public virtual void UpdateGraphics(bool vizAlwaysOn)
        {
            for (int i = 0; i < primitives.Count; i++)
            {
                primitives[i].UpdateGraphics(vizAlwaysOn);
            }
        }

        /// <summary>Travel of the linear axis E1 (axis[6]) in the cell, along dirAngleLinAxis.</summary>
        private Vector3 LinearAxisTravel(double value)
        {
            if (dirAngleLinAxis == -90) return new Vector3(value, 0, 0);
            if (dirAngleLinAxis == 90) return new Vector3(-value, 0, 0);
            if (dirAngleLinAxis == 180) return new Vector3(0, -value, 0);
            return new Vector3(0, value, 0);
        }

        /// <summary>Moves the robot base matrix with the linear axis E1 when the robot rides on it.</summary>
        protected void AddLinearAxisPositionOffset(double[] axis, ref Matrix44 m)
        {
            if (flagLinearAxis[0] && !flagExtAxisIndependent)
            {
                Vector3 travel = LinearAxisTravel(axis[6]);
                m[0, 3] += travel.x;
                m[1, 3] += travel.y;
                m[2, 3] += travel.z + (float)offsetLinearAxis[2];
            }
        }

        /// <summary>
        /// Places the external axis primitives from externalAxisFirstIdx: for each linear axis the
        /// rail at the offset pose and the carriage moved by its axis value.
        /// </summary>
        protected void SetPositionLinearAxis(RobotState p)
        {
            if (externalAxisFirstIdx < 0)
                return;
            Matrix44 basePos = new Matrix44(offsetPos, offsetOri);
            for (int k = 0; k < 3; k++)
            {
                int idx = externalAxisFirstIdx + 2 * k;
                if (idx + 1 >= primitives.Count)
                    break;
                primitives[idx].SetPosition(basePos);
                Matrix44 carriage = new Matrix44(basePos);
                if (flagLinearAxis[k])
                {
                    Vector3 travel = LinearAxisTravel(p.axis[6 + k]);
                    carriage[0, 3] += travel.x;
                    carriage[1, 3] += travel.y;
                    carriage[2, 3] += travel.z;
                }
                primitives[idx + 1].SetPosition(carriage);
            }
        }
    }
}
