/*
 * Draws a two-rail delta-style robot with OpenGL. Init reads rail geometry, detail and trail
 * settings from an XML file, loads four OBJ models from that file's folder when detailed graphics
 * are on, and then calls PrepareKinematic to turn the rail endpoints into start points and unit
 * directions. Each UpdateGraphics call places both sliders on their rails from position.axis[0]
 * and [1], draws the parts and connecting rods from the shared linAxisCurrent array, and then
 * calls the base class. Init has to run before drawing, because the rail vectors and colour arrays
 * are only filled there. Robot coordinates (x, y, z) are passed to OpenGL as (x, z, -y), so robot
 * z becomes GL's up axis.
 */
namespace Visualization
{
    using DataTypes;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Xml;

    public class VisualizationRobotDelta2Linear : VisualizationBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private bool toolAttached;
        private float[] color;
        private float[] colorOutlines;

        /// <summary>
        /// Geometry defaults, kept for any attribute that is not read. Each rail point is an x
        /// distance, negated for the left rail, and a z distance measured down from mountZ;
        /// PrepareKinematic combines them.
        /// </summary>
        private float mountZ = 760;
        private float posLUX = 100;
        private float posLUZ = 200;
        private float posLDX = 250;
        private float posLDZ = 50;
        private float posRUX = 100;
        private float posRUZ = 200;
        private float posRDX = 250;
        private float posRDZ = 50;
        private float distStab = 30;
        private float lengthJoint = 400;
        /// <summary>
        /// tcpLeft and tcpRight are the x offsets of the rod ends at the effector. tcpHeight lifts
        /// those rod ends above the pose's position and also places the tool below the effector
        /// model.
        /// </summary>
        private float tcpLeft = 10;
        private float tcpRight = 10;
        private float tcpHeight = 20;
        /// <summary>
        /// The y offset of the paired rods, which ends up as ±connectorDepth in GL z.
        /// </summary>
        private float connectorDepth = 10;

        /// <summary>
        /// Index 0 is the left rail (negative x) and index 1 the right rail. linAxisCurrent is
        /// recomputed on every UpdateGraphics call.
        /// </summary>
        private readonly Vector3[] linAxisStart = new Vector3[2];
        private readonly Vector3[] linAxisEnd = new Vector3[2];
        private readonly Vector3[] linAxisDirection = new Vector3[2];
        private readonly Vector3[] linAxisCurrent = new Vector3[2];
        /// <summary>
        /// Entries 0 and 1 are the ends of the two mirrored rod pairs. Entry 2 is the single middle
        /// rod, which runs from the right slider to the left side of the effector.
        /// </summary>
        private readonly Vector3[] tcpOffsets = new Vector3[3];
        private readonly Vector3[] jointOffsets = new Vector3[3];

        public VisualizationRobotDelta2Linear()
        {
            this.position = new RobotState(0, 0, 200);
            // Allocated here so the null checks in UpdateGraphicsCAD skip every part when LoadCAD
            // never runs.
            jointsCAD = new CADModel[4];
        }

        public override void Init(string path)
        {
            base.Init(path);
            RobotState pos = new RobotState(0, 0, 200);

            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    // With no resolver, the reader does not fetch external DTDs or entities that
                    // the file refers to.
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    // Every element is checked by name. If an element appears more than once, the
                    // later one overwrites the values from the earlier one.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "Kinematic")
                            {
                                this.mountZ = ReadFloatAttribute(reader, "mountZ");
                                this.posLUX = ReadFloatAttribute(reader, "railLUX");
                                this.posLUZ = ReadFloatAttribute(reader, "railLUZ");
                                this.posLDX = ReadFloatAttribute(reader, "railLDX");
                                this.posLDZ = ReadFloatAttribute(reader, "railLDZ");
                                this.posRUX = ReadFloatAttribute(reader, "railRUX");
                                this.posRUZ = ReadFloatAttribute(reader, "railRUZ");
                                this.posRDX = ReadFloatAttribute(reader, "railRDX");
                                this.posRDZ = ReadFloatAttribute(reader, "railRDZ");
                                this.lengthJoint = ReadFloatAttribute(reader, "lengthJoint");
                                this.distStab = ReadFloatAttribute(reader, "distStab");
                                this.connectorDepth = ReadFloatAttribute(reader, "connDepth");
                                this.tcpLeft = ReadFloatAttribute(reader, "tcpLeft");
                                this.tcpRight = ReadFloatAttribute(reader, "tcpRight");
                                this.tcpHeight = ReadFloatAttribute(reader, "tcpHeight");
                            }
                            if (reader.Name == "Graphics")
                            {
                                // bool.Parse throws on a missing or non-boolean attribute, which
                                // sends control to the fallback branch below.
                                flagDetails = bool.Parse(reader.GetAttribute("detailed"));
                            }
                            if (reader.Name == "Trail")
                            {
                                ReadTrailSettings(reader);
                            }
                            if (reader.Name == "TOOL")
                            {
                                toolAttached = bool.Parse(reader.GetAttribute("EXISTS"));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Fallback for any read or parse failure. Fields assigned before the failing
                // attribute keep their parsed values, while the rest keep their initializers.
                // Turning off details means no CAD files are loaded.
                flagDetails = false;
                pos.mat[0, 3] = 400f;
                pos.mat[1, 3] = 100f;
                pos.mat[2, 3] = 200f;
                this.toolAttached = false;
                log.ErrorFormat("VisualizationRobotDeltaLinear: Could not read Robot ini file: {0}. Using standard values", e.Message);
            }

            // Strips the file name to get its folder: "cfg\\delta\\Robot.xml" gives
            // "cfg\\delta\\". A path with no backslash gives an empty folder.
            string[] parts = path.Split('\\');
            int wordlength = parts[parts.Length - 1].Length;
            string folder = path.Remove(path.Length - wordlength);
            if (flagDetails)
                LoadCAD(folder);

            color = new float[3];
            colorOutlines = new float[3];
            color[0] = 0.3f;
            color[1] = 0.3f;
            color[2] = 1.0f;

            colorOutlines[0] = 0f;
            colorOutlines[1] = 0f;
            colorOutlines[2] = 0f;

            // Runs even after a failed read, so the rail vectors always reflect whatever geometry
            // values are current.
            PrepareKinematic();
        }

