using System;

namespace DravaLix.PkgModbus.Mapping
{
    ///<summary>
    /// [RO] Read only access from a client.   
    /// [RW] Read/Write access from a client.
    /// </summary>
    public enum InputRegisters : ushort
    {
        /// <summary>
        /// This register shares its address, 207, with the holding register HR_DOUT (HR_GSIG 200 +
        /// 7). C# allows one enum to be built from another's constant.
        /// </summary>
        IR_DIN = (int)HoldingRegisters.HR_DOUT,
        IR_PRODUCT_ID = 0,                              // [RO] Content: Chars  0 -  1
        IR_SOFTWARE_VERSION_MAJOR = IR_PRODUCT_ID + 1,  // [RO] Content: Chars  2 -  3
        IR_SOFTWARE_VERSION_MINOR = IR_PRODUCT_ID + 2,  // [RO] Content: Chars  4 -  5
        IR_MODBUS_MAPPING_VERSION = IR_PRODUCT_ID + 3,  // [RO] Content: Chars  6 -  7

        /// <summary>
        /// The uptime values take two registers each: 4, 6, 8 and 10. Program starts then follow at
        /// 12.
        /// </summary>
        IR_UPTIME_COMPLETE = IR_PRODUCT_ID + 4,    // [RO] Total uptime of the device rolls over every 49 days.
        IR_UPTIME_LAST = IR_UPTIME_COMPLETE + 2,   // [RO] Uptime with Slot in Last state (request Idle time).
        IR_UPTIME_ENABLED = IR_UPTIME_COMPLETE + 4,// [RO] Uptime with Slot in Enabled state.
        IR_UPTIME_MOTION = IR_UPTIME_COMPLETE + 6, // [RO] Uptime with Slot in Moving state (request Motion time).
        IR_PROGRAM_STARTS = IR_UPTIME_COMPLETE + 8,// [RO] Number of program starts since the sub controller has been started.

        /// <summary>
        /// These follow at 13 to 16.
        /// </summary>
        IR_CYCLE_TIME_TARGET = IR_PROGRAM_STARTS + 1, // [RO] Target program cycle time in milliseconds.
        IR_CYCLE_TIME_MAX = IR_PROGRAM_STARTS + 2,    // [RO] Maximum program cycle time in milliseconds.
        IR_FREQUENCY = IR_PROGRAM_STARTS + 3,         // [RO] Actual program frequency in Hertz.
        IR_WORKLOAD = IR_PROGRAM_STARTS + 4,          // [RO] Actual program workload in percent.

        /* #################################################################################################################################  */
        IR_JOINTS_ROBOT_CNT = 20,               // [RO] Number of robot joints in the current configuration.
        /// <summary>
        /// The configuration counts take 20 to 24. The error block starts directly after them at
        /// 25.
        /// </summary>
        IR_JOINTS_EXTERNAL_CNT = IR_JOINTS_ROBOT_CNT + 1,                   // [RO] Number of external axis joints in the current configuration.
        IR_JOINTS_GRIPPER_CNT = IR_JOINTS_ROBOT_CNT + 2,                    // [RO] Number of gripper joints in the current configuration.
        IR_JOINTS_PLATFORM_CNT = IR_JOINTS_ROBOT_CNT + 3,                   // [RO] Number of platform joints in the current configuration.
        IR_MODULES_DIO_CNT = IR_JOINTS_ROBOT_CNT + 4,                       // [RO] Number of DIO modules in the current configuration.
        
