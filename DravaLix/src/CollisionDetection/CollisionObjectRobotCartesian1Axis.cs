using System;
using System.Collections.Generic;
using System.IO;
using DataTypes;
using System.Xml;
using System.Globalization;
using System.Reflection;
using log4net;

/// <summary>
/// Collision Detection namespace.
/// </summary>
namespace CollisionDetection
{
    /// <summary>
    /// CollsionObejctRobot extends the colliosn object class and implements a cartesian robot.
    /// This robot consists of 5 parts: Robot Base, Axis 1, Axis 2, Axis 3, Tool.
    ///  </summary>
    public class CollisionObjectRobotCartesian1Axis : CollisionObject
    {
        /// <summary>
        /// Cartesian gantry with base, X, Y and Z axes plus a tool. Primitives 0 to 3 are the axes
        /// and primitive 4 is the tool mesh. With variable joints, the axes are drawn from the
        /// three variable mesh arrays instead.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Translation matrices for each of the components.<br>
        /// </summary>
        private DataTypes.Matrix44[] transMat = new DataTypes.Matrix44[13];

		/// <summary>
        /// Translation from one component to the next, x and z direction.<br>
        /// </summary>
        private Vector3[] dist = new Vector3[8];

        /// <summary>
        /// Translation from base frame to robot zero position, x and z direction.<br>
        /// </summary>
        private Vector3 cartOffset = new Vector3(50.0f, 50.0f, 50.0f);

		private DataTypes.RobotState robPos = new DataTypes.RobotState();

		private bool m_bVariableJoints = false;

		/// <summary>
		/// Primitive mesh for the 9 potential positions of Joint 0 (in x-y-plane)
		/// </summary>
		private CollisionPrimitiveMesh[] m_VariableJoint0; // global mesh objcet for variable X and Y
		private float m_OffsetX0 = 0; // x-joint link to joint 0 link distance
		private float m_OffsetY0 = 0; // y-joint link to joint 0 link distance
		private float m_OffsetZ0 = 0; // z-joint link to joint 0 link distance
		private float m_LengthX0 = 0; //joint 0 link x length
		private float m_LengthY0 = 0; //joint 0 link y length

		/// <summary>
		/// Primitive mesh for the 3 potential positions of Joint 1 (in y-axis direction)
		/// </summary>
		private CollisionPrimitiveMesh[] m_VariableJoint1; // global mesh objcet for variable Y
		private float m_OffsetX1 = 0; // x-joint link to joint 0 link distance
		private float m_OffsetY1 = 0; // y-joint link to joint 0 link distance
		private float m_OffsetZ1 = 0; // z-joint link to joint 0 link distance
		// Length of Joint 1 is identical to joint 0 link y length

		/// <summary>
		/// Primitive mesh for the 3 potential positions of Joint 3 (in z-axis direction)
		/// </summary>
		private CollisionPrimitiveMesh[] m_VariableJoint3; // global mesh objcet for variable Z
		private float m_OffsetX3 = 0; // x-joint carriage z-position distance
		private float m_OffsetY3 = 0; // y-joint carriage z-position distance
		private float m_OffsetZ3 = 0; // z-joint carriage z-position distance
		private float m_LengthZ3 = 0; //joint 3 carriage z length


