/*
 * Draws a static scene object loaded from a geometry file at a fixed offset and orientation. When
 * processType is "welding", each UpdateGraphics call samples the global pose of robot 0. While
 * digital output channelWelding is on, it records the tool position in the object's local frame,
 * then draws every recorded point as a sphere whose color cools from red toward blue.
 * ResetToProgramRestart empties the recorded path.
 */
using DataTypes;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;

namespace Visualization
{
	internal class VisualizationStaticObject : VisualizationBase
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public CADModel centerModel;

		public double[] boundingBox;
		
		private string geoFile;
		private float[] color = null;
		private float[] colorOutlines = null;
		private DateTime nowTime, lastTime;

		public List<processPoint> processPath;
		public int channelWelding = 4;
		public string processType = "None";
		public double processMarkerSize = 10;

		/// <summary>
		/// The parameterless constructor loads no geometry and leaves processPath null, with
		/// processType staying "None".
		/// </summary>
		public VisualizationStaticObject()
		{

		}

		public VisualizationStaticObject(int nr, string name, Vector3 t, Vector3 o, Vector3 col, string fn)
		{
			offsetTrans = new DataTypes.Vector3(t);
			offsetOri = new DataTypes.Vector3(o);
			jointsCAD = new CADModel[1];
			jointsCAD[0] = new CADModel();

			geoFile = fn;
			boundingBox = new double[6];
			color = new float[3];
			colorOutlines = new float[3];
			color[0] = col.x;
			color[1] = col.y;
			color[2] = col.z;
			colorOutlines[0] = 0;
			colorOutlines[1] = 0;
			colorOutlines[2] = 0;
			lastTime = DateTime.Now;
			nowTime = DateTime.Now;

			// Objects built with this constructor trace welding paths by default.
			processType = "welding";
			processPath = new List<processPoint>();

			this.name = name;
			type = "StaticObject";

			try
			{
				// A failed geometry load is only logged, so the object still exists with an empty
				// model.
				this.jointsCAD[0].ReadFile(geoFile, ref boundingBox);
				log.InfoFormat("Loaded Static Object {0}", name);
			}
			catch (Exception ex)
			{ 
				log.ErrorFormat("Could not load Static Scene Object: {0}", ex.Message);
			}
		}

		~VisualizationStaticObject()
		{

		}

		public void Init()
		{
		}

		public void AddWeldingPathPoint()
		{
			RobotState tcpState = new RobotState();
			Blackboard.Instance.GetPoseGlobal(0, ref tcpState);

			// Channels are 1-based, so the default channel 4 reads digitalOut[3].
			if (!tcpState.digitalOut[channelWelding - 1]) return; // welding not active, don't add point

			Vector3 posLocal = new Vector3(tcpState.mat.GetColumnVector(3));
			// Builds the object frame: the position-table rotation with the object's offset as
			// translation.
			Matrix44 mat = new Matrix44(Blackboard.Instance.positionTable);

			mat.SetColumnVector(3, offsetTrans);

			float x = 0;
			float y, z;
			float a = x;
			z = x;
			y = x;
			// The three extracted angles land in y, z and a in that order, and the first two are
			// negated before the matrix is rebuilt.
			mat.MatrixToABC(ref y, ref z, ref a);
			y *= -1;
			z *= -1;
			mat.ABCToMatrix(y, z, a);

			// Converts the tool position into this object's frame, matching the frame set up in
			// UpdateGraphics before the points are drawn.
			posLocal = Matrix44.inverse(mat) * posLocal;
			
			// add last point to process path
			double dist = 0;
			// The first point is added unconditionally; dist then stays 0, so the spacing check
			// below adds nothing more on that call.
			if (processPath.Count > 0)
				dist = Vector3.Magnitude(posLocal - processPath[processPath.Count - 1].pos);
			else
			{ 
				processPoint tempPoint = new processPoint { pos = new Vector3(posLocal), temp = 300 };
				processPath.Add(tempPoint);
			}
			// With a marker size of 10 the threshold is about 3.33, so a point 4 away from the
			// last is added and one 3 away is not.
			if (dist > processMarkerSize / 3)
			{
				processPoint tempPoint = new processPoint { pos = new Vector3(posLocal), temp = 300 };
				processPath.Add(tempPoint);
			}
		}

		private void UpdateWeldingPath()
		{
			float[] weldingit_specular = { 1.0f, 1.0f, 1.0f };

			processPoint posTemp = new processPoint();

			for (int i = 0; i < processPath.Count; i++)
			{
				posTemp.pos = new Vector3(processPath[i].pos);
				posTemp.temp = processPath[i].temp;

				float maxTemp = 300;
				// The color runs from red to blue with temperature: at 300 it is (1, 0, 0), and at
				// 150 it is (0.5, 0, 0.5).
				weldingit_specular[0] = posTemp.temp / maxTemp;
				weldingit_specular[1] = 0;
				weldingit_specular[2] = 1.0f - posTemp.temp / maxTemp;

				GL.Enable(EnableCap.Lighting);
				GL.Material(MaterialFace.Front, MaterialParameter.Ambient, weldingit_specular);
				GL.Material(MaterialFace.Front, MaterialParameter.Diffuse, weldingit_specular);
				GL.Material(MaterialFace.Front, MaterialParameter.Specular, weldingit_specular);

				// Each draw lowers a point's temperature by 0.5 and writes the cooled point back
				// into the list.
				posTemp.temp -= 0.5f; // Stupid cooling law
				processPath[i] = posTemp;

				Scene.Glu.DrawSphere(posTemp.pos, (float)processMarkerSize, 8);
			}
		}

		public override void ResetToProgramRestart()
		{
			base.ResetToProgramRestart();

			// Clearing the path makes a restarted program begin with no recorded weld points.
			processPath.Clear();
		}

		public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
		{
			try
			{
				OpenTK.Graphics.OpenGL.GL.PushMatrix();
				// The object's y offset is mapped to negative z in the scene, and z to scene y.
				OpenTK.Graphics.OpenGL.GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
				OpenTK.Graphics.OpenGL.GL.Rotate(offsetOri.x, 0, 1, 0);
				OpenTK.Graphics.OpenGL.GL.Rotate(-offsetOri.y, 0, 0, 1);
				OpenTK.Graphics.OpenGL.GL.Rotate(offsetOri.z, 1, 0, 0);

				jointsCAD[0].Draw(color, colorOutlines, Scene.SceneManager.Instance.VizualizationMode);

				// Points are added and drawn inside this pushed matrix, so they share the object's
				// transform.
				if (processType.ToLower() == "welding")
				{
					AddWeldingPathPoint();

					UpdateWeldingPath();
				}

				OpenTK.Graphics.OpenGL.GL.PopMatrix();
			}
			catch (Exception e)
			{
				// Any drawing error is logged only at debug level and the frame continues.
				log.DebugFormat(e.Message);
			}
		}
	}
}
