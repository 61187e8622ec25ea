using System;

using DataTypes;

namespace Scene
{
    /// <summary>
    /// One element of the scene: a robot (index 2 × robot number), the robot's mobile platform
    /// (the index after it; empty for a robot without one) or a static object of the cell. The
    /// element's index is also its slot on the Blackboard (offset and pose).
    /// </summary>
    public class SceneElement
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string name = "";
        public string type = "";
        /// <summary>
        /// True for the element that shows a robot and can be picked to select it.
        /// </summary>
        public bool flagIsRobot = false;
        /// <summary>
        /// Drawing of the robot's mobile platform (element 2n+1), null if the robot has none.
        /// </summary>
        public Visualization.VisuPlatformBase platform;
        /// <summary>
        /// Number of the robot shown, -1 for a static object.
        /// </summary>
        public int robotNr = -1;
        /// <summary>
        /// Tool file (in Data\Tools) attached when the project is opened; empty for none.
        /// </summary>
        public string initialTool = "";
        /// <summary>
        /// Geometry file of a static object, as written in the project file.
        /// </summary>
        public string fileName = "";
        /// <summary>
        /// Placement written in the project file, restored by ResetObjectPositions.
        /// </summary>
        public Vector3 initialPos = new Vector3();
        public Vector3 initialOri = new Vector3();
        public Vector3 color = new Vector3(0.6, 0.6, 0.6);

        public Visualization.VisualizationBase vis;
        public CollisionDetection.CollisionObject coll;

        /// <summary>
        /// True if the segment from start to end hits the element; ip is the hit point (world
        /// coordinates). Robots report the hit joint (1-based) and static objects the hit mesh
        /// (0-based), so each is checked by its own rule.
        /// </summary>
        public bool TestForIntersection(Vector3 start, Vector3 end, ref Vector3 ip)
        {
            return TestForIntersectionIndex(start, end, ref ip) >= 0;
        }

        /// <summary>
        /// Index of the part hit (robots: the joint, 0-based; static objects: the mesh), or -1.
        /// </summary>
        public int TestForIntersectionIndex(Vector3 start, Vector3 end, ref Vector3 ip)
        {
            if (coll == null) return -1;
            try
            {
                int rv = coll.TestIntersectionSegment(start, end, ref ip);
                if (robotNr >= 0)
                    return rv > 0 ? rv - 1 : -1;
                return rv >= 0 ? rv : -1;
            }
            catch (Exception ex)
            {
                log.DebugFormat("Intersection test of {0} failed: {1}", name, ex.Message);
                return -1;
            }
        }
    }
}
