/*
 * Holds one sample of a nine-joint path: positions, velocities and accelerations derived from the
 * sample before it, programmed acceleration limits, a time stamp with its step, and the program
 * numbers the sample belongs to. Every constructor allocates fresh nine-entry arrays, and the copy
 * constructor fills them element by element, so changing a copy leaves its source as it was.
 * ToString renders a sample as a single line of text.
 */
using System;

namespace Programs
{
    public class JointSet 
    {
        private int nrOfJoints;
        public float[] joints;
        public float[] jointVelocities;
        public float[] jointAccelerations;
        public float[] progAccel;
        /// <summary>
        /// Signed acceleration with the largest magnitude over all joints, with that joint's index
        /// in jointWithMaxAccel. The constructors set both to -1 until they are computed.
        /// </summary>
        public float maxAccel;
        public int jointWithMaxAccel;
        /// <summary>
        /// time is the sample's stamp and diffTime the step that leads to it, both stored exactly
        /// as passed in.
        /// </summary>
        public long time, diffTime;
        /// <summary>
        /// Program number of the command that produced this sample; successor is the program to run
        /// after it.
        /// </summary>
        public int originalProgNr;
        public int successor;
        /// <summary>
        /// Set 
        /// </summary>
        /// <param name="nrOfJ"></param>
        public JointSet(int nrOfJ)
        {
            // The joint count is fixed at 9 whatever nrOfJ says, so every array has 9 entries.
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
            maxAccel =-1;
            jointWithMaxAccel = -1;
        }

        /// <summary>
        /// j and acc must have at least nine entries, and only the first nine are read. Velocities
        /// and accelerations start at zero.
        /// </summary>
        public JointSet(int nrOfJ, float[] j, long time, long diffTime, int progNr, int nextProgNr, float[] acc)
        {
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
            maxAccel = -1;
            jointWithMaxAccel = -1;
            for (int i = 0; i < nrOfJoints; i++)
            {
                joints[i] = j[i];
                progAccel[i]=acc[i];
            }

            this.time = time;
            this.diffTime = diffTime;
            this.originalProgNr = progNr;
            this.successor = nextProgNr;
        }
        /// <summary>
        /// Same as the float variant, except each joint value is narrowed from double to float.
        /// </summary>
        public JointSet(int nrOfJ, double[] j, long time, long diffTime, int progNr, int nextProgNr, float[] acc)
        {
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
            for (int i = 0; i < nrOfJoints; i++)
            {
                joints[i] = (float)j[i];
                progAccel[i] = acc[i];
            }
            maxAccel = -1;
            jointWithMaxAccel = -1;
            this.time = time;
            this.diffTime = diffTime;
            this.originalProgNr = progNr;
            this.successor = nextProgNr;
        }
        /// <summary>
        /// maxAccel and jointWithMaxAccel are not copied and keep the field default of 0, not -1.
        /// </summary>
        public JointSet(JointSet js)
        {
            nrOfJoints = 9;
            joints = new float[nrOfJoints];
            jointVelocities = new float[nrOfJoints];
            jointAccelerations = new float[nrOfJoints];
            progAccel = new float[nrOfJoints];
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
            string str_t = "Time: " + time.ToString() +" "+diffTime.ToString() +" ";
            // Only indices 0 to 7 are printed, so the ninth joint does not appear in the line.
            string str_j = "Joints: "+
                    joints[0].ToString("0.00") + " " +
                    joints[1].ToString("0.00") + " " +
                    joints[2].ToString("0.00") + " " +
                    joints[3].ToString("0.00") + " " +
                    joints[4].ToString("0.00") + " " +
                    joints[5].ToString("0.00") + " " +
                    joints[6].ToString("0.00") + " " +
                    joints[7].ToString("0.00") + " ";
            string str_v = "Vel: " +
                    jointVelocities[0].ToString("0.00") + " " +
                    jointVelocities[1].ToString("0.00") + " " +
                    jointVelocities[2].ToString("0.00") + " " +
                    jointVelocities[3].ToString("0.00") + " " +
                    jointVelocities[4].ToString("0.00") + " " +
                    jointVelocities[5].ToString("0.00") + " " +
                    jointVelocities[6].ToString("0.00") + " " +
                    jointVelocities[7].ToString("0.00") + " ";
            // Accelerations are printed with one decimal, while positions and velocities use two.
            string str_a = "Acc: " +
                    jointAccelerations[0].ToString("0.0") + " " +
                    jointAccelerations[1].ToString("0.0") + " " +
                    jointAccelerations[2].ToString("0.0") + " " +
                    jointAccelerations[3].ToString("0.0") + " " +
                    jointAccelerations[4].ToString("0.0") + " " +
                    jointAccelerations[5].ToString("0.0") + " " +
                    jointAccelerations[6].ToString("0.0") + " " +
                    jointAccelerations[7].ToString("0.0") + " ";

            // The current culture picks the decimal mark first, so 1.5 ends up as "1,50" whether
            // or not that culture already uses a comma.
            string str = str_t + str_j + str_v + str_a;
            // Replace decimal dot with comma
            str = str.Replace('.', ',');
            return str;
        }
    }
}
