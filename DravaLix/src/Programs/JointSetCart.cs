/*
 * Each instance is one trajectory sample holding nine joint positions, velocities, accelerations
 * and per-joint acceleration limits, plus a robot state and scalar path values. The five
 * constructors all allocate nine-entry arrays. They differ in where the positions come from (a
 * float array, a double array, the axes of a robot state, or another sample) and in which scalar
 * fields they fill. Velocities and accelerations start at zero in every constructor except the
 * copy constructor, which takes them from its source. ToString prints the timing fields and the
 * first eight entries of each joint array.
 */
using DataTypes;
using System;

namespace Programs
{
    /// <summary>
    /// Variant of JointSet that also carries a RobotState and scalar path distance, velocity,
    /// programmed velocity and acceleration.
    /// </summary>
    public class JointSetCart
    {
        private int nrOfJoints;
        public float[] joints;

        /// <summary>
        /// Every constructor assigns its own RobotState instance. The robot-state and copy
        /// constructors build it from the given state; the others use a default state.
        /// </summary>
        public RobotState rs;
        public float[] jointVelocities;
        public float[] jointAccelerations;
        public float[] progAccel;
        public float maxAccel;
        public int jointWithMaxAccel;
        /// <summary>
        /// These fields keep their default of 0 unless a constructor assigns them, so check which
        /// constructor was used before relying on them.
        /// </summary>
        public long time, diffTime;
        public int originalProgNr;
        public int successor;
        /// <summary>
        /// dist, vel and acc are set to 0 by every constructor except the copy constructor, which
        /// copies them.
        /// </summary>
        public float dist;
        public float vel;
        /// <summary>
        /// progVel is taken from a parameter only in the robot-state constructor; elsewhere it is 0
        /// or copied.
        /// </summary>
        public float progVel;
        public float acc;
        /// <summary>
        /// Set 
        /// </summary>
        /// <param name="nrOfJ"></param>
        public JointSetCart(int nrOfJ)
        {
            // Fixed at 9 joints whatever nrOfJ says.
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
            // Both this constructor and the next mark maxAccel and jointWithMaxAccel with -1.
            maxAccel = -1;
            jointWithMaxAccel = -1;
            rs = new RobotState();
            dist = 0;
            vel = 0;
            acc = 0;
            progVel = 0;
        }

        public JointSetCart(int nrOfJ, float[] j, long time, long diffTime, 
            int progNr, int nextProgNr, float[] accSet)
        {
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
            maxAccel = -1;
            jointWithMaxAccel = -1;
            rs = new RobotState();
            dist = 0;
            vel = 0;
            acc = 0;
            progVel = 0;
            // Arrays passed in need at least 9 entries, and values are copied element by element.
            for (int i = 0; i < nrOfJoints; i++)
            {
                joints[i] = j[i];
                progAccel[i] = accSet[i];
            }

            this.originalProgNr = progNr;
            this.successor = nextProgNr;
        }
        /// <summary>
        /// rstmp is copied into rs before joints are read, so rs.axis must hold at least nine
        /// entries. accSet also needs at least nine.
        /// </summary>
        public JointSetCart(int nrOfJ, RobotState rstmp, float velSetPoint, 
            long time, long diffTime,int progNr, int nextProgNr, float[] accSet)
        {
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
            // rs is a new RobotState built from rstmp, and joints are taken from its axes.
            rs=new RobotState(rstmp);
            dist = 0;
            vel = 0;
            acc = 0;
            // Only this constructor stores time. maxAccel and jointWithMaxAccel stay 0 here
            // instead of -1.
            this.time = time;
            // The velocity set point is kept only as progVel; vel stays 0.
            this.progVel = velSetPoint;
            for (int i = 0; i < nrOfJoints; i++)
            {
                progAccel[i] = accSet[i];
                // Axis values are narrowed to float, so joints and rs.axis can differ in the low
                // digits.
                joints[i] = (float)rs.axis[i];
            }
            this.originalProgNr = progNr;
            this.successor = nextProgNr;
        }
        
