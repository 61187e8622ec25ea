/*
 * Builds and decodes 8-byte CAN messages for joint drives, sending through
 * HardwareInterface.Instance.WriteCAN and writing decoded values into a JointData passed by ref.
 * SendPosPDO packs a target position. ParsePosPDO unpacks current, position and a status word from
 * a received frame. ParseStatusWord then turns that word into a state name stored on the joint,
 * and mDeg2Deg and Deg2mDeg convert between thousandths of a degree and degrees.
 */
namespace Hardware {
    public class HardwareProtocolCANopenPDOSchunk {       
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public HardwareProtocolCANopenPDOSchunk()
        {
        }

        public void SendPosPDO(int CANid, int pos) 
        {
            // The frame id is 0x200 plus the node id, so node 5 gives 0x205.
            int id = 0x200 + CANid;
            byte[] data = new byte[8];
            int posTmp = pos;            

            data[0] = 0x1F; //Steuerbyte SQPM-30
	        data[1] = 0x00;
	        data[2] = 0x00;
	        data[3] = 0x00;
	        // The position goes little-endian into bytes 4–7, so 1000 becomes 0xE8, 0x03, 0x00,
	        // 0x00.
	        data[4] = (byte)(posTmp&0xff);
	        data[5] = (byte)((posTmp>>8)&0xff);
	        data[6] = (byte)((posTmp>>16)&0xff);
	        data[7] = (byte)((posTmp>>24)&0xff);
	        HardwareInterface.Instance.WriteCAN(id, data, 8, false);
        }

        public void SendDIOPDO(int CANid, int diostate)
        {
             int id = 0x200 + CANid;
             byte[] data = new byte[8];

             id = CANid;
             data[0] = 0x14; //Steuerbyte DIO-6	
             data[1] = 0x00;
             data[2] = 0x00;
             data[3] = 0x00;
             data[4] = 0x00;
             data[5] = 0x00;
             data[6] = 0x00;
             data[7] = (byte)(diostate);
             HardwareInterface.Instance.WriteCAN(id, data, 8, false);
        }
        
        public void ParsePosPDO(ref JointData joint, int CANid, int length, byte[] data, long time) 
        {
            // Frames of any other length are ignored and leave the joint unchanged.
            if (length == 8) 
            {
                int i = 0;
                i+=data[3];
		        i<<=8;
		        i+=data[2];
		        // Bytes 2–3 form a signed 16-bit current; dividing and then multiplying by 10
		        // truncates toward zero, and the sign is then dropped, so 0xFFF5 (-11) becomes 10.
		        int current = (short)i;
		        current /= 10;
		        current *= 10;
                if (current < 0)
                    current = -current;
		        joint.Current = joint.CurrentScale * current + joint.CurrentZero;

		        int p = 0;
		        p+=data[7];
		        p<<=8;
		        p+=data[6];
		        p<<=8;
		        p+=data[5];
		        p<<=8;
		        p+=data[4];
		        // Bytes 4–7 form a 32-bit raw position, which is offset, scaled and then read as
		        // thousandths of a degree.
		        joint.Position = mDeg2Deg((int)((p - joint.GearZero) / joint.GearScale));

                uint error = data[1];
                error <<= 8;
                error += data[0];
                joint.errorCode = (int)error;
                ParseStatusWord(ref joint, error);                
            }
        }

        
        public void ParseDIOPDO(ref JointData joint, int CANid, int length, byte[] data, long time) 
        {
        }

        private string ParseStatusWord(ref JointData joint, uint ec) 
        {
            string status = "start_up";
            if ((ec & 0x6f) == 0x21)
                status = "ready_to_switch_on";
            else if ((ec & 0x6f) == 0x23)
                status = "switched_on";
            else if ((ec & 0x6f) == 0x27)
                status = "operation_enabled";

            // This chain runs after the first, so a set 0x08 bit reports fault even when the
            // masked value matched an enabled state.
            if ((ec & 0x08) == 0x8)
                status = "fault";
            else if ((ec & 0x6f) == 0x07)
                status = "quick_stop_active";
            else if ((ec & 0x40) == 0x40)
                status = "switch_on_disabled";

            joint.status = status;
            return status;
        }

        public double mDeg2Deg(int pmd) 
        {
            double deg = 0;
            deg = pmd / 1000.0;
            return deg;
        }

        public int Deg2mDeg(double deg) 
        {
            int pmd = 0;
            // The cast truncates toward zero, so 12.3456 gives 12345.
            pmd = (int)(deg*1000);
            return pmd;
        }
    }
}