        /* #################################################################################################################################  */
        IR_ERROR_JOINT_ROBOT_1 = 25,            // [RO] Latest joint error code, joint 1. Error codes are joint type specific.
        /// <summary>
        /// Each block is sized by its entry in Limits. Errors: robot 25, external 31, gripper 34,
        /// platform 37, DIO 41. Changing any Limits value moves every derived register after it,
        /// which changes the map seen by clients.
        /// </summary>
        IR_ERROR_JOINT_EXTERNAL_1 = IR_ERROR_JOINT_ROBOT_1 + (int)Limits.JOINTS_ROBOT_MAX_CNT,       // [RO] Latest joint error code, joint 1. Error codes are joint type specific.
        IR_ERROR_JOINT_GRIPPER_1 = IR_ERROR_JOINT_EXTERNAL_1 + (int)Limits.JOINTS_EXTERNAL_MAX_CNT,  // [RO] Latest joint error code, joint 1. Error codes are joint type specific.
        IR_ERROR_JOINT_PLATFORM_1 = IR_ERROR_JOINT_GRIPPER_1 + (int)Limits.JOINTS_GRIPPER_MAX_CNT,   // [RO] Latest joint error code, joint 1. Error codes are joint type specific.
        IR_ERROR_DIO_1 = IR_ERROR_JOINT_PLATFORM_1 + (int)Limits.JOINTS_PLATFORM_MAX_CNT,            // [RO] Latest DIO module error code, module 1.

        /* #################################################################################################################################  */
        IR_TEMPERATURE_JOINT_ROBOT_ELECTRONICS_1 = IR_ERROR_DIO_1 + (int)Limits.MODULES_DIO_MAX_CNT,                                         // [RO] Joint electronics temperature in 1/10 degree Celsius.
        /// <summary>
        /// Electronics temperatures: robot 44, external 50, gripper 53, platform 56.
        /// </summary>
        IR_TEMPERATURE_JOINT_EXTERNAL_ELECTRONICS_1 = IR_TEMPERATURE_JOINT_ROBOT_ELECTRONICS_1 + (int)Limits.JOINTS_ROBOT_MAX_CNT,           // [RO] Joint electronics temperature in 1/10 degree Celsius.
        IR_TEMPERATURE_JOINT_GRIPPER_ELECTRONICS_1 = IR_TEMPERATURE_JOINT_EXTERNAL_ELECTRONICS_1 + (int)Limits.JOINTS_EXTERNAL_MAX_CNT,     // [RO] Joint electronics temperature in 1/10 degree Celsius.
        IR_TEMPERATURE_JOINT_PLATFORM_ELECTRONICS_1 = IR_TEMPERATURE_JOINT_GRIPPER_ELECTRONICS_1 + (int)Limits.JOINTS_GRIPPER_MAX_CNT,      // [RO] Joint electronics temperature in 1/10 degree Celsius.

        /// <summary>
        /// Motor temperatures: robot 60, external 66, gripper 69, platform 72.
        /// </summary>
        IR_TEMPERATURE_JOINT_ROBOT_MOTOR_1 = IR_TEMPERATURE_JOINT_PLATFORM_ELECTRONICS_1 + (int)Limits.JOINTS_PLATFORM_MAX_CNT,            // [RO] Joint motor temperature in 1/10 degree Celsius.
        IR_TEMPERATURE_JOINT_EXTERNAL_MOTOR_1 = IR_TEMPERATURE_JOINT_ROBOT_MOTOR_1 + (int)Limits.JOINTS_ROBOT_MAX_CNT,                      // [RO] Joint motor temperature in 1/10 degree Celsius.
        IR_TEMPERATURE_JOINT_GRIPPER_MOTOR_1 = IR_TEMPERATURE_JOINT_EXTERNAL_MOTOR_1 + (int)Limits.JOINTS_EXTERNAL_MAX_CNT,                // [RO] Joint motor temperature in 1/10 degree Celsius.
        IR_TEMPERATURE_JOINT_PLATFORM_MOTOR_1 = IR_TEMPERATURE_JOINT_GRIPPER_MOTOR_1 + (int)Limits.JOINTS_GRIPPER_MAX_CNT,                  // [RO] Joint motor temperature in 1/10 degree Celsius.


        /* #################################################################################################################################  */
        IR_CURRENT_JOINT_ROBOT_1 = IR_TEMPERATURE_JOINT_PLATFORM_MOTOR_1 + (int)Limits.JOINTS_PLATFORM_MAX_CNT,           // [RO] Joint current in mA.
        /// <summary>
        /// Joint currents: robot 76, external 82, gripper 85, platform 88.
        /// </summary>
        IR_CURRENT_JOINT_EXTERNAL_1 = IR_CURRENT_JOINT_ROBOT_1 + (int)Limits.JOINTS_ROBOT_MAX_CNT,                         // [RO] Joint current in mA.
        IR_CURRENT_JOINT_GRIPPER_1 = IR_CURRENT_JOINT_EXTERNAL_1 + (int)Limits.JOINTS_EXTERNAL_MAX_CNT,                    // [RO] Joint current in mA.
        IR_CURRENT_JOINT_PLATFORM_1 = IR_CURRENT_JOINT_GRIPPER_1 + (int)Limits.JOINTS_GRIPPER_MAX_CNT,                     // [RO] Joint current in mA.