        /// <summary>
        /// Default constructor. Get 'nm' robot name and 'ty' robot type as strings.<br>
        /// </summary>
        /// <param name="nm">String containing the robot name.</param>
        /// <param name="ty">String containing the robot type.</param>
        public CollisionObjectRobotCartesian1Axis(string nm, string ty)
		{
			name = nm;
			type = ty;

            //Instantiate robot position state class
            position = new DataTypes.RobotState();

            // Initialize boxes (4)
			// 0 - Robot base BXY, 1 - Axis 1, 2 - Axis 2, 3 - Axis 3
			for (int i = 0; i < 4; i++)
			{
			    CollisionPrimitive tmp = new CollisionPrimitiveMesh();
				tmp.name = this.name + "_A" + i.ToString();
				primitives.Add(tmp);
			}

            //Make mesh for tool
			CollisionPrimitive newPrim = new CollisionPrimitiveMesh(); // use mesh!!
			newPrim.name = this.name + "_Tool";
			primitives.Add(newPrim);

			//basis configurations for VARIABLE axes
			// Create 9 robot base positions for x & y /.		|7|8|9|
			// Create 3 axis 1 positions for y /.     /.		|4|5|6|
			// Create 3 axis 2 positions for z /.     /.		|1|2|3|
			m_VariableJoint0 = new CollisionPrimitiveMesh[9];
			for (int i = 0; i < 9; i++)
			{
				m_VariableJoint0[i] = new CollisionPrimitiveMesh();
				m_VariableJoint0[i].name = this.name + "_A0_" + (i + 1).ToString() ;
			}
			// The array holds 9 slots but only the first 3 are created. Indexing past 2 gives
			// null.
			m_VariableJoint1 = new CollisionPrimitiveMesh[9];
			for (int i = 0; i < 3; i++)
			{
				m_VariableJoint1[i] = new CollisionPrimitiveMesh();
				m_VariableJoint1[i].name = this.name + "_A1_" + (i + 1).ToString();
			}
			// Same here: 9 slots, only indices 0 to 2 filled.
			m_VariableJoint3 = new CollisionPrimitiveMesh[9];
			for (int i = 0; i < 3; i++)
			{
				m_VariableJoint3[i] = new CollisionPrimitiveMesh();
				m_VariableJoint3[i].name = this.name + "_A3_" + (i + 1).ToString();
			}



			//Position of the axes with respect to base
			dist[0] = new Vector3(0, 0, 205);
			dist[1] = new Vector3(0, 0, 0);
			dist[2] = new Vector3(0, 0, 350);
			dist[3] = new Vector3(0, 0, 0);

			// Each axis matrix starts as a pure translation by its dist entry. Init replaces these
			// matrices with new ones when a Kinematic element is read.
			for (int i = 0; i < 4; i++)
			{
				transMat[i] = new Matrix44();
				transMat[i].SetColumnVector(3, dist[i]);
			}
		}


