// Stands in for the RPLidarSerial library (the serial driver of Slamtec RPLidar scanners, of which
// the program holds only PacketData.cs and Response_Mode_Count.cs): a plain "no device" stand-in.
// No scanner is ever attached, so Connect fails the way opening a serial port that does not exist
// fails (IOException), and every request to the device fails as on a closed port.
using System;
using System.Collections.Generic;
using System.IO;
using RPLidarSerial.RPLidar;

namespace RPLidarSerial
{
    public class RPLidarSerialDevice : IDisposable
    {
        public delegate void DataHandler(List<Response_PointFormat> frames);

        /// <summary>
        /// Raised with the frames of one revolution while scanning.
        /// </summary>
        public event DataHandler Data;

        private readonly string m_Port;

        public RPLidarSerialDevice(string port, int baudRate, int timeout)
        {
            m_Port = port;
        }

        public void Connect()
        {
            throw new IOException("The port '" + m_Port + "' does not exist.");
        }

        public void Disconnect()
        {
        }

        public void Dispose()
        {
            Disconnect();
            Data = null;
        }

        public Response_Information GetDeviceInfo()
        {
            throw NoAnswer();
        }

        public Response_Health GetDeviceHealth()
        {
            throw NoAnswer();
        }

        public bool GetMotorStatus()
        {
            return false;
        }

        public bool GetScanStatus()
        {
            return false;
        }

        public void StartMotor()
        {
            throw NoAnswer();
        }

        public void StopMotor()
        {
        }

        public void StartScan()
        {
            throw NoAnswer();
        }

        public void StopScan()
        {
        }

        private static Exception NoAnswer()
        {
            return new InvalidOperationException("The port is closed.");
        }
    }
}

namespace RPLidarSerial.RPLidar
{
    /// <summary>
    /// One measurement node: angle and distance.
    /// </summary>
    public class Response_PointFormat
    {
        /// <summary>angle in degrees</summary>
        public float Angle { get; set; }
        public float AngleRadians { get { return (float)(Angle * Math.PI / 180.0); } }
        /// <summary>distance in mm, 0 for an invalid measurement</summary>
        public float Distance { get; set; }
        /// <summary>point in the scanner frame, mm</summary>
        public float X { get { return (float)(Distance * Math.Cos(AngleRadians)); } }
        public float Y { get { return (float)(Distance * Math.Sin(AngleRadians)); } }
    }

    /// <summary>
    /// Device information: model, firmware version, serial number.
    /// </summary>
    public class Response_Information
    {
        public int ModelID { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Health: status (0 ok, 1 warning, 2 error).
    /// </summary>
    public class Response_Health
    {
        public int Status { get; set; }
    }
}