        /// <summary>
        /// Evaluates to 88 + 4 = 92. Total current, battery, kinematic error code and operation
        /// mode follow at 93 to 96.
        /// </summary>
        IR_VOLTAGE = IR_CURRENT_JOINT_PLATFORM_1 + (int)Limits.JOINTS_PLATFORM_MAX_CNT,                                    // [RO] Battery voltage in 1/100 V.
        IR_CURRENT_TOTAL = IR_VOLTAGE + 1,                          // [RO] Overall current in 1/10 A.
        IR_BATTERY_PERCENTAGE = IR_VOLTAGE + 2,                     // [RO] Battery charge state in percent, 100% = 37.3V
        IR_KINEMATIC_ERROR_CODE = IR_VOLTAGE + 3,                   // [RO] Latest kinematic error code.
        IR_OPERATION_MODE = IR_VOLTAGE + 4,                         // [RO] current operation mode of the amp

                                                                    /* ################################################################################################################################# */
        IR_POS_CARTESIAN_COORDINATES = 130,// [RO] Cartesian TCP position in millimeters, x.
        /// <summary>
        /// 130 + 6 = 136, so the position takes six registers before the orientation.
        /// </summary>
        IR_POS_CARTESIAN_ORIENTATION = IR_POS_CARTESIAN_COORDINATES + 6, // [RO] TCP orientation as roll/pitch/yaw in degrees, rotation around z.

        /* ################################################################################################################################# */
        IR_POS_JOINTS_ROBOT = 142,                  // [RO] Robot joint positions in degrees, joint 1.
        /// <summary>
        /// 142 + 12 = 154: twelve registers for the six robot joints, two per joint.
        /// </summary>
        IR_POS_JOINTS_EXTERNAL = 154,       // [RO] External axis joint positions in degrees, joint 1.
        /// <summary>
        /// 154 + 6 = 160: six registers for the three external joints.
        /// </summary>
        IR_POS_JOINTS_GRIPPER = 160,   // [RO] Gripper joint positions in degrees, joint 1.

        /* ################################################################################################################################# */
        IR_POS_PLATFORM_POSITION = 174,    // [RO] Platform position, x.
        /// <summary>
        /// 174 + 4 = 178.
        /// </summary>
        IR_POS_PLATFORM_ORIENTATION = IR_POS_PLATFORM_POSITION + 4, // [RO] Platform orientation, pitch.

        /* ################################################################################################################################# */
        IR_IPO_LOADED_PROGRAMS_CNT = 262,   // [RO] Number of loaded programs.
        /// <summary>
        /// These follow the loaded program count at 263 to 266.
        /// </summary>
        IR_IPO_CURRENT_PROGRAM_ID = IR_IPO_LOADED_PROGRAMS_CNT + 1,     // [RO] Identifier of the program that is currently selected via the robot UI.
        IR_IPO_COMMANDS_COUNT = IR_IPO_LOADED_PROGRAMS_CNT + 2,         // [RO] Number of commands in the loaded robot program.
        IR_IPO_CURRENT_COMMAND = IR_IPO_LOADED_PROGRAMS_CNT + 3,        // [RO] Command index of the latest command executed by the interpolation unit.
        IR_IPO_STOP_REASON = IR_IPO_LOADED_PROGRAMS_CNT + 4,            // [RO] Reason why the program has stopped


