using log4net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Hardware
{
    class RawHID : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Generated when a new raw hid message is received
        /// </summary>
        /// <param name="buffer">Buffer with the received message</param>
        /// <param name="bufferLength">Length of the buffer</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void RawHID_DataReceived(IntPtr buffer, uint bufferLength);
        /// <summary>
        /// The native library keeps this delegate as a raw function pointer; holding it in a field
        /// keeps the garbage collector from collecting it while the instance can still call back.
        /// </summary>
        RawHID_DataReceived callback;

        [DllImport("RawHID.dll", CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr RawHID_ctr(int vendorID, int productID, int usagePage, int usage, [MarshalAs(UnmanagedType.FunctionPtr)] RawHID_DataReceived dataReceivedCallback);

        [DllImport("RawHID.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void RawHID_dtr(IntPtr instance);

        [DllImport("RawHID.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int RawHID_Connect(IntPtr instance);

        [DllImport("RawHID.dll", CallingConvention = CallingConvention.StdCall)]
        static extern void RawHID_Disconnect(IntPtr instance);

        [DllImport("RawHID.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int RawHID_Send(IntPtr instance, IntPtr buffer, uint bufferLength);

        [DllImport("RawHID.dll", CallingConvention = CallingConvention.StdCall)]
        static extern bool RawHID_IsConnected(IntPtr instance);

        private IntPtr instance = IntPtr.Zero;
        private Mutex mutex = new Mutex();
       
        /// <summary>
        /// Called when a message is got from the USB.
        /// </summary>
        /// <param name="message">Got message</param>
        public delegate void DataReceivedEventHandler(byte[] message);

        /// <summary>
        /// Invoked when a message is got from the USB.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// True if USB connection is active
        /// </summary>
        public bool IsConnected { get { return RawHID_IsConnected(instance); } }

        /// <summary>
        /// Constructor
        /// </summary>
        ///<param name="vendorID">USB vendor ID</param>
        ///<param name="productID">USB product ID</param>
        ///<param name="usagePage">Feature report usage page </param>
        ///<param name="usage">Feature report usage</param>
        public RawHID(int vendorID, int productID, int usagePage, int usage)
        {
            // The delegate must be stored in the field before it is passed to the native
            // constructor, so the pointer handed over stays valid for the instance's whole life.
            callback = new RawHID_DataReceived(DataReceivedCallback);
            instance = RawHID_ctr(vendorID, productID, usagePage, usage, callback);
        }

        /// <summary>
        /// Destructor. Calls automatically Dispose()
        /// </summary>
        ~RawHID()
        {
            Dispose();
        }

        /// <summary>
        /// Dispose this hardware
        /// </summary>
        public void Dispose()
        {
            if (instance != IntPtr.Zero)
            {
                RawHID_dtr(instance);
                // Zeroing the handle makes a second Dispose, including the one from the finalizer,
                // a no-op, and makes Connect, Disconnect and Send skip the native calls.
                instance = IntPtr.Zero;
            }

            // Once the native instance is destroyed, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Connect to the device
        /// </summary>
        public void Connect()
        {
            if (instance != IntPtr.Zero) { RawHID_Connect(instance); }
        }

        /// <summary>
        /// Disconnect the device
        /// </summary>
        public void Disconnect()
        {
            if (instance != IntPtr.Zero) { RawHID_Disconnect(instance); }
        }

        /// <summary>
        /// Send data
        /// </summary>
        /// <param name="message">message to send</param>
        public void Send(byte[] message)
        {
            // Nothing is sent when the instance is disposed or the device is not connected; the
            // message is silently dropped.
            if (instance != IntPtr.Zero && IsConnected)
            {
                IntPtr messagePtr = Marshal.AllocHGlobal(message.Length);
                Marshal.Copy(message, 0, messagePtr, message.Length);
                RawHID_Send(instance, messagePtr, (uint)message.Length);
                // The unmanaged copy is freed right after the native send returns, so the native
                // side must not keep the pointer.
                Marshal.FreeHGlobal(messagePtr);
            }
        }

        /// <summary>
        /// Data received callback
        /// </summary>
        /// <param name="buffer">received data</param>
        /// <param name="bufferLength">length of the received data</param>
        private void DataReceivedCallback(IntPtr buffer, uint bufferLength)
        {
            // Receive callbacks arrive on native threads; the mutex lets only one message be
            // copied and raised at a time, so handlers see messages one after another.
            mutex.WaitOne();
            try
            {
                byte[] message = new byte[bufferLength];
                // The native buffer is copied into a managed array before handlers run, so
                // handlers never touch native memory.
                Marshal.Copy(buffer, message, 0, (int)bufferLength);
                DataReceived?.Invoke(message);
            }
            finally {
                // Released in finally so a handler that throws does not leave the mutex held and
                // block every later message.
                mutex.ReleaseMutex();
            }
        }
    }
}
