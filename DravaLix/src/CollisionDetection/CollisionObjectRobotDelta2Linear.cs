/*
 * Models a delta robot with two linear rails as a collision object of three meshes, two of which
 * follow the rails. The constructor creates the meshes and default transforms. Init reads the rail
 * geometry from the Kinematic element of an XML file, derives the rail lines in PrepareKinematic
 * and loads meshes from the file's folder. SetPosition then moves the two rail meshes to points on
 * those lines given by the first two axis values, so Init must run first.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using DataTypes;
using System.Windows;
using log4net;
using System.Reflection;
using DravaLix;

namespace CollisionDetection
{
	public class CollisionObjectRobotDelta2Linear : CollisionObject
	{
		/** dist is needed for DD and JR kins */
		Vector3[] dist = new Vector3[5];
		/// <summary>
		/// Defaults used when Init finds no Kinematic element. Each rail end is an X distance from
		/// the centre, negated for the left rail, and a Z distance measured down from mountZ.
		/// </summary>
		float mountZ = 760f;
		float posLUX = 100f;
		float posLUZ = 200f;
		float posLDX = 250f;
		float posLDZ = 50f;
		float posRUX = 100f;
		float posRUZ = 200f;
		float posRDX = 250f;
		float posRDZ = 50f;
		float distStab = 30f;
		float lengthJoint = 400f;
		float tcpLeft = 10f;
		float tcpRight = 10f;
		float tcpHeight = 20f;
		float connectorDepth = 10f;

		/// <summary>
		/// Current values of the axes (including rail)
		/// </summary>
		Vector3[] linAxisStart = new Vector3[2];
		/// <summary>
		/// Index 0 is the left rail and index 1 the right rail; PrepareKinematic fills these from
		/// the pos fields.
		/// </summary>
		Vector3[] linAxisEnd = new Vector3[2];
		Vector3[] linAxisDirection = new Vector3[2];
		Vector3[] linAxisCurrent = new Vector3[2];
		Vector3[] tcpOffsets = new Vector3[3];
		Vector3[] jointOffsets = new Vector3[3];

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public CollisionObjectRobotDelta2Linear(string nm, string ty)
		{
			name = nm;
			type = ty;

			// create primitive object for two links
			for (int i = 0; i < 3; i++)
			{
				// Three meshes with suffixes _A0 to _A2, so externalAxisFirstIdx below becomes 4.
				primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i.ToString()));
			}
			// primitives with index > 3 are considered external axis elements
			externalAxisFirstIdx = primitives.Count + 1;
			
			/** set distances between the axes   */
			dist[0] = new Vector3(0, 0, 130); // base to main bearing
			dist[1] = new Vector3(0, 0, 62.5); // distance of gripper center to base
			dist[2] = new Vector3(0, 0, 190); // axis two and three
			dist[3] = new Vector3(0, 0, 220); // stand
			dist[4] = new Vector3(0, 0, 48); // base to gripper center

			// Only the first three distances become translations here; Init replaces all five
			// transforms with the mountZ translation.
			for (int i = 0; i < 3; i++)
			{
				transMat[i] = new Matrix44();
				transMat[i].SetColumnVector(3, dist[i]);
			}
		}
		public override void Init(string fn)
		{
			try
			{
				XmlTextReader reader = new XmlTextReader(fn);
				reader.MoveToContent();
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (reader.Name == "Kinematic")
						{
							// If any of these attributes is missing, float.Parse receives null and
							// throws. The outer catch then logs it, fields parsed so far keep
							// their new values, and PrepareKinematic and mesh loading are skipped.
							mountZ = float.Parse((reader.GetAttribute("mountZ")), CultureInfo.InvariantCulture);
							posLUX = float.Parse((reader.GetAttribute("railLUX")), CultureInfo.InvariantCulture);
							posLUZ = float.Parse((reader.GetAttribute("railLUZ")), CultureInfo.InvariantCulture);
							posLDX = float.Parse((reader.GetAttribute("railLDX")), CultureInfo.InvariantCulture);
							posLDZ = float.Parse((reader.GetAttribute("railLDZ")), CultureInfo.InvariantCulture);
							posRUX = float.Parse((reader.GetAttribute("railRUX")), CultureInfo.InvariantCulture);
							posRUZ = float.Parse((reader.GetAttribute("railRUZ")), CultureInfo.InvariantCulture);
							posRDX = float.Parse((reader.GetAttribute("railRDX")), CultureInfo.InvariantCulture);
							posRDZ = float.Parse((reader.GetAttribute("railRDZ")), CultureInfo.InvariantCulture);
							lengthJoint = float.Parse((reader.GetAttribute("lengthJoint")), CultureInfo.InvariantCulture);
							distStab = float.Parse((reader.GetAttribute("distStab")), CultureInfo.InvariantCulture);
							connectorDepth = float.Parse((reader.GetAttribute("connDepth")), CultureInfo.InvariantCulture); // depth of the end pieces of the smaller links
							tcpLeft = float.Parse(reader.GetAttribute("tcpLeft"), CultureInfo.InvariantCulture);
							tcpRight = float.Parse(reader.GetAttribute("tcpRight"), CultureInfo.InvariantCulture);
							tcpHeight = float.Parse(reader.GetAttribute("tcpHeight"), CultureInfo.InvariantCulture);
							dist[0] = new Vector3(0, 0, mountZ); // base to main bearing
							// All five transforms get the same base-to-bearing translation;
							// SetPosition later overwrites the translation of transforms 1 and 2
							// with the rail points.
							for (int i = 0; i < 5; i++)
							{
								transMat[i] = new Matrix44();
								transMat[i].SetColumnVector(3, dist[0]);
							}
						}
					}
				}
				reader.Close();
				// Runs after the whole file is read, so the rails use the parsed values, or the
				// field defaults if the file has no Kinematic element.
				PrepareKinematic();

				// load collision data in meshes of the robot
				string[] pfad = fn.Split('\\');
				int name_length = pfad[(pfad.Length) - 1].Length;
				string foldername = fn.Remove(fn.Length - name_length);
				string name;
				// Joint2.obj goes to the mesh on the left rail and Joint1.obj to the mesh on the
				// right rail; primitives[0] gets no mesh here.
				name = foldername + "Joint2.obj";
				((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(name);
				name = foldername + "Joint1.obj";
				((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(name);

				int cnt = 0;
				for (int i = 0; i < 3; i++)
				{
					cnt += ((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
				}
				log.InfoFormat(App.LoadString("RobotCollisionObject_PolygonCount", cnt.ToString()));
			}
			catch (Exception e)
			{
				log.Error(App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotDeltaLinear"));
				log.ErrorFormat(e.Message);
			}
			base.Init(fn);
		}

		void PrepareKinematic()
		{
			// With the defaults the left rail runs from (-100, 0, 560) to (-250, 0, 710), so its
			// unit direction is about (-0.707, 0, 0.707); the right rail mirrors it in x.
			linAxisStart[0] = new Vector3(-posLUX, 0f, mountZ - posLUZ);
			linAxisEnd[0] = new Vector3(-posLDX, 0f, mountZ - posLDZ);
			linAxisDirection[0] = new Vector3(linAxisEnd[0] - linAxisStart[0]);
			linAxisDirection[0].Normalize();
			linAxisCurrent[0] = linAxisStart[0];
			
			linAxisStart[1] = new Vector3(posRUX, 0f, mountZ - posRUZ);
			linAxisEnd[1] = new Vector3(posRDX, 0f, mountZ - posRDZ);
			linAxisDirection[1] = new Vector3(linAxisEnd[1] - linAxisStart[1]);
			linAxisDirection[1].Normalize();
			linAxisCurrent[1] = linAxisStart[1];

			jointOffsets[0] = new Vector3(0, connectorDepth, 0);
			tcpOffsets[0] = new Vector3(-tcpLeft, connectorDepth, 0);

			jointOffsets[1] = new Vector3(45, connectorDepth, 0);
			tcpOffsets[1] = new Vector3(tcpRight, connectorDepth, 0);
			
			jointOffsets[2] = new Vector3(0, 0, 0);
			tcpOffsets[2] = new Vector3(-tcpLeft, 0, 0);
		}
		
		/// <summary>
		/// Reports 0 whatever object is passed in.
		/// </summary>
		public override int TestCollision(CollisionObject co)
		{
			return 0;
		} // TestCollision


		public override void SetPosition(RobotState p)
		{

			position = new RobotState(p);

			// linear axes
			for (int i = 0; i < 2; i++)
			{
				// An axis value is a distance along the rail from its start point: with the
				// default left rail, axis[0] = 100 gives about (-170.7, 0, 630.7).
				linAxisCurrent[i] = linAxisStart[i] + (position.axis[i] * linAxisDirection[i]);
			}

			// calculate new matrix from position relative to base
			Matrix44 currentMat = new Matrix44();
			Matrix44 jointMat;

			// translate joint matrices to point onto actual positio of axes
			transMat[1].SetColumnVector(3, linAxisCurrent[0]);
			jointMat = transMat[1] * currentMat;
			((CollisionPrimitiveMesh)primitives[1]).SetPosition(jointMat);

			transMat[2].SetColumnVector(3, linAxisCurrent[1]);
			jointMat = transMat[2] * currentMat;
			((CollisionPrimitiveMesh)primitives[2]).SetPosition(jointMat);

		} // SetPosition
	}// class
}
