/*
 * Represents a row of up to six identical linear joints, each shifted along x by its own axis
 * value. Init reads the joint count and offsets from an XML file and loads the same Joint1.obj
 * mesh into every active primitive, and SetPosition places them. Segment tests, graphics updates
 * and mesh loading touch only the first nrOfJoints primitives.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using DravaLix;

using DataTypes;

using System.Windows;
using log4net;
using System.Reflection;

namespace CollisionDetection
{
	class CollisionObjectRobotSeparateJointsLinear : CollisionObject
	{
		/// <summary>
		/// Set from the VariableJoints element; they stay 0 if it is absent.
		/// </summary>
		float m_OffsetX0;
		float m_OffsetY0;
		float m_OffsetZ0;
		float m_LengthX0;
		/** dist is needed for DD and JR kins */
		Vector3[] dist = new Vector3[8];
		Vector3 cartOffset = new Vector3(50,50,50);
		/// <summary>
		/// Number of active primitives, clamped to 0..6 in Init; stays 1 if the file has no Joints
		/// element.
		/// </summary>
		int nrOfJoints = 1;
		float m_distJoints = 100;
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public CollisionObjectRobotSeparateJointsLinear(string nm, string ty)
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
							// int.Parse uses the current culture here, and a missing attribute
							// throws into the outer catch, which skips mesh loading.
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
						else if(reader.Name == "VariableJoints")
						{
							string ox0 = reader.GetAttribute("OffsetX0");
							string oy0 = reader.GetAttribute("OffsetY0");
							string oz0 = reader.GetAttribute("OffsetZ0");
							string lx0 = reader.GetAttribute("LengthX0");
							string dj  = reader.GetAttribute("DistJoints");
							// Has its own try so that a bad value only logs. Fields parsed before
							// the failing one keep their new values, and reading goes on with the
							// next element.
							try
							{
								m_OffsetX0 = float.Parse(ox0, CultureInfo.InvariantCulture);
								m_OffsetY0 = float.Parse(oy0, CultureInfo.InvariantCulture);
								m_OffsetZ0 = float.Parse(oz0, CultureInfo.InvariantCulture);
								m_LengthX0 = float.Parse(lx0, CultureInfo.InvariantCulture);
								m_distJoints = float.Parse(dj, CultureInfo.InvariantCulture);
							}
							catch(Exception e)
							{
								log.Error(App.LoadString("RobotCollisionObject_VariableJointsIllFormed", "CollisionObjectRobotCartesian2AxisLine", e.Message));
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
				name = foldername + "Joint1.obj";
				// Every active joint loads the same mesh file.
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
				log.Error(App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotCartesian2AxisLine"));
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
				// Keeps the hit with the smallest non-negative t, e.g. t = 0.4 on joint 0 and 0.2
				// on joint 1 returns 3. A result of -1 means no hit, and hits at t of 1e9 or more
				// are ignored.
				for(int i=0; i<nrOfJoints; i++)
				{
					t = primitives[i].TestIntersectionWithSegment(start, end, ref intsectp);
					if(t>=0 && t<tmin)
					{
						ret = 2 + i;
						tmin = t;
					}
				}
				// The point returned is then replaced with the translation column of position.mat,
				// whichever joint was hit.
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

			Matrix44 transMatLocal = new Matrix44();
			// With both matrices otherwise identity, this shift and the per-joint translation
			// below cancel except for axis[i] along x: OffsetX0 = 20 and axis[0] = 150 give 170 -
			// 20 = 150.
			transMatLocal[0, 3] = - m_OffsetX0;
			transMatLocal[1, 3] = m_OffsetY0;
			transMatLocal[2, 3] = - m_OffsetZ0;
			currentMat = transMatLocal * currentMat;
			for(int i=0; i<nrOfJoints; i++)
			{
				transMat[i].SetTranslation(m_OffsetX0 + (float)(p.axis[i]), -m_OffsetY0, m_OffsetZ0);
				Matrix44 currentMat2 = transMat[i]*currentMat;
				Matrix44 currentMat2t = currentMat2; 
				currentMat2t[1,3] = currentMat2t[1,3] + i*m_distJoints;
				((CollisionPrimitiveMesh)primitives[i]).SetPosition(currentMat2);
			}
		} // SetPosition
		
		public override void UpdateGraphics( bool vizAlwaysOn)
		{
			bool grph = vizAlwaysOn;
			// Primitives beyond nrOfJoints are not updated here.
			for(int i=0; i<nrOfJoints; i++)
			{
				primitives[i].UpdateGraphics(grph);
			}
		}
	}// class
}