        /* ################################################################################################################################# */
        IR_DIR_ENTRIES_CNT = 331,   // [RO] Number of directory entries available (includes USB entry).
        /// <summary>
        /// IR_DIR_CUR_ENTRY_NAME spans 333 up to IR_DIR_NAME at 365, so the two names must not grow
        /// into each other.
        /// </summary>
        IR_DIR_CUR_ENTRY_NUM = 332, // [RO] Number of the currently selected entry. Starts at zero.
        IR_DIR_CUR_ENTRY_NAME = 333, // [RO] Name of the currently selected entry, padded with null-chars. Empty if item is readonly.
        IR_DIR_NAME = 365,          // [RO] Name of the currently browsed directory, padded with null-chars. Empty if item is readonly.

                                    /* ################################################################################################################################# */
        IR_MESSAGE_SHORT = 400,      // [RO] Text of Message shown on the user interface.

        /* ################################################################################################################################# */
        IR_VARIABLE_NUM_1 = 440,// [RO] Values of 16 number variables. Variables to be written in program via command.
        /// <summary>
        /// 440 + 16 = 456, so the number variables take one register each.
        /// </summary>
        IR_VARIABLE_POS_1 = 456,// [RO] Values of 8 position variables, as x/y/z and roll/pitch/yaw, index 0-5, and 6-7 variables as cartesion coordinates.

        /* ################################################################################################################################# */
        INPUT_REGISTERS_MAX = 750,
    }

    ///<summary>
    /// [RO] Read only access from a client.   
    /// [RW] Read/Write access from a client.
    /// </summary>
    public enum HoldingRegisters : ushort
    {
        /// <summary>
        /// Holding and input registers are separate Modbus tables, so the same address here and in
        /// InputRegisters does not clash.
        /// </summary>
        HR_GSIG = 200,   // [RW] Access to 32 bits of general signals.
        /// <summary>
        /// Evaluates to 207, the same number as IR_DIN.
        /// </summary>
        HR_DOUT = HR_GSIG + 7,// [RW] Access controller DIO bits and DIO module bits. Access via DIO-Register 5 Bit 14-15 und Register 400-463
        /* ################################################################################################################################# */
        HR_TARGET_CART_POS = 130,                                       // [RW] target cartesian position in mm
        HR_TARGET_CART_ORI = HR_TARGET_CART_POS + 6,                    // [RW] target cartesian orietation in degrees

        /* ################################################################################################################################# */
        HR_TARGET_JOINT_ROBOT = 142,        // [RW] Target position of the associated robot joint in degrees.
        HR_TARGET_JOINT_EXTERNAL = 154,      // [RW] Target position of the external axis in degrees.

        /* ################################################################################################################################# */
        HR_TARGET_PLATFORM_POSITION = 174,     // [RW] Target position of the platform axis in millimeters.
        HR_TARGET_PLATFORM_ORIENTATION = HR_TARGET_PLATFORM_POSITION + 4,                             // [RW] Target orientation of the platform axis in degrees.

        /* ################################################################################################################################# */
        HR_MOVETO_VELOCITY = HR_TARGET_PLATFORM_ORIENTATION + 2,              // [RW] Velocity for a ’Move To’ or ’Jog’ command, scaled between 0-9999.
        HR_TARGET_VELOCITY_EXTERNAL_JOINT_1 = HR_MOVETO_VELOCITY + 1,   // [RW] Target velocity for motor slot 1, in increments per second.            

        /// <summary>
        /// 181 + 6 = 187, leaving six registers for the external joint velocities. HR_JOGMODE then
        /// sits at 188.
        /// </summary>
        HR_OVERRIDE = HR_TARGET_VELOCITY_EXTERNAL_JOINT_1 + 6,              // [RW] Overall speed override scaled to 0 – 10000, where 10000 is 100%.
        HR_JOGMODE = HR_OVERRIDE + 1,                   // [RW] Jogging mode selection. One of JogMode.

        /* ################################################################################################################################# */
        HR_IPO_RUNSTATE = 260,  // [RW] Execution state of program during replay. One of the values of RunState.
        /// <summary>
        /// Value stored is an int of Navigation.ReplayMode: Single 0, Repeat 1, Step 2.
        /// </summary>
        HR_IPO_REPLAY_MODE = 261,// [RW] Replay mode. Value of enum ReplayMode.
        HR_IPO_LOADED_PROGRAM_ROBOT = 267,// [RW] Set the robot program that was chosen via Modbus to be the one used for replay.
        HR_IPO_LOADED_PROGRAM_LOGIC = 299,// [RW] Set the logic program that was chosen via Modbus to be the one used for replay.

