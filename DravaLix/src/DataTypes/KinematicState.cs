using NModbus.Utility;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Media.Media3D;
using System.Xml.Xsl;

#region kinematic

namespace DataTypes 
{
    /// <summary>
    /// Result of a motion calculation; only Normal is zero, and the error codes are not contiguous,
    /// so compare against named members rather than ranges.
    /// </summary>
    public enum KinematicState
    {
        Normal = 0,
        /// <summary>
        /// General failure is the only negative value.
        /// </summary>
        ErrGeneral = -1,            // Undefined error
        ErrJointLimitMin = 13,		// The joint has reached the min limit and can't move farther in the specified dir (used for multiple movements)
        ErrJointLimitMax = 14,      // The joint has reached the max limit and can't move farther in the specified dir (used for multiple movements)
        ErrJointDiffMin = 17,		// The distance differences between both motors is too much, it's over the minimum limit
        ErrJointDiffMax = 18,       // The distance differences between both motors is too much, it's over the maximum limit
        ErrCenterSingularity = 21,	// The joints are aligned on the joints center (There is no possible solution)
        ErrOutOfReach = 22,         // The target is unreachable (out of reach)
        ErrWristSingularity = 23,	// The 3 axis of the wrist are parallel (gimbal lock)
        /// <summary>
        /// Each virtual box code names the axis and direction in which the target would leave the
        /// permitted workspace box.
        /// </summary>
        ErrVirtualBoxXPos = 30,
        ErrVirtualBoxXNeg = 31,
        ErrVirtualBoxYPos = 32,
        ErrVirtualBoxYNeg = 33,
        ErrVirtualBoxZPos = 34,
        ErrVirtualBoxZNeg = 35,
        ErrJointNAN = 50,			// One of the calculated joint values is NaN, it's probably out of the joints domains
        /// <summary>
        /// Highest code.
        /// </summary>
        ErrMotionNotAllowed = 99,	// Can't move the robot (disable)
    }


}

#endregion
