using System.Linq;
using System.Text;

namespace Kinematic
{
    /// <summary>
    /// Error codes as returned from amplifier
    /// <summary>
    public enum ErrorCode
    {
        /// None / no error
        None = 0,

        /// Amplifier too hot
        Overtemp = 1,

        /// Emergency stop pressed
        EStop = 2,

        /// Motor power stage is not enabled
        MotorNotEnabled = 4,

        /// Communication timeout
        ComWatchdog = 8,

        /// Joint position deviates too much from reference value
        PositionLag = 16,

        /// Error in reading relative encoder
        Encoder = 32,

        /// Excess of maximum continuous current
        Overcurrent = 64,

        /// Any other error signalled by driver
        DriverError = 128

    }
}
