namespace DataTypes
{
    /// <summary>
    /// This enumeration holds the possible modes to choose for the orientation of a path.
    /// </summary>
    public enum ProgGenOri
    {
        /// <summary>
        /// orientation is corresponding to the robot orientation
        /// </summary>
        RobotOri,

        /// <summary>
        /// orientation is the normal vector of the surface
        /// </summary>
        Normal,

        /// <summary>
        /// orientation is the bisectional between 2 normal vectors
        /// </summary>
        Bisectional,
    }
}
