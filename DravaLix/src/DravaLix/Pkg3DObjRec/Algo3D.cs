/*
 * Base for 3D evaluation algorithms: a caller hands in a point-cloud frame and the robot's joint
 * state, the first three joint angles are turned into a sensor pose by a fixed kinematic chain,
 * and subclasses override the virtual hooks to evaluate data, report targets and draw results. The
 * defaults do nothing, return 0.0 or return the stored bitmap.
 */
using System.Windows.Media.Imaging;
using DataTypes;
using System.Reflection;
using log4net;
using System.Windows.Controls;

namespace DravaLix.Pkg3DObjRec
{ 

    public abstract class Algo3D
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// E.g. 90 * grad2rad ≈ 1.5708 rad; rad2grad ≈ 57.2958 is its inverse.
        /// </summary>
        public const double grad2rad = System.Math.PI/180.0;
        public const double rad2grad = 1.0/grad2rad;

        public BitmapSource bmpSource;

        public int width = 640, height = 480;


        public Frame3D m_Frame3D = new Frame3D();
        public VizOptions m_VizOption;



        public RobotState currRobotState = new RobotState();
        public Matrix44 positionSensor = new Matrix44();


        public Algo3D()
        {}


        public void SetPointCloud( Frame3D f)
        {
            m_Frame3D = f;
        }

        /// <summary>
        /// positionSensor follows the robot only after this call; before it, it is a
        /// default-constructed matrix.
        /// </summary>
        public void SetRobotPose(RobotState rs)
        {
            currRobotState = new RobotState(rs);

            ForwardKinRobotArm(currRobotState.axis, ref positionSensor);
        }
        
        /// <summary>
        /// Rotates about Z by joints[0], then about Y by joints[1] and joints[2], in degrees, each
        /// with a fixed Z shift, and ends with a fixed X and Z shift; only the first three joints
        /// are read.
        /// </summary>
        private void ForwardKinRobotArm(double[] joints, ref Matrix44 res)
        {
            float a = 9.5f;
            float b = 145f;
            float c = 350f;
            float d = 100f;
            float e = 70f;

            
            Matrix44 k1 = new Matrix44();
            Matrix44 k2 = new Matrix44();
            Matrix44 k3 = new Matrix44();
            Matrix44 k4 = new Matrix44();

            k1.SetRotationDeg(Axis.Z, joints[0]);
            k1.SetTranslation(0, 0, a);
            k1[3, 3] = 1;

            k2.SetRotationDeg(Axis.Y, joints[1]);
            k2.SetTranslation(0, 0, b);
            k2[3, 3] = 1;

            
            k3.SetRotationDeg(Axis.Y, joints[2]);
            k3.SetTranslation(0, 0, c);
            k3[3, 3] = 1;

            k4.SetTranslation(-e, 0, d);
            k4[3, 3] = 1;

            res = k4 *( k3 * (k2*k1));
        }

        public virtual double Evaluate3DData()
        {
            return 0.0;
        }

     
        public virtual void GetTargetPositions(ref int cnt, int[] types, Matrix44[] positions)
        {
            
        }

        public virtual void Update3DGraphics(Vector3 offsetTrans, Vector3 offsetOri)
        {
        }

        public virtual void AddToCanvas(Canvas c)
        {
        }

        public virtual void UpdateBitmap()
        {
        }

        public virtual BitmapSource GetBMP()
        {
            return bmpSource;
        }

    }
}
