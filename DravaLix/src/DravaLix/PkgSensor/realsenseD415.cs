/*
 * Turns depth frames from a RealSense camera into 3D points in the robot's base frame and looks
 * for an object inside a fixed box. Connect starts a background thread that, about every 500 ms,
 * reads a depth frame and computes the camera pose from the robot joint angles that
 * Update3DGraphics last stored. It then turns each pixel into a point in the shared points grid
 * and averages the points inside the box into a target, which it also writes to the Blackboard.
 * GetBMP renders the latest depth frame as a grayscale image, and Update3DGraphics draws the point
 * cloud and target with OpenGL. The reader thread and the callers share depth and rs under
 * m_Mutex.
 */
using System;
using System.Threading;
using DravaLix;
using DataTypes;
using Intel.RealSense;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace DravaLix.PkgSensor{
    public class realsenseD415{

        private static readonly log4net.ILog log =
                log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public realsenseD415(){
            // The name is a fresh GUID, so no other instance or process opens this same mutex; it
            // only orders this object's reader thread against its callers.
            m_Mutex = new Mutex(false, System.Guid.NewGuid().ToString()); 
            width = 640;
            height = 480;
            // The field-of-view values are radians, because the reader thread divides them over
            // the 640 columns and 480 rows to get a per-pixel ray angle.
            fovHorizontal = 0.8726646259971648;
            fovVertical = 0.6981317007977318;
            rs = new RobotState();
            positionSensor = new Matrix44();
            tableHeight = 180; // in mm
            // Together with areaMin this bounds the box that CheckIfRelevant tests, e.g. x between
            // 300 and 700, y between -500 and 500, z between 280 and 320.
            areaMax = new Vector3(700,500,320);
            areaMin = new Vector3(300,-500,280);
            detectionResult = new Vector3();


            // create bitmap
            var format = PixelFormats.Bgr24;
            int pWidth = this.width;
            int pHeight = this.height; 
            // Bytes per row, rounded up to whole bytes: Bgr24 is 24 bits, so (640*24+7)/8 = 1920,
            // and the buffer holds 1920*480 bytes.
            int rawStride = (pWidth * format.BitsPerPixel + 7) / 8;
            rawImage = new byte[rawStride * pHeight];
            // The buffer is all zeros, so GetBMP returns a black image until the first depth frame
            // arrives.
            bmpSource = BitmapSource.Create(pWidth, pHeight, 96, 96, format, null, rawImage, rawStride);
            points = new Vector3[pHeight, pWidth];
            // Every cell is filled up front so ComputeTarget and Update3DGraphics can read the
            // grid before any frame has been converted.
            for (int i = 0; i < pHeight; i++){
                for (int j = 0; j < pWidth; j++){
                    points[i, j] = new Vector3();
                }
            }

        }

        /// <summary>
        /// Clears the stop flag before starting the thread; the reader thread sets up the pipeline
        /// itself, so Connect returns before the camera is open.
        /// </summary>
        public void Connect(){
            flagStopThread = false;
            cameraThread = new Thread(RSReadThread);
            cameraThread.Start();           
        }

        /// <summary>
        /// The 200 ms pause gives the reader thread time to see the flag and leave its loop. The
        /// pipeline is stopped only if the thread reached flagRunning = true.
        /// </summary>
        public void Shutdown(){
            flagStopThread = true;
            Thread.Sleep(200);           
            if (flagRunning){
                realSensePipe.Stop();
                flagRunning = false;
            }
        }

        public BitmapSource GetBMP(){
            // No frame has arrived yet, so the black bitmap from the constructor is returned.
            if (depth == null){
                return bmpSource;
            }                    
            var format = PixelFormats.Bgr24;
            int pWidth = this.width;
            int pHeight = this.height; 
            int rawStride = (pWidth * format.BitsPerPixel + 7) / 8;
            rawImage = new byte[rawStride * pHeight];
            // The reader thread disposes the previous frame while holding this mutex, so the copy
            // is made under the lock before the frame can be freed.
            m_Mutex.WaitOne();
            UInt16[] depthValues = new UInt16[depth.Width * depth.Height];
            depth.CopyTo(depthValues);
            m_Mutex.ReleaseMutex();
            for (int y = 0; y < 480; y++){
                for (int x = 0; x < 640; x++){
                    int  depthValue = depthValues[y * 640 + x];
                    // Raw depth units are divided by 5 and clamped to a byte, e.g. 1000 becomes
                    // 200, and 1500 gives 300, which is clamped to 255 (white). The same value
                    // goes into B, G and R, so the image is gray.
                    depthValue /= 5;
                    if (depthValue > 255){depthValue = 255;}
                    rawImage[y * rawStride + 3 * x] = (byte)depthValue;
                    rawImage[y * rawStride + 3 * x + 1] = (byte)depthValue;
                    rawImage[y * rawStride + 3 * x + 2] = (byte)depthValue;
                }
            }
            bmpSource = BitmapSource.Create(pWidth, pHeight, 96, 96, format, null, rawImage, rawStride);
            return bmpSource;
        }

        //############## priv    


        private void RSReadThread(){
            try{
                // Depth runs at 640x480 to match the fixed loop bounds and the points grid; the
                // color stream is enabled but its frames are never read here.
                Config cfg = new Config();
                cfg.EnableStream(Stream.Depth, 640, 480, Format.Any);
                cfg.EnableStream(Stream.Color, Format.Rgb8);
                realSensePipe = new Pipeline();
                realSensePipe.Start(cfg);                

                log.DebugFormat("RealSense device connected!");
                flagRunning = true;
                // The flag is cleared in Connect, so a Shutdown called during connection setup
                // stops the pipeline here; on failure the flag stays true and the thread ends.
                if (flagStopThread){
                    Shutdown();
                }
            }catch(Exception e){
                // Setting the stop flag here keeps the loop below from running when no pipeline
                // started.
                flagStopThread = true;
                log.DebugFormat("");
                log.DebugFormat("REALSENSE ERROR: could not connect! {0}",e.Message);
                log.DebugFormat("");
            }
            // Runs on both the success and the failure path, before the first frame is requested.
            Thread.Sleep(500);
            while (!flagStopThread){
                try{
                    // Waits up to 5000 ms for a frame set; a timeout or any other exception in
                    // this block skips the rest of this cycle's conversion.
                    FrameSet frameset = realSensePipe.WaitForFrames(5000);
                    // The old frame is kept so it can be disposed under the mutex, after the new
                    // one is published in depth for GetBMP.
                    DepthFrame previousDepth = depth;
                    depth = frameset.DepthFrame;                                        
                    ushort[] depthValues = new UInt16[depth.Width * depth.Height];
                    depth.CopyTo(depthValues);
                    frameset.Dispose();
                    m_Mutex.WaitOne();
                    if (previousDepth != null){
                        previousDepth.Dispose();
                    }
                    // The camera pose is computed from rs.axis while the lock is held, because
                    // Update3DGraphics replaces rs under the same mutex.
                    ForwardKinRobotArm(rs.axis, ref positionSensor);
                    m_Mutex.ReleaseMutex();
                    
                    // Each pixel step turns the ray by fov/640 horizontally and fov/480
                    // vertically, starting at minus half the field so the middle pixel looks
                    // straight along the sensor's z axis.
                    double horAngleIncr = fovHorizontal / width;
                    double verAngleIncr = fovVertical / height;
                    double vertAngle = -fovVertical / 2.0;
                    for (int y = 0; y < 480; y++){
                        double hAngle = -fovHorizontal / 2.0;
                        for (int x = 0; x < 640; x++){
                            ushort depthValue = depthValues[y * 640 + x];                            
                            // A ray of length depthValue along z is rotated into the pixel's
                            // direction and then moved into the robot frame by the sensor pose.
                            Vector3 point = new Vector3(0,0,depthValue);
                            point.RotateABCRad(0,vertAngle,hAngle);
                            points[y,x] = positionSensor * point;
                            hAngle += horAngleIncr;
                        }
                        vertAngle += verAngleIncr;
                    }
                }catch(Exception){
                }
                // This also runs after a failed frame, so it then works on the points left from
                // earlier cycles.
                flagTargetFound = ComputeTarget(ref detectionResult);
                Thread.Sleep(500);
            }
            
        }

        /// <summary>
        /// Averages every grid point that lies inside the box. If any point qualifies, the mean is
        /// stored in target and on the Blackboard with model class 1. If none do, target keeps its
        /// old value and only the class is set to -1. With n up to 640*480 points, the sum is
        /// divided once at the end.
        /// </summary>
        private bool ComputeTarget(ref Vector3 target){
            bool flagTargetFound = false;
            Vector3 sum = new Vector3();
            int n = 0;
            for (int y = 0; y < 480; y++){
                for (int x = 0; x < 640; x++){
                    if (CheckIfRelevant(points[y,x])){
                        sum += points[y,x];
                        n++;
                    }
                }
            }
            if (n > 0){
                flagTargetFound = true;
                target = new Vector3(sum / n);
                // register in blackboard
                Blackboard.Instance.sensorRealsensePosition = new Vector3(target);
                Blackboard.Instance.sensorRealsenseModelClass = 1;
            }else{
                Blackboard.Instance.sensorRealsenseModelClass = -1;
            }
            return flagTargetFound; 
        }

        /// <summary>
        /// Builds the sensor pose as a chain of joint transforms with angles in degrees. Joint 0
        /// turns about Z and joints 1 and 2 about Y, each followed by a shift along z of 9.5, 145
        /// and 350. A fixed offset of (-70, 0, 100) ends the chain. The result is m4*m3*(m2*m1), so
        /// changing the multiplication order changes the pose. joints must hold at least three
        /// values.
        /// </summary>
        private void ForwardKinRobotArm(double[] joints, ref Matrix44 res){
            Matrix44 m1 = new Matrix44();
            Matrix44 m2 = new Matrix44();
            Matrix44 m3 = new Matrix44();
            Matrix44 m4 = new Matrix44();
            float x1 = 9.5f;  // from base frame to axis 5 (x-cordinate)
            float x2 = 145;    // distance axis 1 to axis 2
            float x3 = 350;    // distance axis 2 to axis 3
            float x4 = 100;   // distance axis 3 to 4
            float z4 = 70;    // distance axis 3 to 4
            // joint 0 (rotation around z-axis)
            m1.SetRotationDeg(Axis.Z, joints[0]);
            m1.SetTranslation(0,0,x1);
            // The homogeneous corner is set to 1 so the translation takes effect when the matrices
            // are multiplied.
            m1[3,3] = 1;     
       
            m2.SetRotationDeg(Axis.Y, joints[1]);
            m2.SetTranslation(0, 0, x2);            
            m2[3,3] = 1;
       
            m3.SetRotationDeg(Axis.Y, joints[2]);
            m3.SetTranslation(0, 0, x3);            
            m3[3,3] = 1;
            // last (4th) axis
            m4.SetTranslation(-z4, 0, x4);            
            m4[3,3] = 1;
            // assemble            
            res = (m4 * m3 * (m2 * m1));
        }
   
        /// <summary>
        /// Stores a copy of the given robot state for the next reader-thread cycle, then draws the
        /// current point cloud and any target shifted by offsetTrans. Call it from the thread that
        /// owns the OpenGL context.
        /// </summary>
        public void Update3DGraphics(RobotState position, Vector3 offsetTrans, Vector3 offsetOri){           
            m_Mutex.WaitOne();
            rs = new RobotState(position);
            m_Mutex.ReleaseMutex();
            Vector3 posTrans = new Vector3(position.mat[0,3],position.mat[1,3],position.mat[2,3]);
            posTrans.x = posTrans.x + offsetTrans.x;
            posTrans.y = posTrans.y + offsetTrans.y;
            posTrans.z = posTrans.z + offsetTrans.z;
            OpenTK.Graphics.OpenGL.GL.Disable(OpenTK.Graphics.OpenGL.EnableCap.Lighting);
            Vector3 tableCenter = new Vector3(600,0,tableHeight);
            OpenTK.Graphics.OpenGL.GL.Color3(System.Drawing.Color.LightGray);
            
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            // The offset is passed with z as the second coordinate and minus y as the third, the
            // same axis order used for the drawn vertices.
            OpenTK.Graphics.OpenGL.GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            OpenTK.Graphics.OpenGL.GL.PointSize(2);
            OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Points);            

            // Only every fifth row and column is drawn, so 96*128 = 12288 points instead of
            // 307200.
            for (int y = 0; y < 480; y+= 5){
                for (int x = 0; x < 640; x+= 5){    
                    Vector3 tp = new Vector3(points[y,x]);
                    Vector3 tpGL = Vector3.ToOpenGL(tp);                    
                    // Points inside the detection box are drawn red, all others blue, with the
                    // same test ComputeTarget uses.
                    if (CheckIfRelevant(tp)){
                        OpenTK.Graphics.OpenGL.GL.Color3(System.Drawing.Color.Red);
                    }else{
                        OpenTK.Graphics.OpenGL.GL.Color3(System.Drawing.Color.Blue);

                    }
                    OpenTK.Graphics.OpenGL.GL.Vertex3(tpGL.x,tpGL.y,tpGL.z);
                }                   
            }
            OpenTK.Graphics.OpenGL.GL.End();
            // target
            if (flagTargetFound){
                // The averaged target is drawn as one large yellow point on top of the cloud.
                OpenTK.Graphics.OpenGL.GL.PointSize(20);
                OpenTK.Graphics.OpenGL.GL.Color3(System.Drawing.Color.Yellow);
                OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Points);
                Vector3 tp = Vector3.ToOpenGL(detectionResult);
                OpenTK.Graphics.OpenGL.GL.Vertex3(tp.x,tp.y,tp.z);
                OpenTK.Graphics.OpenGL.GL.End();
            }
            
            OpenTK.Graphics.OpenGL.GL.PopMatrix();
        }
   
        /// <summary>
        /// Bounds are strict, so a point lying exactly on a face of the box, such as z = 320, is
        /// not counted.
        /// </summary>
        bool CheckIfRelevant(Vector3 p){
            bool res = false;
            if (((areaMin.x < p.x) && (areaMax.x > p.x)) &&
                ((areaMin.y < p.y) && (areaMax.y > p.y)) &&
                ((areaMin.z < p.z) && (areaMax.z > p.z))){
                    res = true;
                }
            return res;
        }

        /// <summary>
        /// Draws a horizontal rectangle centered on pos in the OpenGL y = 0 plane: first filled in
        /// the current color, then outlined in dark gray. The matrix push and pop keep the
        /// translation from leaking to later drawing.
        /// </summary>
        void Table(Vector3 pos, float width, float length){            
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            Vector3 tp = Vector3.ToOpenGL(pos);
            OpenTK.Graphics.OpenGL.GL.Translate(tp.x,tp.y,tp.z);
            OpenTK.Graphics.OpenGL.GL.LineWidth(3);
            OpenTK.Graphics.OpenGL.GL.PolygonMode(OpenTK.Graphics.OpenGL.MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Fill);
            OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Quads);
            OpenTK.Graphics.OpenGL.GL.Vertex3(length/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-length/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-length/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(length/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.End();
            OpenTK.Graphics.OpenGL.GL.PolygonMode(OpenTK.Graphics.OpenGL.MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Line);
            OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Quads);
            // The outline color is set only after the fill, so the filled quad uses whatever color
            // was current on entry.
            OpenTK.Graphics.OpenGL.GL.Color3(0.1f,0.1f,0.1f);
            OpenTK.Graphics.OpenGL.GL.Vertex3(length/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-length/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-length/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(length/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.End();
            OpenTK.Graphics.OpenGL.GL.PopMatrix();
        }

        /// <summary>
        /// Draws six quads for a box with a square width-by-width base at y = 0 and its top at y =
        /// height, centered on the current origin.
        /// </summary>
        void Cube(float width, float height){
            OpenTK.Graphics.OpenGL.GL.LineWidth(3);
            OpenTK.Graphics.OpenGL.GL.PolygonMode(OpenTK.Graphics.OpenGL.MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Fill);
            OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Quads);
            // top side
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,height,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,height,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,height,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,height,width/2.0);
            // front
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,height,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,height,-width/2.0);
            // right
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,height,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,height,width/2.0);
            // bottom side
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,0,-width/2.0);
            // left
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,height,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,0,width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,height,width/2.0);        
            // back
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,height,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(width/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,0,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.Vertex3(-width/2.0,height,-width/2.0);
            OpenTK.Graphics.OpenGL.GL.End();
        }
    
        //#########################
        // members
    

        private const double grad2rad = Math.PI / 180.0;
        private const double rad2grad = 180.0/Math.PI;
        private Thread cameraThread;
        private Mutex m_Mutex;
        private bool flagStopThread;
        private bool flagRunning;
        // camera stuff
        private Pipeline realSensePipe;
        /// <summary>
        /// Holds the latest depth frame: it is replaced by the reader thread and read by GetBMP.
        /// </summary>
        private DepthFrame depth;
        private int width;
        private int height;
        private double fovHorizontal;
        private double fovVertical;
        /// <summary>
        /// Indexed [row, column] to match the 480x640 depth image; each entry is in robot base
        /// coordinates.
        /// </summary>
        private Vector3[,] points;
        private byte[] rawImage;
        private BitmapSource bmpSource;
        /// <summary>
        /// The only source of joint angles for ForwardKinRobotArm; it is written by
        /// Update3DGraphics under m_Mutex.
        /// </summary>
        private RobotState rs;
        private Matrix44 positionSensor;
        private float tableHeight;
        private Vector3 areaMax;
        private Vector3 areaMin;
        /// <summary>
        /// Set after each ComputeTarget call and read by Update3DGraphics to decide whether to draw
        /// detectionResult.
        /// </summary>
        private bool flagTargetFound;
        private Vector3 detectionResult;
    }
}
