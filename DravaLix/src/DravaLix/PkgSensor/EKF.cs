using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using OpenTK.Graphics.OpenGL;
using ZenriVan;
using log4net;
using Multimedia;

namespace DravaLix.PkgSensor
{
    //
    // This contains geometric classes to represent detected tags.
    //
    public class AprilTag
    {
        //
        // Constructor
        //
        public AprilTag (int tagId, AprilTagFamily family, double size, DataTypes.Matrix44 pose)
        {
            // Stores the pose exactly as supplied; Pose and RelativePose return it without
            // renormalising, so a caller passing a non-rigid matrix gets it back unchanged.
            m_Pose = pose;
            m_Family = family;
            m_TagId = tagId;
            m_TagSize = size;
        }

        // Returns the transformation of the tag in the camera's coordinate frame
        public DataTypes.Matrix44 Pose => m_Pose;

        // Given a reference frame, returns the transformation of the tag in that reference frame
        public DataTypes.Matrix44 RelativePose(DataTypes.Matrix44 offset) => offset * m_Pose;

        // Returns the size of the tag, assuming a perpendicular view
        public double TagSize => m_TagSize;

        // Returns the ID of the tag
        public int TagId => m_TagId;

        // Returns the family of the tag
        public AprilTagFamily Family => m_Family;

        /// <summary>
        /// Draws the tag's axes and a textured square in the robot frame. The square is drawn
        /// twice, once per winding-facing side, so the tag is visible from both sides with correct
        /// lighting.
        /// </summary>
        public void Draw(DataTypes.Matrix44 transformWorldToRobot)
        {
            // Draw the pose axes of the tag
            Scene.SceneGraphics.DrawPose(0.5f * (float)TagSize, transformWorldToRobot * Pose);

            // Get the tag texture
            float tagBorder;
            // tagBorder scales the drawn square around the tag's centre, so the patch is tagBorder
            // times TagSize on a side; for example a border of 1.25 and a 0.1 tag give a 0.125
            // square.
            int tagTexture = Scene.SceneManager.Instance.GetAprilTagTexture(Family, TagId, out tagBorder);

            // Draw textured square
            DataTypes.Vector3 p0 =
                DataTypes.Vector3.ToOpenGL(transformWorldToRobot * Pose * DataTypes.Matrix44.Translation(new DataTypes.Vector3(-0.5f * tagBorder * TagSize,  0.5f * tagBorder * TagSize, 0)) * DataTypes.Vector3.Zero);
            // Corners run p0 top-left, p1 top-right, p2 bottom-right, p3 bottom-left in the tag's
            // own plane at z = 0, each offset applied before Pose so it follows the tag's
            // orientation.
            DataTypes.Vector3 p1 =
                DataTypes.Vector3.ToOpenGL(transformWorldToRobot * Pose * DataTypes.Matrix44.Translation(new DataTypes.Vector3( 0.5f * tagBorder * TagSize,  0.5f * tagBorder * TagSize, 0)) * DataTypes.Vector3.Zero);
            DataTypes.Vector3 p2 =
                DataTypes.Vector3.ToOpenGL(transformWorldToRobot * Pose * DataTypes.Matrix44.Translation(new DataTypes.Vector3( 0.5f * tagBorder * TagSize, -0.5f * tagBorder * TagSize, 0)) * DataTypes.Vector3.Zero);
            DataTypes.Vector3 p3 =
                DataTypes.Vector3.ToOpenGL(transformWorldToRobot * Pose * DataTypes.Matrix44.Translation(new DataTypes.Vector3(-0.5f * tagBorder * TagSize, -0.5f * tagBorder * TagSize, 0)) * DataTypes.Vector3.Zero);

            // d0 runs along the top edge and d1 down the right edge; their cross product d2 is the
            // face normal used for lighting. A zero-size tag makes both edges zero length and the
            // normal undefined.
            DataTypes.Vector3 d0 = p1 - p0;
            DataTypes.Vector3.Normalize(ref d0);
            DataTypes.Vector3 d1 = p1 - p2;
            DataTypes.Vector3.Normalize(ref d1);
            DataTypes.Vector3 d2 = DataTypes.Vector3.Cross(d0, d1);

            // Set up light and material properties for apriltag
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);                // Antialias the lines
            GL.Enable(EnableCap.LineSmooth);

