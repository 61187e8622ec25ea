/*
 * Constants and a response interface for the RPLidar serial protocol: sync bytes and the payload
 * flag, command codes, answer types and modes, measurement masks and shifts, device status and
 * result codes. Every failure result has RESULT_FAIL_BIT set, while RESULT_OK and
 * RESULT_ALREADY_DONE do not.
 */
namespace RPLidarSerial.RPLidar
{
    public enum Protocol : uint
    {
        RPLIDAR_CMD_SYNC_BYTE =         0xA5,
        RPLIDAR_CMDFLAG_HAS_PAYLOAD =   0x80,
        /// <summary>
        /// Shares the value 0xA5 with the command sync byte, so both names map to one value.
        /// </summary>
        RPLIDAR_ANS_SYNC_BYTE1 = 0xA5,
        RPLIDAR_ANS_SYNC_BYTE2 = 0x5A,
    } ;

    public enum Commands : uint
    {
        // lidar core commands
        RPLIDAR_CMD_STOP				= 0x25,
        RPLIDAR_CMD_SCAN				= 0x20,
        RPLIDAR_CMD_EXPRESSSCAN			= 0x82,
        RPLIDAR_CMD_FORCE_SCAN			= 0x21,
        RPLIDAR_CMD_RESET				= 0x40,
        RPLIDAR_CMD_MOTOR_PWM			= 0xA8,
        // lidar device info commands
        RPLIDAR_CMD_GET_DEVICE_INFO		= 0x50,
        RPLIDAR_CMD_GET_DEVICE_HEALTH	= 0x52,
        // configuration commands
        RPLIDAR_CONF_SCAN_MODE_COUNT	= 0x70,
        RPLIDAR_CMD_GET_DEVICE_CONF		= 0x84
    } ;

    public enum ReponseType
    {
        RPLIDAR_ANS_TYPE_MEASUREMENT    = 0x81,
        RPLIDAR_ANS_TYPE_DEVINFO        = 0x04,
        RPLIDAR_ANS_TYPE_DEVHEALTH      = 0x06
    };

    public enum ReponseMode
    {
        RPLIDAR_RESP_MODE_SINGLE = 0,
        RPLIDAR_RESP_MODE_MULTI = 1,
        RPLIDAR_RESP_MODE_RESV1 = 2,
        RPLIDAR_RESP_MODE_RESV2 = 3,
    };

    public enum Calibration
    {
        /// <summary>
        /// SYNCBIT and CHECKBIT share the value 1; C# allows duplicate enum values, so turning 1
        /// back into a name is ambiguous.
        /// </summary>
        RPLIDAR_RESP_MEASUREMENT_SYNCBIT        = (0x1<<0), // 1
        RPLIDAR_RESP_MEASUREMENT_QUALITY_SHIFT  = 2, 
        RPLIDAR_RESP_MEASUREMENT_CHECKBIT       = (0x1<<0), // 1
        RPLIDAR_RESP_MEASUREMENT_ANGLE_SHIFT    = 1 
    }

    public enum StatusCode
    {
        RPLIDAR_STATUS_OK               = 0,
        RPLIDAR_STATUS_WARNING          = 1,
        RPLIDAR_STATUS_ERROR            = 2,
    }

    public enum Result : uint
    {
        RESULT_OK						= 0,
        RESULT_FAIL_BIT					= (0x80000000),
        RESULT_ALREADY_DONE				= (0x20),
        /// <summary>
        /// Each failure ORs a small code with the fail bit; for example, RESULT_OPERATION_TIMEOUT
        /// is 0x8002 | 0x80000000 = 0x80008002.
        /// </summary>
        RESULT_INVALID_DATA				= (0x8000|RESULT_FAIL_BIT),
        RESULT_OPERATION_FAIL			= (0x8001|RESULT_FAIL_BIT),
        RESULT_OPERATION_TIMEOUT		= (0x8002|RESULT_FAIL_BIT),
        RESULT_OPERATION_STOP			= (0x8003|RESULT_FAIL_BIT),
        RESULT_OPERATION_NOT_SUPPORT	= (0x8004|RESULT_FAIL_BIT),
        RESULT_FORMAT_NOT_SUPPORT		= (0x8005|RESULT_FAIL_BIT),
        RESULT_INSUFFICIENT_MEMORY		= (0x8006|RESULT_FAIL_BIT)
    }
    

    /// <summary>
    /// Implementations report their byte Length, keep the Raw bytes and fill their own fields
    /// through parseData.
    /// </summary>
    public interface iRPLidarResponse
    {
        int Length { get; }
        byte[] Raw { get; set; }

        void parseData(byte[] data);
    }

}
