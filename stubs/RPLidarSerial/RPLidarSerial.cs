// Stands in for the RPLidarSerial library (the serial driver of Slamtec RPLidar scanners, of which
// the program holds only PacketData.cs and Response_Mode_Count.cs): a plain "no device" stand-in.
// No scanner is ever attached, so Connect fails the way opening a serial port that does not exist
// fails (IOException), and every request to the device fails with a TimeoutException like a device
// that does not answer. The response types parse the scanner's answer bytes as the protocol
// defines them.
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
        private readonly int m_BaudRate;
        private readonly int m_Timeout;
        private bool m_Connected = false;

        public RPLidarSerialDevice(string port, int baudRate, int timeout)
        {
            m_Port = port;
            m_BaudRate = baudRate;
            m_Timeout = timeout;
        }

        public void Connect()
        {
            throw new IOException("The port '" + m_Port + "' does not exist.");
        }

        public void Disconnect()
        {
            m_Connected = false;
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

        private Exception NoAnswer()
        {
            if (!m_Connected)
                return new InvalidOperationException("The port is closed.");
            return new TimeoutException("RPLidar on " + m_Port + " did not answer within " + m_Timeout + " ms");
        }
    }
}

namespace RPLidarSerial.RPLidar
{
    /// <summary>
    /// One measurement node (5 bytes): quality and start flag, angle (q6, degrees), distance (q2, mm).
    /// </summary>
    public class Response_PointFormat
    {
        public int Length { get { return 5; } }
        public byte[] Raw { get; set; }
        public bool StartFlag { get; set; }
        public int Quality { get; set; }
        /// <summary>angle in degrees</summary>
        public float Angle { get; set; }
        public float AngleRadians { get { return (float)(Angle * Math.PI / 180.0); } }
        /// <summary>distance in mm, 0 for an invalid measurement</summary>
        public float Distance { get; set; }
        /// <summary>point in the scanner frame, mm</summary>
        public float X { get { return (float)(Distance * Math.Cos(AngleRadians)); } }
        public float Y { get { return (float)(Distance * Math.Sin(AngleRadians)); } }

        public void parseData(byte[] data)
        {
            Raw = data;
            StartFlag = (data[0] & 0x01) == 0x01;
            Quality = data[0] >> 2;
            Angle = ((data[1] >> 1) | (data[2] << 7)) / 64.0f;
            Distance = (data[3] | (data[4] << 8)) / 4.0f;
        }
    }

    /// <summary>
    /// Device information (20 bytes): model, firmware minor/major, hardware, 16 byte serial number.
    /// </summary>
    public class Response_Information
    {
        public int Length { get { return 20; } }
        public byte[] Raw { get; set; }
        public int ModelID { get; set; }
        public string FirmwareVersion { get; set; }
        public int HardwareVersion { get; set; }
        public string SerialNumber { get; set; }

        public void parseData(byte[] data)
        {
            Raw = data;
            ModelID = data[0];
            FirmwareVersion = data[2] + "." + data[1].ToString("00");
            HardwareVersion = data[3];
            SerialNumber = BitConverter.ToString(data, 4, 16).Replace("-", "");
        }
    }

    /// <summary>
    /// Health (3 bytes): status (0 ok, 1 warning, 2 error) and error code.
    /// </summary>
    public class Response_Health
    {
        public int Length { get { return 3; } }
        public byte[] Raw { get; set; }
        public int Status { get; set; }
        public int ErrorCode { get; set; }

        public void parseData(byte[] data)
        {
            Raw = data;
            Status = data[0];
            ErrorCode = data[1] | (data[2] << 8);
        }
    }
}
