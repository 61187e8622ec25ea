/*
 * Draws a five-axis serial arm with OpenGL, either from six OBJ models or, when detailed graphics
 * are off, from boxes. Init reads the link lengths lz0 to lz5 plus detail and trail settings from
 * an XML file, loads the models from the same folder when requested, and sets the colours.
 * UpdateGraphics then takes one of the two drawing paths and finishes by calling the base class.
 * Both paths build a single transform chain: each link is translated along GL y by its length and
 * then rotated by its joint angle from position.axis.
 */
namespace Visualization
{

	using DataTypes;
	using log4net;
	using OpenTK;
	using OpenTK.Graphics.OpenGL;
	using System;
    using System.Collections.Generic;
    using System.Reflection;
	using System.Xml;
	using Vector3 = DataTypes.Vector3;

	public class VisualizationRobotRebelKid : VisualizationBase
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		// geometry
		private float lz0;
		private float lz1;
		private float lz2;
		private float lz3;
		private float lz4;
		private float lz5;
		private int nrOfAxis = 5;
		private bool toolAttached;
		private float[] color;
		private float[] colorOutlines;

		public VisualizationRobotRebelKid()
		{

			this.position = new RobotState(0, 0, 0);
			nrOfAxis = 5;
			// Six slots, one per OBJ model: the base plus five moving links.
			this.jointsCAD = new CADModel[nrOfAxis + 1];
		}

