/*
 * Base for the Modbus data sources: it packs application values (integers, floats, ASCII strings
 * and several enums) into 16-bit registers and unpacks them again, checks whether the Modbus
 * server feature is licensed, and saves the open project. Derived sources call these protected
 * helpers when a client reads or writes coils and registers, and they raise LicenseExpired through
 * GetLicenseStatus. DataStore subscribes to that event on each source it creates and forwards it.
 */
using System;
using System.Text;
using NModbus;
using log4net;
using System.Windows.Controls;
using Programs;

namespace DravaLix.PkgModbus
{
    internal abstract class DataSourceBase
    {
        public delegate void LicenseExpiredEvent();
        public event LicenseExpiredEvent LicenseExpired;
        
        /// <summary>
        /// Saves the open project, so that the changes written by the PLC are kept.
        /// </summary>
        protected void SaveProject()
        {
            Scene.ProjectManager.Instance.SaveProject();
        }

        /// <summary>
        /// The license is queried on every call, and LicenseExpired is raised every time the
        /// feature is reported disabled, so repeated checks raise the event repeatedly.
        /// </summary>
        protected bool GetLicenseStatus()
        {
            bool licenseStatus = LicenseManager.Instance.License.IsFeatureEnabled(LicenseManager.LicenseData.Feature.ModbusServer, true);
            if (licenseStatus == false)
            {
                LicenseExpired?.Invoke();
            }

            return licenseStatus;
        }
        #region helping functions

        /// <summary>
        /// The mask keeps only bits 16 to 31, so a negative value's sign extension from the
        /// arithmetic shift is discarded: 0x12345678 gives 0x1234, and -1 gives 0xFFFF.
        /// </summary>
        protected ushort Upper16(int val)
        {
            return (ushort)((val >> 16) & 0xffff);
        }
        protected ushort Upper16(uint val)
        {
            return (ushort)((val >> 16) & 0xffff);
        }
        /// <summary>
        /// The float is truncated to an integer before splitting, so the fraction is lost: 70000.9f
        /// becomes 70000 (0x11170), giving an upper word of 1 and a lower word of 0x1170.
        /// </summary>
        protected ushort Upper16(float val)
        {
            return Upper16((int)val);
        }
        protected ushort Upper16(double val)
        {
            // A double is narrowed to float first, so precision can drop before truncation:
            // 16777217.0 becomes 16777216.
            return Upper16((float)val);
        }
        protected ushort Lower16(int val)
        {
            return (ushort)(val & 0xffff);
        }
        protected ushort Lower16(uint val)
        {
            return (ushort)(val & 0xffff);
        }
        protected ushort Lower16(float val)
        {
            return Lower16((int)val);
        }
        protected ushort Lower16(double val)
        {
            return Lower16((float)val);
        }

        /// <summary>
        /// l is widened without sign extension, and an upper word of 0x8000 or more yields a
        /// negative int: l=0x5678, u=0x1234 gives 0x12345678, and both words 0xFFFF give -1.
        /// </summary>
        protected int ToInt(ushort l, ushort u)
        {
            return (u << 16) | l;
        }
        protected uint ToUInt(ushort l, ushort u)
        {
            return (uint)(u << 16) | l;
        }

        /// <summary>
        /// Converts a string to a byte array with 2 byte per index, lower byte is first
        /// character, upper byte second
        /// </summary>
        protected void StringToRegisters(string str, out ushort[] registers)
        {
            // One register holds two characters, so the count rounds up: "abc" needs 2 registers,
            // 0x6261 and 0x0063. An empty string gives an empty array. ASCII encoding turns
            // non-ASCII characters into '?'.
            registers = new ushort[(int)Math.Ceiling(str.Length / 2.0)];
            byte[] v = System.Text.Encoding.ASCII.GetBytes(str);
            for (int i = 0; i < registers.Length; i++)
            {
                byte lower = 0;
                byte upper = 0;
                // For an odd length, the last register's upper byte stays zero.
                if (i * 2 < str.Length) lower = v[i * 2];
                if (i * 2 + 1 < str.Length) upper = v[i * 2 + 1];

                registers[i] = (ushort)(lower | (upper << 8));
            }
        }

        /// <summary>
        /// Reads length registers starting at offset and stops at the first zero byte, so {0x6261,
        /// 0x0063} gives "abc". Only bytes before that zero are decoded.
        /// </summary>
        protected string StringFromRegisters(ushort[] registers, ushort offset, ushort length)
        {
            byte[] bytes = new byte[length * 2];
            int strlen = 0;
            for (int i = 0; i < length; i++)
            {
                bytes[2 * i] = (byte)(registers[offset + i] & 0xFF);
                bytes[2 * i + 1] = (byte)((registers[offset + i] >> 8) & 0xFF);

                if (bytes[2 * i] == 0) break;
                strlen++;

                if (bytes[2 * i + 1] == 0) break;
                strlen++;
            }
            return System.Text.Encoding.ASCII.GetString(bytes, 0, strlen);
        }

