using System.Collections.Generic;
using System.Reflection;

namespace Programs
{
    /// <summary>
    /// Result of sampling a path element at a time on the path
    /// </summary>
    public enum GetPositionResult
    {
        /// <summary>
        /// the time lies inside the element, the position is valid and the element continues
        /// </summary>
        EndNotReached,

        /// <summary>
        /// the time lies at or past the end of the element
        /// </summary>
        EndReached
    }

    /// <summary>
    /// One entry of the look-up table of a path element: curve parameter t, time on the path
    /// and distance travelled up to that point.
    /// </summary>
    public struct TableElem
    {
        public float t;
        public float time;
        public float dist;
    }

    /// <summary>
    /// Base of the high resolution trajectory elements (splines, lines). An element is sampled
    /// through GetPosition by the time on the path; PrepareAcceleration builds its time table.
    /// </summary>
    public abstract class PathElement
    {
        /// <summary>
        /// logging
        /// </summary>
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// kind of element, e.g. "Spline"
        /// </summary>
        public string type = "";

        /// <summary>
        /// number of the command this element belongs to, and the command that follows it
        /// </summary>
        public int cmdNr = -1;
        public int successor = -2;

        /// <summary>
        /// velocity set point and the velocities at start and end of the element
        /// </summary>
        public float velSetPoint;
        public float velStart;
        public float velEnd;

        /// <summary>
        /// maximum velocity of each joint (9 entries: a1 to a6, e1 to e3)
        /// </summary>
        public float[] jointVelMax = new float[9];

        public bool flagDebugOutput = false;
        public bool flagDebugOutputDetails = false;

        /// <summary>
        /// time table filled by PrepareAcceleration
        /// </summary>
        public List<TableElem> numTable = new List<TableElem>();

        /// <summary>
        /// computes the time table of the element from its geometry and velocities
        /// </summary>
        public virtual void PrepareAcceleration()
        {
        }

        /// <summary>
        /// position at the given time on the path (ms from the start of the element)
        /// </summary>
        public virtual GetPositionResult GetPosition(float tonpath, ref DataTypes.RobotState pos)
        {
            return GetPositionResult.EndReached;
        }

        public virtual float GetVel()
        {
            return velSetPoint;
        }

        public virtual float GetDuration()
        {
            return 0;
        }

        public virtual bool IsTimeInRange(float tonpath)
        {
            return (tonpath >= 0) && (tonpath < GetDuration());
        }
    }
}