            // Lequal lets the quad pass the depth test where it lies exactly on surfaces already
            // drawn at the same depth, such as the pose axes.
            GL.DepthFunc(DepthFunction.Lequal);                                // Do depth testing (ours Lequal, theirs just LESS)
            // With the alpha test at Greater 0, fully transparent texels are discarded instead of
            // hiding what lies behind the tag.
            GL.Enable(EnableCap.AlphaTest);                                    // Yay transparent textures
            GL.AlphaFunc(AlphaFunction.Greater, 0.0f);

            GL.Enable(EnableCap.Lighting);

            // The first pass culls front faces so only the side facing away in winding order is
            // drawn with normal d2; the second pass culls back faces and draws the opposite side
            // with -d2.
            GL.Enable(EnableCap.CullFace);
            GL.CullFace(CullFaceMode.Front);                                        // Front face culling

            GL.PolygonMode(MaterialFace.Back, PolygonMode.Fill);
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Fill);

            // White base colour and white material keep the texture's own colours under lighting;
            // emission stays zero so the tag does not glow.
            float [] whitelight = { 1.0f, 1.0f, 1.0f };
            GL.Color3(whitelight[0], whitelight[1], whitelight[2]);

            float [] lightRGBA = { whitelight[0], whitelight[1], whitelight[2], 1.0f };
            float [] diffuseRGBA = { whitelight[0], whitelight[1], whitelight[2], 1.0f };
            float [] specularRGBA = { whitelight[0], whitelight[1], whitelight[2], 1.0f };
            float [] emitRGBA = { 0.0f, 0.0f, 0.0f, 1.0f };

            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Ambient, lightRGBA);        // gl freaks if there isn't light here
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Diffuse, diffuseRGBA);    // ditto for this
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Specular, specularRGBA);
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Emission, emitRGBA);

            // Bind texture and set up texturing.
            GL.BindTexture(TextureTarget.Texture2D, tagTexture);
            GL.Enable(EnableCap.Texture2D);

            // Draw the apriltag patch.  Because they appear flipped to me, I normally
            // draw the texture flipped.
            GL.Begin(PrimitiveType.Quads);
            // Each vertex takes the normal and texture coordinate set just before it, so the first
            // vertex uses whatever was current before this block. The coordinates map the texture
            // mirrored relative to the corner order.
            GL.Vertex3(p3.x, p3.y, p3.z);
            GL.Normal3(d2.x, d2.y, d2.z);
            GL.TexCoord2(0, 0);
            GL.Vertex3(p0.x, p0.y, p0.z);
            GL.Normal3(d2.x, d2.y, d2.z);
            GL.TexCoord2(1, 0);
            GL.Vertex3(p1.x, p1.y, p1.z);
            GL.Normal3(d2.x, d2.y, d2.z);
            GL.TexCoord2(1, 1);
            GL.Vertex3(p2.x, p2.y, p2.z);
            GL.Normal3(d2.x, d2.y, d2.z);
            GL.TexCoord2(0, 1);
            GL.End();

            // Switch to backface culling, and draw the reverse face (with opposing normal direction)
            GL.CullFace(CullFaceMode.Back);

            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(p3.x, p3.y, p3.z);
            GL.Normal3(-d2.x, -d2.y, -d2.z);
            GL.TexCoord2(0, 0);
            GL.Vertex3(p0.x, p0.y, p0.z);
            GL.Normal3(-d2.x, -d2.y, -d2.z);
            GL.TexCoord2(1, 0);
            GL.Vertex3(p1.x, p1.y, p1.z);
            GL.Normal3(-d2.x, -d2.y, -d2.z);
            GL.TexCoord2(1, 1);
            GL.Vertex3(p2.x, p2.y, p2.z);
            GL.Normal3(-d2.x, -d2.y, -d2.z);
            GL.TexCoord2(0, 1);
            GL.End();

            // Lighting, face culling, line smoothing and the depth function stay as set here after
            // drawing; only alpha test and texturing are turned off.
            GL.Disable(EnableCap.AlphaTest);
            GL.Disable(EnableCap.Texture2D);
        }

        private DataTypes.Matrix44 m_Pose;
        private readonly double m_TagSize;
        private int m_TagId;
        private AprilTagFamily m_Family;
    }

    //
    // Detector
    //

    public abstract class ApriltagDetector : Sensor
    {
        /// <summary>
        /// TagSize and Frequency must be present and parse as invariant-culture numbers, or the
        /// constructor throws before the timer starts. An unknown TagFamily also throws.
        /// </summary>
        protected ApriltagDetector(System.Xml.XmlTextReader reader, string sensorName) : base(sensorName)
        {
            // Read detector configuration
            m_TagSize = double.Parse(reader.GetAttribute("TagSize"), System.Globalization.CultureInfo.InvariantCulture);
            m_Frequency = double.Parse(reader.GetAttribute("Frequency"), System.Globalization.CultureInfo.InvariantCulture);
            m_Family = TagFamilyFromString(reader.GetAttribute("TagFamily"));

            // Create tag detection timer
            m_Timer.Mode = TimerMode.Periodic;
            m_Timer.Resolution = 1;
            // Period in milliseconds, clamped to at least 1. For example 30 Hz gives 33 ms; a
            // frequency above 1000 Hz would round to 0 and is raised to 1.
            m_Timer.Period = Math.Max(1, (int)(1000.0 / m_Frequency));
            m_Timer.Tick += OnTimer_Tick;
            m_Timer.Start();
        }

        public abstract DataTypes.Matrix44 TransformSensorToRobot { get; }

        public abstract DataTypes.Matrix44 TransformRobotToSensor { get; }

        public AprilTagFamily TagFamily => m_Family;

        public double TagSize => m_TagSize;

        public double DetectionFrequency => m_Frequency;

        protected abstract IEnumerable<AprilTag> DetectTags();

        /// <summary>
        /// Runs on a thread-pool thread per timer tick; a run that would overlap one in progress is
        /// skipped. The mutex serialises only the update of the tag table, not detection itself.
        /// </summary>
        private void DetectionThread(object state)
        {
            // Detect tags
            var tags = DetectTags();

            // Iterate over the tags, adding them if necessary to our index
            var detectedTags = new SortedList<int, AprilTag>();
            foreach (var tag in tags)
            {
                // If a detection returns the same ID more than once, only the first one is kept.
                if (!detectedTags.ContainsKey(tag.TagId)) detectedTags.Add(tag.TagId, tag);
            }

            // Set up a flag indicating whether or not we've updated any
            // tags
            bool bUpdated = false;

            // Synchronize before doing any updating
            m_Mutex.WaitOne();
            try
            {
                // Bring the known tag database up to date
                foreach (int tagId in detectedTags.Keys)
                {
                    AprilTag newTag = detectedTags[tagId];
                    if (m_Tags.ContainsKey(tagId))
                    {
                        // Check whether any tags have been updated
                        if (DataTypes.Matrix44.IsDifferent(m_Tags[tagId].Pose, newTag.Pose))
                        {
                            bUpdated = true;
                        }
                        m_Tags[tagId] = newTag;
                    }
                    else
                    {
                        m_Tags.Add(tagId, newTag);
                        bUpdated = true;
                    }
                }

                // Get rid of all tags that are no longer visible
                var removeIds = new List<int>();
                // IDs to remove are gathered first because removing from m_Tags while enumerating
                // its keys would throw.
                foreach (int oldTagId in m_Tags.Keys)
                {
                    if (!detectedTags.ContainsKey(oldTagId)) removeIds.Add(oldTagId);
                }
                if (removeIds.Count > 0)
                {
                    bUpdated = true;
                    for (int index = 0; index < removeIds.Count; ++index)
                    {
                        m_Tags.Remove(removeIds[index]);
                    }
                }
            }
            finally
            {
                // Release the synchronization
                m_Mutex.ReleaseMutex();
            }

            // If anything got updated, fire the event
            if (bUpdated)
            {
                // The event and refresh run outside the mutex, so handlers reading Tags do not
                // deadlock on this thread's lock.
                TagsDetected?.Invoke();
                SignalRequiresRefresh();
            }
        }

        private void OnTimer_Tick(object sender, System.EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                if (!Monitor.TryEnter(m_DetectionLock)) return;
                try
                {
                    DetectionThread(state);
                }
                finally
                {
                    Monitor.Exit(m_DetectionLock);
                }
            });
        }

        public event DataTypes.ChangedHandler TagsDetected;

        public AprilTag[] Tags
        {
            get
            {
                // Return all detected tags in the form of an array
                m_Mutex.WaitOne();
                try
                {
                    // Returns a snapshot array so drawing can iterate without holding the mutex
                    // while detection changes m_Tags.
                    return m_Tags.Values.ToArray();
                }
                finally
                {
                    m_Mutex.ReleaseMutex();
                }
            }
        }

        public override void Draw(DataTypes.Matrix44 transformWorldToRobot)
        {
            // Get a thread-safe copy of all detected tags
            var tags = Tags;

            // Compute the transformation of each detected tag, and call its draw function.
            foreach(var tag in tags)
            {
                tag.Draw(transformWorldToRobot);
            }

            // Draw the origin of the detector's coords
            Scene.SceneGraphics.DrawPose(500, TransformRobotToSensor);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped under the mutex, but a detection already queued on the
                // thread pool can still run afterwards and repopulate m_Tags.
                m_Mutex.WaitOne();
                try
                {
                    m_Timer.Stop();
                    m_Tags.Clear();
                }
                finally
                {
                    m_Mutex.ReleaseMutex();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Matching is exact and case-sensitive; null or any other text throws ArgumentException.
        /// </summary>
        public static AprilTagFamily TagFamilyFromString(string tagFamily)
        {
            switch (tagFamily)
            {
                case "tag16h5":
                    return AprilTagFamily.tag16h5;
                case "tag25h9":
                    return AprilTagFamily.tag25h9;
                case "tag36h11":
                    return AprilTagFamily.tag36h11;
                case "tagCircle21h7":
                    return AprilTagFamily.tagCircle21h7;
                case "tagCircle49h12":
                    return AprilTagFamily.tagCircle49h12;
                case "tagCustom48h12":
                    return AprilTagFamily.tagCustom48h12;
                case "tagStandard41h12":
                    return AprilTagFamily.tagStandard41h12;
                case "tagStandard52h13":
                    return AprilTagFamily.tagStandard52h13;
            }
            throw new ArgumentException("Unknown tag family: " + tagFamily);
        }

        private SortedList<int, AprilTag> m_Tags = new SortedList<int, AprilTag>();

        private readonly double m_TagSize;
        private readonly double m_Frequency;
        private readonly AprilTagFamily m_Family;

        private readonly Multimedia.Timer m_Timer = new Multimedia.Timer();
        private readonly object m_DetectionLock = new object();
        /// <summary>
        /// A freshly generated name keeps this named system mutex distinct from any other
        /// detector's.
        /// </summary>
        private readonly System.Threading.Mutex m_Mutex = new System.Threading.Mutex(false, System.Guid.NewGuid().ToString());

        // Log instance
        private static readonly ILog m_Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
