using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using DravaLix;

using DataTypes;

using System.Windows;
using log4net;
using System.Reflection;

namespace CollisionDetection
{
	/// <summary>
	/// Collision model made of up to six joints that all share the mesh Joint1.obj. Every joint is
	/// placed at the same base pose with no translation, and the axis values are not used.
	/// </summary>
	class CollisionObjectRobotSeparateJointsRotational : CollisionObject
	{
		/** dist is needed for DD and JR kins */
		Vector3[] dist = new Vector3[8];
		Vector3 cartOffset = new Vector3(50,50,50);
		int nrOfJoints = 1;
		float m_distJoints = 200;
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public CollisionObjectRobotSeparateJointsRotational(string nm, string ty)
		{
			name = nm;
			type = ty;

			// create primitive object for 6 elements
			for (int i=0; i<6; i++)
			{
				primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i.ToString()));
			}
			
			/** set distances between the axes   */
			dist[0] = new Vector3(0,0,205); // base to main bearing
			dist[1] = new Vector3(0,0,0); // distance of gripper center to base
			dist[2] = new Vector3(0,0,350); // axis two and three
			dist[3] = new Vector3(0,0,0); // stand
			
			for (int i=0; i<6; i++)
			{
				transMat[i] = new Matrix44();
				transMat[i].SetColumnVector(3, dist[0]);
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
						if(reader.Name == "Joints")
						{
							// Clamped to 0 to 6 to match the six primitives created in the
							// constructor.
							int nr = int.Parse(reader.GetAttribute("NrOfJoints"));
							if(nr<=0)
							{
								nr=0;
							}
							if(nr>6)
							{
								nr=6;
							}
							nrOfJoints = nr;
						}
					}
				}
				reader.Close();
				// load collision data in meshes of the robot
				string[] pfad = fn.Split('\\');
				int name_length = pfad[(pfad.Length)-1].Length;
				string foldername = fn.Remove(fn.Length - name_length);
				string name;
				name = foldername + "Joint1.obj";
				for(int i=0; i<nrOfJoints; i++)
				{
					((CollisionPrimitiveMesh)primitives[i]).LoadFromFile(name);
				}
				int cnt = 0;
				for(int i=0; i<nrOfJoints; i++)
				{
					cnt+=((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
				}
				log.InfoFormat(App.LoadString("RobotCollisionObject_PolygonCount", cnt.ToString()));
			}
			catch(Exception e)
			{
				log.Error(App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotSeparateJointsRotational"));
				log.ErrorFormat(e.Message);
			}
			base.Init(fn);
		}
		public override int TestIntersectionSegment( Vector3 start, Vector3 end, ref Vector3 intsectp)
		{
			int ret = -1;
			lock(this)
			{
				double t;
				double tmin = 1e9;
				// Returns the index plus 2 of the nearest joint hit, measured by the smallest t
				// that is not negative, or -1 if nothing is hit.
				for(int i=0; i<nrOfJoints; i++)
				{
					t = primitives[i].TestIntersectionWithSegment(start, end, ref intsectp);
					if(t>=0 && t<tmin)
					{
						ret = 2 + i;
						tmin = t;
					}
				}
				// This overwrites the hit point with the translation of the robot's position.
				intsectp = new Vector3(position.mat.GetColumnVector(3));
			}
			return ret;
		}

		
		/** sets all elements of the collision object to a position
	   * also considers offset pos and ori
	   * @param p - robot state
	   */
		public override void SetPosition(RobotState p)
		{
			
			position = new RobotState(p);
			
			// calculate new matrix from position relative to base
			Matrix44 currentMat = new Matrix44(offsetPos, offsetOri);

			for(int i=0; i<nrOfJoints; i++)
			{
				// Clears the translation so each joint sits at the offset pose itself.
				transMat[i].SetTranslation(0, 0, 0);
				Matrix44 currentMat2 = transMat[i]*currentMat;
				Matrix44 currentMat2t = currentMat2; 
				currentMat2t[1,3] = currentMat2t[1,3] + i*m_distJoints;
				((CollisionPrimitiveMesh)primitives[i]).SetPosition(currentMat2);
			}
		} // SetPosition
		
		public override void UpdateGraphics( bool vizAlwaysOn)
		{
			bool grph = vizAlwaysOn;
			for(int i=0; i<nrOfJoints; i++)
			{
				primitives[i].UpdateGraphics(grph);
			}
		}
	}// class
}
