/*
 * Fills the protocol contract with fixed answers. Setup, connection, motion, reset and I/O calls
 * return without acting. The overall error query always reports no error, and the motor and
 * frequency queries always report false and zero. Only the connection query and the per-joint
 * error copies read shared state: hwInterface and the joints array held by the base class.
 */
using DataTypes;
using Hardware;
using log4net;
using System;
using System.Reflection;

namespace PkgHardware
{
	class HardwareProtocolODrive : HardwareProtocol
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public override string ProtocolName { get { return "ODrive"; } }

		// for not spamming status changes:
		private string lastStatus = "";

        /// <summary>
        /// Nothing in this class assigns it, so GetFrequency returns zero whether or not the
        /// interface is connected.
        /// </summary>
        private double frequency = 0;

		/// <summary>
		/// creates an object of the class
		/// </summary>
		public HardwareProtocolODrive() { }

		public override void Init(string name, string type, string filename)
        {
        }
        public override void InitTool()
        {
        }

		public override void Connect ()
        {

        }
		public override void Disconnect(bool bJoin)
        {

        }


		public override void GetError(ref string ec, ref string ecs) // error string (long + short version)
		{
			// The long text already carries the "Status: " prefix, so it is handed out as is;
			// because it never varies and lastStatus starts empty, it is logged on the first call
			// only.
			string status = "Status: no error";
			string status_s = "No Error";

			if (!status.Equals(lastStatus))
			{
				log.InfoFormat(status);
			}

			lastStatus = status;

			ec = status;
			ecs = status_s;
		}
		public override void GetError(ref string[] jointErrors) // error strings for joints
		{
			// Copies each module's status text from the shared joints array; the caller's array
			// must hold at least nrOfAllModules entries.
			for (int i = 0; i < nrOfAllModules; i++)
				jointErrors[i] = joints[i].status;
		}
		public override void GetError(ref int[] jointErrorCodes) // error codes for joints
		{
			for (int i = 0; i < nrOfAllModules; i++)
				jointErrorCodes[i] = joints[i].errorCode;
		}
		public override void ResetError()
        {

        }
		public override void EnableMotor(bool enable)
        {

        }
		public override bool GetMotorEnabled()
        {
            // Constant false, so callers always see the motors as disabled.
            return false;
        }

        public override void SetToZeroPos(int joint)
        {

        }



		/// <summary>
		/// set the joints (and attached tool)
		/// </summary>
		/// <param name="rs"> robot state containing joint values </param>
        public override void SetJoints(RobotState rs)
        {

        }
        public override void GetJoints(ref double[] jointValues)
        {

        }
		public override void GetGripperPos(ref double[] gripperValues)
        {

        }

		/// <summary>
		/// determines control update frequency
		/// </summary>
		public override double GetFrequency()
		{
			if (hwInterface != null && hwInterface.connected)
				return frequency;
			return 0;
		}
		public override bool GetConnectionStatus()
        {
            if (hwInterface != null)
                return hwInterface.connected;
            return false;
        }
		public override void SetIO(int joint, int which, bool state)
        {

        }
		public override void GetDigitalIO(int module, ref int DInBase)
		{

		}
	}
}
