/*
 * Holds a one-byte reply that reports a mode count. parseData keeps the raw bytes and takes the
 * count from the first byte, and Length reports that fixed one-byte size.
 */
using log4net;

namespace RPLidarSerial.RPLidar
{
    public class Response_Mode_Count : iRPLidarResponse
    {
        private int _Length = 1;

        public Response_Mode_Count()
        {

        }

        public int Length
        {
            get { return _Length; }
        }

        public byte[] Raw
        {
            get;
            set;
        }

        public int ModeCount
        {
            get;
            set;
        }

        public void parseData(byte[] data)
        {
            this.Raw = data;
            this.ModeCount = (int)data[0];
        }
    }
}
