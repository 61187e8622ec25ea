using System;
using System.Linq;

namespace Hardware
{
    /// <summary>
    /// NotConnected is 0, the default of an unset field.
    /// </summary>
    public enum BoardType
    {
        NotConnected,
        Unknown,
        Phytec,
        Raspberry
    }

    public enum JointTypes
    {
        servoDrive = 0,
        digitalInOut
    }


    /// <summary>
    /// Struct copies share the same data array, so changing the bytes of a copy changes the
    /// original.
    /// </summary>
    public struct CanMessage
    {
        public int id;
        public int length;
        public byte[] data;
        public long time;
        public byte test;
    }

    /// <summary>
    /// Mutable struct: a copy taken from an array or list must be written back, or the changes are
    /// lost.
    /// </summary>
    public struct JointData
    {
        public JointTypes typeOfJoint;  // Joint type: servodrive, IO-Extender
        /// <summary>
        /// Default value is Position (0), so a new JointData starts in position mode.
        /// </summary>
        public JointMode Mode;     // Acc. current, velocitiy or position mode
        public double Max, Min;       // Min and maximum position value
        public double SetPointPosition, SetPointVelocity;   // Desired position and velocity

        public double Position, Velocity;  // measured position and velocity
        public double velMax, velMin;      // Max and min velocity
        public double Acceleration;// Acceleration

        /// <summary>
        /// Each measured value has a scale and a zero field, plus the raw value.
        /// </summary>
        public double Current, CurrentScale, CurrentZero; // measured current
        public double Momentum, MomentumScale, MomentumZero; // measured momentum
        public double GearScale, GearZero; // gear scale and zero

        /// <summary>
        /// Only a byte, so CAN identifiers above 255 do not fit here.
        /// </summary>
        public byte messageID;               // CAN ID
        /// <summary>
        /// One CAN ID can carry several channels, so jointID tells them apart.
        /// </summary>
        public int jointID;               // Joint ID (usefull compared to CAN ID for IDM / IDP modules with multiple channles)
        public string bus;                  // used can bus of CAN driver 0, 1 or 2
        public int torque;                // Torque threshhold for referening
        public int complianceSlope;       // Compliance slope
        public int errorCode;             // Errorcode of module
        public string status;               // Sring describing the status of boar (not connect, not initialized, stop, motion,  etc)
        public int motorEnabled;          // Flag indicating whether drive is enables or not
        public bool flagPositionLoaded;   // flas indicates whether or not a position request was already send
        public bool flagVoltageEnabled;   // flag indicates whether or not boards have motor voltage enables
        public bool flagReferenced;       // flag indicates whether or not board has been referenced or not

        public byte DIn;                   // Bits of DIn Port, used for IO Extender
        public double divValue;            // Internal division value, used during referencing, ignore
        public bool zeroContact;           // max contact voltage for referencint
        public bool flagCalibRequest;      // Used during referencing for calibratin request

        public double temperature, tempZero, tempScale;          // Temperatur
        public double GearPlay;                // Gear Play
        public double GearPlayInc;             // Gear Play Increment
        public double GearPlayCurrent;         // Current Gear Play
        public bool GearPlayDirection;       // Gear Play Direction
        public double gearPlayExtremum;        // Deviation from position based on extreha forces

        /// <summary>
        /// CANopen status and control words are 16-bit. UInt32 gives room beyond that.
        /// </summary>
        public UInt32 CANopenStatusWord;
        public UInt32 CANopenControlWord;
        public CANHomingStatus CANopenHomingStatus;
        public UInt32 CANopenLastHomingErrorCode;
        public CANopenProfile CANopenProfile;
    }
    /// <summary>
    /// Position is 0 and therefore the default mode.
    /// </summary>
    public enum JointMode
    {
        Position = 0,
        Torque,
        ZeroTorque,
        Velocity
    }

    /// <summary>
    /// UNKNOWN is 0, so an unset profile reads as unknown.
    /// </summary>
    public enum CANopenProfile
    {
        UNKNOWN =0,
        Position = 1,
        IPO=2,
        CSP=3,
        Homing=4
    }

    /// <summary>
    /// NA is 0, the default before any homing information is known.
    /// </summary>
    public enum CANHomingStatus
    {
        NA=0,
        UNKNOWN,
        NOTRUNNING,
        STARTED,
        RUNNING,
        DONE,
        ERROR
    }

    /// <summary>
    /// Ordered from FAULT up to OPERATION_ENABLED, following the CiA 402 drive state sequence.
    /// </summary>
    internal enum ControlWordStatus
    {
        FAULT = 0,
        QUICK_STOP_ACTIVE = 1,
        SWITCH_ON_DISABLED = 2,
        READY_TO_SWITCH_ON = 3,
        SWITCHED_ON = 4,
        OPERATION_ENABLED = 5
    }

    /// <summary>
    /// The value is the byte count minus one: fourbyte is 3 for four bytes.
    /// </summary>
    public enum SdoDataType
    {
        onebyte=0,
        twobyte,
        threebyte,
        fourbyte
    }
    public enum SdoObjectType
    {
        mainIndex = 0,
        parameter,
    }

    /// <summary>
    /// The explicit values give ro 0, wo 1, rw 2.
    /// </summary>
    public enum SdoAccessType
    {
        ro =0,
        wo=1, 
        rw=2
    }

    internal enum NMTFunction
    {
        /// <summary>
        /// These are the CANopen NMT command specifiers sent in the first byte of an NMT message.
        /// </summary>
        ENTER_OPERATIONAL = 0x01,
        ENTER_STOP = 0x02,
        ENTER_PREOPERATIONAL = 0x80,
        RESET_NODE = 0x81,
        RESET_COMMUNICATION = 0x82
    }

}
