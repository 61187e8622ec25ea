namespace Kinematic
{
    /// <summary>
    /// Handler for general event that robot state has been modified. (New position etc.)
    /// </summary>
    public delegate void RobotChangedHandler(int robotNr);
}
