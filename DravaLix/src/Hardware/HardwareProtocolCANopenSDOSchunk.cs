/*
 * Builds and decodes CANopen SDO frames for drive joints addressed by node id. SendSDO maps a
 * command name to a fixed upload or download frame, fills in any value little-endian, and writes
 * it to COB-ID 0x600 plus node id through the shared HardwareInterface instance without waiting
 * for a reply. Replies are passed in separately to ParseSDOAnswer. It sorts them by first byte
 * into acknowledgement, abort or data reply, then by object index, and writes decoded values into
 * the caller's JointData. Enabling a drive uses the controlword commands prepare-switch-on,
 * switch-on and enable in that order, following the CiA 402 state machine that ParseStatusWord
 * reads back.
 */
using System.Reflection;
using log4net;
using System.IO.Ports;
using System;
using System.Windows;

namespace Hardware
{
    class HardwareProtocolCANopenSDOSchunk
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the first data byte of the latest reply for object 0x2050. Each such reply
        /// overwrites it, and ParseSDOAnswer leaves its message at "n/a" for that object.
        /// </summary>
        public byte tmpSchunkExtendedStatus;


        public HardwareProtocolCANopenSDOSchunk()
        {
        }

        /// <summary>
        /// Only sends the upload request. The temperature arrives later as an object 0x200D reply,
        /// which ParseSDOAnswer writes into joint.temperature.
        /// </summary>
        public void RequestTemperatureSingle(int CANid)
        {
            SendSDO(CANid, "get_PCB_Temperature");
        }