        /* ################################################################################################################################# */
        HR_DIR_CUR_ENTRY_NUM = 332,    // [RW] Select entry of file browser.

        HR_VARIABLE_NUM_1 = 440,// [RW] Values of 16 number variables.
        HR_VARIABLE_POS_1 = 456,// [RW] Values of the position variables.

        HOLDING_REGISTERS_MAX = 750,
    }

    ///<summary>
    /// [CN] Contained in packet 8.1
    /// </summary>
    public enum Bits : ushort
    {
        /// <summary>
        /// Coil and discrete input numbers. Values are placed by hand, so a new entry must not
        /// reuse a number.
        /// </summary>
        BIT_RW_GSIG = 200,  // [CN] BitMask 0xFF 4 all 32 FIXED_OUT + USER_OUT.
        BIT_RW_DOUT = 300,  // [CN] 64 bits access to HR_DOUT containing DIO 64 bits.
        BIT_RO_DIN = 364,   // [CN] 64 bits DIO not usable as digital outs.  

        /* ################################################################################################################################# */
        BIT_RO_HAS_ROBOT_AXIS = 10,    // [RO] Configuration contains at least one robot joint.
        BIT_RO_HAS_EXTERNAL_AXIS = 11,  // [RO] Configuration contains at least one external axis joint.
        BIT_RO_HAS_GRIPPER_AXIS = 12,  // [RO] Configuration contains at least one gripper joint.
        BIT_RO_HAS_PLATFORM_AXIS = 13,  // [RO] Configuration contains at least one platform joint.
        BIT_RO_HAS_DIO_MODULE = 14,  // [RO] Configuration contains at least one DIO module.

        /* ################################################################################################################################# */
        BIT_RO_ERR_MODULE_NOERROR = BIT_RO_HAS_DIO_MODULE + 6,      // [RO] joint module no error.
        BIT_RO_ERR_MODULE_TEMPERATURE = BIT_RO_HAS_DIO_MODULE + 7,      // [RO] joint module temperature violation.
        BIT_RO_ERR_MODULE_ESTOP_LOWV = BIT_RO_HAS_DIO_MODULE + 8,      // [RO] joint module emergency stop due to low voltage.
        BIT_RO_ERR_MODULE_MOTOR_NOT_ENABLED = BIT_RO_HAS_DIO_MODULE + 9,      // [RO] joint module was not enabled, but a motion command was sent.
        BIT_RO_ERR_MODULE_COMMWATCHDOG = BIT_RO_HAS_DIO_MODULE + 10,      // [RO] joint module reported a communication error.
        BIT_RO_ERR_MODULE_POSLAG = BIT_RO_HAS_DIO_MODULE + 11,      // [RO] joint module reported a position lag error.
        BIT_RO_ERR_MODULE_ENCODER = BIT_RO_HAS_DIO_MODULE + 12,      // [RO] joint module reported a position sensor error.
        BIT_RO_ERR_MODULE_OVERCURRENT = BIT_RO_HAS_DIO_MODULE + 13,      // [RO] joint module reported an overcurrent error.
        BIT_RO_ERR_MODULE_DRIVER = BIT_RO_HAS_DIO_MODULE + 14,      // [RO] joint module reported a driver error, emergency stop occurred.
        BIT_RO_ERR_MODULE_BUS_DEAD = BIT_RO_HAS_DIO_MODULE + 15,      // [RO] joint module is not available anymore, i.e. no voltage
        BIT_RO_ERR_MODULE_MODULE_DEAD = BIT_RO_HAS_DIO_MODULE + 16,      // [RO] joint module is not detected anymore.

