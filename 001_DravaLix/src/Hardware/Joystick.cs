// Stand-in for the gamepad device: no gamepad driver is available, so no gamepad is ever found.
using System;
using System.Reflection;
using DataTypes;
using log4net;

namespace Hardware
{
    /// <summary>
    /// Gamepad used to jog the active robot. Stand-in for the gamepad device: no gamepad driver is
    /// available here, so InitJoystick finds no device, Connect leaves the joystick disconnected and
    /// the callers take their "no gamepad found" path. Values and buttons stay at rest.
    /// </summary>
    public class Joystick
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Number of buttons reported by GetEdgeButton (1-based).</summary>
        const int NrOfButtons = 12;

        /// <summary>Raised for every new reading of axes and buttons while connected.</summary>
        public event ChangedHandler PositionUpdated;

        /// <summary>Raised when the connection state changes.</summary>
        public event ChangedHandler ConnectedChanged;

        /// <summary>True while a gamepad is connected.</summary>
        public bool Connected2Joystick { get; private set; }

        /// <summary>True when InitJoystick found a gamepad.</summary>
        bool m_DeviceFound;

        readonly double[] m_ValuesCart = new double[6];
        readonly double[] m_ValuesJoint = new double[9];
        readonly bool[] m_EdgeButtons = new bool[NrOfButtons + 1];

        /// <summary>
        /// Looks for a gamepad. None can be found with this stand-in.
        /// </summary>
        public void InitJoystick()
        {
            m_DeviceFound = false;
            log.Info("No gamepad found");
        }

        /// <summary>
        /// Connects to the gamepad found by InitJoystick; without one the joystick stays
        /// disconnected.
        /// </summary>
        public void Connect()
        {
            SetConnected(m_DeviceFound);
        }

        public void Disconnect()
        {
            SetConnected(false);
        }

        public bool GetConnectionStatus()
        {
            return Connected2Joystick;
        }

        /// <summary>
        /// Cartesian jog values X, Y, Z, A, B, C in -1..1 (0 at rest).
        /// </summary>
        public void GetValuesCart(ref double[] values)
        {
            Array.Copy(m_ValuesCart, values, Math.Min(values.Length, m_ValuesCart.Length));
        }

        /// <summary>
        /// Joint jog values A1..A6, E1..E3 in -1..1 (0 at rest).
        /// </summary>
        public void GetValuesJoint(ref double[] values)
        {
            Array.Copy(m_ValuesJoint, values, Math.Min(values.Length, m_ValuesJoint.Length));
        }

        /// <summary>
        /// True once for each press of the button (1-based number); reading clears the edge.
        /// </summary>
        public bool GetEdgeButton(int button)
        {
            if (button < 1 || button > NrOfButtons)
                return false;
            bool edge = m_EdgeButtons[button];
            m_EdgeButtons[button] = false;
            return edge;
        }

        void SetConnected(bool connected)
        {
            if (Connected2Joystick != connected)
            {
                Connected2Joystick = connected;
                ConnectedChanged?.Invoke();
            }
            if (!connected)
            {
                Array.Clear(m_ValuesCart, 0, m_ValuesCart.Length);
                Array.Clear(m_ValuesJoint, 0, m_ValuesJoint.Length);
                Array.Clear(m_EdgeButtons, 0, m_EdgeButtons.Length);
            }
        }
    }
}