        private void PrepareKinematic()
        {           
            // With the defaults, the left start is (-100, 0, 560) and the left end is (-250, 0,
            // 710). The difference (-150, 0, 150) normalizes to about (-0.707, 0, 0.707).
            linAxisStart[0] = new Vector3(-posLUX, 0, mountZ - posLUZ);
            linAxisEnd[0] = new Vector3(-posLDX, 0, mountZ - posLDZ);
            linAxisDirection[0] = new Vector3(linAxisEnd[0] - linAxisStart[0]);
            linAxisDirection[0].Normalize();
            linAxisCurrent[0] = linAxisStart[0];

            linAxisStart[1] = new Vector3(posRUX, 0, mountZ - posRUZ);
            linAxisEnd[1] = new Vector3(posRDX, 0, mountZ - posRDZ);
            linAxisDirection[1] = new Vector3(linAxisEnd[1] - linAxisStart[1]);
            linAxisDirection[1].Normalize();
            linAxisCurrent[1] = linAxisStart[1];

            jointOffsets[0] = new Vector3(0, connectorDepth, 0);
            tcpOffsets[0] = new Vector3(-tcpLeft, connectorDepth, 0);
            // Only the right arm's paired rods attach 45 units along x from their slider. The left
            // pair attaches at the slider's own x.
            jointOffsets[1] = new Vector3(45, connectorDepth, 0);
            tcpOffsets[1] = new Vector3(tcpRight, connectorDepth, 0);
            jointOffsets[2] = new Vector3(0, 0, 0);
            tcpOffsets[2] = new Vector3(-tcpLeft, 0, 0);
        }

        private void LoadCAD(string path)
        {
            try
            {
                // Slots are filled in order. If a ReadFile throws, its slot keeps the newly
                // constructed model, and later slots stay null so drawing skips them.
                jointsCAD = new CADModel[4];
                jointsCAD[0] = new CADModel();
                jointsCAD[0].ReadFile(path + "Joint0.obj");
                jointsCAD[1] = new CADModel();
                jointsCAD[1].ReadFile(path + "Joint1.obj");
                jointsCAD[2] = new CADModel();
                jointsCAD[2].ReadFile(path + "Joint2.obj");
                jointsCAD[3] = new CADModel();
                jointsCAD[3].ReadFile(path + "Joint3.obj");

                log.Info("Robot CAD model loaded successfully!");
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
            }
        }

        public override void SetConfig(RobotState pos)
        {
            base.SetConfig(pos);
            if (toolLink != null)
            {
                // Left-multiplies by the inverse of the tool link's matrix. This is applied to
                // whatever position holds after the base call.
                this.position.mat = toolLink.matInv * position.mat;
            }
        }