        /// <summary>
        /// Initialize the robot from the contents of the input file.<br>
		/// Load meshes and joint axes.
        /// </summary>
        /// <param name="fn">String containing the file name.</param>
        public override void Init(string fn)
		{
			try
			{
				XmlTextReader textReader = new XmlTextReader(fn);
				textReader.XmlResolver = null;
				textReader.MoveToContent();

				while(textReader.Read())
				{
					// Node is an element.
					if (textReader.NodeType == XmlNodeType.Element)
					{
						//Kinematic description
						if(textReader.Name == "Kinematic")
						{
							// cartOffset is subtracted from the commanded TCP position in
							// SetPosition to get the travel of each axis.
							cartOffset.x = float.Parse(textReader.GetAttribute("xOffset"), CultureInfo.InvariantCulture);
							cartOffset.y = float.Parse(textReader.GetAttribute("yOffset"), CultureInfo.InvariantCulture);
							cartOffset.z = float.Parse(textReader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);
							
							for (int i = 0; i < 4; i++)
				            {
				                transMat[i] = new Matrix44();
				            }
							
						}
						else if (textReader.Name == "VariableJoints")
						{
							// Offset from base to variable joint
							string offsetX0 = textReader.GetAttribute("OffsetX0");
							string offsetY0 = textReader.GetAttribute("OffsetY0");
							string offsetZ0 = textReader.GetAttribute("OffsetZ0");
							// joint 0 link dimension
							string lengthX0 = textReader.GetAttribute("LengthX0");
							string lengthY0 = textReader.GetAttribute("LengthY0");
							// joint 1 link offset
							string offsetX1 = textReader.GetAttribute("OffsetX1");
							string offsetY1 = textReader.GetAttribute("OffsetY1");
							string offsetZ1 = textReader.GetAttribute("OffsetZ1");
							// joint 3 carriage offset
							string offsetX3 = textReader.GetAttribute("OffsetX3");
							string offsetY3 = textReader.GetAttribute("OffsetY3");
							string offsetZ3 = textReader.GetAttribute("OffsetZ3");
							// joint 3 z length
							string lengthZ3 = textReader.GetAttribute("LengthZ3");
				
				
							// All twelve values must parse. If any one fails, the class falls back
							// to the single meshes and m_bVariableJoints stays false.
							try
							{
								// check values
								m_OffsetX0 = float.Parse(offsetX0, CultureInfo.InvariantCulture);
								m_OffsetY0 = float.Parse(offsetY0, CultureInfo.InvariantCulture);
								m_OffsetZ0 = float.Parse(offsetZ0, CultureInfo.InvariantCulture);
								m_LengthX0 = float.Parse(lengthX0, CultureInfo.InvariantCulture);
								m_LengthY0 = float.Parse(lengthY0, CultureInfo.InvariantCulture);
								m_OffsetX1 = float.Parse(offsetX1, CultureInfo.InvariantCulture);
								m_OffsetY1 = float.Parse(offsetY1, CultureInfo.InvariantCulture);
								m_OffsetZ1 = float.Parse(offsetZ1, CultureInfo.InvariantCulture);
								m_OffsetX3 = float.Parse(offsetX3, CultureInfo.InvariantCulture);
								m_OffsetY3 = float.Parse(offsetY3, CultureInfo.InvariantCulture);
								m_OffsetZ3 = float.Parse(offsetZ3, CultureInfo.InvariantCulture);
								m_LengthZ3 = float.Parse(lengthZ3, CultureInfo.InvariantCulture);
								m_bVariableJoints = true;
							}
							catch (Exception ex)
							{
								log.Error(DravaLix.App.LoadString("RobotCollisionObject_VariableJointsIllFormed", new string[]{ "CollisionObjectRobotCartesian1Axis", ex.Message }));
								m_bVariableJoints = false; // cannot distinguish positions
							}

						}

					}
				}

				//Close file
				textReader.Close();

				//Create box files for base and axes
				string[] splitTxt = fn.Split('\\');
				// Takes the directory part of the file name by removing the last backslash
				// segment, so the meshes are looked up beside the robot file.
				int i1 = splitTxt[splitTxt.Length - 1].Length;
				string tmpStr = fn.Remove(fn.Length - i1);
				

				//variable joints files
				string modelName = "";
				
				// 0 - Robot base BXY
				if (m_bVariableJoints)
				{
					for (int i = 0; i < 9; i++)
					{
						// A missing variable mesh file is skipped silently. Its slot stays an
						// empty mesh.
						if (File.Exists(Path.GetFullPath(tmpStr + "Joint0_" + (i + 1).ToString() + ".obj")))
						{
							m_VariableJoint0[i].LoadFromFile(Path.GetFullPath(tmpStr + "Joint0_" + (i + 1).ToString() + ".obj"));
						}
					}
				}
				else
				{
					modelName = tmpStr + "Joint0.obj";
					((CollisionPrimitiveMesh)(primitives[0])).LoadFromFile(modelName);
				}

				// 1 - Axis 1
				if (m_bVariableJoints)
				{
					for (int i = 0; i < 3; i++)
					{
						if (File.Exists(Path.GetFullPath(tmpStr + "Joint1_" + (i + 1).ToString() + ".obj")))
						{
							m_VariableJoint1[i].LoadFromFile(Path.GetFullPath(tmpStr + "Joint1_" + (i + 1).ToString() + ".obj"));
						}
					}
				}
				else
				{
					modelName = tmpStr + "Joint1.obj";
					((CollisionPrimitiveMesh)(primitives[1])).LoadFromFile(modelName);
				}

				// 2 - Axis 2
				modelName = tmpStr + "Joint2.obj";
				((CollisionPrimitiveMesh)(primitives[2])).LoadFromFile(modelName);

				// 3 - Axis 3
				//3RD AXIS
				if (m_bVariableJoints)
				{
					for (int i = 0; i < 3; i++)
					{
						if (File.Exists(Path.GetFullPath(tmpStr + "Joint3_" + (i + 1).ToString() + ".obj")))
						{
							m_VariableJoint3[i].LoadFromFile(Path.GetFullPath(tmpStr + "Joint3_" + (i + 1).ToString() + ".obj"));
						}
					}
				}
				else
				{
					modelName = tmpStr + "Joint3.obj";
					((CollisionPrimitiveMesh)(primitives[3])).LoadFromFile(modelName);
				}

				
				// Log information about robot meshes
				int polyCount = 0;
				// The count covers only primitives 0 to 3. With variable joints, those primitives
				// were never loaded.
				for (int i = 0; i < 4; i++)
				{
					//Add polygon count
					polyCount += ((CollisionPrimitiveMesh)(primitives[i])).trisOriginal.Count;
				}
				//Robot properties 
				log.InfoFormat(DravaLix.App.LoadString("RobotCollisionObject_PolygonCount", new string[] { polyCount.ToString() }));
				
			}
			catch(Exception ex)
			{
				log.Error(DravaLix.App.LoadString("RobotCollisionObject_NoIniFile", new string[] { "CollisionObjectRobotCartesian"}));
				log.ErrorFormat(ex.Message);
			}


			// Called even when reading failed, so the base class always finishes its
			// initialisation.
			base.Init(fn);
		}

