using System;
using System.Linq;

namespace DravaLix.PkgHardware
{
    using axis = DataTypes.RobotState.Axis;

    /// <summary>
    /// The ExternalAxis class contains all additional external axis parameters.
    /// </summary>
    public class ExternalAxis : IEquatable<ExternalAxis>
    {
        public string File = "";
        public string Type = "";
        public int Number;
        /// <summary>
        /// Any unrecognized kinematic string is read as Independent.
        /// </summary>
        public ExternalAxisKinematic Kinematic = ExternalAxisKinematic.Independent; // dependent or independent
        public double Min = -1000;
        public double Max = 1000;
        public double VelMax = 200;
        public double Acc = 200;
        public Hardware.JointMode MotionMode; // position (default), velocity, or torque control
        public int ID;
        public double GearScale;
        public double AccInc; // for ramping of the feedforward acc
        public bool FromFile;
        public int DirectionAngleToY; // For T7 automatic A1 offset 
        public string Name = ""; // name of robot
        public double lz0; // vertical position of the axis above ground in the base frame, needed for T7 and T77
        public double A1Offset; // base offset for velocity of A1 in the UMS receiver
        public double A1Dir = 1; // Rotation direction of robot A1 in the base frame of the T-axis

        /// <summary>
        /// Returns the kinematic from the string. Usually dependent or independent.
        /// </summary>
        /// <param name="kin"></param>
        /// <returns></returns>
        public static ExternalAxisKinematic KinematicFromString(string kin)
        {
            // per default assume independent type
            if (kin.ToLower() == "dependent")
            {
                return ExternalAxisKinematic.Dependent;
            }
            else
            {
                return ExternalAxisKinematic.Independent;
            }
        }

        /// <summary>
        /// Returns the motion mode from a string.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public static Hardware.JointMode MotionModeFromString(string mode)
        {
            // Matching ignores case; unknown or empty strings give Position, and a null string
            // throws.
            mode = mode.ToLower();
            if (mode == "position")
            {
                return Hardware.JointMode.Position;
            }
            else if (mode == "velocity")
            {
                return Hardware.JointMode.Velocity;
            }
            else if (mode == "torque")
            {
                return Hardware.JointMode.Torque;
            }
            else
            {
                return Hardware.JointMode.Position;
            }
        }

        /// <summary>
        /// Returns a string of the motion mode.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public static string MotionModeToUIString(Hardware.JointMode mode)
        {
            // Unhandled enum values are shown as the unknown-mode string.
            switch (mode)
            {
                case Hardware.JointMode.Position:
                    return App.LoadString("ExternalAxisMoModePosition");
                case Hardware.JointMode.Torque:
                    return App.LoadString("ExternalAxisMoModeTorque");
                case Hardware.JointMode.Velocity:
                    return App.LoadString("ExternalAxisMoModeVelocity");
                default:
                    return App.LoadString("ExternalAxisMoModeUnknown");
            }

        }

        /// <summary>
        /// Constructs the external axis.
        /// </summary>
        public ExternalAxis()
        {
 
        }

        /// <summary>
        /// Constructs the external axis with the given name and type.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public ExternalAxis(string name, string type)
        {
            Name = name;
            // Backslashes in the type path are converted to forward slashes so that files open
            // correctly.
            Type = type.Replace('\\', '/'); // need to exchange \ with / everywhere, otherwise file openings won't work
        }

        /// <summary>
        /// Indicates if the given external axis is exactly equal to this one.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ExternalAxis other)
        {
            // Only these parameters are compared; File, Type, Name, MotionMode and the offsets are
            // ignored. A null argument throws.
            return(this.Number == other.Number
                && this.Kinematic == other.Kinematic
                && this.ID == other.ID
                && this.GearScale == other.GearScale
                && this.Min == other.Min
                && this.Max == other.Max
                && this.VelMax == other.VelMax
                && this.Acc == other.Acc
                && this.AccInc == other.AccInc);
        }

        /// <summary>
        /// Returns a string of this object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return String.Format("Number={0}, File={1}, Type={2}, Kinematic={3}, ID={4}, GearScale={5}, Min={6}, Max={7}, VelMax={8}, Acc={9}, AccInc={10}",
                this.Number, this.File, this.Type, Kinematic.ToString(), this.ID, this.GearScale, this.Min, this.Max, this.VelMax, this.Acc, this.AccInc);
        }
    }
}
