using OpenTK.Graphics.OpenGL;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace DravaLix.Pkg3DObjRec
{
    /// <summary>
    /// This member detects beer melters on the laboratory table
    /// </summary>
    public class Algo3DBeer: Algo3D
    {
        private bool flagTargetFound = false;

        public float distZMin = 490.0f;
        public float distZMax = 620.0f;

        /// <summary>
        /// Only pixel values between this max and min are taken into account for 
        /// further processing. (use 3DCamView to get these values)
        /// </summary>
        private readonly DataTypes.Vector3 areaMax = new DataTypes.Vector3(600.0f, 150.0f, 360.0f); // offset is considered in calc()
        private readonly DataTypes.Vector3 areaMin = new DataTypes.Vector3(200.0f, -150.0f, 300.0f);
        private DataTypes.Vector3 detectionResult = new DataTypes.Vector3();        

        /// <summary>
        /// constructor
        /// </summary>
        public Algo3DBeer()
        {
        }


        /// <summary>
        /// core method: calcuates on the point cloud and determines the location of the target, if found
        /// </summary>
        public override double Evaluate3DData()
        {
            DateTime startTime = DateTime.Now;

            
            DataTypes.Vector3 sum = new DataTypes.Vector3();  // keep track of all pixels which are relevant
            int cnt = 0;

            // check all pixels in point cloud
            for (int j = 0; j < Frame3D.framePointsHeight; j++)
            {
                for (int i = 0; i < Frame3D.framePointsWidth; i++)
                {
                    DataTypes.Vector3 p = new DataTypes.Vector3(m_Frame3D.GetPointAt(i, j));
                    // The test box is given in the frame reached through positionSensor, so the
                    // test has to run on the transformed point. Changing the camera pose therefore
                    // moves what counts as relevant.
                    p = positionSensor * p; // offsets for camera position
                    
                    // if point is inside range, then accumulate
                    if (CheckIfRelevant(p))
                    {
                        sum += p;
                        cnt++;
                    }
                }
            }

            // found enough relevant pixels
            if (cnt > 0)
            {
                // Mean of all points that fell inside the box, in the same frame as the box.
                // Example: two points at (300,0,320) and (400,10,340) give (350,5,330). cnt > 0
                // was checked above, so the division never divides by zero.
                detectionResult = new DataTypes.Vector3(sum / (float)cnt);
                flagTargetFound = true;
            }
            else
                flagTargetFound = false;
            

            // The bitmap is rebuilt on every evaluation, whether or not a target was found.
            GenerateBitmap();

            // return calc time
            TimeSpan diff = DateTime.Now - startTime;
            double ms = diff.TotalMilliseconds;
            log.DebugFormat("EvaluateAlgoBeer in {0} ms", ms.ToString("0.0"));

            return ms;
        }

        /// <summary>
        /// checks if this particular pixel is relevant for processing (based on xyz in KS0)
        /// </summary>
        private bool CheckIfRelevant(DataTypes.Vector3 p)
        {
            bool flag = false;

            // All six bounds are strict, so a point lying exactly on a face of the box is not
            // counted. Min must stay below max on every axis, or no point can pass and the target
            // is never found.
            if ( areaMin.x < p.x && areaMax.x > p.x && areaMin.y < p.y && areaMax.y > p.y &&
                areaMin.z < p.z && areaMax.z > p.z)
            {
                flag = true;
            }

            return flag;
        }

        /// <summary>
        /// returns target positions [array] in a list of matrixes (always 1 one this algo)
        /// </summary>
        public override void GetTargetPositions(ref int cnt, int[] types, DataTypes.Matrix44[] positions)
        {
            // check if we have found something at all
            if (!flagTargetFound)
            {
                cnt = 0;
                return;
            }

            // return number of targets!
            cnt = 1;
            // The caller's arrays are filled in place; they hold at least one element.
            types[0] = 1;

            // copy in points
            positions[0] = new DataTypes.Matrix44();     // result in robot KS
            // Only column 3, the translation, is set. The rest of the matrix is whatever a new
            // Matrix44 holds by default.
            positions[0].SetColumnVector(3, detectionResult);
        }

        /// <summary>
        /// 3D visuaization - called by PanelCamBase::Update3DPanel at every tick
        /// </summary>
        public override void Update3DGraphics(DataTypes.Vector3 offsetTrans, DataTypes.Vector3 offsetOri)
        {
            DateTime startTime = DateTime.Now;

            GL.Disable(EnableCap.Lighting);
            // Every PushMatrix must be matched by the PopMatrix at the end, or the model-view
            // stack will grow on each tick.
            GL.PushMatrix();
            // requested offset
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);

            // Create cubes
            GL.PointSize(2.0f);
            GL.Begin(PrimitiveType.Points);

            // Only every fifth pixel in each direction is drawn, about 128x96 points from a
            // 640x480 frame, to keep the per-tick drawing cheap.
            for (int j = 0; j < Frame3D.framePointsHeight; j += 5)
            {
                for (int i = 0; i < Frame3D.framePointsWidth; i += 5)
                {
                    DataTypes.Vector3 vec = new DataTypes.Vector3(m_Frame3D.GetPointAt(i, j));
                    vec = positionSensor * vec; // visualize this in KS0, taking into account camera position

                    // transform into openGL
                    DataTypes.Vector3 tmp = DataTypes.Vector3.ToOpenGL(vec);

                    // pixels of relevance shown in red, otherwise blue
                    if (CheckIfRelevant(vec))
                        GL.Color3(System.Drawing.Color.Red);
                    else
                        GL.Color3(System.Drawing.Color.Blue);

                    // create cube at position
                    GL.Vertex3(tmp.x, tmp.y, tmp.z);
                }
            }

            GL.End();

            // found target result
            if (flagTargetFound)
            {
                // The result is drawn as one large yellow point after the cloud, so it stays
                // visible over the blue and red points.
                GL.PointSize(20.0f);
                GL.Color3(System.Drawing.Color.Yellow);
                GL.Begin(PrimitiveType.Points);

                DataTypes.Vector3 tmp = DataTypes.Vector3.ToOpenGL(detectionResult);
                
                // create cube at position
                GL.Vertex3(tmp.x, tmp.y, tmp.z);
                
                GL.End();
            }
            GL.PopMatrix();

            // log debug information
            TimeSpan diff = DateTime.Now - startTime;
            log.DebugFormat("Cubes: {0} ms", diff.TotalMilliseconds);
        }

        /// <summary>
        /// generate bitmap to visualize 3D points in RGB image
        /// </summary>
        public void GenerateBitmap()
        {
            System.Windows.Media.PixelFormat pf = PixelFormats.Bgr24;
            int width = 640;
            int height = 480;
            // Bgr24 uses 24 bits per pixel, so a row is 640*24/8 = 1920 bytes. The buffer size and
            // the loop bounds below assume the frame is no larger than 640x480.
            int rawStride = (width * pf.BitsPerPixel + 7) / 8;
            byte[] rawImage = new byte[rawStride * height];

            for (int j = 0; j < Frame3D.framePointsHeight; j++)
            {
                for (int i = 0; i < Frame3D.framePointsWidth; i++)
                {
                    // The raw camera z is used here, not the positionSensor-transformed point, so
                    // the colour range follows sensor depth.
                    float val = m_Frame3D.GetPointAt(i, j).z;                     
                    
                    // Depth maps linearly onto a hue from 0 to 170 and is then clamped and
                    // inverted. With distZMin 490 and distZMax 620, z = 555 gives 170*65/130 = 85,
                    // so hue 85. Near points get 170 and far points get 0. distZMax must differ
                    // from distZMin, or this divides by zero.
                    val = 170.0f * (val - distZMin) / (distZMax - distZMin);
                    if (val > 170.0f)
                        val = 170.0f;
                    if (val < 0.0f)
                        val = 0.0f;
                    val = 170.0f - val;

                    byte[] rgb = new byte[3];                    
                    // A new 3-byte array is made for each pixel, because HsvToRgb writes its
                    // result into it.
                    DataTypes.ColorHelper.HsvToRgb((byte)(val), 255, 255, rgb);                    
                    rawImage[j * rawStride + 3 * i] = rgb[0];
                    rawImage[j * rawStride + 3 * i + 1] = rgb[1];
                    rawImage[j * rawStride + 3 * i + 2] = rgb[2];
                }
            }

            // copy this into display bitmap
            bmpSource = BitmapSource.Create(width, height, 96, 96, pf,
                                           null, rawImage, rawStride);
        }                                       
    }

    /// <summary>
    /// This member detects planes within point cloud
    /// </summary>
    public class Algo3DPlanes : Algo3D
    {
        private bool flagTargetFound = false;

        public float distZMin = 450.0f;
        public float distZMax = 620.0f;

        /// <summary>
        /// Only pixel values between this max and min are taken into account for 
        /// further processing. (use 3DCamView to get these values)
        /// </summary>
        private DataTypes.Vector3 areaMax = new DataTypes.Vector3(600.0f, 150.0f, 360.0f); // offset is considered in calc()
        private DataTypes.Vector3 areaMin = new DataTypes.Vector3(200.0f, -150.0f, 300.0f);

        private DataTypes.Vector3 detectionResult = new DataTypes.Vector3();


        /// <summary>
        /// constructor
        /// </summary>
        public Algo3DPlanes()
        {
            // This class starts in normals mode, so GenerateBitmap colours pixels by surface tilt
            // rather than by depth.
            m_VizOption = VizOptions.normals;
        }


        /// <summary>
        /// core method: calcuates on the point cloud and determines the location of the target, if found
        /// </summary>
        public override double Evaluate3DData()
        {
            DateTime startTime = DateTime.Now;

            // fill in holes
            m_Frame3D.ScanForDefectivePoints();

            // filter only existing points
            m_Frame3D.FilterBoxBlur5x5();

            // calc normals 
            m_Frame3D.ComputeNormals();

            // calc BB
            m_Frame3D.ComputeBBox();

            // create the viz
            GenerateBitmap();

            // return calc time
            TimeSpan diff = DateTime.Now - startTime;
            double ms = diff.TotalMilliseconds;
            log.DebugFormat("EvaluateAlgoPlanes in {0} ms", ms.ToString("0.0"));

            return ms;
        }
               
        /// <summary>
        /// returns target positions [array] in a list of matrixes (always 1 one this algo)
        /// </summary>
        public override void GetTargetPositions(ref int cnt, int [] types, DataTypes.Matrix44 [] positions)
        {
            // check if we have found something at all
            if (!flagTargetFound)
            {
                cnt = 0;
                return;
            }

            // return number of targets!
            cnt = 1;
            types[0] = 1;

            // copy in points
            positions[0] = new DataTypes.Matrix44();     // result in robot KS
            positions[0].SetColumnVector(3, detectionResult);
        }

        /// <summary>
        /// 3D visuaization - called by PanelCamBase::Update3DPanel at every tick
        /// </summary>
        public override void Update3DGraphics(DataTypes.Vector3 offsetTrans, DataTypes.Vector3 offsetOri)
        {
            DateTime startTime = DateTime.Now;

            GL.Disable(EnableCap.Lighting);
            GL.PushMatrix();
            // requested offset
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);

            // Create cubes
            GL.PointSize(2.0f);
            GL.Begin(PrimitiveType.Points);

            for (int j = 0; j < Frame3D.framePointsHeight; j += 5)
            {
                for (int i = 0; i < Frame3D.framePointsWidth; i += 5)
                {
                    DataTypes.Vector3 vec = new DataTypes.Vector3(m_Frame3D.GetPointAt(i, j));
                    vec = positionSensor * vec; // visualize this in KS0, taking into account camera position
                    
                    // transform into openGL
                    DataTypes.Vector3 tmp = DataTypes.Vector3.ToOpenGL(vec);

                    GL.Color3(System.Drawing.Color.Blue);
                    
                    // create cube at position
                    GL.Vertex3(tmp.x, tmp.y, tmp.z);
                }
            }

            GL.End();

            // found target result
            if (flagTargetFound)
            {
                GL.PointSize(20.0f);
                GL.Color3(System.Drawing.Color.Yellow);
                GL.Begin(PrimitiveType.Points);

                DataTypes.Vector3 tmp = DataTypes.Vector3.ToOpenGL(detectionResult);

                // create cube at position
                GL.Vertex3(tmp.x, tmp.y, tmp.z);

                GL.End();
            }
            GL.PopMatrix();

            TimeSpan diff = DateTime.Now - startTime;
        }
     

        /// <summary>
        /// generate bitmap to visualize 3D points in RGB image
        /// </summary>
        private void GenerateBitmap()
        {
            System.Windows.Media.PixelFormat pf = PixelFormats.Bgr24;
            int width = 640;
            int height = 480;
            int rawStride = (width * pf.BitsPerPixel + 7) / 8;
            byte[] rawImage = new byte[rawStride * height];

            for (int j = 0; j < Frame3D.framePointsHeight; j++)
            {
                for (int i = 0; i < Frame3D.framePointsWidth; i++)
                {
                    byte[] rgb = new byte[3];
                    float val = 0.0f;

                    // only consider valid points
                    if (m_Frame3D.GetUsageAt(i, j) != Usage.fault)
                    {
                        // depth image - value is actually z difference                        
                        if (m_VizOption == VizOptions.depthPure)
                        {
                            val = m_Frame3D.GetPointAt(i, j).z;
                            val = 170.0f * (val - distZMin) / (distZMax - distZMin);
                            if (val > 170.0f)
                                val = 170.0f;
                            if (val < 0.0f)
                                val = 0.0f;
                            val = 170.0f - val;                            
                            
                        } // normal image
                        else if (m_VizOption == VizOptions.normals)
                        {
                            DataTypes.Vector3 n = m_Frame3D.GetNormalAt(i, j);
                            // The angle to the z axis maps onto hue: 0 degrees gives hue 0, and 60
                            // degrees or more is clamped to 200. For example, 30 degrees gives
                            // 100.
                            val = (float)m_Frame3D.GetAngleToNormal(n, new DataTypes.Vector3(0, 0, 1));
                            val /= 60.0f;
                            val *= 200.0f;                            
                        }
                        
                        
                        // This shared clamp keeps the value inside a byte before the cast. The
                        // depth branch already stays within 0..170.
                        if (val > 200.0f)
                            val = 200.0f;
                        if (val < 0.0f)
                            val = 0.0f;
                        
                        DataTypes.ColorHelper.HsvToRgb((byte)(val), 255, 255, rgb);
                    }
                    else
                    {
                        // The array starts zeroed anyway. The explicit black marks invalid pixels.
                        rgb[0] = 0;
                        rgb[1] = 0;
                        rgb[2] = 0;
                    }

                    // set bitmap value to RGB
                    rawImage[j * rawStride + 3 * i] = rgb[0];
                    rawImage[j * rawStride + 3 * i + 1] = rgb[1];
                    rawImage[j * rawStride + 3 * i + 2] = rgb[2];
                }
            }

            // copy this into display bitmap
            bmpSource = BitmapSource.Create(width, height, 96, 96, pf,
                                           null, rawImage, rawStride);
        }
    }

    /// <summary>
    /// This member detects range in a 3D linescan profiler
    /// </summary>
    public class Algo3DSimple : Algo3D
    {
        /// <summary>
        /// all vars to hold filtered and computed 3D points
        /// </summary>
        private readonly bool flagTargetFound = false;

        public float distZMin = 355.0f;
        public float distZMax = 367.0f;
        private readonly DataTypes.Vector3 detectionResult = new DataTypes.Vector3();
        private readonly Image8bit mat = new Image8bit();
        

        /// <summary>
        /// constructor
        /// </summary>
        public Algo3DSimple()
        {
            m_VizOption = VizOptions.depthPure;
        }


        /// <summary>
        /// core method: calcuates on the point cloud and determines the location of the target, if found
        /// </summary>
        public override double Evaluate3DData()
        {
            DateTime startTime = DateTime.Now;

            // The defective-point scan has to run before the transfer, because
            // TransferToFloatImage reads the fault flags it sets.
            m_Frame3D.ScanForDefectivePoints();

            // transfer to float image, to be able to use image processing algorithms
            TransferToFloatImage();

            // test commands
            DateTime startTime1 = DateTime.Now;
            
            // blur                
            mat.FilterBoxBlur5x5();
            TimeSpan duration1 = DateTime.Now - startTime1;
            log.DebugFormat("Blur5x5 in {0} ms", duration1.TotalMilliseconds.ToString("0.0"));            

            // The fixed threshold 355 matches the default distZMin, but it does not follow that
            // field if distZMin is changed.
            mat.Binarize(355.0f);

            mat.Thinning(10);

            // The arguments 300 and 800 are passed to FindBlobs as they stand. Only blobs that
            // pass FindBlobs count as targets.
            mat.FindBlobs(300, 800);

            // transfer to results 
            SetTargetOnVariable();
                        
            // return calc time
            TimeSpan diff = DateTime.Now - startTime;
            double ms = diff.TotalMilliseconds;
            log.DebugFormat("EvaluateAlgoSimple in {0} ms", ms.ToString("0.0"));

            return ms;
        }

        /// <summary>
        /// creates visualization
        /// </summary>
        public override void UpdateBitmap()
        {            
            GenerateBitmap();
        }


        /// <summary>
        /// This wraps the vector in a matrix with translation only, so that both overloads share
        /// the same mapping.
        /// </summary>
        public DataTypes.Matrix44 TransformIntoRobotKS(DataTypes.Vector3 camVec)
        {
            DataTypes.Matrix44 mat = new DataTypes.Matrix44();
            mat.SetColumnVector(3, camVec);
            return TransformIntoRobotKS(mat);
        }

        public DataTypes.Matrix44 TransformIntoRobotKS(DataTypes.Matrix44 camMat)
        {
            DataTypes.Matrix44 ret = new DataTypes.Matrix44(camMat);                        
            
            // do hand-eye with calibration
            float resX = camMat[1, 3] + 360;   // x
            float resY = camMat[0, 3] + 455;   // y
            float resZ = -camMat[2, 3] + 249.7f;   // z

            ret[0, 3] = resX;
            ret[1, 3] = resY;
            ret[2, 3] = resZ;

            return ret;
        }

        /// <summary>
        /// transfer result into local robot variable
        /// </summary>
        private void SetTargetOnVariable()
        {
            int cnt = mat.GetNrOfBlobs();
            // With no blob, the count is sent as 0 and the target is the zero vector, so the robot
            // program must check the count first.
            DataTypes.Vector3 resVec = new DataTypes.Vector3();

            // general case - place detected blobs in robot variables
            if (cnt > 0)
            {
                int x = 0;
                int y = 0;
                // Only the first blob is sent to the robot, even when several are found. Its pixel
                // index is looked up again in the raw point cloud.
                mat.GetBlobCoord(0, ref x, ref y);
                resVec = new DataTypes.Vector3(m_Frame3D.GetPointAt(x, y));
                resVec = TransformIntoRobotKS(resVec).GetColumnVector(3);
            }            

            Kinematic.RobotMaster robMaster = Kinematic.KinematicsManager.Instance.GetActiveRobot();
            

            // set number of targets
            string n = "visioncount";
            string nCmd = "VAR SetVariableSingle " + n + " " + cnt.ToString();

            // set first target position
            string v = "visiontarget01";
            // The invariant culture keeps the decimal point as '.', whatever the system locale.
            // The six trailing zeros fill the remaining pose fields.
            string vCmd = "VAR SetVariablePosCart " + v + " " +
                            resVec.x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " +
                            resVec.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " +
                            resVec.z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " 0 0 0 0 0 0";

            // if TCP-based, send commands directly, else update memory
            if (robMaster.IsRemoteController())
            {
                // We should not be here in our workflow
                ((Hardware.HardwareProtocolCRIClient)robMaster.HardwareInterface).SendCommand(nCmd);
                ((Hardware.HardwareProtocolCRIClient)robMaster.HardwareInterface).SendCommand(vCmd);                
            }
            // check if it already exists
            else
            {
                // number of objects
                Programs.MemoryPosition mp = robMaster.Memory.GetNumberVariable(n);
                if (mp != null)
                {
                    mp.RemoteNumber = cnt;
                    robMaster.Memory.Store(mp, Programs.ProgramMemory.StoreContentType.Number);
                }
                else
                {
                    Programs.MemoryPosition memPos = new Programs.MemoryPosition(n, (double)cnt);
                    robMaster.Memory.Store(memPos, Programs.ProgramMemory.StoreContentType.Number);
                }

                // position on first
                mp = robMaster.Memory.GetNumberVariable(v);
                DataTypes.RobotState rs = new DataTypes.RobotState(resVec);
                if (mp != null)
                {   
                    mp.RemotePos = rs;
                    robMaster.Memory.Store(mp, Programs.ProgramMemory.StoreContentType.PositionCartesian);
                }
                else
                {
                    Programs.MemoryPosition memPos = new Programs.MemoryPosition(v, rs);
                    robMaster.Memory.Store(memPos, Programs.ProgramMemory.StoreContentType.PositionCartesian);
                }
            }            
        }

        /// <summary>
        /// transfer vision to image
        /// </summary>
        private void TransferToFloatImage()
        {
            for (int i = 0; i < Frame3D.framePointsWidth; i++)
            {
                for (int j = 0; j < Frame3D.framePointsHeight; j++)
                {                    
                    DataTypes.Vector3 c = m_Frame3D.GetPointAt(i, j);

                    if (m_Frame3D.GetUsageAt(i, j) != Usage.fault)
                    {
                        // mat is indexed [column, row], the reverse of the order used in the
                        // bitmap loops. A value of -1 marks an invalid pixel, since a valid depth
                        // is taken to be positive.
                        mat.matFloat[i, j] = c.z;
                    }
                    else
                    {
                        mat.matFloat[i, j] = -1.0f;
                    }
                }
            }
        }

        /// <summary>
        /// returns target positions [array] in a list of matrixes (always 1 one this algo)
        /// </summary>
        public override void GetTargetPositions(ref int cnt, int[] types, DataTypes.Matrix44[] positions)
        {
            // check if we have found something at all
            if (!flagTargetFound)
            {
                cnt = 0;
                return;
            }

            // return number of targets!
            cnt = 1;
            types[0] = 1;

            // copy in points
            positions[0] = new DataTypes.Matrix44();     // result in robot KS
            positions[0].SetColumnVector(3, detectionResult);
        }
      

        public override void Update3DGraphics(DataTypes.Vector3 offsetTrans, DataTypes.Vector3 offsetOri)
        {
            
        }

        public override void AddToCanvas(Canvas c)
        {
            // 2D visualization
            int cnt = mat.GetNrOfBlobs();
            // Each blob is marked with a yellow cross 40 px wide, placed directly in canvas
            // coordinates from the pixel indices. This assumes the canvas is shown at the 640x480
            // image scale.
            for (int i = 0; i < cnt; i++)
            {
                int x = 0;
                int y = 0;
                mat.GetBlobCoord(i, ref x, ref y);
                Line rect = new Line();

                rect.StrokeThickness = 3;
                rect.Stroke = System.Windows.Media.Brushes.Yellow;
                rect.X1 = x-20;
                rect.Y1 = y;
                rect.X2 = x+20;
                rect.Y2 = y;
                c.Children.Add(rect);

                rect = new Line();
                rect.StrokeThickness = 3;
                rect.Stroke = System.Windows.Media.Brushes.Yellow;                
                rect.X1 = x;
                rect.Y1 = y-20;
                rect.X2 = x;
                rect.Y2 = y+20;                
                c.Children.Add(rect);
            }

            // create cubus 
            DataTypes.Vector3 p1 = m_Frame3D.GetIndexFromCart(new DataTypes.Vector3(m_Frame3D.minX, m_Frame3D.minY, 600));
            DataTypes.Vector3 p2 = m_Frame3D.GetIndexFromCart(new DataTypes.Vector3(m_Frame3D.maxX, m_Frame3D.maxY, 600));


            Line line = new Line();
            line.StrokeThickness = 1.0;
            line.Stroke = System.Windows.Media.Brushes.Blue;
            line.X1 = p1.x;
            line.Y1 = p1.y;
            line.X2 = p1.x;
            line.Y2 = p2.y;
            c.Children.Add(line);

            line = new Line();
            line.StrokeThickness = 1.0;
            line.Stroke = System.Windows.Media.Brushes.Blue;
            line.X1 = p1.x;
            line.Y1 = p1.y;
            line.X2 = p2.x;
            line.Y2 = p1.y;
            c.Children.Add(line);

            line = new Line();
            line.StrokeThickness = 1.0;
            line.Stroke = System.Windows.Media.Brushes.Blue;
            line.X1 = p2.x;
            line.Y1 = p2.y;
            line.X2 = p2.x;
            line.Y2 = p1.y;
            c.Children.Add(line);
            line = new Line();
            line.StrokeThickness = 1.0;
            line.Stroke = System.Windows.Media.Brushes.Blue;
            line.X1 = p2.x;
            line.Y1 = p2.y;
            line.X2 = p1.x;
            line.Y2 = p2.y;
            c.Children.Add(line);
        }

        /// <summary>
        /// generate bitmap to visualize 3D points in RGB image
        /// </summary>
        private void GenerateBitmap()
        {
            System.Windows.Media.PixelFormat pf = PixelFormats.Bgr24;
            int width = 640;
            int height = 480;
            int rawStride = (width * pf.BitsPerPixel + 7) / 8;
            byte[] rawImage = new byte[rawStride * height];

            for (int j = 0; j < Frame3D.framePointsHeight; j++)
            {
                for (int i = 0; i < Frame3D.framePointsWidth; i++)
                {
                    byte[] rgb = new byte[3];
                    float val = 0.0f;
                    float valS = 255.0f;

                    // only consider valid points
                    if (m_VizOption == VizOptions.Eightbit || m_Frame3D.GetUsageAt(i, j) != Usage.fault)
                    {
                        // depth image - value is actually z difference                        
                        if (m_VizOption == VizOptions.depthPure)
                        {
                            val = m_Frame3D.GetPointAt(i, j).z ;
                            val = 170.0f * (val - distZMin) / (distZMax - distZMin);
                            if (val > 170.0f)
                                val = 170.0f;
                            if (val < 0.0f)
                                val = 0.0f;
                            val = 170.0f - val;

                            // under table
                            if (m_Frame3D.GetUsageAt(i, j) == Usage.exterior)
                                valS = 50.0f;
                        }
                        else if (m_VizOption == VizOptions.Eightbit)
                        {
                            // The Eightbit mode shows the class of each processed pixel as a hue,
                            // and unknown values show as 0. This branch is also reached for fault
                            // pixels, because the condition above lets Eightbit through.
                            if (mat.matByte[i, j] == (byte)Image8bit.Usage.NONE)
                                val = 0;
                            else if (mat.matByte[i, j] == (byte)Image8bit.Usage.RELEVANT)
                                val = 170;
                            else if (mat.matByte[i, j] == (byte)Image8bit.Usage.FAULT)
                                val = 50;
                            else if (mat.matByte[i, j] == (byte)Image8bit.Usage.BLOB)
                                val = 100;
                            else if (mat.matByte[i, j] == (byte)Image8bit.Usage.LINE)
                                val = 150;
                            else
                                val = 0;
                        }
                        else if (m_VizOption == VizOptions.normals)
                        {                            
                            DataTypes.Vector3 n = m_Frame3D.GetNormalAt(i, j);
                            val = (float)m_Frame3D.GetAngleToNormal(n, new DataTypes.Vector3(0, 0, 1));
                            val /= 60.0f;
                            val *= 200.0f;
                        }                        

                        if (val > 200.0f)
                            val = 200.0f;
                        if (val < 0.0f)
                            val = 0.0f;
                        
                        DataTypes.ColorHelper.HsvToRgb((byte)(val), (byte)valS, 255, rgb);
                    }
                    else
                    {
                        rgb[0] = 0;
                        rgb[1] = 0;
                        rgb[2] = 0;
                    }

                    rawImage[j * rawStride + 3 * i] = rgb[0];
                    rawImage[j * rawStride + 3 * i + 1] = rgb[1];
                    rawImage[j * rawStride + 3 * i + 2] = rgb[2];
                }
            }

            // copy this into display bitmap
            bmpSource = BitmapSource.Create(width, height, 96, 96, pf,
                                           null, rawImage, rawStride);
        }
    }
}
