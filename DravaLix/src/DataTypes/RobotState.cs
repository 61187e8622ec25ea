using System;

namespace DataTypes
{
    /// <summary>
    /// State of one robot: joint positions, Cartesian pose (mat and its A, B, C angles in degrees),
    /// digital I/O, gripper, external axis set points and the mobile platform. Public fields, since
    /// the code passes them by ref and out.
    /// </summary>
    public class RobotState
    {
        /// <summary>
        /// Index of each entry of axis: the Cartesian X, Y, Z, the wrist joints A4..A6, the external joints.
        /// </summary>
        public enum Axis { X, Y, Z, A4, A5, A6, E1, E2, E3 }

        /// <summary>
        /// Robot joints A1..A6 and external joints E1..E3.
        /// </summary>
        public double[] axis = new double[9];
        public Matrix44 mat = new Matrix44();
        public double A, B, C;

        /// <summary>
        /// 64 digital channels each, as the PLC map copies them.
        /// </summary>
        public bool[] digitalIn = new bool[64];
        public bool[] digitalOut = new bool[64];
        public double gripperState;
        public bool flagSensorOn;
        /// <summary>
        /// Velocity set points per joint; external joints at 6 + number.
        /// </summary>
        public double[] velSetPoint = new double[9];
        public int[] errorStateJoints = new int[16];
        public double supplyVoltage, supplyCurrent, batteryPercent;

        public Pose platformPosition = new Pose();
        public double[] platformJoints = new double[4];
        public double[] platformVelocities = new double[4];

        public RobotState()
        {
        }

        /// <summary>
        /// Deep copy.
        /// </summary>
        public RobotState(RobotState orig)
        {
            axis = (double[])orig.axis.Clone();
            mat = new Matrix44(orig.mat);
            A = orig.A; B = orig.B; C = orig.C;
            digitalIn = (bool[])orig.digitalIn.Clone();
            digitalOut = (bool[])orig.digitalOut.Clone();
            gripperState = orig.gripperState;
            flagSensorOn = orig.flagSensorOn;
            velSetPoint = (double[])orig.velSetPoint.Clone();
            errorStateJoints = (int[])orig.errorStateJoints.Clone();
            supplyVoltage = orig.supplyVoltage; supplyCurrent = orig.supplyCurrent; batteryPercent = orig.batteryPercent;
            platformPosition = new Pose(orig.platformPosition);
            platformJoints = (double[])orig.platformJoints.Clone();
            platformVelocities = (double[])orig.platformVelocities.Clone();
        }

        /// <summary>
        /// Position x, y, z with the tool pointing along the base's axes.
        /// </summary>
        public RobotState(double x, double y, double z)
            : this(x, y, z, 0, 0, 0)
        {
        }

        /// <summary>
        /// Position x, y, z and orientation A, B, C in degrees.
        /// </summary>
        public RobotState(double x, double y, double z, double a, double b, double c)
        {
            A = a; B = b; C = c;
            mat.ABCToMatrix((float)a, (float)b, (float)c);
            mat[0, 3] = (float)x;
            mat[1, 3] = (float)y;
            mat[2, 3] = (float)z;
        }

        public RobotState(Vector3 position)
            : this(position.x, position.y, position.z)
        {
        }
    }
}
