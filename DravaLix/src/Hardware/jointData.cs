// libraries
using System;
using System.Linq;

// namespaces
namespace Hardware
{
    /// <summary>
    /// This data type represents one robot axis including hardware information
    /// <summary>
    public struct jointData
    {
        /// <summary>
        /// this property distinguishes between servo axes and IO or transformation Trafo axis
        /// <summary>
        public jointTypes typeOfJoint;

        /// <summary>
        /// This is the mode in which a drive should be operated. It is either 'analog' (torque-mode) or 'digital' position.
        ///<summary>
        public int Mode;

        /// <summary>
        /// maximum joint position
        ///<summary>
        public double Max;

        /// <summary>
        /// minimum joint position
        ///<summary>
        public double Min;

        /// <summary>
        /// position setpoint in [deg] or [mm]
        ///<summary>
        public double SetPointPosition;

        /// <summary>
        /// velocity setpoint in [deg/s] or [mm/s]
        ///<summary>
        public double SetPointVelocity;

        /// <summary>
        /// position actual [deg] or [mm]
        ///<summary>
        public double Position;

        /// <summary>
        /// velocity actual [deg/s] or [mm/s]
        ///<summary>
        public double Velocity;

        /// <summary>
        /// maximum velocity [deg/s] or [mm/s]
        ///<summary>
        public double velMax;

        /// <summary>
        /// minimum velocity [deg/s] or [mm/s]
        ///<summary>
        public double velMin;

        /// <summary>
        /// acceleration actual [deg/s^2] or [mm/s^2]
        ///<summary>
        public double Acceleration;

        /// <summary>
        /// current actual [A]
        ///<summary>
        public double Current;

        /// <summary>
        /// scaling for current CAN data in [A]
        ///<summary>
        public double CurrentScale;

        /// <summary>
        /// zero point for current CAN data in [A]
        ///<summary>
        public double CurrentZero;

        /// <summary>
        /// momentum in [Nm]
        ///<summary>
        public double Momentum;

        /// <summary>
        /// scaling for momentum data from sensors in [Nm]
        ///<summary>
        public double MomentumScale;

        /// <summary>
        /// zero point for momentum data from sensors in [Nm]
        ///<summary>
        public double MomentumZero;

        /// <summary>
        /// scaling for gearbox temperature reading [Celsius]
        ///<summary>
        public double GearScale;

        /// <summary>
        /// zero point for gearbox temperature reading [Celsius]
        ///<summary>
        public double GearZero;

        /// <summary>
        /// ID for CAN messages: High-Byte
        ///<summary>
        public byte messageID;

        /// <summary>
        /// CAN bus for communication with a particular drive
        ///<summary>
        public string bus;

        /// <summary>
        /// torque in [Nm] OBSOLETE
        ///<summary>
        public int torque;

        /// <summary>
        /// compliance slope in [Nm/deg] OBSOLETE
        ///<summary>
        public int complianceSlope;

        /// <summary>
        /// Raw error code of amplifier
        ///<summary>
        public int errorCode;

        /// <summary>
        /// Status of amplifier and appended axis as represented in visualisation algorithm
        ///<summary>
        public string status;

        /// <summary>
        /// Is the amplifier for this axis enabled (or "motor on")?
        ///<summary>
        public int motorEnabled;

        /// <summary>
        /// Flag whether actual position has been loaded into this position value
        ///<summary>
        public bool flagPositionLoaded;

        /// <summary>
        /// Flag whether voltage supply is enabled
        ///<summary>
        public bool flagVoltageEnabled;

        /// <summary>
        /// Flag whether axis has been referenced
        ///<summary>
        public bool flagReferenced;

        /// <summary>
        /// Digital input for temperature, end switches etc. Bit-coded.
        ///<summary>
        public byte DIn;

        /// <summary>
        /// Additional value for diverse purposes (e.g., end switch)
        ///<summary>
        public double divValue;

        /// <summary>
        /// flag for index/zero contact
        ///<summary>
        public bool zeroContact;

        /// <summary>
        /// flag for specific calibration request
        ///<summary>
        public bool flagCalibRequest;

        /// <summary>
        /// temperature value
        ///<summary>
        public double temperature;

        /// <summary>
        /// estimate of present play in gears
        ///<summary>
        public double GearPlay;

        /// <summary>
        /// incremental estimate of present play in gears
        ///<summary>
        public double GearPlayInc;

        /// <summary>
        /// current at last play estimate
        ///<summary>
        public double GearPlayCurrent;

        /// <summary>
        /// direction of last play value due to axis inversion
        ///<summary>
        public bool GearPlayDirection;

        /// <summary>
        /// measured play at last extremum.
        ///<summary>
        public double gearPlayExtremum;

        /// <summary>
        /// Statusword from CANopen
        ///<summary>
        public uint CANopenStatusWord;

        /// <summary>
        /// Controlword from CANopen
        ///<summary>
        public uint CANopenControlWord;

        /// <summary>
        /// Status message from homing procedure in human-readable format (CANopen only)
        ///<summary>
        public string CANopenHomingStatus;
    }//end struct
}
