using Intel.RealSense;
using System;
using System.Threading;
using System.Windows.Media.Imaging;


namespace DravaLix.Pkg3DObjRec
{
    /// <summary>
    /// This class represent an abstract instance of a 3D camera
    /// </summary>
    public abstract class Camera3D
    {
        /// <summary>
        /// One logger is shared by all camera types.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public const double grad2rad = System.Math.PI / 180;
        public const double rad2grad = 180 / System.Math.PI;

        public bool flagRunning = false;

        /// <summary>
        /// gets filled by sub-class
        /// x, y and z in mm in sensor coord sys.
        /// </summary>
        public DataTypes.Vector3[,] points;


        /// <summary>
        /// Contains the current frame and is updated every tick
        /// </summary>
        public Frame3D m_Frame3D;
                 

        /// <summary>
        /// Bitmap source to be displayed on gui
        /// </summary>
        public BitmapSource bmpSource;

        /// <summary>
        /// Contains last error, accessed by GetStatus()
        /// </summary>
        public string lastError = "na";

        /// <summary>
        /// Fixed point cloud format
        /// </summary>
        public int width = 640;
        public int height = 480;

        public DataTypes.RobotState rs = new DataTypes.RobotState();
        public DataTypes.Matrix44 positionSensor = new DataTypes.Matrix44();

        /// <summary>
        /// constructor
        /// </summary>
        public Camera3D()
        {
        }

        /// <summary>
        /// construct factory method
        /// </summary>
        public static Camera3D ParseType(string text)
        {
            // The match ignores case. Any other name throws, so a wrong configuration text stops
            // setup instead of returning null.
            if (text.ToLower() == "realsensed415")
            {
                return new Camera3DRealSenseD415();
            }
            else
                throw new System.Exception("3DCamera: specified type \"" + text + "\" not known!");
        }

        /// <summary>
        /// initialize communication - to be overwritten
        /// </summary>
        public virtual void Connect()
        {
            // generates data points in this.points from sensor implementation
        }

        /// <summary>
        /// end communication!
        /// </summary>
        public virtual void Shutdown()
        {
        }

        /// <summary>
        /// checks camera status and returns human readable string
        /// </summary>
        public virtual string GetStatus()
        {
            return "";
        }

        /// <summary>
        /// passes the current robot pose, so that it can used for mapping scanner space into world space
        /// </summary>
        public void SetRobotPose(DataTypes.RobotState robotState)
        {
            // A copy is stored, so later changes to the caller's object do not move the camera
            // mapping.
            this.rs = new DataTypes.RobotState(robotState);
        }

        /// <summary>
        /// returns bitmap of current image in points
        /// </summary>
        public virtual BitmapSource GetBMP()
        {
            return bmpSource;
        }


        /// <summary>
        /// updates 3d graphic, needs to be overwritten
        /// </summary>
        public virtual void Update3DGraphics(DataTypes.RobotState position, DataTypes.Vector3 offsetTrans, DataTypes.Vector3 offsetOri)
        {
        }
    }
    
    /// <summary>
    /// This class represents an Intel RealSenes D415
    /// </summary>
    public class Camera3DRealSenseD415 : Camera3D
    {
        /// <summary>
        /// Thread that waits for camera frames
        /// </summary>
        Thread cameraThread;

        bool flagStopThread = false;

        Pipeline realSensePipe;
        DepthFrame depth;

        Points rsPoints;
        PointCloud rsPointCloud = new PointCloud();


        /// <summary>
        /// constructor
        /// </summary>
        public Camera3DRealSenseD415()
        {
            this.m_Frame3D = new Frame3D();
        }

        /// <summary>
        /// inti cam thread
        /// </summary>
        public override void Connect()
        {
            // setup timer thread
            flagStopThread = false;
            cameraThread = new Thread(RSReadThread);
            // All connecting and reading happen on this thread, so Connect returns at once.
            // Success shows up only through flagRunning and GetStatus.
            cameraThread.Start();
        }

