/*
 * Models a linear delta robot: three movers slide along straight rails set 120 degrees apart
 * around z, below a stand. The constructor creates six mesh primitives and default dimensions.
 * Init reads the dimensions from a "Kinematic" XML element and loads OBJ meshes from the file's
 * folder. PrepareKinematic turns the dimensions into a start point, an end point and a unit
 * direction for each rail. SetPosition moves each mover along its rail by its axis value and
 * places the stand and the three mover meshes. PrepareKinematic must run before SetPosition, and
 * Init calls it on both its success and failure paths.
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
    ///  A robot object for Delta Linear Delta- (only kinematic currently implemented)
    /// </summary>
    public class CollisionObjectRobotDeltaLinear : CollisionObject
    {

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// The link offsets end up as translations in transMat. Only dist[0] is rebuilt in Init,
        /// from mountZ.
        /// </summary>
        private Vector3[] dist = new Vector3[5]; 

        private Matrix44[] transMat = new Matrix44[6];
        private RobotState robPos = new RobotState();

        /// <summary>
        /// These dimensions are defaults until Init parses them. PrepareKinematic reads them to
        /// build the rail geometry.
        /// </summary>
        float mountZ = 700;
        float distZ1 = 100;// upper limit switch
        float distZ2 = 200;// mover height



        /// <summary>
        /// radius1 and radius2 are the horizontal distances of the upper and lower rail ends from
        /// the z axis. With the defaults, each rail runs from radius 250 at height 600 down to
        /// radius 50 at height 400.
        /// </summary>
        float radius1 = 250;
        float radius2 = 50;
        float lengthJoint = 400;
        float distJoint = 30;

        float tcpRadius = 30;
        float tcpHeight = 20;

        /// <summary>
        /// There is one entry per rail, indexed 0 to 2. Entry i is turned by i * 120 degrees about
        /// z.
        /// </summary>
        Vector3[] linAxisStart = new Vector3[3];
        Vector3[] linAxisEnd = new Vector3[3];
        Vector3[] linAxisDirection = new Vector3[3];
        Vector3[] linAxisCurrent = new Vector3[3];

        Vector3[] tcpOffsets = new Vector3[3];
        Vector3[] jointOffsets = new Vector3[3];

        /// <summary>
        /// The primitives are created in a fixed order that other methods index by position:
        /// name_A0 to name_A4 at 0 to 4, and name_Tool at 5.
        /// </summary>
        public CollisionObjectRobotDeltaLinear(string nm, string ty)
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
        /// Failures are logged and not rethrown. Dimensions parsed before the failing attribute
        /// keep their new values, and the rest keep their defaults.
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
                        // catch. If the file has several Kinematic elements, the last one wins.
                        mountZ = float.Parse(textReader.GetAttribute("mountZ"), CultureInfo.InvariantCulture);
                        distZ1 = float.Parse(textReader.GetAttribute("distZ1"), CultureInfo.InvariantCulture);
                        distZ2 = float.Parse(textReader.GetAttribute("distZ2"), CultureInfo.InvariantCulture);
                        radius1 = float.Parse(textReader.GetAttribute("radius1"), CultureInfo.InvariantCulture);
                        radius2 = float.Parse(textReader.GetAttribute("radius2"), CultureInfo.InvariantCulture);
                        lengthJoint = float.Parse(textReader.GetAttribute("lengthJoint"), CultureInfo.InvariantCulture);
                        distJoint = float.Parse(textReader.GetAttribute("distJoint"), CultureInfo.InvariantCulture);
                        tcpRadius = float.Parse(textReader.GetAttribute("tcpRadius"), CultureInfo.InvariantCulture);
                        tcpHeight = float.Parse(textReader.GetAttribute("tcpHeight"), CultureInfo.InvariantCulture);


                        dist[0] = new Vector3(0, 0, mountZ);
                        for (int i = 0; i < 5; i++)
                        {
                            // Every transMat gets the same translation (0, 0, mountZ). Only
                            // transMat[0] keeps it, because SetPosition overwrites the translation
                            // of transMat[1] to transMat[3] on each call.
                            transMat[i] = new Matrix44(); transMat[i].SetColumnVector(3, dist[0]);
                        }
                                    
                    }

                }
                textReader.Close();


                // Must run after the dimensions are parsed, because the rail geometry is derived
                // from them. If parsing fails, it is skipped here and the rails are built in the
                // catch from the dimensions held at that point.
                PrepareKinematic();

                // The folder part of the path is kept by cutting off the text after the last
                // backslash. For example, "C:\r\lin\robot.xml" gives "C:\r\lin\".
                string[] splitfn = fn.Split(new char[] { '\\' });
                int lge = splitfn[splitfn.Length - 1].Length;
                string axesFileName = fn.Remove(fn.Length - lge);
                string fileName = axesFileName + "Joint0.obj";// base + Axis 1
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fileName);
                // The three movers share one mesh file. Primitive 4 takes Joint2.obj, and the tool
                // primitive is not loaded here.
                fileName = axesFileName + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fileName);//Axis2
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fileName);//Axis3
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(fileName);//Axis4
                fileName = axesFileName + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(fileName);//Axis5
                // The triangle count sums primitives 0 to 4 and leaves out the tool.
                int tris = 0;
                for (int i = 0; i < 5; i++)
                {
                    tris += ((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
                }
                log.InfoFormat(DravaLix.App.LoadString("RobotCollisionObject_PolygonCount", new string[] { tris.ToString() }));

            }
            catch (Exception exc)
            {
                log.Error(DravaLix.App.LoadString("RobotCollisionObject_NoIniFile", new string[] { "CollisionObjectRobotDeltaLinear" }));

                log.ErrorFormat(exc.Message);
                PrepareKinematic();
            }
            // This runs on both the success and the failure path.
            base.Init(fn);

        }

        /// <summary>
        /// Rebuilds every rail array from the current dimensions. Each call replaces the previous
        /// vectors rather than changing them.
        /// </summary>
        private void PrepareKinematic()
        {
            for (int i = 0; i < 3; i++)
            {
                linAxisDirection[i] = new Vector3();
                linAxisStart[i] = new Vector3();
                linAxisEnd[i] = new Vector3();
                linAxisCurrent[i] = new Vector3();

                tcpOffsets[i] = new Vector3();



            }

            // Worked with the defaults: a = (250, 0, 600) and b = (50, 0, 400). That gives linAxis
            // = (-200, 0, -200), whose normalized direction is about (-0.707, 0, -0.707): down and
            // inward at 45 degrees.
            Vector3 a = new Vector3(radius1, 0, mountZ - distZ1);
            Vector3 b = new Vector3(radius2, 0, mountZ - distZ1 - distZ2);
            Vector3 linAxis = new Vector3(b - a);

            // The tool offset sits at tcpRadius out and tcpHeight up. The joint offset is half of
            // distJoint to the side, 15 with the defaults.
            Vector3 tcp = new Vector3(tcpRadius, 0, tcpHeight);

            Vector3 jtcp = new Vector3(0, distJoint / 2, 0);


            for (int i = 0; i < 3; i++)
            {
                linAxisStart[i] = new Vector3(a);
                linAxisEnd[i] = new Vector3(b);
                linAxisDirection[i] = new Vector3(linAxis);
                // The direction is normalized, so in SetPosition an axis value is a distance along
                // the rail in the same units as the dimensions.
                Vector3.Normalize(ref linAxisDirection[i]);

                tcpOffsets[i] = new Vector3(tcp);
                jointOffsets[i] = new Vector3(jtcp);

                // Rail i is the rail-0 geometry turned by 0, 120 or 240 degrees about z.
                linAxisStart[i].RotateZDeg(i * 120);
                linAxisEnd[i].RotateZDeg(i * 120);
                linAxisDirection[i].RotateZDeg(i * 120.0);

                tcpOffsets[i].RotateZDeg(i * 120.0);

                jointOffsets[i].RotateZDeg(i * 120.0);


            }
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
            int rv = -1;
            lock (this)
            {

                // The loop does not stop at the first hit, so the highest hit index among
                // primitives 0 to 3 is returned as 1 to 4. It returns -1 if nothing is hit.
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

            for (int i = 0; i < 3; i++)
            {
                // Example with the defaults: axis[0] = 100 gives (250, 0, 600) + 100 * (-0.707, 0,
                // -0.707), which is about (179.3, 0, 529.3). An axis value of 0 leaves the mover
                // at the upper rail end. No clamp is applied to the rail length.
                linAxisCurrent[i] = linAxisStart[i] + position.axis[i] * linAxisDirection[i];
            }

            Matrix44 mat = new Matrix44(offsetPos, offsetOri);


            // mat is changed to the stand pose on the next step, so the movers are built on mat2,
            // the plain base frame, rather than on the raised stand frame.
            Matrix44 mat2 = new Matrix44(offsetPos, offsetOri);
            Matrix44 matTool = new Matrix44();


            mat = transMat[0] * mat;
            ((CollisionPrimitiveMesh)primitives[0]).SetPosition(mat);   // Axis1 is stand

            // Only the translation column of transMat[1] is replaced with the mover point. The
            // rest of the matrix keeps what the constructor or Init set.
            transMat[1].SetColumnVector(3, linAxisCurrent[0]);
            Matrix44 lmat = transMat[1] * mat2;
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(lmat);

            transMat[2].SetColumnVector(3, linAxisCurrent[1]);
            // The 120 and 240 degree turns are applied in the mover frame, so the base
            // orientation is kept in the combined matrix.
            Matrix44 rotZ = new Matrix44();
            rotZ.SetRotationDeg("z", 120);
            lmat = rotZ * transMat[2] * mat2;
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(lmat);

            // Rotation and placement follow the same pattern as the second mover, with 240 degrees
            // and the third rail. Primitives 4 and 5 are not placed here and keep their last pose.
            transMat[3].SetColumnVector(3, linAxisCurrent[2]);
            rotZ.SetRotationDeg("z", 240);
            lmat = rotZ * transMat[3] * mat2;
            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(lmat);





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