        /// <summary>
        /// Sends four upload requests for objects 0x1000, 0x1008, 0x1009 and 0x100A, 10 ms apart,
        /// on the calling thread. None of these indexes has a case in ParseSDOAnswer, so their
        /// replies come back as raw hex dumps from MsgToString.
        /// </summary>
        public void RequestDeviceInformation(int CANid)
        {
            SendSDO(CANid, "get_device_type");
            System.Threading.Thread.Sleep(10);
            SendSDO(CANid, "get_manufacturer_device_name");
            System.Threading.Thread.Sleep(10);
            SendSDO(CANid, "get_manufacturer_hardware_version");
            System.Threading.Thread.Sleep(10);
            SendSDO(CANid, "get_manufacturer_software_version");
            System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Decodes an SDO abort frame. Bytes 4..7 hold the 32-bit abort code little-endian, so
        /// errorcode is its upper 16 bits and errorClass its lower 16 bits. Example: bytes 4..7 =
        /// 00 00 02 06 gives errorcode 0x0602, errorClass 0, abort code 0x06020000, object not
        /// found.
        /// </summary>
        public string ParseSDOError(int CANid, int length, byte[] data, long time)
        {
            string msg = "SDO error CANid " + CANid.ToString("X3") + ": ";

            int errorcode = (256 * data[7] + data[6]);
            int errorClass = (256 * data[5] + data[4]);
            // Bytes 1..2 are the object index of the failed request, low byte first.
            int addInfo = 256 * data[2] + data[1];

            switch (errorcode)
            {
                case 0x0602:
                    msg += "Object does not exist in the object dictionary. (Object " + addInfo.ToString("X2") + " Errorcode " + errorcode.ToString("X2") + " " + errorClass.ToString("X2") + ")";
                    break;
                default:
                    msg += "Unknown error. (" + errorcode.ToString("X2") + " " + errorClass.ToString("X2") + ")";
                    break;
            }
            return msg;
        }

        /// <summary>
        /// Returns a text for logging and, for some objects, writes into joint as a side effect.
        /// Objects 0x200D, 0x2050 and 0x6078 update state but leave the message "n/a". The data
        /// array must hold at least 8 bytes whatever length says, since bytes up to index 7 are
        /// read.
        /// </summary>
        public string ParseSDOAnswer(ref JointData joint, int CANid, int length, byte[] data, long time)
        {
            string msg = "n/a";
            int tmp = 0;

            // ack
            if (data[0] == 0x60)
            {
                msg = "SDO CANid " + CANid.ToString("X3") + ": ack";
            }
            // error
            else if (data[0] == 0x80)
            {
                msg = ParseSDOError(CANid, length, data, time);
            }
            else
            {
                // Index is little-endian in bytes 1..2. Example: 41 60 gives 0x6041.
                int object_cmd = 256 * data[2] + data[1];
                int subindex = data[3];

                switch (object_cmd)
                {
                    case 0x200D: //8205
                        // BitConverter uses the host byte order, so on a little-endian machine
                        // bytes 4..7 are read as a little-endian IEEE single.
                        float tmpTemp = BitConverter.ToSingle(new byte[] 
                            {data[4], data[5], data[6], data[7]}, 0);
                        joint.temperature = tmpTemp;
                        break;

                    case 0x2050: //8272
                        tmpSchunkExtendedStatus = data[4];
                        break;

                    case 0x6041: //24641
                        // The 16-bit statusword is little-endian in bytes 4..5. The raw value is
                        // also stored as joint.errorCode before being decoded into a state name.
                        uint eCode = (uint)data[5];
                        eCode <<= 8;
                        eCode += (uint)data[4];
                        joint.errorCode = (int)eCode;
                        msg = "Status: " + ParseStatusWord(ref joint, eCode);
                        break;

                    case 0x6044: //24644
                        // Read unsigned. Example: bytes 2C 01 give 300.
                        tmp = data[4] + data[5] * 256;
                        msg = "Current Velocity = " + tmp;
                        break;

                    case 0x6046: //24646
                        tmp = data[4] + data[5] * 256;
                        // Subindex 1 is the minimum and 2 the maximum. Any other subindex logs
                        // "n/a".
                        if (subindex == 1)
                            msg = "Velocity min = " + tmp;
                        if (subindex == 2)
                            msg = "Velocity max = " + tmp;
                        log.InfoFormat("SDO answer: {0}", msg);
                        break;

                    case 0x6064: //24676
                        // Under C#'s default unchecked arithmetic, a top byte of 0x80 or more
                        // wraps the sum negative, which yields the signed 32-bit value.
                        tmp = data[4] + data[5] * 256 + data[6] * 256 * 256 + data[7] * 256 * 256 * 256;
                        msg = "Position = " + tmp;
                        // The raw count is offset by GearZero and divided by GearScale to
                        // millidegrees, then converted to degrees. Example: tmp 90000 with zero
                        // offset and scale 1 gives 90.0.
                        joint.Position = mDeg2Deg((int)((tmp - joint.GearZero) / joint.GearScale));
                        break;

                    case 0x6078: //24696
                        tmp = 256 * data[5] + data[4];
                        joint.Current = tmp;
                        break;

                    case 0x607D: //24701
                        tmp = data[4] + data[5] * 256 + data[6] * 256 * 256 + data[7] * 256 * 256 * 256;
                        // Only subindexes 1 and 2 set a message; others leave "n/a".
                        if (subindex == 1)
                            msg = "Pos min = " + tmp;
                        if (subindex == 2)
                            msg = "Pos max = " + tmp;
                        break;

                    default:
                        // Unhandled indexes fall back to a hex dump of the whole frame.
                        msg = MsgToString(CANid, length, data, time);
                        break;
                }
            }
            return msg;

        }


        /// <summary>
        /// Shorthand for commands that carry no value; value is passed as 0.
        /// </summary>
        public void SendSDO(int CANid, string name)
        {
            SendSDO(CANid, name, 0);
        }

        /// <summary>
        /// Names are compared in sequence and the first match sends its frame and returns. An
        /// unknown name sends nothing and only logs an error. The first byte follows CiA 301: 0x40
        /// is an upload request (4-byte frame), and 0x2F, 0x2B and 0x23 are expedited downloads of
        /// 1, 2 or 4 bytes (frame length 5, 6 or 8). Bytes 1..2 are the index low byte first, and
        /// byte 3 is the subindex.
        /// </summary>
        public void SendSDO(int CANid, string name, int value)
        {
            // Client-to-server SDO COB-ID. Example: node 5 gives 0x605.
            int commandId = 0x600 + CANid;

            if (name == "get_device_type")
            {
                byte[] sdo = { 0x40, 0x00, 0x10, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_manufacturer_device_name")
            {
                byte[] sdo = { 0x40, 0x08, 0x10, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_manufacturer_hardware_version")
            {
                byte[] sdo = { 0x40, 0x09, 0x10, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_manufacturer_software_version")
            {
                byte[] sdo = { 0x40, 0x0a, 0x10, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            // Schunk status registry
            if (name == "get_statusword")
            {
                byte[] sdo = { 0x40, 0x41, 0x60, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            // Schunk operation mode
            if (name == "get_operation_mode")
            {
                byte[] sdo = { 0x40, 0x61, 0x60, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }

            // Schunk commands
            if (name == "control_2_prepareswitchon")
            {
                // Controlword 0x6040 value 0x06 takes the drive to ready-to-switch-on. It must
                // precede 0x07 (switch on) and 0x0F (enable operation).
                byte[] sdo = { 0x2b, 0x40, 0x60, 0x00, 0x06, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                return;
            }
            if (name == "control_3_switchon")
            {
                byte[] sdo = { 0x2b, 0x40, 0x60, 0x00, 0x07, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                return;
            }
            if (name == "control_4_enable")
            {
                byte[] sdo = { 0x2b, 0x40, 0x60, 0x00, 0x0f, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                return;
            }
            if (name == "control_4_newpoint")
            {
                // 0x1F keeps enable bits 0..3 and sets bit 4, the new set-point bit in profile
                // position mode. The frame is byte-for-byte the same as control_startHoming.
                byte[] sdo = { 0x2b, 0x40, 0x60, 0x00, 0x1F, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                return;
            }
            if (name == "control_15_faultreset")
            {
                // Fault reset reacts to a rising edge on controlword bit 7. So bit 7 is cleared,
                // set, then cleared again, with 100 ms pauses that block the calling thread.
                byte[] sdo = { 0x2b, 0x40, 0x60, 0x00, 0x00, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                System.Threading.Thread.Sleep(100);
                sdo[4] = 0x0080; //reset fault
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                System.Threading.Thread.Sleep(100);
                sdo[4] = 0x0000; //reset fault
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                log.DebugFormat("faultreset");
                return;
            }
            if (name == "control_startHoming")
            {
                // Sets bit 4 and keeps enable bits 0..3. In homing mode bit 4 starts the homing run.
                byte[] sdo = { 0x2b, 0x40, 0x60, 0x00, 0x1F, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                return;
            }

            // Operation mode for position
            if (name == "operation_mode_homing")
            {
                // Writes 6 to modes of operation 0x6060, which is homing mode in CiA 402.
                byte[] sdo = { 0x2f, 0x60, 0x60, 0x00, 0x06 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 5, false);
                return;
            }
            if (name == "set_homing_mode")
            {
                byte[] sdo = { 0x2f, 0x98, 0x60, 0x00, 0x00 };
                // Only the low byte of value is sent. Example: 257 becomes 1.
                sdo[4] = (byte)value;
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 5, false);
                return;
            }
            if (name == "get_homing_mode")
            {
                byte[] sdo = { 0x40, 0x98, 0x60, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "set_homing_speed_fast")
            {
                byte[] sdo = { 0x23, 0x99, 0x60, 0x01, 0x00, 0x00, 0x00, 0x00 };
                // Value is written little-endian across bytes 4..7. Example: 1000 gives E8 03 00
                // 00.
                sdo[4] = (byte)value;
                sdo[5] = (byte)(value >> 8);
                sdo[6] = (byte)(value >> 16);
                sdo[7] = (byte)(value >> 24);
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 8, false);
                return;
            }
            if (name == "set_homing_speed_slow")
            {
                // Subindex 2 of object 0x6099 versus subindex 1 for the fast speed above. The
                // encoding is otherwise the same.
                byte[] sdo = { 0x23, 0x99, 0x60, 0x02, 0x00, 0x00, 0x00, 0x00 };
                sdo[4] = (byte)value;
                sdo[5] = (byte)(value >> 8);
                sdo[6] = (byte)(value >> 16);
                sdo[7] = (byte)(value >> 24);
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 8, false);
                return;
            }
            if (name == "operation_mode_velocity")
            {
                // Modes of operation values used here: 2 velocity, 1 profile position, 7
                // interpolated position.
                byte[] sdo = { 0x2f, 0x60, 0x60, 0x00, 0x02 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 5, false);
                return;
            }
            if (name == "operation_mode_profile_position")
            {
                byte[] sdo = { 0x2f, 0x60, 0x60, 0x00, 0x01 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 5, false);
                return;
            }
            if (name == "operation_mode_interpolated_position")
            {
                byte[] sdo = { 0x2f, 0x60, 0x60, 0x00, 0x07 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 5, false);
                return;
            }
            if (name == "target_position")
            {
                // The target is a signed 32-bit count in device units; no degree conversion
                // happens here. Example: -1 gives FF FF FF FF.
                Int32 word = value;
                byte low = (byte)(word);
                byte high = (byte)(word >> 8);
                byte highx = (byte)(word >> 16);
                byte highxx = (byte)(word >> 24);

                byte[] sdo = { 0x23, 0x7a, 0x60, 0x00, 0x00, 0x00, 0x00, 0x00 };
                sdo[4] = low;
                sdo[5] = high;
                sdo[6] = highx;
                sdo[7] = highxx;
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 8, false);
                return;
            }
            if (name == "get_position_min")
            {
                byte[] sdo = { 0x40, 0x7d, 0x60, 0x01 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_position_max")
            {
                byte[] sdo = { 0x40, 0x7d, 0x60, 0x02 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "set_position_min")
            {
                // Object 0x607D subindex 1 is the lower software position limit and subindex 2 the
                // upper. The encoding matches target_position.
                byte[] sdo = { 0x23, 0x7d, 0x60, 0x01, 0x00, 0x00, 0x00, 0x00 };
                sdo[4] = (byte)(value);
                sdo[5] = (byte)(value >> 8);
                sdo[6] = (byte)(value >> 16);
                sdo[7] = (byte)(value >> 24);
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 8, false);
                return;
            }
            if (name == "set_position_max")
            {
                byte[] sdo = { 0x23, 0x7d, 0x60, 0x02, 0x00, 0x00, 0x00, 0x00 };
                sdo[4] = (byte)value;
                sdo[5] = (byte)(value >> 8);
                sdo[6] = (byte)(value >> 16);
                sdo[7] = (byte)(value >> 24);
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 8, false);
                return;
            }
            if (name == "get_target_position")
            {
                byte[] sdo = { 0x40, 0x7a, 0x60, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "set_Schunk_Timeout")
            {
                // Only the low byte of value is written, as a 1-byte expedited download.
                byte[] sdo = { 0x2f, 0x0e, 0x20, 0x00, 0x00 };
                sdo[4] = (byte)value;
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 5, false);
                return;
            }
            if (name == "get_user_level")
            {
                byte[] sdo = { 0x40, 0x09, 0x20, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "set_user_level_SchunkDiag")
            {
                // Initiates a segmented download with size indicated: 0x21 announces the data
                // length in bytes 4..7, here 6 bytes. The segment follows straight away, without
                // waiting for the server's response.
                byte[] sdo = { 0x21, 0x08, 0x20, 0x00, 0x06, 0x00, 0x00, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 8, false);
                // Segment command byte 0x03 marks the last segment (bit 0) with one unused
                // trailing byte (bits 1..3 = 1). That leaves 6 data bytes, matching the announced
                // size.
                byte[] sdo2 = { 0x03, 0x53, 0x63, 0x68, 0x75, 0x6e, 0x6b, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo2, 8, false);
                return;
            }
            if (name == "get_Schunk_Error")
            {
                byte[] sdo = { 0x40, 0x02, 0x10, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_Schunk_Timeout")
            {
                byte[] sdo = { 0x40, 0x0e, 0x20, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_PCB_Temperature")
            {
                // Subindex 1 of 0x200D. The reply is decoded as a float in ParseSDOAnswer.
                byte[] sdo = { 0x40, 0x0d, 0x20, 0x01 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_Schunk_ExtendedStatus")
            {
                byte[] sdo = { 0x40, 0x50, 0x20, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "target_velocity")//(int)(rpm)
            {
                // The cast to Int16 truncates outside the 16-bit range. Example: 70000 becomes
                // 4464, and -100 is sent as 9C FF.
                Int16 word = (Int16)value;
                byte low = (byte)(word);
                byte high = (byte)(word >> 8);
                byte[] sdo = { 0x2b, 0x42, 0x60, 0x00, 0x00, 0x00 };
                sdo[4] = low;
                sdo[5] = high;
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                return;
            }
            if (name == "get_current_velocity")//(int)(rpm)
            {
                byte[] sdo = { 0x40, 0x44, 0x60, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_velocity_min")//(int)(rpm)
            {
                byte[] sdo = { 0x40, 0x46, 0x60, 0x01 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_velocity_max")//(int)(rpm)
            {
                byte[] sdo = { 0x40, 0x46, 0x60, 0x02 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_current_max")//(mA)
            {
                byte[] sdo = { 0x40, 0x73, 0x60, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "get_current_actual")//(mA)
            {
                byte[] sdo = { 0x40, 0x78, 0x60, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            if (name == "set_current_max")// (mA)
            {
                // Same 16-bit truncation and little-endian layout as target_velocity.
                Int16 word = (Int16)value;
                byte low = (byte)(word);
                byte high = (byte)(word >> 8);
                byte[] sdo = { 0x2b, 0x73, 0x60, 0x00, 0x00, 0x00 };
                sdo[4] = low;
                sdo[5] = high;
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 6, false);
                return;
            }
            if (name == "get_current_position")
            {
                byte[] sdo = { 0x40, 0x64, 0x60, 0x00 };
                HardwareInterface.Instance.WriteCAN(commandId, sdo, 4, false);
                return;
            }
            log.ErrorFormat("CANopen: cannot find SDO code: ID {0}, object {1}", CANid, name);
        }

        /// <summary>
        /// The statusword is matched on bits 0..3, 5 and 6 (mask 0x6F): 0x21 is ready to switch on,
        /// 0x23 switched on, 0x27 operation enabled. The second check runs afterwards and overrides
        /// the first, so the fault bit 3 always wins. After that come switch-on disabled (bit 6) and
        /// quick stop (0x07).
        /// </summary>
        private string ParseStatusWord(ref JointData joint, uint ec)
        {
            // Stays "start_up" when no pattern matches and bits 3 and 6 are clear, e.g. not ready
            // to switch on.
            string status = "start_up";

            // Example: statusword 0x0637 masked with 0x6F is 0x27, operation enabled. Bit 3 and
            // bit 6 are clear and 0x27 is not 7, so the second check keeps it.
            if ((ec & 0x6f) == 33)
            {
                status = "ready_to_switch_on";
            }
            else if ((ec & 0x6f) == 35)
            {
                status = "switched_on";
            }
            else if ((ec & 0x6f) == 39)
            {
                status = "operation_enabled";
            }

            if ((ec & 8) == 8)
            {
                status = "fault";
            }
            else if ((ec & 64) == 64)
            {
                status = "switch_on_disabled";
            }
            else if ((ec & 0x6f) == 7)
            {
                status = "quick_stop_active";
            }

            // The state name is stored on the joint as well as returned, so callers see it even
            // when they discard the message.
            joint.status = status;
            return status;
        }

        /// <summary>
        /// Integer millidegrees to degrees. Example: 1500 gives 1.5.
        /// </summary>
        public double mDeg2Deg(int pmd)
        {
            double tmp = 0.0;
            tmp = (double)pmd / 1000.0;
            return tmp;
        }
        /// <summary>
        /// The cast truncates toward zero. Example: 1.2345 gives 1234 and -0.0009 gives 0.
        /// </summary>
        public int Deg2mDeg(double deg)
        {
            int tmp = 0;
            tmp = (int)(deg * 1000.0);
            return tmp;
        }

        /// <summary>
        /// Formats the id as at least three hex digits, then each of the first length bytes as two
        /// hex digits followed by a space. Example: id 0x581, length 3, data 43 00 10 gives "Msg:
        /// ID 581 - Length: 3 - Data: 43 00 10 ". A length larger than data throws
        /// IndexOutOfRangeException.
        /// </summary>
        private string MsgToString(int CANid, int length, byte[] data, long time)
        {
            string msg = "Msg: ID ";

            msg += (CANid.ToString("X3"));

            msg += (" - Length: ");
            msg += (length);

            msg += (" - Data: ");
            for (int i = 0; i < length; i++)
            {
                msg = msg + (data[i].ToString("X2"));
                msg = msg + (" ");
            }

           
            return msg;
        }

    }
}