        /* ################################################################################################################################# */
        BIT_RO_ERR_KINEMATIC_NOERROR = BIT_RO_HAS_DIO_MODULE + 23,      // [RO] no kinematic limit was reached.
        BIT_RO_ERR_KINEMATIC_JOINT_LIMIT_MIN = BIT_RO_HAS_DIO_MODULE + 24,      // [RO] kinematic error: a minimum joint range was reached.
        BIT_RO_ERR_KINEMATIC_JOINT_LIMIT_MAX = BIT_RO_HAS_DIO_MODULE + 25,      // [RO] kinematic error: a maximum joint range was reached.
        BIT_RO_ERR_KINEMATIC_SINGULARITY_CENTER = BIT_RO_HAS_DIO_MODULE + 26,      // [RO] kinematic error: a singularity or near-singularity was reached at the wrist. on the robot.
        BIT_RO_ERR_KINEMATIC_SINGULARITY_REACH = BIT_RO_HAS_DIO_MODULE + 27,      // [RO] kinematic error: an outer reach singularity or near-singularity was reached on the robot.
        BIT_RO_ERR_KINEMATIC_SINGULARITY_WRIST = BIT_RO_HAS_DIO_MODULE + 28,      // [RO] kinematic error: the position is outside of a defined cartesian tubus.
        BIT_RO_ERR_KINEMATIC_VIRTUAL_BOX = BIT_RO_HAS_DIO_MODULE + 29,      // [RO] kinematic error: the position is outside of a defined bounding box.
        BIT_RO_ERR_KINEMATIC_MOTION_NOT_ALLOWED = BIT_RO_HAS_DIO_MODULE + 30,      // [RO] the motion command is not allowed (e.g. brake active).

        /* ################################################################################################################################# */
        BIT_RW_CONNECT = 50,// [RW] Connect to joints and DIO modules.
        BIT_RW_SHUTDOWN = 51,// [RW] Disable all joints and disconnect from joints and DIO modules.
        BIT_RW_RESET = 52,// [RW] Clear the error state of all joints and DÏO modules.
        BIT_RW_ENABLE = 53,// [RW] Enable all joints and connect to DIO modules, see ’Connect’.
        BIT_RO_IS_OPERATING_OKAY = 54,// [RO] Device is physically able to execute motion commands without failing.

        /* ################################################################################################################################# */
        BIT_RW_REFERENCE_ALL = 60,// [RW] Perform referencing run for all joint.
        BIT_RW_REFRENCE_ROBOT_1 = 61,// [RW] Perform referencing run for the individual joint.
        /// <summary>
        /// 61 + 6 = 67 and 67 + 3 = 70, matching the robot and external joint limits. SETTOZERO at
        /// 73 follows the three gripper joints.
        /// </summary>
        BIT_RW_REFERENCE_EXTERNAL_1 = 67,// [RW] Perform referencing run for the individual joint.
        BIT_RW_REFERENCE_GRIPPER_1 = 70,// [RW] Perform referencing run for the individual joint.
        BIT_RW_REFERENCE_SETTOZERO = 73,// [RW] Assume the referenced status for all joints without performing a referencing run, only use this command if you know what you are doing, the controller then just takes the current position as the zero position..

        /* ################################################################################################################################# */
        BIT_RW_MOVETO_CART_ABS = 100,  // [RW] Move TCP to a Cartesian position by moving the TCP in a straight line. See HR_TargetCartPos
        BIT_RW_MOVETO_CART_REL_BASE = 101,// [RW] Move TCP along a Cartesian in a straight line relative to the robot base.
        BIT_RW_MOVETO_CART_REL_TOOL = 102,// [RW] Move TCP along a Cartesian in a straight line relative to the current TCP.
        BIT_RW_MOVETO_JOINT = 103,// [RW] Move a joint to an absolute position. See HR_TargetJointRobot.
        BIT_RW_MOVETO_JOINT_REL = 104,// [RW] Move a joint relative to its current position.
        BIT_RW_MOVETO_PLATFORM_POS = 105,// [RW] Move a platform axis to a target position. See HR_TargetPlatformPosition.
        BIT_RW_MOVETO_PLATFORM_POSORI = 106,// [RW] Move platform axes to a target position and orientation. See HR_TargetPlatformPosition and HR_TargetPlatformOrientation.

        /* ################################################################################################################################# */
        BIT_RO_ZERO_TORQUE_AVAILABLE = 110,// [RO] The robot is currently in zero torque mode.
        BIT_RW_ZERO_TORQUE_ENABLE = 111,// [RW] Enable zero torque mode where possible. All joints are disabled, and freely moveable joints can be moved by hand.