        public JointSetCart(int nrOfJ, double[] j, long time, long diffTime, 
            int progNr, int nextProgNr, float[] accSet)
        {
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
            dist = 0;
            vel = 0;
            acc = 0;
            // rs is a default state unrelated to j, so rs.axis and joints can differ.
            this.rs = new RobotState();
            for (int i = 0; i < nrOfJoints; i++)
            {
                // Positions are narrowed from double to float.
                joints[i] = (float)j[i];
                progAccel[i] = accSet[i];
            }
            this.originalProgNr = progNr;
            this.successor = nextProgNr;
        }
        public JointSetCart(JointSetCart js)
        {
            // Copies the scalar path values and all arrays. maxAccel and jointWithMaxAccel are not
            // copied and stay 0.
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
            // new RobotState(js.rs) gives the copy its own state object rather than sharing the
            // source's reference.
            rs = new RobotState(js.rs);
            dist = js.dist;
            vel = js.vel;
            acc = js.acc;
            progVel = js.progVel;

            // Element-by-element copying means later edits to the source arrays do not reach this
            // sample.
            for (int i = 0; i < nrOfJoints; i++)
            {
                joints[i] = js.joints[i];
                jointVelocities[i] = js.jointVelocities[i];
                jointAccelerations[i] = js.jointAccelerations[i];
                progAccel[i] = js.progAccel[i];
            }
            time = js.time;
            diffTime = js.diffTime;
            originalProgNr = js.originalProgNr;
            successor = js.successor;

        }

        public override string ToString()
        {
            if (nrOfJoints < 4) return "not enough joints";
            // Time values are printed as raw integers, so the comma replacement below leaves them
            // unchanged.
            string str_t = "Time: " + time.ToString() + " " + diffTime.ToString() + " ";
            // Only joints 0 to 7 are printed, and the Cartesian fields are left out.
            string str_j = "Joints: " +
                    joints[0].ToString("0.00") + " " +
                    joints[1].ToString("0.00") + " " +
                    joints[2].ToString("0.00") + " " +
                    joints[3].ToString("0.00") + " " +
                    joints[4].ToString("0.00") + " " +
                    joints[5].ToString("0.00") + " " +
                    joints[6].ToString("0.00") + " " +
                    joints[7].ToString("0.00") + " ";
            // Velocities use two decimals, e.g. 3.456 prints as 3.46.
            string str_v = "Vel: " +
                    jointVelocities[0].ToString("0.00") + " " +
                    jointVelocities[1].ToString("0.00") + " " +
                    jointVelocities[2].ToString("0.00") + " " +
                    jointVelocities[3].ToString("0.00") + " " +
                    jointVelocities[4].ToString("0.00") + " " +
                    jointVelocities[5].ToString("0.00") + " " +
                    jointVelocities[6].ToString("0.00") + " " +
                    jointVelocities[7].ToString("0.00") + " ";
            // Accelerations use one decimal, e.g. 12.34 prints as 12.3.
            string str_a = "Acc: " +
                    jointAccelerations[0].ToString("0.0") + " " +
                    jointAccelerations[1].ToString("0.0") + " " +
                    jointAccelerations[2].ToString("0.0") + " " +
                    jointAccelerations[3].ToString("0.0") + " " +
                    jointAccelerations[4].ToString("0.0") + " " +
                    jointAccelerations[5].ToString("0.0") + " " +
                    jointAccelerations[6].ToString("0.0") + " " +
                    jointAccelerations[7].ToString("0.0") + " ";

            // The parts are joined with single spaces and no line break. Under a culture whose
            // decimal separator is a dot, a joint value of 1.5 first formats as 1.50 and then
            // becomes 1,50.
            string str = str_t + str_j + str_v + str_a;
            // Replace decimal dot with comma
            str = str.Replace('.', ',');
            return str;
        }
    }
}