        public override void Shutdown()
        {
            // The loop checks this flag only between frames. The 200 ms wait is shorter than the
            // 500 ms sleep or a 5 s wait for frames, so Stop can run while a read is still in
            // progress.
            flagStopThread = true;
            Thread.Sleep(200);
            realSensePipe?.Stop();
        }

        public override string GetStatus()
        {
            string s = "";
            if (flagRunning)
            {
                s += "D415 Connected and runninng...";
            }
            else
            {
                s += "D415 not connected or error...";
                s += Environment.NewLine;
                s += this.lastError;
            }

            return s;
        }

        /// <summary>
        /// timer tick routine
        /// </summary>
        private void RSReadThread()
        {
            // connect RealSense
            try
            {                
                Intel.RealSense.Config cfg = new Config();
                cfg.EnableStream(Stream.Depth, 640, 480);
                cfg.EnableStream(Stream.Color, Format.Rgb8);
                realSensePipe = new Pipeline();
                realSensePipe.Start(cfg);
                                
                log.DebugFormat("RealSense device connected!");                                
                // This is cleared in Connect, so a Shutdown called during connection setup
                // stops the pipeline here.
                if (flagStopThread)
                {
                    realSensePipe.Stop();
                    return;
                }
            }
            catch (Exception e)
            {
                flagStopThread = true;
                // A pipeline that did not start must not be stopped by Shutdown.
                realSensePipe = null;

                log.DebugFormat("");
                log.DebugFormat("REALSENSE ERROR: could not connect! {0}", e.Message);
                this.lastError = e.Message;
                log.DebugFormat("");

                // This message box is shown from the worker thread, not the UI thread.
                System.Windows.MessageBox.Show("REALSENSE ERROR: could not connect!" + Environment.NewLine + e.Message, "Connection Error");
                return;
            }


            Thread.Sleep(500);

            // enter thread loop
            while (!flagStopThread)
            {                
                // This is set on every loop pass and is never reset when the loop ends, so
                // GetStatus can keep reporting running after Shutdown.
                flagRunning = true;

                // read a single depth frame                
                try
                {
                    // This waits up to 5000 ms. A timeout throws, the empty catch swallows it, and
                    // the loop simply tries again.
                    FrameSet f = realSensePipe.WaitForFrames(5000);
                    depth = f.DepthFrame;
                    
                    ushort[] srcData = new ushort[depth.Width * depth.Height];
                    depth.CopyTo(srcData);

                    // The conversion to metres-based vertices is left to the SDK. The copied
                    // srcData is not used after this.
                    rsPoints = rsPointCloud.Calculate(depth);
                    
                    // MUCH FASTER!
                    Intel.RealSense.Math.Vertex[] xyz = new Intel.RealSense.Math.Vertex[rsPoints.Count];                    
                    rsPoints.CopyVertices(xyz);                        
                    rsPoints.Dispose();
                    depth.Dispose();
                    f.Dispose();


                    // ignore this frame at the moment, still busy!!                    
                    if (m_Frame3D.flagFileActivity)
                        continue;
                                           
                    for (int j = 0; j < height; j++)
                    {
                        for (int i = 0; i < width; i++)
                        {
                            // The fixed 640 row stride assumes the depth stream really is 640x480,
                            // as configured above.
                            int index = j * 640 + i;

                            // This converts metres to mm and swaps axes. Sensor y becomes x,
                            // negative sensor x becomes y, and z stays as z. For example, a vertex
                            // (0.1, 0.2, 0.5) becomes (200, -100, 500).
                            m_Frame3D.SetPointAt(i, j,
                                   1000 * xyz[index].y ,                                   
                                   1000 * -xyz[index].x ,  
                                   1000 * xyz[index].z );
                        }
                    }

                    
                }
                catch (Exception)
                {
                }

                // wait before reading the next frame
                Thread.Sleep(500);                
            }
        }

    }
}    
