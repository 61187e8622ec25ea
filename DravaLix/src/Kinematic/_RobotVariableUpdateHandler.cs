namespace Kinematic
{
    /// <summary>
    /// Handler for event that a robot variable has been updated
    /// <summary>
    public delegate void RobotVariableUpdateHandler(int robotNr, string variableName);
}
