/*
 * Models a five-axis serial robot for collision tests and display as six mesh primitives: a stand,
 * four moving links and a tool. The constructor creates the primitives and default link lengths.
 * Init reads the lengths from a "Kinematic" XML element and loads one OBJ mesh per link from the
 * file's folder. SetPosition chains the joint rotations so that each link inherits the pose of the
 * one before it. TestIntersectionSegment reports which part a segment hits. Call Init before
 * SetPosition, and call SetPosition before testing or drawing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.Globalization;
using CollisionDetection;
using DataTypes;

using log4net;
using log4net.Config;

namespace CollisionDetection
{
    /// <summary>
    /// CollisionObjectRobotMover4 is the collision system drawn of 6 Collision Primitives.
    /// A robot object with 5 axes
    /// </summary>
    public class CollisionObjectRobotMover4 : CollisionObject
    {

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// dist[i] is the offset of link i+1 from link i. It is stored as the translation column of
        /// transMat[i].
        /// </summary>
        private Vector3[] dist = new Vector3[5]; private Matrix44[] transMat = new Matrix44[6];
        private RobotState robPos = new RobotState();

        /// <summary>
        /// The primitives are created in a fixed order that other methods index by position:
        /// name_A0 to name_A4 at 0 to 4, and name_Tool at 5. The default lengths along z are 130,
        /// 62.5, 190, 220 and 48.
        /// </summary>
        public CollisionObjectRobotMover4(string nm, string ty)
        {
            name = nm;
            type = ty;
            position = new RobotState();
            CollisionPrimitive prim;
            for (int i = 0; i < 5; i++)
            {
                prim = new CollisionPrimitiveMesh();
                prim.name = name + "_A" + i.ToString();
                primitives.Add(prim);
            }
            prim = new CollisionPrimitiveMesh();
            prim.name = name + "_Tool"; ;
            primitives.Add(prim);
            dist[0] = new Vector3(0, 0, 130); dist[1] = new Vector3(0, 0, 62.5); dist[2] = new Vector3(0, 0, 190); dist[3] = new Vector3(0, 0, 220); dist[4] = new Vector3(0, 0, 48);
            for (int i = 0; i < 5; i++)
            {
                transMat[i] = new Matrix44(); transMat[i].SetColumnVector(3, dist[i]);
            }

        }

        /// <summary>
        /// Failures are logged and not rethrown. Lengths or meshes handled before the failing step
        /// stay in place, and later ones are skipped.
        /// </summary>
        public override void Init(string fn)
        {
            try
            {
                XmlTextReader textReader = new XmlTextReader(fn);
                // With a null resolver, the reader does not fetch external resources that the file
                // refers to.
                textReader.XmlResolver = null;
                textReader.MoveToContent();
                while (textReader.Read())
                {
                    if (textReader.NodeType == XmlNodeType.Element && textReader.Name == "Kinematic")
                    {
                        // Only the z part of each offset comes from the file, lz0 to lz4. A
                        // missing attribute makes float.Parse throw on null, which jumps to the
                        // catch. If the file has several Kinematic elements, the last one wins.
                        dist[0].z = float.Parse(textReader.GetAttribute("lz0"), CultureInfo.InvariantCulture);
                        dist[1].z = float.Parse(textReader.GetAttribute("lz1"), CultureInfo.InvariantCulture);
                        dist[2].z = float.Parse(textReader.GetAttribute("lz2"), CultureInfo.InvariantCulture);
                        dist[3].z = float.Parse(textReader.GetAttribute("lz3"), CultureInfo.InvariantCulture);
                        dist[4].z = float.Parse(textReader.GetAttribute("lz4"), CultureInfo.InvariantCulture);
                        for (int i = 0; i < 5; i++)
                        {
                            transMat[i] = new Matrix44(); transMat[i].SetColumnVector(3, dist[i]);
                        }
                                    
                    }

                }
                textReader.Close();
                

                // The folder part of the path is kept by cutting off the text after the last
                // backslash. For example, "C:\r\m4\robot.xml" gives "C:\r\m4\". With no backslash,
                // the whole name is removed and the meshes are looked up relative to the working
                // directory.
                string[] splitfn = fn.Split(new char[]{'\\'});
                int lge = splitfn[splitfn.Length-1].Length;
                string axesFileName = fn.Remove(fn.Length - lge);
                // Each link primitive 0 to 4 gets its own file, Joint0.obj to Joint4.obj. The tool
                // primitive is not loaded here.
                string fileName = axesFileName + "Joint0.obj";// base + Axis 1
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fileName);
                fileName = axesFileName + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fileName);//Axis2
                fileName = axesFileName + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fileName);//Axis3
                fileName = axesFileName + "Joint3.obj";
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(fileName);//Axis4
                fileName = axesFileName + "Joint4.obj";
                ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(fileName);//Axis5
                // The triangle count sums primitives 0 to 4 and leaves out the tool.
                int tris = 0;
                for (int i = 0; i < 5; i++)
                {
                    tris += ((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
                }
                log.InfoFormat(DravaLix.App.LoadString("RobotCollisionObject_PolygonCount", new string[] { tris.ToString() }));

            }
            catch (Exception exc )
            {
                log.Error(DravaLix.App.LoadString("RobotCollisionObject_NoIniFile", new string[] { "CollisionObjectRobotMover4" }));

                log.ErrorFormat(exc.Message);
            }
            // This runs on both the success and the failure path.
            base.Init(fn);

        }

        public override int TestCollision(CollisionObject co)
        {
            return (0);

        }
         /// <summary>
		/// Tests for being intersected by a line (segment)
		/// </summary>
		/// <param name="start">StartPoint of the line</param>
		/// <param name="end">EndPoint of the line</param>
		/// <returns>Index of intersected RobotAxis 1..5 or 0</returns>
		public override int TestIntersectionSegment(Vector3 start, Vector3 end,ref Vector3 intsectp)
        {
            // All five link primitives are tested. The loop does not stop at the first hit, so the
            // highest hit index, 1 to 5, is returned, and 0 means no hit.
            int rv = 0;
            lock (this)
            {

                for (int i = 0; i < 5; i++)
                {  
                    if (primitives[i].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                    {
                        rv = i + 1; // Index shifted by 1
                    }
                }
                // Any hit point written by a primitive is replaced here by the translation column
                // of the current position, whether or not there was a hit.
                intsectp = new Vector3(position.mat.GetColumnVector(3));   // for Marquee rendering
            }
            return (rv);
        }

        /// <summary>
        /// Sets the actual position in local coordinate system (global - offsetPos, offsetOri)
        /// </summary>
        public override void SetPosition(RobotState p)
        {
            position = new RobotState(p);

          
            // mat accumulates the chain. Each step multiplies the next joint matrix onto the
            // previous result, so turning an earlier joint moves every link after it.
            Matrix44 mat = new Matrix44(offsetPos, offsetOri);
            Matrix44 matTool = new Matrix44();


            ((CollisionPrimitiveMesh)primitives[0]).SetPosition(mat);   // Axis1 is stand
            
            // Joint 1 turns about z, and joints 2 to 4 turn about y. axis[4] is not used, and
            // primitive 5 is not placed here, so it keeps its last pose.
            transMat[0].SetRotationDeg("z", p.axis[0]);
            // When offsetPos and offsetOri give the identity and all angles are 0, the
            // translations add up. Primitives 1 to 4 then sit at z = 130, 192.5, 382.5 and 602.5
            // with the default lengths.
            mat = transMat[0] * mat; // Axis2 rotate by z
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(mat);   // Axis2

            
            transMat[1].SetRotationDeg("y", p.axis[1]);
            mat = transMat[1] * mat; // Axis3 rotate by y
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(mat);   // Axis3

            
            transMat[2].SetRotationDeg("y", p.axis[2]);
            mat = transMat[2] * mat; // Axis4 rotate by y
            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(mat);   // Axis4

            transMat[3].SetRotationDeg("y", p.axis[3]);
            mat = transMat[3] * mat; // Axis5 rotate by y
            ((CollisionPrimitiveMesh)primitives[4]).SetPosition(mat);   // Axis5

            
        }

        /// <summary>
        /// System dependent graphic update (e.g. loaded 3d-Meshes DirectX)
        /// </summary>
        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            // All six primitives are updated, the tool included.
            for (int i = 0; i < primitives.Count; i++)
            {
                primitives[i].UpdateGraphics(vizAlwaysOn);
            }
        }

        private void InitBBs()
        {

            dist[0] = new Vector3(0, 0, 130); dist[1] = new Vector3(0, 70, 62); dist[2] = new Vector3(0, -140, 190); dist[3] = new Vector3(0, 70, 220); dist[4] = new Vector3(0, 0, 48);
            for (int i = 0; i < 4; i++)
            {
                transMat[i] = new Matrix44(); transMat[i].SetColumnVector(3, dist[i]);
            }

            ((CollisionPrimitiveOBB)primitives[0]).c = new Vector3(0, 0, dist[0].z / 2);
            ((CollisionPrimitiveOBB)primitives[0]).e.x = 70; ((CollisionPrimitiveOBB)primitives[0]).e.y = 70; ((CollisionPrimitiveOBB)primitives[0]).e.z = dist[0].z / 2;

            ((CollisionPrimitiveOBB)primitives[1]).e.x = 70; ((CollisionPrimitiveOBB)primitives[1]).e.y = 70; ((CollisionPrimitiveOBB)primitives[1]).e.z = dist[1].z / 2;
            ((CollisionPrimitiveOBB)primitives[2]).e.x = 60; ((CollisionPrimitiveOBB)primitives[2]).e.y = 20; ((CollisionPrimitiveOBB)primitives[2]).e.z = dist[2].z / 2;
            ((CollisionPrimitiveOBB)primitives[3]).e.x = 60; ((CollisionPrimitiveOBB)primitives[3]).e.y = 20; ((CollisionPrimitiveOBB)primitives[3]).e.z = dist[3].z / 2;
            ((CollisionPrimitiveOBB)primitives[4]).e.x = 60; ((CollisionPrimitiveOBB)primitives[4]).e.y = 70; ((CollisionPrimitiveOBB)primitives[4]).e.z = dist[4].z / 2;

        }



    }
}
