/*
 * A named map target with x, y and heading, and the navigation sequence step types.
 */
namespace Navigation
{
    public struct MapTargetPos
    {
        public string nm;
        public double targetx;
        public double targety;
        public double targetHeading;
    }

    /// <summary>
    /// Unlike Kinematic.seqType, Precision and Wait have the values 6 and 7 here.
    /// </summary>
    public enum SeqType
    {
        MovePos = 0,
        MovePosOri = 1,
        Approach = 2,
        BackOut = 3,
        TurnLeft = 4,
        TurnRight = 5,
        Precision = 6,
        Wait = 7,
        RobotArmCommand = 8
    };

}