        /// <summary>
        /// Check robot for collision against other 'co' collision object.<br>
        /// Set flag in CollisionPrimitive objects primitives if collision occured.
        /// </summary>
        /// <param name="co">Target collision object.</param>
        /// <returns>Return 0.</returns>
        public override int TestCollision(CollisionObject co)
        {
            //Lock access for other threads
            lock(this)
            {
				int colPrimitivesMax = co.primitives.Count;
				bool selfCheck = false;

				// When testing against itself, no primitive pairs are checked at all.
				if (co.Equals(this))
				{
					selfCheck = true;
				}
				
				// Every robot primitive, including the tool, is tested against each primitive of
				// the other object, with variable joints their meshes too. Each hit posts its own
				// message.
				List<CollisionPrimitive> selfPrimitives = m_bVariableJoints ? PrimitivesWithMeshes(m_VariableJoint0, m_VariableJoint1, m_VariableJoint3) : primitives;

				for (int i = 0; i < colPrimitivesMax; i++)
				{
                    //Test Robot primitives only
                    for (int j = 0; j < selfPrimitives.Count; j++)
                    {
						if (!selfCheck && selfPrimitives[j].TestCollision(co.primitives[i]) > 0)
						{
						    selfPrimitives[j].flagCollisionOccured = true;
							CollisionMessage collmsg = new CollisionMessage();

							collmsg.collTime = DateTime.Now;
							collmsg.partnerOne = selfPrimitives[j].name;
							collmsg.partnerTwo = co.primitives[i].name;
							DataTypes.Blackboard.Instance.AddCollisionMessage(collmsg);
						}
                    }
				}
				
				
			}
			// Always returns 0. Collisions are reported only through the flags and the blackboard
			// messages.
			return 0;
		}

