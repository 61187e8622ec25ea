/*
 * Draws a two-wheel differential-drive mobile platform using OpenTK's fixed-function matrix stack.
 * Init reads the wheel radius and platform width from the platform's XML file, loads body and
 * wheel meshes from the same folder, and sets the draw colors. UpdateGraphics uses these values to
 * draw the body raised by the wheel radius and one wheel on each side, turning each wheel by its
 * own platform joint angle.
 */
using System.Globalization;
using System.Xml;
using DataTypes;
using log4net;
using OpenTK.Graphics.OpenGL;
using System;
using System.Reflection;

namespace Visualization
{

    /// <summary>
    /// Class for Visualization of Differential Platform
    /// </summary>
    class VisuPlatformDifferential : VisuPlatformBase
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Cad model for base
        /// </summary>
        private float[] color, colorOutlines;
        /// <summary>
        /// The meshes are created with the object, so Draw is called even when loading fails; one
        /// wheel mesh is drawn twice, once per side.
        /// </summary>
        CADModel baseCAD = new CADModel();
        CADModel wheelCAD = new CADModel();
        /// <summary>
        /// These defaults apply when the XML lacks the attributes; widthHalf is the distance of
        /// each wheel from the center along Z.
        /// </summary>
        float widthHalf = 222.5f;
        float wheelRadius = 100.0f;

        public VisuPlatformDifferential()
        { }

        ~VisuPlatformDifferential()
        { }

        /// <summary>
        /// Init meshes for visualization of Differential Platform components
        /// </summary>
        public override void Init(string path)
        {
            // Expects Data\MobilePlatforms\<path>\<path>.xml plus body.obj and wheel.obj in that
            // folder under the root directory.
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

                            // If attributes are missing, use default values
                            if (wheelRadiusAttrib != null)
                                this.wheelRadius = float.Parse(wheelRadiusAttrib, CultureInfo.InvariantCulture);
                            // The width is halved on reading; e.g. PlatformWidth 445 gives
                            // widthHalf 222.5, which is the default.
                            if (widthAttrib != null)
                                this.widthHalf = 0.5f * float.Parse(widthAttrib, CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception e)
                    {
                        // A bad number is logged and reading goes on; a field whose parse failed
                        // keeps its previous value.
                        log.Error("VisuPlatformDifferential: error parsing " + reader.Name + ": " + e.Message);
                    }
                }
                reader.Close();
            }

            try
            {
                // Both meshes share one try block, so a failed body load also skips the wheel
                // load.
                baseCAD.ReadFile(absPath + "\\body.obj");
                baseCAD.FlipMesh(true);

                wheelCAD.ReadFile(absPath + "\\wheel.obj");
                wheelCAD.FlipMesh(true);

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
            // The outer push and pop leave the caller's matrix unchanged, and each part gets its
            // own push so its transform does not carry over to the next part.
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            VizMode vecs = VizMode.Smooth;
            OpenTK.Graphics.OpenGL.GL.Color3(0.4f, 0.4f, 0.4f);
            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            // Lifts the body by wheelRadius along Y and turns it 180 degrees about the Y axis.
            OpenTK.Graphics.OpenGL.GL.Translate(0.0f, wheelRadius, 0.0f);
            OpenTK.Graphics.OpenGL.GL.Rotate(180.0f, 0.0f, 1.0f, 0.0f);
            if (baseCAD != null)
                baseCAD.Draw(color, colorOutlines, vecs);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            OpenTK.Graphics.OpenGL.GL.PushMatrix();
                OpenTK.Graphics.OpenGL.GL.Translate(0.0f, wheelRadius, widthHalf);
                // The wheel at +widthHalf turns by joint 0 with the sign reversed; GL.Rotate takes
                // degrees, so the joint value acts as degrees about Z.
                OpenTK.Graphics.OpenGL.GL.Rotate(-pos.platformJoints[0], 0, 0, 1);
                if (wheelCAD != null)
                wheelCAD.Draw(color, colorOutlines, vecs);

            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            OpenTK.Graphics.OpenGL.GL.PushMatrix();
            OpenTK.Graphics.OpenGL.GL.Translate(0.0f, wheelRadius, -widthHalf);
            // The wheel at -widthHalf turns by joint 1 as given, without sign reversal.
            OpenTK.Graphics.OpenGL.GL.Rotate(pos.platformJoints[1], 0, 0, 1);
            if (wheelCAD != null)
                wheelCAD.Draw(color, colorOutlines, vecs);
            OpenTK.Graphics.OpenGL.GL.PopMatrix();

            // Restores the matrix pushed at the start.
            OpenTK.Graphics.OpenGL.GL.PopMatrix();
        }
    }
}
