namespace Kinematic
{
    /// <summary>
    /// Handler for event that a robot has signaled a parameter file error
    /// </summary>
    public delegate void RobotParameterFileErrorHandler(int robotNr, string fileName, string errorMsg);
}
