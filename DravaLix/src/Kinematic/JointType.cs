namespace Kinematic
{
    /// <summary>
    /// Detail the joint type
    /// <summary>
    public enum JointType
    {
        /// Rotational type joint
        Angular,

        /// Translational type joint
        Linear
    }
}