        /// <summary>
        /// Codes 0 to 3 identify the motion types, and any other type is sent as 0xFFFF.
        /// ToMotionType reads unknown codes back as Joint, so the round trip is not symmetric.
        /// </summary>
        protected ushort FromMotionType(Kinematic.MotionType motionType)
        {
            switch (motionType)
            {
                case Kinematic.MotionType.Joint: return 0;
                case Kinematic.MotionType.CartBase: return 1;
                case Kinematic.MotionType.CartTool: return 2;
                case Kinematic.MotionType.Platform: return 3;
                default: return 0xffff;
            }
        }

        protected Kinematic.MotionType ToMotionType(ushort val)
        {
            switch (val)
            {
                case 0: return Kinematic.MotionType.Joint;
                case 1: return Kinematic.MotionType.CartBase;
                case 2: return Kinematic.MotionType.CartTool;
                case 3: return Kinematic.MotionType.Platform;
                default: return Kinematic.MotionType.Joint;
            }
        }

        /// <summary>
        /// Same scheme as the motion type: known states map to 0 to 2, and others map to 0xFFFF.
        /// ToRunState falls back to NotRunning.
        /// </summary>
        protected ushort FromRunState(Programs.RunState runState)
        {
            switch (runState)
            {
                case RunState.NotRunning: return 0;
                case RunState.Running: return 1;
                case RunState.Paused: return 2;
                default: return 0xffff;
            }
        }

        protected RunState ToRunState(ushort val)
        {
            switch (val)
            {
                case 0: return RunState.NotRunning;
                case 1: return RunState.Running;
                case 2: return RunState.Paused;
                default: return RunState.NotRunning;
            }
        }

        /// <summary>
        /// Known modes map to 0 to 3, and others to 0xFFFF. ToReplayMode falls back to Single.
        /// </summary>
        protected ushort FromReplayMode(Programs.ReplayMode replayMode)
        {
            switch (replayMode)
            {
                case ReplayMode.Single: return 0;
                case ReplayMode.Repeat: return 1;
                case ReplayMode.Step: return 2;
                case ReplayMode.Fast: return 3;
                default: return 0xffff;
            }
        }

        protected ReplayMode ToReplayMode(ushort val)
        {
            switch (val)
            {
                case 0: return Programs.ReplayMode.Single;
                case 1: return Programs.ReplayMode.Repeat;
                case 2: return Programs.ReplayMode.Step;
                case 3: return Programs.ReplayMode.Fast;
                default: return Programs.ReplayMode.Single;
            }
        }

        /// <summary>
        /// Codes are not consecutive: limits use 13 and 14, singularities 21 to 23, virtual box
        /// faces 30 to 35, and NaN 50. ErrMotionNotAllowed is 1, and unlisted states are 0xFFFF.
        /// </summary>
        protected ushort FromKinematicState(Kinematic.KinematicState kinState)
        {
            switch (kinState)
            {
                case Kinematic.KinematicState.Normal: return 0;
                case Kinematic.KinematicState.ErrJointLimitMin: return 13;
                case Kinematic.KinematicState.ErrJointLimitMax: return 14;
                case Kinematic.KinematicState.ErrCenterSingularity: return 21;
                case Kinematic.KinematicState.ErrOutOfReach: return 22;
                case Kinematic.KinematicState.ErrWristSingularity: return 23;
                case Kinematic.KinematicState.ErrVirtualBoxXPos: return 30;
                case Kinematic.KinematicState.ErrVirtualBoxXNeg: return 31;
                case Kinematic.KinematicState.ErrVirtualBoxYPos: return 32;
                case Kinematic.KinematicState.ErrVirtualBoxYNeg: return 33;
                case Kinematic.KinematicState.ErrVirtualBoxZPos: return 34;
                case Kinematic.KinematicState.ErrVirtualBoxZNeg: return 35;
                case Kinematic.KinematicState.ErrJointNAN: return 50;
                case Kinematic.KinematicState.ErrMotionNotAllowed: return 1;
                default: return 0xffff;
            }
        }

        /// <summary>
        /// Unlike the other encoders, an unlisted reason maps to 100, next to the error codes 101
        /// to 103, rather than to 0xFFFF.
        /// </summary>
        protected ushort FromIPOStopReason(Programs.StopReason reason)
        {
            switch (reason)
            {
                case StopReason.USER: return 0;
                case StopReason.PLC: return 1;
                case StopReason.PROGRAM: return 2;
                case StopReason.REPLAY_STEP: return 3;
                case StopReason.SHUTDOWN: return 4;
                case StopReason.REFERENCING: return 5;
                case StopReason.PATHGEN_ERR1: return 101;
                case StopReason.PATHGEN_ERR2: return 102;
                case StopReason.FSM_ERR: return 103;
                default: return 100;
            }
        }
        #endregion
    }
}
