/*
 * Models a delta robot for collision tests and display as six mesh primitives: five body parts and
 * a tool. The constructor creates the primitives and default link offsets. Init reads the offsets
 * from the "Kinematic" element of an XML file and loads OBJ meshes from the same folder.
 * SetPosition then places the base and the three arms from the joint angles in a RobotState.
 * TestIntersectionSegment reports which arm a line segment hits. Call Init before SetPosition, and
 * call SetPosition before testing or drawing, so the meshes have both shape and pose.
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
    /// A robot object for Delta-Kin robots
    /// </summary>
    public class CollisionObjectRobotDelta : CollisionObject
    {

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Each dist entry is a link offset that gets written into the translation column (column
        /// 3) of the matching transMat. transMat has six slots, but only the first five are filled
        /// here and in Init.
        /// </summary>
        private Vector3[] dist = new Vector3[5]; private Matrix44[] transMat = new Matrix44[6];
        private RobotState robPos = new RobotState();

        /// <summary>
        /// The primitives are created in a fixed order that every other method indexes by position.
        /// Indices 0 to 4 are named name_A0 to name_A4, and index 5 is name_Tool. The default
        /// offsets lie along z: 130, 62.5, 190, 220 and 48.
        /// </summary>
        public CollisionObjectRobotDelta(string nm, string ty)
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
        /// Failures are logged and not rethrown. Anything parsed or loaded before the failing step
        /// stays in place, and everything after it is skipped.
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
                        // A missing attribute makes float.Parse throw on null, which jumps to the
                        // catch and skips all mesh loading. If the file has several Kinematic
                        // elements, the last one wins.
                        dist[0].z = float.Parse(textReader.GetAttribute("lz0"), CultureInfo.InvariantCulture);
                        dist[0].x = float.Parse(textReader.GetAttribute("lx1"), CultureInfo.InvariantCulture);
                        for (int i = 0; i < 5; i++)
                        {
                            // Every arm matrix receives dist[0] as its translation. The lz0 and
                            // lx1 values therefore set one offset shared by all arms, and dist[1]
                            // to dist[4] keep their constructor values.
                            transMat[i] = new Matrix44(); transMat[i].SetColumnVector(3, dist[0]);
                        }
                                    
                    }

                }
                textReader.Close();

                // The folder part of the path is kept by cutting off the text after the last
                // backslash. For example, "C:\r\d\robot.xml" gives "C:\r\d\". With no backslash,
                // the whole name is removed, so the meshes are looked up relative to the working
                // directory.
                string[] splitfn = fn.Split(new char[] { '\\' });
                int lge = splitfn[splitfn.Length - 1].Length;
                string axesFileName = fn.Remove(fn.Length - lge);
                string fileName = axesFileName + "Joint0.obj";// base + Axis 1
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fileName);
                // Primitives 1 to 3 share one mesh file. Primitive 4 takes Joint3.obj, and the
                // tool primitive (5) is not loaded here.
                fileName = axesFileName + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fileName);//Axis2
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fileName);//Axis3
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(fileName);//Axis4
                fileName = axesFileName + "Joint3.obj";
                ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(fileName);//Axis5
                // The triangle count sums primitives 0 to 4 only and leaves out the tool.
                int tris = 0;
                for (int i = 0; i < 5; i++)
                {
                    tris += ((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
                }
                log.InfoFormat(DravaLix.App.LoadString("RobotCollisionObject_PolygonCount", new string[] { tris.ToString() }));

            }
            catch (Exception exc)
            {
                log.Error(DravaLix.App.LoadString("RobotCollisionObject_NoIniFile", new string[] { "CollisionObjectRobotDelta" }));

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
		/// <returns>Index of intersected RobotAxis 1..4 or -1</returns>
		public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            // The loop does not stop at the first hit, so when several arms are hit, the highest
            // index is returned. Primitives 0 to 3 map to 1 to 4, and the value stays -1 if
            // nothing is hit.
            int rv = -1;
            lock (this)
            {

                for (int i = 0; i < 4; i++)
                {  // primitives[4] is the hand and ignorred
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


            // The base frame built from the offsets is shared by all arms. Only primitives 0 to 3
            // are placed in this method, so primitives 4 and 5 keep their last pose.
            Matrix44 mat = new Matrix44(offsetPos, offsetOri);

            Matrix44 matTool = new Matrix44();


            ((CollisionPrimitiveMesh)primitives[0]).SetPosition(mat);   // Axis1 invariant
            // The arm tilt about y is 90 minus the joint angle. An angle of 90 gives no tilt, and
            // an angle of 0 gives a 90 degree tilt.
            transMat[0].SetRotationDeg("y", 90 - p.axis[0]);
            Matrix44 lmat = transMat[0] * mat;

            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(lmat);   // Axis2

            // Arms 2 and 3 are first turned -120 and +120 degrees about z, which places the three
            // arms 120 degrees apart. The same lmat120 matrix is reused, with its rotation
            // overwritten for arm 3.
            Matrix44 lmat120 = new Matrix44(); lmat120.SetRotationDeg("z", -120);
            transMat[1].SetRotationDeg("y", 90 - p.axis[1]);
            lmat = transMat[1] * lmat120 * mat;

            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(lmat);   // Axis3

            transMat[2].SetRotationDeg("y", 90 - p.axis[2]);
            lmat120.SetRotationDeg("z", +120);
            lmat = transMat[2] * lmat120 * mat;

            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(lmat);   // Axis4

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
