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
	/// <summary>
	/// Collision model of a SCARA arm with three rotary joints turning about Z. It can also carry
	/// six linear-axis primitives and one tool primitive.
	/// </summary>
	public class CollisionObjectRobotSCARARRR : CollisionObject
	{
		float h1;
		float h2;
		float h3;
		/** dist is needed for DD and JR kins */
		Vector3[] dist = new Vector3[5];
		float hbase = 200.0f;
		float distx1 = 70.0f;
		float radius1 = 120.0f;
		float radius2 = 100.0f;
		float radius3 = 30.0f;
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public CollisionObjectRobotSCARARRR(string nm, string ty)
		{
			name = nm;
			type = ty;

			// create primitive object for 5 elements
			for (int i = 0; i < 5; i++)
			{
				primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i.ToString()));
			}
			// one primitive for the tool
			primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));
			// primitives with index > 5 are considered external axis elements
			externalAxisFirstIdx = primitives.Count;

			// add six primitives for the linear axes
			primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
			primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
			primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
			primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
			primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
			primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));
			
			/** set distances between the axes   */
			dist[0] = new Vector3(0,0,130); // base to main bearing
			dist[1] = new Vector3(0,0,62.5); // distance of gripper center to base
			dist[2] = new Vector3(0,0,190); // axis two and three
			dist[3] = new Vector3(0,0,220); // stand
			dist[4] = new Vector3(0,0,48); // base to gripper center
			
			// The constructor's defaults are replaced by Init once a Kinematic element has been
			// read.
			for (int i=0; i<5; i++)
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
				while(reader.Read())
				{
					if(reader.NodeType == XmlNodeType.Element)
					{
						if(reader.Name == "Kinematic")
						{
							hbase = float.Parse((reader.GetAttribute("hbase")), CultureInfo.InvariantCulture);
							// h1 to h3 are optional and keep their previous value, which starts at
							// 0, when the attribute is missing. The other attributes are required.
							string sh1 = reader.GetAttribute("h1");
							string sh2 = reader.GetAttribute("h2");
							string sh3 = reader.GetAttribute("h3");
							if(sh1 != null)
							{
								h1 = float.Parse((sh1), CultureInfo.InvariantCulture);
							}
							if(sh2 != null)
							{
								h2 = float.Parse((sh2), CultureInfo.InvariantCulture);
							}
							if(sh3 != null)
							{
								h3 = float.Parse((sh3), CultureInfo.InvariantCulture);
							}
							distx1 = float.Parse((reader.GetAttribute("distx1")), CultureInfo.InvariantCulture);
							radius1 = float.Parse((reader.GetAttribute("radius1")), CultureInfo.InvariantCulture);
							radius2 = float.Parse((reader.GetAttribute("radius2")), CultureInfo.InvariantCulture);
							radius3 = float.Parse((reader.GetAttribute("radius3")), CultureInfo.InvariantCulture);
							
							/** set distances between the axes   */
							dist[0] = new Vector3(0,0,hbase); // base to main bearing
							dist[1] = new Vector3(distx1, 0, 0); // distance of gripper center to base
							dist[2] = new Vector3(radius1, 0, h1); // axis two and three
							dist[3] = new Vector3(radius2, 0, h2); // stand
							dist[4] = new Vector3(radius3, 0, h3); // base to gripper center
							
							for (int i=0; i<5; i++)
							{
								transMat[i] = new Matrix44();
								transMat[i].SetColumnVector(3, dist[i]);
							}
						}
					}
				}
				reader.Close();
				// load collision data in meshes of the robot
				string[] pfad = fn.Split('\\');
				int name_length = pfad[(pfad.Length)-1].Length;
				string foldername = fn.Remove(fn.Length - name_length);
				string name;
				// Only primitives 0 to 3 get meshes. Primitive 4 and the tool are still counted,
				// so they add whatever they already hold.
				name = foldername + "Joint0.obj";
				((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(name);
				name = foldername + "Joint1.obj";
				((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(name);
				name = foldername + "Joint2.obj";
				((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(name);
				name = foldername + "Joint3.obj";
				((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(name);
				
				int cnt = 0;
				for (int i=0; i<5; i++)
				{
					cnt+=((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
				}
				log.InfoFormat(App.LoadString("RobotCollisionObject_PolygonCount", cnt.ToString()));
			}
			catch(Exception e)
			{
				log.Error(App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotSCARALRRR"));
				log.ErrorFormat(e.Message);
			}
			base.Init(fn);
		}
		
		public override int TestCollision(CollisionObject co)
		{
			return 0;
		} // TestCollision

		
		/** sets all elements of the collision object to a position
	   * also considers offset pos and ori
	   * @param p - robot state
	   */
		public override void SetPosition(RobotState p)
		{
			
			position = new RobotState(p);
			
			// calculate new matrix from position relative to base
			Matrix44 currentMat = new Matrix44(offsetPos, offsetOri);
			
			// Runs before the joints are placed, so every arm part follows the linear-axis
			// carriage.
			AddLinearAxisPositionOffset(p.axis, ref currentMat);
			
			// patient 0 is part of the machine base
			((CollisionPrimitiveMesh)primitives[0]).SetPosition(currentMat);

			// The translation to the main bearing is applied before the first rotation, so joint 1
			// turns about the bearing and not about the floor.
			currentMat = transMat[0] * currentMat;
			// rotate joint 1
			transMat[1].SetRotationDeg(Axis.Z, p.axis[0]);
			currentMat = transMat[1] * currentMat;
			((CollisionPrimitiveMesh)primitives[1]).SetPosition(currentMat);
			// rotate joint 2
			transMat[2].SetRotationDeg(Axis.Z, p.axis[1]);
			currentMat = transMat[2] * currentMat;
			((CollisionPrimitiveMesh)primitives[2]).SetPosition(currentMat);
			// rotate joint 3
			transMat[3].SetRotationDeg(Axis.Z, p.axis[2]);
			currentMat = transMat[3] * currentMat;
			((CollisionPrimitiveMesh)primitives[3]).SetPosition(currentMat);

			// Places the external linear-axis primitives, which start at externalAxisFirstIdx.
			SetPositionLinearAxis(p);
		} // SetPosition
	}// class
}
