namespace Kinematic
{
    /// <summary>
    /// This enumeration contains the motion type that has been issued.
    /// <summary>
    public enum MotionType
    {
        /// <summary>
        /// Joint is zero, so an unset MotionType means joint motion.
        /// </summary>
        Joint,
        CartBase,
		CartTool,
        Platform,
        Replay,
        FSM
	}
}
