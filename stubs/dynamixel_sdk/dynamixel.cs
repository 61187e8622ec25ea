// Stands in for the ROBOTIS Dynamixel SDK (class dynamixel_sdk.dynamixel over the native dxl
// library): a plain "no device" stand-in. No serial port with servos is ever found: openPort
// fails, every transfer reports COMM_NOT_AVAILABLE and reads return 0.
using System;
using System.Runtime.InteropServices;

namespace dynamixel_sdk
{
    public static class dynamixel
    {
        public const int COMM_SUCCESS = 0;
        public const int COMM_NOT_AVAILABLE = -9000;

        private static readonly IntPtr notAvailableText = Marshal.StringToHGlobalAnsi("[TxRxResult] There is no port available!");
        private static readonly IntPtr noErrorText = Marshal.StringToHGlobalAnsi("");

        public static int portHandler(string port_name) { return 0; }
        public static void packetHandler() { }

        public static bool openPort(int port_num) { return false; }
        public static void closePort(int port_num) { }
        public static void clearPort(int port_num) { }
        public static bool setBaudRate(int port_num, int baudrate) { return false; }

        public static int getLastTxRxResult(int port_num, int protocol_version) { return COMM_NOT_AVAILABLE; }
        public static byte getLastRxPacketError(int port_num, int protocol_version) { return 0; }
        public static IntPtr getTxRxResult(int protocol_version, int result) { return result == COMM_SUCCESS ? noErrorText : notAvailableText; }
        public static IntPtr getRxPacketError(int protocol_version, byte error) { return noErrorText; }

        public static byte read1ByteTxRx(int port_num, int protocol_version, byte id, ushort address) { return 0; }
        public static uint read4ByteTxRx(int port_num, int protocol_version, byte id, ushort address) { return 0; }

        public static void write1ByteTxRx(int port_num, int protocol_version, byte id, ushort address, byte data) { }
        public static void write2ByteTxRx(int port_num, int protocol_version, byte id, ushort address, ushort data) { }
        public static void write4ByteTxRx(int port_num, int protocol_version, byte id, ushort address, uint data) { }
        public static void write4ByteTxOnly(int port_num, int protocol_version, byte id, ushort address, uint data) { }
    }
}
