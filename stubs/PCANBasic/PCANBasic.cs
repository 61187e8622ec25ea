// Stands in for PCAN-Basic (PEAK-System's PCANBasic.dll and its .NET wrapper class
// Peak.Can.Basic.PCANBasic): a plain "no device" stand-in. No PCAN adapter is ever found, so
// Initialize answers PCAN_ERROR_ILLHW, GetStatus PCAN_ERROR_INITIALIZE and Read/Write fail the way
// the real library does on a channel that is not initialized. The message, timestamp and hardware
// type structures of Peak.Can.Basic are part of the program (src/Peak); the methods taking them are
// generic here so that this assembly does not need them.
using System;
using System.Text;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Baud rate codes (BTR0/BTR1) of PCAN-Basic.
    /// </summary>
    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_1M = 0x0014,
        PCAN_BAUD_800K = 0x0016,
        PCAN_BAUD_500K = 0x001C,
        PCAN_BAUD_250K = 0x011C,
        PCAN_BAUD_125K = 0x031C,
        PCAN_BAUD_100K = 0x432F,
        PCAN_BAUD_95K = 0xC34E,
        PCAN_BAUD_83K = 0x852B,
        PCAN_BAUD_50K = 0x472F,
        PCAN_BAUD_47K = 0x1414,
        PCAN_BAUD_33K = 0x8B2F,
        PCAN_BAUD_20K = 0x532F,
        PCAN_BAUD_10K = 0x672F,
        PCAN_BAUD_5K = 0x7F7F,
    }

    /// <summary>
    /// Status codes of PCAN-Basic.
    /// </summary>
    [Flags]
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_XMTFULL = 0x00001,
        PCAN_ERROR_OVERRUN = 0x00002,
        PCAN_ERROR_BUSLIGHT = 0x00004,
        PCAN_ERROR_BUSHEAVY = 0x00008,
        PCAN_ERROR_BUSOFF = 0x00010,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_QOVERRUN = 0x00040,
        PCAN_ERROR_QXMTFULL = 0x00080,
        PCAN_ERROR_REGTEST = 0x00100,
        PCAN_ERROR_NODRIVER = 0x00200,
        PCAN_ERROR_HWINUSE = 0x00400,
        PCAN_ERROR_NETINUSE = 0x00800,
        PCAN_ERROR_ILLHW = 0x01400,
        PCAN_ERROR_ILLNET = 0x01800,
        PCAN_ERROR_ILLCLIENT = 0x01C00,
        PCAN_ERROR_RESOURCE = 0x02000,
        PCAN_ERROR_ILLPARAMTYPE = 0x04000,
        PCAN_ERROR_ILLPARAMVAL = 0x08000,
        PCAN_ERROR_UNKNOWN = 0x10000,
        PCAN_ERROR_ILLDATA = 0x20000,
        PCAN_ERROR_CAUTION = 0x2000000,
        PCAN_ERROR_INITIALIZE = 0x4000000,
        PCAN_ERROR_ILLOPERATION = 0x8000000,
    }

    /// <summary>
    /// PCAN-Basic API without any adapter attached.
    /// </summary>
    public static class PCANBasic
    {
        public const ushort PCAN_USBBUS1 = 0x51;

        public static TPCANStatus Initialize<THwType>(ushort Channel, TPCANBaudrate Btr0Btr1, THwType HwType, uint IOPort, ushort Interrupt)
        {
            return TPCANStatus.PCAN_ERROR_ILLHW;
        }

        public static TPCANStatus Initialize(ushort Channel, TPCANBaudrate Btr0Btr1)
        {
            return TPCANStatus.PCAN_ERROR_ILLHW;
        }

        public static TPCANStatus Uninitialize(ushort Channel)
        {
            return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        public static TPCANStatus Reset(ushort Channel)
        {
            return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        public static TPCANStatus GetStatus(ushort Channel)
        {
            return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        public static TPCANStatus Read<TMsg, TTimestamp>(ushort Channel, out TMsg MessageBuffer, out TTimestamp TimestampBuffer)
        {
            MessageBuffer = default(TMsg);
            TimestampBuffer = default(TTimestamp);
            return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        public static TPCANStatus Read<TMsg>(ushort Channel, out TMsg MessageBuffer)
        {
            MessageBuffer = default(TMsg);
            return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        public static TPCANStatus Write<TMsg>(ushort Channel, ref TMsg MessageBuffer)
        {
            return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        public static TPCANStatus FilterMessages<TMode>(ushort Channel, uint FromID, uint ToID, TMode Mode)
        {
            return TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        /// <summary>
        /// English text of an error code (Language 0 and 9 are English, 7 German).
        /// </summary>
        public static TPCANStatus GetErrorText(TPCANStatus Error, ushort Language, StringBuilder Buffer)
        {
            Buffer.Length = 0;
            Buffer.Append(ErrorText(Error, Language == 7));
            return TPCANStatus.PCAN_ERROR_OK;
        }

        private static string ErrorText(TPCANStatus error, bool german)
        {
            switch (error)
            {
                case TPCANStatus.PCAN_ERROR_OK: return german ? "Kein Fehler" : "No Error";
                case TPCANStatus.PCAN_ERROR_QRCVEMPTY: return "The receive queue is empty";
                case TPCANStatus.PCAN_ERROR_NODRIVER: return "The driver is not loaded";
                case TPCANStatus.PCAN_ERROR_ILLHW: return "The PCAN Channel handle is invalid (no hardware found)";
                case TPCANStatus.PCAN_ERROR_INITIALIZE: return "Channel is not initialized";
                case TPCANStatus.PCAN_ERROR_ILLOPERATION: return "Invalid operation";
                default: return "Undefined error code 0x" + ((uint)error).ToString("X");
            }
        }
    }
}
