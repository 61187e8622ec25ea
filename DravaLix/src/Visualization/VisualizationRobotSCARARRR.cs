/*
 * Draws a SCARA-type arm whose three joints all rotate about the vertical GL y axis, using four
 * OBJ models in detailed mode or coloured boxes otherwise. Init reads the base height, per-joint
 * heights, the first offset and the link radii plus detail and trail settings from an XML file,
 * and loads the models from that file's folder. UpdateGraphics picks a drawing path and then calls
 * the base class. The detailed path also shifts the whole arm by each linear external axis that is
 * not independent.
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

	public class VisualizationRobotSCARARRR : VisualizationBase
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        // geometry
		private float hbase = 200;
		private float h1;
		private float h2;
		private float h3;
		private float distx1 = 70;
		private float radius1 = 120;
		private float radius2 = 100;
		private float radius3 = 30;
		private readonly int nrOfAxis = 3;
		private float[] color;
		private float[] colorOutlines;

		public VisualizationRobotSCARARRR()
		{

			this.position = new RobotState(200, 0, 200);
			// Five slots until LoadCAD replaces the array with nrOfAxis + 1 = 4 slots.
			this.jointsCAD = new CADModel[5];
		}

		public override void Init(string path)
		{
			base.Init(path);
			RobotState pos = new RobotState(0, 0, 200);

			try
			{
				System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(path);
				reader.XmlResolver = null;
				reader.MoveToContent();
				while (reader.Read())
				{
					if (reader.NodeType == System.Xml.XmlNodeType.Element)
					{
						if (reader.Name == "Kinematic")
						{
							// hbase is required: if it is missing, float.Parse gets null and
							// throws, which sends the whole read to the fallback branch. h1 to h3
							// are optional and are only parsed when present.
							this.hbase = float.Parse(reader.GetAttribute("hbase"), System.Globalization.CultureInfo.InvariantCulture);
							String ah1 = reader.GetAttribute("h1");
							String ah2 = reader.GetAttribute("h2");
							String ah3 = reader.GetAttribute("h3");
							if (ah1 != null)
								this.h1 = float.Parse(ah1, System.Globalization.CultureInfo.InvariantCulture);
							if (ah2 != null)
								this.h2 = float.Parse(ah2, System.Globalization.CultureInfo.InvariantCulture);
							if (ah3 != null)
								this.h3 = float.Parse(ah3, System.Globalization.CultureInfo.InvariantCulture);
							this.distx1 = ReadFloatAttribute(reader, "distx1");
							this.radius1 = ReadFloatAttribute(reader, "radius1");
							this.radius2 = ReadFloatAttribute(reader, "radius2");
							this.radius3 = ReadFloatAttribute(reader, "radius3");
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
				reader.Close();
			}
			catch (Exception e)
			{
				// Fallback for any read or parse failure. Values parsed before the failure stay,
				// and detailed graphics are turned off, so no CAD is loaded.
				flagDetails = false;
				pos.mat[0, 3] = 400f;
				pos.mat[1, 3] = 100f;
				pos.mat[2, 3] = 200f;
				log.ErrorFormat("VisualizationRobotSCARARRR: Could not read Robot ini file: {0}. Using standard values", e.Message);
			}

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
				log.Info("Robot loaded successfully!");
			}
			catch (Exception e)
			{
				log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
			}
		}

		public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
		{
			// Used by the catch block to pop any matrices left pushed when drawing throws.
			int stackDepth = ModelviewStackDepth();
			try
			{
				// draw stuff
				if (!this.flagDetails)
				{
					UpdateGraphicsCubes();
				}
				else
				{
	UpdateGraphicsCAD(color, colorOutlines);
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
			GL.PushMatrix();
			GL.Translate(this.offsetTrans.x, this.offsetTrans.z, -this.offsetTrans.y);
			GL.Rotate(this.offsetOri.z, new Vector3d(1, 0, 0));
			GL.Rotate(-this.offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(this.offsetOri.x, new Vector3d(0, 1, 0));
            // Only linear axes that move with the robot shift the arm here, each mapped as (x, z,
            // -y).
            for (int i = 0; i < nrOfExternalAxis; i++)
            {
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                    GL.Translate(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y);
            }

            VizMode mode = Visualization(0);
            if (jointsCAD[0] != null)
				jointsCAD[0].Draw(color, colorOutlines, mode);
            // The first moving link starts on top of the base, hbase higher in GL y.
            GL.Translate(0.0f, this.hbase, 0);

            mode = Visualization(1);
            GL.Translate(this.distx1, 0.0f, 0.0f);
			GL.Rotate((float)this.position.axis[0], 0, 1, 0.0f);
			if (jointsCAD[1] != null)
				jointsCAD[1].Draw(color, colorOutlines, mode);

			mode = Visualization(2);
			// Each joint sits at its link radius out along the previous link's local x and at its
			// height h above it. With all angles at 0, the defaults and h values of zero, the tool
			// ends up at x = 70 + 120 + 100 + 30 = 320 and y = 200.
			GL.Translate(this.radius1, this.h1, 0);
			GL.Rotate((float)this.position.axis[1], 0, 1, 0);
			if (jointsCAD[2] != null)
				jointsCAD[2].Draw(color, colorOutlines, mode);

			mode = Visualization(3);
			GL.Translate(this.radius2, this.h2, 0.0f);
			GL.Rotate((float)this.position.axis[2], 0, 1, 0);
			if (jointsCAD[3] != null)
				jointsCAD[3].Draw(color, colorOutlines, mode);
            GL.Translate(this.radius3, this.h3, 0.0f);
            // A -90° turn about z maps local +y onto +x, so the tool points outward along the last
            // link.
            GL.Rotate(-90, 0, 0, 1);
            DrawTool();
            GL.PopMatrix();

		}

		private void UpdateGraphicsCubes()
		{
			// Every box has its own push and pop and rebuilds its transform from the current
			// matrix, so the boxes do not share a chain.
			GL.Disable(EnableCap.Lighting);
			float w = 200;
			Vector3 col = new Vector3(0, 0.8f, 0);
			GL.PushMatrix();
			Cube(w, 0.2f * w, col);
			GL.PopMatrix();
			w = 30;
			GL.PushMatrix();
			col = new Vector3(0.8f, 0f, 0f);
			// The column is at least 30 wide and 400 tall, with width following hbase when hbase
			// is larger.
			Cube(Math.Max(w, this.hbase), 400f, col);
			GL.PopMatrix();
			GL.PushMatrix();
			w = 20;
			col = new Vector3(0.8f, 0.4f, 0f);
			GL.Translate(this.distx1, this.hbase, 0.0f);
			GL.Rotate((float)this.position.axis[0], 0, 1, 0.0f);
			// Turns the frame so that local y points along the arm, the direction toward the next
			// joint.
			GL.Rotate(-90, 0, 0, 1.0f);
			Cube(w, this.radius1, col);
			GL.PopMatrix();
			GL.PushMatrix();
			col = new Vector3(0.4f, 0f, 0.8f);
			// The second link repeats the first joint's placement and rotation, then adds radius1
			// and h1 before applying its own angle.
			GL.Translate(this.distx1, this.hbase, 0.0f);
			GL.Rotate((float)this.position.axis[0], 0, 1, 0.0f);
			GL.Translate(this.radius1, this.h1, 0.0f);
			GL.Rotate((float)this.position.axis[1], 0, 1, 0.0f);
			GL.Rotate(-90, 0, 0, 1.0f);
			Cube(w, this.radius2, col);
			GL.PopMatrix();
			GL.Enable(EnableCap.Lighting);
		}
	}
}
