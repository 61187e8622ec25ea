// Stands in for Phidget22 (Phidgets Inc.'s .NET library Phidget22.NET.dll over the native phidget22
// library): a plain "no device" stand-in. No Phidget is ever attached, so Open(timeout) fails with a
// PhidgetException ("Timed Out") after the timeout the way the real library does when the device
// does not show up, and reading a value of a channel that is not attached fails with "Device not
// Attached". Only the members the program uses are here.
using System;
using System.Threading;
using Phidget22.Events;

namespace Phidget22
{
    public class PhidgetException : Exception
    {
        public PhidgetException(string description) : base(description)
        {
        }
    }

    /// <summary>
    /// Base of all channels: addressing, open and close.
    /// </summary>
    public abstract class Phidget
    {
        public int DeviceSerialNumber { get; set; } = -1;
        public int HubPort { get; set; } = -1;
        public bool Attached { get { return false; } }

        /// <summary>
        /// Waits for the channel to attach; no device attaches here, so it times out.
        /// </summary>
        public void Open(int timeout)
        {
            if (timeout > 0)
                Thread.Sleep(Math.Min(timeout, 100));
            throw new PhidgetException("Timed Out");
        }

        public void Close()
        {
        }

        protected static PhidgetException NotAttached()
        {
            return new PhidgetException("Device not Attached");
        }
    }

    public class VoltageInput : Phidget
    {
        public int DataInterval { get { throw NotAttached(); } set { throw NotAttached(); } }
        public double Voltage { get { throw NotAttached(); } }
    }

    public class CurrentInput : Phidget
    {
        public int DataInterval { get { throw NotAttached(); } set { throw NotAttached(); } }
        public double Current { get { throw NotAttached(); } }
    }

    public enum SpatialAlgorithm
    {
        IMU = 2
    }

    public class Spatial : Phidget
    {
        public int DataInterval { get { throw NotAttached(); } set { throw NotAttached(); } }
        public SpatialAlgorithm Algorithm { get { throw NotAttached(); } set { throw NotAttached(); } }
        public double AlgorithmMagnetometerGain { get { throw NotAttached(); } set { throw NotAttached(); } }
        public event SpatialSpatialDataEventHandler SpatialData { add { } remove { } }

        public void ZeroGyroscope()
        {
            throw NotAttached();
        }

        public void ZeroAlgorithm()
        {
            throw NotAttached();
        }
    }
}

namespace Phidget22.Events
{
    public delegate void SpatialSpatialDataEventHandler(object sender, SpatialSpatialDataEventArgs e);

    public class SpatialSpatialDataEventArgs : EventArgs
    {
        public double[] Acceleration { get; set; } = new double[3];
        public double[] AngularRate { get; set; } = new double[3];
        public double Timestamp { get; set; }
    }

    public class SpatialAlgorithmDataEventArgs : EventArgs
    {
        public double[] Quaternion { get; set; } = new double[4];
    }
}
