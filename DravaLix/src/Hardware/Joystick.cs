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

        /// <summary>Raised for every new reading of axes and buttons while connected (never, without a gamepad).</summary>
        public event ChangedHandler PositionUpdated { add { } remove { } }

        /// <summary>Raised when the connection state changes (never, without a gamepad).</summary>
        public event ChangedHandler ConnectedChanged { add { } remove { } }

        /// <summary>True while a gamepad is connected.</summary>
        public bool Connected2Joystick { get { return false; } }

        /// <summary>
        /// Looks for a gamepad. None can be found with this stand-in.
        /// </summary>
        public void InitJoystick()
        {
            log.Info("No gamepad found");
        }

        /// <summary>
        /// Connects to the gamepad found by InitJoystick; without one the joystick stays
        /// disconnected.
        /// </summary>
        public void Connect()
        {
        }

        public void Disconnect()
        {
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
            Array.Clear(values, 0, values.Length);
        }

        /// <summary>
        /// Joint jog values A1..A6, E1..E3 in -1..1 (0 at rest).
        /// </summary>
        public void GetValuesJoint(ref double[] values)
        {
            Array.Clear(values, 0, values.Length);
        }

        /// <summary>
        /// True once for each press of the button (1-based number); no button is ever pressed here.
        /// </summary>
        public bool GetEdgeButton(int button)
        {
            return false;
        }
    }
}
