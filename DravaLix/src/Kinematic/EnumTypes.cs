/*
 * Kinematic result codes and motion sequence types. KinematicState uses zero for success, -1 for a
 * general error and fixed positive codes for specific faults.
 */
namespace Kinematic
{
    public enum KinematicState{
        Normal= 0,
        ErrGeneral= -1,
        ErrJointLimitMin= 13,
        ErrJointLimitMax= 14,
        ErrJointDiffMin= 17,
        ErrJointDiffMax= 18,
        ErrCenterSingularity= 21,
        ErrOutOfReach= 22,
        ErrWristSingularity= 23,
        /// <summary>
        /// Codes 30 to 35 pair each axis X, Y and Z with a positive and then a negative side of the
        /// virtual box.
        /// </summary>
        ErrVirtualBoxXPos= 30,
        ErrVirtualBoxXNeg= 31,
        ErrVirtualBoxYPos= 32,
        ErrVirtualBoxYNeg= 33,
        ErrVirtualBoxZPos= 34,
        ErrVirtualBoxZNeg= 35,
        ErrJointNAN= 50,
        ErrBrakeActive= 98,
        ErrMotionNotAllowed = 99
    };

    public enum seqType
    {
        MovePos = 0,
        MovePosOri = 1,
        Approach = 2,
        Rotate = 3,
        Precision = 4,
        Wait = 5
    };
}