        public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
        {
            // Recording the depth lets the catch block pop back to it, so matrices pushed before
            // an exception do not carry into the base drawing.
            int stackDepth = ModelviewStackDepth();
            try
            {
                // Ik
                for (int i = 0; i < 2; i++)
                {
                    // The axis value is the travel distance along the rail from its start point.
                    // With the defaults, an axis value of 100 puts the left slider at about
                    // (-170.7, 0, 630.7).
                    linAxisCurrent[i] = linAxisStart[i] + position.axis[i] * linAxisDirection[i];
                }
                
                // draw stuff
                if (this.flagDetails)
                {
                    UpdateGraphicsCAD(color, colorOutlines);
                }
                else
                {
                    UpdateGraphicsCubes();
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                PopMatrixTo(stackDepth);
            }

            // Called outside the try, so the base class draws even when this robot's drawing
            // failed.
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }

        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
            Matrix44 posEff = this.position.mat;
            Vector3 toolPosition = posEff.GetColumnVector(3);
            OpenTK.Graphics.OpenGL.GL.PushMatrix();

            // draw joint CAD model
            VizMode mode = Visualization(0);
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            OpenTK.Graphics.OpenGL.GL.Color3(0.4f, 0.4f, 0.4f);
            // The base part sits at mount height in GL y, and offsetTrans.z is added the same way
            // to the sliders and rod starts.
            OpenTK.Graphics.OpenGL.GL.Translate(0, mountZ + offsetTrans.z, 0);
            if (jointsCAD[0] != null)
                jointsCAD[0].Draw(color, colorOutlines, Scene.SceneManager.Instance.VizualizationMode);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            Vector3 positionSlider = new Vector3();
            // First J4 arm
            mode = Visualization(1);
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            positionSlider = new Vector3(linAxisCurrent[0]);
            OpenTK.Graphics.OpenGL.GL.Translate(positionSlider.x, positionSlider.z + offsetTrans.z, -positionSlider.y);
            OpenTK.Graphics.OpenGL.GL.Rotate(0, 0, 1, 0);
            // Joint2.obj is drawn on the first (left) slider, and Joint1.obj on the second.
            if (jointsCAD[2] != null)
                jointsCAD[2].Draw(color, colorOutlines, mode);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            // Second J4 arm
            mode = Visualization(2);
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            positionSlider = new Vector3(linAxisCurrent[1]);
            OpenTK.Graphics.OpenGL.GL.Translate(positionSlider.x, positionSlider.z + offsetTrans.z, -positionSlider.y );
            OpenTK.Graphics.OpenGL.GL.Rotate(0, 0, 1, 0);
            if (jointsCAD[1] != null)
                jointsCAD[1].Draw(color, colorOutlines, mode);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            // end-effector
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            OpenTK.Graphics.OpenGL.GL.Translate(toolPosition.x, toolPosition.z, -toolPosition.y);
            OpenTK.Graphics.OpenGL.GL.Rotate(0, 0, 1, 0);
            if (jointsCAD[3] != null)
                jointsCAD[3].Draw(color, colorOutlines, Scene.SceneManager.Instance.VizualizationMode);            
            // After the 180° turn about z, local +y points down. The following translation
            // therefore puts the tool tcpHeight below the effector and drawn upside down.
            OpenTK.Graphics.OpenGL.GL.Rotate(180, 0, 0, 1);
            OpenTK.Graphics.OpenGL.GL.Translate(0, tcpHeight, 0);
            DrawTool();
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            // Lighting is off so the rods draw in flat black; it is switched back on after End.
            OpenTK.Graphics.OpenGL.GL.Disable(OpenTK.Graphics.OpenGL.EnableCap.Lighting);
            OpenTK.Graphics.OpenGL.GL.Color3(0, 0, 0);
            OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.Lines);
            OpenTK.Graphics.OpenGL.GL.LineWidth(100);
            Vector3 calcTCP = posEff.GetColumnVector(3);
            // The rod ends at the effector sit tcpHeight above the pose's translation column.
            calcTCP.z += tcpHeight;
            Vector3 position1 = new Vector3(linAxisCurrent[0] + jointOffsets[0]);
            position1.z += offsetTrans.z;
            Vector3 position2 = new Vector3(calcTCP + tcpOffsets[0]);
            // Each rod pair is drawn twice, once with -y and once with +y. With connectorDepth 10,
            // that gives two parallel rods at GL z = -10 and +10.
            OpenTK.Graphics.OpenGL.GL.Vertex3(position1.x, position1.z, -position1.y);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position2.x, position2.z, -position2.y);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position1.x, position1.z, position1.y);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position2.x, position2.z, position2.y);
            position1 = new Vector3(linAxisCurrent[1] + jointOffsets[1]);
            position1.z += offsetTrans.z;
            position2 = new Vector3(calcTCP + tcpOffsets[1]);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position1.x, position1.z, -position1.y);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position2.x, position2.z, -position2.y);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position1.x, position1.z, position1.y);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position2.x, position2.z, position2.y);
            // The middle rod has zero y offsets at both ends, so it is drawn once, at GL z = 0.
            position1 = new Vector3(linAxisCurrent[1] + jointOffsets[2]);
            position1.z += offsetTrans.z;
            position2 = new Vector3(calcTCP + tcpOffsets[2]);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position1.x, position1.z, -position1.y);
            OpenTK.Graphics.OpenGL.GL.Vertex3(position2.x, position2.z, -position2.y);
            OpenTK.Graphics.OpenGL.GL.End();
            OpenTK.Graphics.OpenGL.GL.Enable(OpenTK.Graphics.OpenGL.EnableCap.Lighting);

            // Matches the push at the start of this method, undoing every transform made here.
            OpenTK.Graphics.OpenGL.GL.PopMatrix();
        }

        private void UpdateGraphicsCubes()
        {
        }

    }
}
