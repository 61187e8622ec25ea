/*
 * Draws a four-wheel mecanum mobile platform using OpenTK's fixed-function matrix stack. Init
 * reads the wheel radius, platform width and platform length from the platform's XML file, halving
 * width and length, and loads the body, right-wheel and left-wheel meshes from the same folder.
 * UpdateGraphics draws the body at the platform origin, then places a wheel at each corner
 * (±lengthHalf, wheelRadius, ±widthHalf) and turns each one about Z by one platform joint angle.
 * Diagonally opposite corners share a mesh.
 */
using OpenTK.Graphics.OpenGL;
using System;
using System.Xml;
using System.Globalization;
using DataTypes;
using System.Reflection;
using log4net;


namespace Visualization
{
    /// <summary>
    /// Class for Visualization of Mecanum platform
    /// </summary>
    class VisuPlatformMecanum : VisuPlatformBase
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Cad model for base
        /// </summary>
        private float[] color, colorOutlines;
        /// <summary>
        /// All three meshes are created with the object; the left and right wheel meshes are each
        /// drawn at two corners.
        /// </summary>
        CADModel baseCAD = new CADModel();
        CADModel wheelRightCAD = new CADModel();
        CADModel wheelLeftCAD = new CADModel();
        /// <summary>
        /// These defaults apply when the XML lacks the attributes; they are half-extents measured
        /// from the platform center.
        /// </summary>
        float lengthHalf = 230.0f;
        float widthHalf = 222.5f;
        float wheelRadius = 100.0f;

        public VisuPlatformMecanum()
        { }

        ~VisuPlatformMecanum()
        { }

        /// <summary>
        /// Init meshes for visualization of Mecanum Platform components
        /// </summary>
        public override void Init(string path)
        {
            // Expects Data\MobilePlatforms\<path>\<path>.xml plus body.obj, wheel_right.obj and
            // wheel_left.obj in that folder.
            string absPath = Blackboard.Instance.RootDirectory + "\\Data\\MobilePlatforms\\" + path;
            using (XmlTextReader reader = new XmlTextReader(absPath + "\\" + path + ".xml"))
            {
                reader.MoveToContent();
                while (reader.Read())
                {
                    try
                    {
                        // Every Drive element is read, so a later one overrides values from an
                        // earlier one.
                        if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == ("Drive")))
                        {
                            // Read drive data
                            string wheelRadiusAttrib = reader.GetAttribute("WheelRadius");
                            string widthAttrib = reader.GetAttribute("PlatformWidth");
                            string lengthAttrib = reader.GetAttribute("PlatformLength");

                            // If attributes are missing, use default values
                            if (wheelRadiusAttrib != null)
                                this.wheelRadius = float.Parse(wheelRadiusAttrib, CultureInfo.InvariantCulture);
                            if (widthAttrib != null)
                                this.widthHalf = 0.5f * float.Parse(widthAttrib, CultureInfo.InvariantCulture);
                            // The length is halved like the width; e.g. PlatformLength 460 gives
                            // lengthHalf 230, which is the default.
                            if (lengthAttrib != null)
                                this.lengthHalf = 0.5f * float.Parse(lengthAttrib, CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception e)
                    {
                        // A bad number is logged and reading goes on; a field whose parse failed
                        // keeps its previous value.
                        log.Error("VizMecanum: error parsing " + reader.Name + ": " + e.Message);
                    }
                }
                reader.Close();
            }

            try
            {
                // All three meshes share one try block, so a failure stops the loads that follow
                // it.
                baseCAD.ReadFile(absPath + "\\body.obj");
                baseCAD.FlipMesh(true);

                wheelRightCAD.ReadFile(absPath + "\\wheel_right.obj");
                wheelRightCAD.FlipMesh(true);

                wheelLeftCAD.ReadFile(absPath + "\\wheel_left.obj");
                wheelLeftCAD.FlipMesh(true);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
            }



            // The fill color and the outline color are passed to every Draw call.
            color = new float[3];
            color[0] = 0.3f;
            color[1] = 0.3f;
            color[2] = 1.0f;

            colorOutlines = new float[3];
            colorOutlines[0] = 0.0f;
            colorOutlines[1] = 0.0f;
            colorOutlines[2] = 0.0f;
        }

        /// <summary>
        /// Update visualization meshes based on robot state.
        /// </summary>
        /// <param name="pos">Robot state.</param>
        public override void UpdateGraphics(RobotState pos)
        {
            // The outer push and pop leave the caller's matrix unchanged, and each wheel gets its
            // own push.
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            VizMode vecs = VizMode.Smooth;
            OpenTK.Graphics.OpenGL.GL.Color3(0.4f, 0.4f, 0.4f);
            // The body is drawn at the origin with no lift or rotation.
            if (baseCAD != null)
                baseCAD.Draw(color, colorOutlines, vecs);

            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            // Corner +lengthHalf, +widthHalf uses the right mesh and joint 0 as given; with the
            // defaults it sits at (230, 100, 222.5).
            OpenTK.Graphics.OpenGL.GL.Translate(lengthHalf, wheelRadius, widthHalf);
            OpenTK.Graphics.OpenGL.GL.Rotate(pos.platformJoints[0], 0, 0, 1);
            if (wheelRightCAD != null)
                wheelRightCAD.Draw(color, colorOutlines, vecs);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            // Corner +lengthHalf, -widthHalf uses the left mesh and joint 1 with its sign
            // reversed.
            OpenTK.Graphics.OpenGL.GL.Translate(lengthHalf, wheelRadius, -widthHalf);
            OpenTK.Graphics.OpenGL.GL.Rotate(-pos.platformJoints[1], 0, 0, 1);
            if (wheelLeftCAD != null)
                wheelLeftCAD.Draw(color, colorOutlines, vecs);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            // Corner -lengthHalf, +widthHalf uses the left mesh again, diagonal to the previous
            // one, with joint 3 as given.
            OpenTK.Graphics.OpenGL.GL.Translate(-lengthHalf, wheelRadius, widthHalf);
            OpenTK.Graphics.OpenGL.GL.Rotate(pos.platformJoints[3], 0, 0, 1);
            if (wheelLeftCAD != null)
                wheelLeftCAD.Draw(color, colorOutlines, vecs);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            // Corner -lengthHalf, -widthHalf uses the right mesh with joint 2 reversed, so in
            // corner order the joints are used as 0, 1, 3, 2.
            OpenTK.Graphics.OpenGL.GL.Translate(-lengthHalf, wheelRadius, -widthHalf);
            OpenTK.Graphics.OpenGL.GL.Rotate(-pos.platformJoints[2], 0, 0, 1);
            if (wheelRightCAD != null)
                wheelRightCAD.Draw(color, colorOutlines, vecs);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            // Restores the matrix pushed at the start.
            OpenTK.Graphics.OpenGL.GL.PopMatrix();
        }
    }
}
