using Hardware;
using Kinematic;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interface to be implemented by users of this package
    /// </summary>
    public interface IRobotHardware
    {
        /// <summary>
        /// Access to robot kinematic
        /// </summary>
        RobotKinematic RobotKinematic { get; }

        /// <summary>
        /// Access to hardware control
        /// </summary>
        Hardware.HardwareProtocol HardwareProtocol { get; }
    }
}
