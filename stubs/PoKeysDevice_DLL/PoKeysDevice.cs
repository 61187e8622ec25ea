// Stands in for PoLabs' PoKeys .NET library (PoKeysDevice_DLL: class PoKeysDevice and the pulse
// engine v2 structure sPoKeysPEv2): a plain "no device" stand-in. No PoKeys device is ever found
// on the network, so ConnectToNetworkDevice fails and every pulse engine call returns false.
namespace PoKeysDevice_DLL
{
    /// <summary>
    /// Buffer information of the pulse engine.
    /// </summary>
    public class sPoKeysPEinfo
    {
        public byte bufferDepth;
        public byte slotTiming;
    }

    /// <summary>
    /// Pulse engine v2 state and settings of up to 8 axes.
    /// </summary>
    public class sPoKeysPEv2
    {
        public sPoKeysPEinfo info = new sPoKeysPEinfo();
        public byte PulseEngineEnabled;
        public byte PulseGeneratorType;
        public byte PulseEngineBufferSize;
        public byte PulseEngineState;
        public byte PulseEngineStateSetup;
        public byte param1;
        public byte param2;
        public byte newMotionBufferEntries;
        public byte motionBufferEntriesAccepted;
        public byte[] AxesConfig = new byte[8];
        public byte[] PositionSetup = new byte[8];
        public int[] CurrentPosition = new int[8];
        public int[] ReferencePositionSpeed = new int[8];
        public byte[] MotionBuffer = new byte[448];
    }

    public class PoKeysDevice
    {
        public bool ConnectToNetworkDevice(string ipAddress) { return false; }
        public void DisconnectDevice() { }

        public bool PEv2_GetStatus(ref sPoKeysPEv2 pe) { return false; }
        public bool PEv2_SetupPulseEngine(ref sPoKeysPEv2 pe) { return false; }
        public bool PEv2_GetAxisConfiguration(ref sPoKeysPEv2 pe) { return false; }
        public bool PEv2_SetAxisConfiguration(ref sPoKeysPEv2 pe) { return false; }
        public bool PEv2_SetState(ref sPoKeysPEv2 pe) { return false; }
        public bool PEv2_SetPositions(ref sPoKeysPEv2 pe) { return false; }
        public bool PEv2_Move(ref sPoKeysPEv2 pe) { return false; }
        public bool PEv2_FillBuffer(ref sPoKeysPEv2 pe) { return false; }
        public bool PEv2_ClearBuffer(ref sPoKeysPEv2 pe) { return false; }
    }
}