        /* ################################################################################################################################# */
        BIT_RO_IS_MOVING = 112,// [RO] Is True, if at least one joint is moving.
        BIT_RO_IS_PROGRAM_LOADED = 120,// [RO] Robot program is loaded in the control system.
        BIT_RO_IS_LOGIC_PROGRAM_LOADED = 121,// [RO] Logic program is loaded in the control system.
        BIT_RW_START_PROGRAM = 122,// [RW] Starts program execution.
        BIT_RW_PAUSE_PROGRAM = 123,// [RW] Pauses program execution.
        BIT_RW_STOP_PROGRAM = 124,// [RW] Stops or shuts down program execution.

        /* ################################################################################################################################# */
        BIT_RW_DIR_NEXT_ENTRY = 130,// [RW] Select next entry in directory.
        BIT_RW_DIR_PREV_ENTRY = 131,// [RW] Select previous entry in directory.
        BIT_RO_DIR_IS_ENTRY_PROGRAM = 132,// [RO] Currently selected entry is a program.
        BIT_RW_DIR_OPEN_SELECTED = 133,// [RW] Enter the currently selected entry if it is a folder.
        BIT_RW_DIR_GOTO_ROOT = 134,// [RW] Go to USB root folder, cannot access parent folder.
        BIT_RW_IPO_UNLOAD_ROBOT_PROGRAM = 135,// [RW] Unloads all commands of the loaded robot program.
        BIT_RW_IPO_UNLOAD_LOGIC_PROGRAM = 136,// [RW] Unloads all commands of the loaded logic program.

        /* ################################################################################################################################# */
        BIT_RW_PROGRAM_SAVE = 140,// [RW] Save current robot program to currently selected file in controller file system.
        BIT_RW_PROGRAM_REMOVE_LAST_COMMAND = 141,// [RW] Remove last command from current robot program
        BIT_RW_PROGRAM_ADD_JOINT = 142,// [RW] Teach current position as a joint command in the current robot program.
        BIT_RW_PROGRAM_ADD_LINEAR = 143,// [RW] Teach current position as a linear command in the current robot program.

        /* ################################################################################################################################# */
        BITS_MAX = 428
    }

    public enum PositionVariableConversion : ushort
    {
        NONE = 0,
        JOINT_TO_CARTESIAN = 1,
        CARTESIAN_TO_JOINT = 2,
    }

    /// <summary>
    /// Unlike Limits, these sizes do not feed any register address shown here.
    /// </summary>
    public enum Sizes
    {
        STRLEN_MESSAGE_SHORT = 32,	// Len of message short.
        STRLEN_FILE = 32,	// Len of a filename.

        CNT_NUMBER_VARIABLES = 16,	// Number of number variables.
        /// <summary>
        /// Sixteen position variables at LEN_VARIABLE_POS each would be 256 registers from 456.
        /// </summary>
        CNT_POSITION_VARIABLES = 16,	// Number of position variables.
        LEN_VARIABLE_POS = 16,	// Length of pos variables: 0-5 x/y/z + roll/pitch/yaw, 6-7 x/y.
    }

    /// <summary>
    /// Every per-joint block in InputRegisters is sized from these. A change here shifts the
    /// register map.
    /// </summary>
    public enum Limits
    {
        JOINTS_ROBOT_MAX_CNT = 6,     // Maximum number of robot joints in the current configuration.
        JOINTS_EXTERNAL_MAX_CNT = 3,     // Maximum number of external axis joints in the current configuration.
        JOINTS_GRIPPER_MAX_CNT = 3,     // Maximum number of gripper joints in the current configuration.
        JOINTS_PLATFORM_MAX_CNT = 4,     // Maximum number of platform joints in the current configuration.
        MODULES_DIO_MAX_CNT = 3,     // Maximum number of DIO modules in the current configuration.  
    }

    /// <summary>
    /// Clients read this through IR_MODBUS_MAPPING_VERSION. Raise it whenever an address above
    /// moves.
    /// </summary>
    public enum Versíon : ushort
    {
        MODBUS_MAPPING_VERSION = 1,	// [RO] Version of the Modbus mapping
    }

}
