/*
 * Holds acceleration limits for nine joints and scales them by a program percentage. RequestAcc
 * returns each joint limit times maxAccProg/100, so 200 at 50 percent gives 100; the requested
 * value does not enter the result.
 */
namespace Programs
{
    public class AccHandler
    {
        public float currAcc;
        public float maxAccProg;
        public float maxInc;
        public float[] maxAccJoint = new float[9];
        public AccHandler(float max, float inc)
        {
            maxAccProg = 100f;
            for (int i = 0; i < 9; i++) maxAccJoint[i] = max;
            maxInc = inc;
            currAcc = 0f;
        }
        public float[] RequestAcc(float req)
        {
            float[] acc = new float[9];
            for (int i = 0; i < 9; i++)
            {
                acc[i] = maxAccJoint[i] * (maxAccProg / 100f);
            }
            return acc;
        }
        public void ResetAcc()
        {
            currAcc = 0f;
        }
    }
}
