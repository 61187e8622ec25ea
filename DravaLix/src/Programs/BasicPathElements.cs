using Kinematic;
using DataTypes;

namespace Programs
{
    /// <summary>
    /// Stores the trajectory command in individual commands at high resolution
    /// Those commands stored are PathElements
    /// Commands to be executed in specific segments of a trajectory are classified accordingly
    /// </summary>
    internal abstract class PathElementMainBase : PathElement
    {
        /// <summary>
        /// Initializes the element point to point
        /// First point of the path, last point of the path
        /// </summary>
        public abstract void Init(DataTypes.RobotState targetPos, float vel, float velStart, float velEnd, float acc, float accStart, float accEnd);
        /// <summary>
        /// Fits the element's geometry between the two points; both are passed by ref, so the
        /// element can change them.
        /// </summary>
        public abstract void PrepareGeometry(ref DataTypes.RobotState startPoint, float distStart, float distEnd, ref RobotState endPoint);
    }

    /// <summary>
    /// Group of elements in a trajectory that all share one common geometry (lines, arc, spline) 
    /// </summary>
    internal abstract class PathElementSplineBase : PathElement
    {
        /// <summary>
        /// Takes three points p0, p1, p2 for one curve, together with its speed in mm/s and the
        /// start and end values of velocity and acceleration.
        /// </summary>
        public abstract void InitSpline(RobotState p0, RobotState p1, RobotState p2, float velMms, float velStart, float velEnd, float acc, float accStart, float accEnd);
    }
}
