namespace Kinematic
{
    /// <summary>
    /// Handler for event that a robot parameter file has been fully received
    /// <summary>
    public delegate void RobotParameterFileWrittenHandler(int robotNr, string fileName);
}