		public override void Init(string path)
		{
			base.Init(path);
			RobotState pos = new RobotState(0, 0, 1000);

			try
			{
				using (XmlTextReader reader = new XmlTextReader(path))
				{
					reader.XmlResolver = null;
					reader.MoveToContent();
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.Name == "Kinematic")
							{
								this.lz0 = ReadFloatAttribute(reader, "lz0");
								this.lz1 = ReadFloatAttribute(reader, "lz1");
								this.lz2 = ReadFloatAttribute(reader, "lz2");
								this.lz3 = ReadFloatAttribute(reader, "lz3");
								this.lz4 = ReadFloatAttribute(reader, "lz4");
								this.lz5 = ReadFloatAttribute(reader, "lz5");
							}
							if (reader.Name == "Graphics")
							{
								flagDetails = bool.Parse(reader.GetAttribute("detailed"));
							}
							if (reader.Name == "Trail")
							{
								ReadTrailSettings(reader);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
                // Fallback after any read or parse failure. lz0 to lz4 get fixed lengths, while
                // lz5 keeps its current value, which is zero if Kinematic was never read.
                flagDetails = false;
                pos.mat[0, 3] = 400f;
				pos.mat[1, 3] = 100f;
				pos.mat[2, 3] = 200f;
                this.lz0 = 110;
                this.lz1 = 60;
                this.lz2 = 240;
                this.lz3 = 300;
                this.lz4 = 70;
                this.toolAttached = false;
				log.ErrorFormat("VisualizationRobotRebelKid: Could not read Robot ini file: {0}. Using standard values", e.Message);
			}

			// Takes the folder part of the path by removing everything after the last backslash.
			// CAD files are then loaded from that folder.
			string[] parts = path.Split('\\');
			int wordlength = parts[parts.Length - 1].Length;
			string folder = path.Remove(path.Length - wordlength);
			if (flagDetails)
				LoadCAD(folder);

			this.color = new float[3];
			this.colorOutlines = new float[3];
			this.color[0] = 0.3f;
			this.color[1] = 0.3f;
			this.color[2] = 1.0f;

			this.colorOutlines[0] = 0f;
			this.colorOutlines[1] = 0f;
			this.colorOutlines[2] = 0f;
		}

		private void LoadCAD(string path)
		{
			try
			{
				jointsCAD = new CADModel[nrOfAxis + 1];
				jointsCAD[0] = new CADModel();
				jointsCAD[0].ReadFile(path + "Joint0.obj");
				jointsCAD[1] = new CADModel();
				jointsCAD[1].ReadFile(path + "Joint1.obj");
				jointsCAD[2] = new CADModel();
				jointsCAD[2].ReadFile(path + "Joint2.obj");
				jointsCAD[3] = new CADModel();
				jointsCAD[3].ReadFile(path + "Joint3.obj");
				jointsCAD[4] = new CADModel();
				jointsCAD[4].ReadFile(path + "Joint4.obj");
				jointsCAD[5] = new CADModel();
				jointsCAD[5].ReadFile(path + "Joint5.obj");
				log.Info("Robot loaded successfully!");
			}
			catch (Exception e)
			{
				log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
			}
		}


		public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
		{
			// Lets the catch block pop the modelview stack back to this depth if drawing throws
			// midway.
			int stackDepth = ModelviewStackDepth();
			try
			{
				// draw stuff
				if (this.flagDetails)
				{
	UpdateGraphicsCAD(this.color, this.colorOutlines);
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
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
		}

		private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
		{
			double x = position.mat[0, 3];
			double y = position.mat[1, 3];
			double z = position.mat[2, 3];
			GL.PushMatrix();
			// The offset is applied first, using the (x, z, -y) axis mapping. Under OpenGL's
			// post-multiplication, the last rotation call (about GL y) is the first one to act on
			// the model.
			GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));

            VizMode mode = Visualization(0);
			GL.Color3(0.4, 0.4, 0.4);
			if (jointsCAD[0] != null)
				jointsCAD[0].Draw(color, colorOutlines, mode);

			mode = Visualization(1);
			GL.Color3(0.4, 0.4, 0.4);
			// Translating before rotating makes each joint turn about its own base, at the tip of
			// the previous link. For example, axis[0] = 90 swings everything above the base 90°
			// about the vertical.
			GL.Translate(0.0f, lz0, 0);				
			GL.Rotate((float)position.axis[0], 0, 1, 0.0f);			
			if (jointsCAD[1] != null)
				jointsCAD[1].Draw(color, colorOutlines, mode);

			mode = Visualization(2);
			GL.Color3(0.4, 0.4, 0.4);
			GL.Translate(0.0f, lz1, 0.0f);
			// Axes 1 and 3 rotate about GL z with a negated angle, while axes 0, 2 and 4 rotate
			// about GL y.
			GL.Rotate(-(float)position.axis[1], 0.0f, 0.0f, 1);			
			if (jointsCAD[2] != null)
				jointsCAD[2].Draw(color, colorOutlines, mode);

			mode = Visualization(3);
			GL.Color3(0.4, 0.4, 0.4);
			GL.Translate(0, lz2, 0);			
			GL.Rotate((float)position.axis[2], 0, 1, 0);
			if (jointsCAD[3] != null)
				jointsCAD[3].Draw(color, colorOutlines, mode);

			mode = Visualization(4);
			GL.Color3(0.4, 0.4, 0.4);
			GL.Translate(0.0f, lz3, 0.0f);			
			GL.Rotate(-(float)position.axis[3], 0f, 0f, 1);
			if (jointsCAD[4] != null)
				jointsCAD[4].Draw(color, colorOutlines, mode);

			mode = Visualization(5);
			GL.Translate(0.0f, lz4, 0);			
			GL.Rotate((float)position.axis[4], 0, 1, 0);
			if (jointsCAD[5] != null)
				jointsCAD[5].Draw(color, colorOutlines, mode);

			// There is no push between links, so the tool inherits the full accumulated chain plus
			// lz5.
			GL.Translate(0.0f, lz5, 0.0f);
			DrawTool();
			GL.PopMatrix();
		}

		/// <summary>
		/// In box mode the chain starts from the current matrix, which is saved and restored, and the
		/// joint rotations differ from the detailed mode: joint 1 gets an extra 180°, and the z rotations
		/// are not negated.
		/// </summary>
		private void UpdateGraphicsCubes()
		{
			double x = position.mat[0, 3];
			double y = -position.mat[1, 3];
			double z = position.mat[2, 3];

			Vector3 col = new Vector3(0.4f, 0.4f, 0.4f);
			// Base box width. The later links use 1.1, 0.8 and 0.83 times this value.
			float dx = 80;
			GL.PushMatrix();
			// Five boxes are drawn with four joint rotations between them; axis[4] is not shown in
			// this mode.
			Cube(dx * 1.5f, lz0, col);
			GL.Translate(0f, lz0, 0);
			GL.Rotate(180 + (float)position.axis[0], 0, 1, 0);
			Cube(dx * 1.1f, lz1, col);
			GL.Translate(0f, lz1, 0);
			GL.Rotate((float)position.axis[1], 0, 0, 1);
			Cube(0.8f * dx, lz2, col);
			GL.Translate(0f, lz2, 0);
			GL.Rotate((float)position.axis[2], 0, 1, 0);
			Cube(0.83f * dx, lz3, col);
			GL.Translate(0f, lz3, 0);
			GL.Rotate((float)position.axis[3], 0, 0, 1);
			Cube(0.83f * dx, lz4, col);
			// Restores the modelview matrix saved before the chain, so the marker is placed in
			// absolute coordinates under the camera transform set earlier.
			GL.PopMatrix();
			GL.PushMatrix();
			// The marker turns red when the first digital output is set, and stays grey otherwise.
			if (position.digitalOut[0])
			{
				col = new Vector3(1.0f, 0.2f, 0.2f);
			}
			// y was negated when it was read, so this follows the (x, z, -y) mapping, with the
			// marker lowered by 5.
			GL.Translate(x, z - 5, y);
			Cube(10, 10, col);
			GL.PopMatrix();
			// Resets the current colour to grey for whatever is drawn next.
			GL.Color3(0.4, 0.4, 0.4);
		}
	}
}