		/// <summary>
		/// Check intersection of robot with line segment. <br>
		/// Set flag if collision occurs.<br>
		/// TCP is at end of line segment.
		/// </summary>
		/// <param name="start">Line segment start vector.</param>
		/// <param name="end">Line segment end vector.</param>
		/// <param name="intsectp">Intersection vector.</param>
		/// <returns>Intersection object index.<br>
		/// <i>Index 1 intersection with robot base</i><br>
		/// <i>Index 2 intersection with Axis 1</i><br>
		/// <i>Index 3 intersection with Axis 2</i><br>
		/// <i>Index 4 intersection with Axis 3</i><br>
		/// <i>Index -1 no intersection</i><br>
		/// </returns>
		public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
		{
			// Later axes overwrite earlier hits, so the result is the highest-numbered axis that
			// was hit. The tool is not tested.
			int iCnt = -1;
			//Lock access for other threads
			lock(this)
			{
				
				// 0 - Robot base BXY
				if (m_bVariableJoints)
				{
					// check for all links except for last
					for (int i = 0; i < 9; i++)
					{
						if (m_VariableJoint0[i].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
						{
							iCnt = 1;
							break;
						}
					}
				}
				else
				{
					if (primitives[0].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
					{
						iCnt = 1;
					}
				}

				// 1 - Robot base BY1
				if (m_bVariableJoints)
				{
					for (int i = 0; i < 3; i++)
					{
						if (m_VariableJoint1[i].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
						{
							iCnt = 2;
							break;
						}
					}
				}
				else
				{
					if (primitives[1].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
					{
						iCnt = 2;
					}
				}

				// 2 - Robot base BY
                if(primitives[2].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                {
                    iCnt = 3;
                }

				//3RD AXIS
				if (m_bVariableJoints)
				{
					for (int i = 0; i < 3; i++)
					{
						if (m_VariableJoint3[i].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
						{
							iCnt = 4;
							break;
						}
					}
				}
				else
				{
					if (primitives[3].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
					{
						iCnt = 4;
					}
				}

				//Setup intsectp return vector.
				intsectp = new Vector3(position.mat.GetColumnVector(3));
			}
			
			return iCnt;
		}

		/// <summary>
		/// Update robot and its component position.<br>
		/// Called by Controller thread (ie. state being in synch with real robot position).
		/// </summary>
		/// <param name="p">Robot state vector (joint angle values).</param>
		public override void SetPosition(RobotState p)
		{
            //Set ref position
            position = new RobotState(p);

            //Create base offset and rotation matrix
			Matrix44 matBase = new Matrix44(offsetPos, offsetOri); //important for robot location in world coordinates

			// Axis travel is the TCP position minus the zero offset. Example: TCP x 250 with
			// xOffset 50 moves axis X by 200.
			float xPos = p.mat[0, 3] - cartOffset.x; //x position
			float yPos = p.mat[1, 3] - cartOffset.y; //y position
			float zPos = p.mat[2, 3] - cartOffset.z; //z position

			if (m_bVariableJoints)
			{
				// Setup box position matrices for
				// 0 - Robot mounting
				Matrix44 boxPosition0 = new Matrix44();
				// The nine joint 0 pieces form a 3x3 grid of corners, edge midpoints and centre
				// over LengthX0 by LengthY0. The midpoint pieces are scaled along their spanning
				// axis by that length.
				boxPosition0.SetTranslation(-m_OffsetX0, -m_OffsetY0, m_OffsetZ0);
				m_VariableJoint0[0].SetPosition(boxPosition0 * matBase);

				// 1 - Axis 1 link
				Matrix44 boxPosition2 = new Matrix44();
				boxPosition2.SetTranslation(-m_OffsetX0, -m_OffsetY0 + m_LengthY0, m_OffsetZ0);
				m_VariableJoint0[2].SetPosition(boxPosition2 * matBase);

				Matrix44 boxPosition1 = new Matrix44();
				boxPosition1.SetTranslation(-m_OffsetX0, -m_OffsetY0 + 0.5f * m_LengthY0, m_OffsetZ0);
				Matrix44 boxDimension = new Matrix44();
				boxDimension[1, 1] = m_LengthY0;
				// Scaling is applied on the left of the translation, so the unit mesh is stretched
				// before it is placed.
				boxPosition1 = boxDimension * boxPosition1;
				m_VariableJoint0[1].SetPosition(boxPosition1 * matBase);

				// 2 - Axis 1 link
				Matrix44 boxPosition3 = new Matrix44();
				boxPosition3.SetTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, -m_OffsetY0, m_OffsetZ0);
				boxDimension = new Matrix44();
				boxDimension[0, 0] = m_LengthX0;
				boxPosition3 = boxDimension * boxPosition3;
				m_VariableJoint0[3].SetPosition(boxPosition3 * matBase);


				// 3 - Axis 1 link
				Matrix44 boxPosition4 = new Matrix44(); //middle
				boxPosition4.SetTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, -m_OffsetY0 + 0.5f * m_LengthY0, m_OffsetZ0);
				boxDimension = new Matrix44();
				boxDimension[0, 0] = m_LengthX0;
				boxDimension[1, 1] = m_LengthY0;
				boxPosition4 = boxDimension * boxPosition4;
				m_VariableJoint0[4].SetPosition(boxPosition4 * matBase);

				// 4 - Axis 1 link
				Matrix44 boxPosition5 = new Matrix44();
				boxPosition5.SetTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, -m_OffsetY0 + m_LengthY0, m_OffsetZ0); //top
				boxDimension = new Matrix44();
				boxDimension[0, 0] = m_LengthX0;
				boxPosition5 = boxDimension * boxPosition5;
				m_VariableJoint0[5].SetPosition(boxPosition5 * matBase);

				// 5 - Axis 1 link
				Matrix44 boxPosition6 = new Matrix44();
				boxPosition6.SetTranslation(-m_OffsetX0 + m_LengthX0, -m_OffsetY0, m_OffsetZ0);
				m_VariableJoint0[6].SetPosition(boxPosition6 * matBase);

				// 6 - Axis 1 link
				Matrix44 boxPosition7 = new Matrix44(); // middle
				boxPosition7.SetTranslation(-m_OffsetX0 + m_LengthX0, -m_OffsetY0 + 0.5f * m_LengthY0, m_OffsetZ0);
				boxDimension = new Matrix44();
				boxDimension[1, 1] = m_LengthY0;
				boxPosition7 = boxDimension * boxPosition7;
				m_VariableJoint0[7].SetPosition(boxPosition7 * matBase);

				// 7 - Axis 1 link
				Matrix44 boxPosition8 = new Matrix44();
				boxPosition8.SetTranslation(-m_OffsetX0 + m_LengthX0, -m_OffsetY0 + m_LengthY0, m_OffsetZ0); // top
				m_VariableJoint0[8].SetPosition(boxPosition8 * matBase);
			}
			else
			{
				((CollisionPrimitiveMesh)(primitives[0])).SetPosition(matBase);
			}

			// Update rotation translation matrix (x)
			transMat[0].SetTranslation(xPos, 0, 0);
			// Each axis frame is chained onto the previous one (X, then Y, then Z), so later parts
			// carry all the earlier travel.
			matBase = transMat[0] * matBase;

			if (m_bVariableJoints)
			{
				// Setup box position matrices for
				// 0 - Robot mounting
				Matrix44 boxPosition0 = new Matrix44();
				boxPosition0.SetTranslation(-m_OffsetX1, -m_OffsetY1, m_OffsetZ1);
				m_VariableJoint1[0].SetPosition(boxPosition0 * matBase);

				// 1 - Axis 1 link
				Matrix44 boxPosition1 = new Matrix44();
				boxPosition1.SetTranslation(-m_OffsetX1, -m_OffsetY1 + m_LengthY0, m_OffsetZ1);
				m_VariableJoint1[2].SetPosition(boxPosition1 * matBase);

				Matrix44 boxPosition2 = new Matrix44();
				boxPosition2.SetTranslation(-m_OffsetX1, -m_OffsetY1 + 0.5f * m_LengthY0, m_OffsetZ1);
				Matrix44 boxDimensionJ1 = new Matrix44();
				boxDimensionJ1[1, 1] = m_LengthY0;
				boxPosition2 = boxDimensionJ1 * boxPosition2;
				m_VariableJoint1[1].SetPosition(boxPosition2 * matBase);
			}
			else
			{
				((CollisionPrimitiveMesh)(primitives[1])).SetPosition(matBase);
			}

			// Update rotation translation matrix (y)
			transMat[1].SetTranslation(0, yPos, 0);
			matBase = transMat[1] * matBase;

			((CollisionPrimitiveMesh)(primitives[2])).SetPosition(matBase);

			// Update rotation translation matrix
			transMat[2].SetTranslation(0, 0, zPos);

			matBase = transMat[2] * matBase;


			if (m_bVariableJoints)
			{
				// Setup box position matrices for
				// 0 - Robot mounting
				Matrix44 boxPosition0 = new Matrix44();
				// Joint 3 pieces add the Z offsets of joints 0 and 1, because the Z carriage sits
				// above both stacked links.
				boxPosition0.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + m_OffsetZ0 +  m_OffsetZ1);
				m_VariableJoint3[0].SetPosition(boxPosition0 * matBase);

				// 1 - Axis 1 link
				Matrix44 boxPosition2 = new Matrix44();
				boxPosition2.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + m_LengthZ3 + m_OffsetZ0 + m_OffsetZ1);
				m_VariableJoint3[2].SetPosition(boxPosition2 * matBase);

				Matrix44 boxPosition1 = new Matrix44();
				boxPosition1.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + 0.5f * m_LengthZ3 + m_OffsetZ0 + m_OffsetZ1);
				Matrix44 boxDimensionJ3 = new Matrix44();
				boxDimensionJ3[2, 2] = m_LengthZ3;
				boxPosition1 = boxDimensionJ3 * boxPosition1;
				m_VariableJoint3[1].SetPosition(boxPosition1* matBase);
			}
			else
			{
				((CollisionPrimitiveMesh)(primitives[3])).SetPosition(matBase);
			}

			return;
		}

		/// <summary>
		/// Update the robot for graphics view.
		/// </summary>
		/// <param name="vizAlwaysOn">If true, visualize flag data.</param>
		public override void UpdateGraphics(bool vizAlwaysOn)
		{
			//Visualize always, otherwise on collision 
			bool viz = vizAlwaysOn;

			if (m_bVariableJoints)
			{
				m_VariableJoint0[0].UpdateGraphics(viz);
				m_VariableJoint0[1].UpdateGraphics(viz);
				m_VariableJoint0[2].UpdateGraphics(viz);
				m_VariableJoint0[3].UpdateGraphics(viz);
				m_VariableJoint0[4].UpdateGraphics(viz);
				m_VariableJoint0[5].UpdateGraphics(viz);
				m_VariableJoint0[6].UpdateGraphics(viz);
				m_VariableJoint0[7].UpdateGraphics(viz);
				m_VariableJoint0[8].UpdateGraphics(viz);
			}
			else
			{
				primitives[0].UpdateGraphics(viz);
			}


			if (m_bVariableJoints)
			{
				m_VariableJoint1[0].UpdateGraphics(viz);
				m_VariableJoint1[1].UpdateGraphics(viz);
				m_VariableJoint1[2].UpdateGraphics(viz);
			}
			else
			{
				primitives[1].UpdateGraphics(viz);
			}

			primitives[2].UpdateGraphics(viz);

			if (m_bVariableJoints)
			{
				m_VariableJoint3[0].UpdateGraphics(viz);
				m_VariableJoint3[1].UpdateGraphics(viz);
				m_VariableJoint3[2].UpdateGraphics(viz);
			}
			else
			{
				primitives[3].UpdateGraphics(viz);
			}

			// The tool primitive is drawn but never given a position here.
			primitives[4].UpdateGraphics(viz);
		}



    }

}
