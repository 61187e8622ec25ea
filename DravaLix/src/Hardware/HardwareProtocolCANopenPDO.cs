/*
 * Builds and decodes CANopen process-data frames for one node id at a time. SendPosPDO and
 * SendDIOPDO pack a position or digital output states into an 8-byte payload and pass it to the
 * HardwareInterface singleton. ParsePosPDO unpacks a received frame into a JointData, and
 * ParseDIOPDO unpacks one into a bool array. ParsePosPDO also passes the frame's 16-bit word to
 * the held SDO helper, so the status decoding updates the same joint.
 */
using System;
using log4net;
using System.Windows;

using System.Windows.Controls;
using System.Windows.Threading;
using DravaLix;
namespace Hardware
{
    public class HardwareProtocolCANopenPDO
    {

        /// <summary>
        /// ParsePosPDO reuses this helper's ParseStatusWord to decode each received status word
        /// into the joint.
        /// </summary>
        private HardwareProtocolCANopenSDO sdo = new HardwareProtocolCANopenSDO();


        public HardwareProtocolCANopenPDO()
        {
        }
        public static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public void SendPosPDO(int CANid, int pos)
        {

            // The identifier is 512 (0x200) plus the node id, so node 3 gives 515; SendDIOPDO uses
            // the same base.
            int id = 512 + CANid;

            byte[] payload = new byte[8];
            // Only the first four payload bytes carry the position, so the length is 4 and the
            // rest are zeroed.
            int dlc = 4;
            Int32 posdata = pos;

            // Little-endian split: 0x01020304 gives bytes 04, 03, 02, 01, and a negative position
            // keeps its two's-complement bytes.
            payload[0] = (byte)((posdata >> 0) & 0xff);
            payload[1] = (byte)((posdata >> 8) & 0xff);
            payload[2] = (byte)((posdata >> 16) & 0xff);
            payload[3] = (byte)((posdata >> 24) & 0xff);
            payload[4] = payload[5] = payload[6] = payload[7] = 0x00;

            HardwareInterface.Instance.WriteCAN(id, payload, dlc, false);

        }

        public void SendDIOPDO(int CANid, int[] diostate)
        {
            int id = 512 + CANid;
            byte[] payload = new byte[8];
            // diostate must hold at least 8 entries or the loop throws, and each entry is
            // truncated to one byte; the length passed with the frame is 2.
            int dlc = 2;
            for(int i=0; i < 8; i++)
            {
                payload[i] = (byte)diostate[i];
            }

            HardwareInterface.Instance.WriteCAN(id, payload, dlc, false);

        }

        public void ParsePosPDO(ref JointData joint, int CANid, int length, byte[] data, long time)
        {

            // Only a 6-byte frame is decoded; any other length leaves the joint unchanged.
            if (length == 6)
            {
                // Bytes 2 to 5 form a little-endian 32-bit count, built by adding the high byte
                // first and shifting. For example, 10 27 00 00 gives 10000, which is then offset
                // by GearZero and divided by GearScale.
                int pos = 0;
                pos += data[5];
                pos <<= 8;
                pos += data[4];
                pos <<= 8;
                pos += data[3];
                pos <<= 8;
                pos += data[2];
                joint.Position = (pos - joint.GearZero) / joint.GearScale;

                // Bytes 0 and 1 form a little-endian 16-bit word, which is stored as the error
                // code and also decoded as the status word.
                UInt32 error = (UInt32)data[1];
                error <<= 8;
                error += data[0];
                joint.errorCode = (int)error;

                sdo.ParseStatusWord(ref joint, error);

            }
        }

        /// <summary>
        /// Bit k of byte i sets digitalInputs[8*i + k], so data needs length bytes and the array
        /// needs at least 8 * length entries. For example, data[1] = 0x05 sets indices 8 and 10
        /// true and 9 and 11 to 15 false.
        /// </summary>
        public void ParseDIOPDO(ref bool[] digitalInputs, int CANid, int length, byte[] data, long time)
        {

            for (int i = 0; i < length; i++)
            {
                if ((data[i] & 0x01) > 0)
                {
                    digitalInputs[8 * i] = true;
                }
                else
                {
                    digitalInputs[8 * i] = false;
                }

                if ((data[i] & 0x02) > 0)
                {
                    digitalInputs[8 * i+1] = true;
                }
                else
                {
                    digitalInputs[8 * i + 1] = false;
                }
                if ((data[i] & 0x04) > 0)
                {
                    digitalInputs[8 * i + 2] = true;
                }
                else
                {
                    digitalInputs[8 * i + 2] = false;
                }
                if ((data[i] & 0x08) > 0)
                {
                    digitalInputs[8 * i + 3] = true;
                }
                else
                {
                    digitalInputs[8 * i + 3] = false;
                }
                if ((data[i] & 0x10) > 0)
                {
                    digitalInputs[8 * i + 4] = true;
                }
                else
                {
                    digitalInputs[8 * i + 4] = false;
                }
                if ((data[i] & 0x20) > 0)
                {
                    digitalInputs[8 * i + 5] = true;
                }
                else
                {
                    digitalInputs[8 * i + 5] = false;
                }
                if ((data[i] & 0x40) > 0)
                {
                    digitalInputs[8 * i + 6] = true;
                }
                else
                {
                    digitalInputs[8 * i + 6] = false;
                }
                if ((data[i] & 0x80) > 0)
                {
                    digitalInputs[8 * i + 7] = true;
                }
                else
                {
                    digitalInputs[8 * i + 7] = false;
                }
            }
        }


    }
}
