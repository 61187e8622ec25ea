namespace Hardware
{
    /// <summary>
    /// Values of JointData.motorEnabled: 0 off, 1 on.
    /// </summary>
    public enum motorState
    {
        StateOff = 0,
        StateOn = 1
    }
}
