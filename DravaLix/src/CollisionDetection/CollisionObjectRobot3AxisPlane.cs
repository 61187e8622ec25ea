/*
 * Models a five-link robot arm with a tool as collision meshes that are chained by per-link
 * transforms. The constructor creates six meshes and default link lengths. Init reads the lengths
 * from the Kinematic element of an XML file and loads Joint0.obj to Joint4.obj from that file's
 * folder. SetPosition then places each mesh by multiplying link transforms built from the joint
 * angles, and TestIntersectionSegment and UpdateGraphics work on the placed meshes. Meshes are
 * addressed by list index throughout, so every other method relies on the order the constructor
 * adds them in.
 */
namespace CollisionDetection
{
    using System;
    using System.Collections.Generic;
    using log4net;
    using System.Xml;
    using DataTypes;

    public class CollisionObjectRobot3AxisPlane : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Link offsets along local z, one per link; Init may replace their z values, and each is
        /// copied into the translation column of the matching transMat entry.
        /// </summary>
        Vector3[] dist = new Vector3[5];
        /// <summary>
        /// Per-link transforms whose translation comes from dist and whose rotation is set again on
        /// every SetPosition call; entries 0 to 4 are filled and SetPosition uses 0 to 3.
        /// </summary>
        Matrix44[] transMat = new Matrix44[6];

        RobotState robPos = new RobotState();

        //-----------------------------------------------------------------------
        public CollisionObjectRobot3AxisPlane(string nm, string ty)
        {
            name = nm;
            type = ty;
            position = new RobotState();

            // when this object is created the default workspace has to be loaded
            CollisionPrimitive prim;
            // Indices 0 to 4 hold the link meshes and index 5 holds the tool; other methods cast
            // and index these entries directly, so this order must be kept.
            for (int i = 0; i < 5; ++i)
            {
                prim = new CollisionPrimitiveMesh();
                prim.name = name + "_A" + i.ToString();
                primitives.Add(prim);
            }

            // tool
            prim = new CollisionPrimitiveMesh();
            prim.name = name + "_Tool";
            primitives.Add(prim);

            // default distances
            dist[0] = new Vector3(0, 0, 130);
            dist[1] = new Vector3(0, 0, 62.5);
            dist[2] = new Vector3(0, 0, 190);
            dist[3] = new Vector3(0, 0, 220);
            dist[4] = new Vector3(0, 0, 48);

            // The translation goes into column 3, which leaves the rotation part as identity until
            // SetPosition sets one.
            for (int i = 0; i < 5; ++i)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
        }

        //-----------------------------------------------------------------------
        // used while loading a cell, therefore the Members Workspace and robPos are not set here
        public override void Init(string fn)
        {
            try
            {
                // With the resolver set to null, external DTD or entity references in the file are
                // not fetched.
                XmlTextReader rd = new XmlTextReader(fn);
                rd.XmlResolver = null;
                rd.MoveToContent();

                while (rd.Read())
                {
                    if (rd.NodeType == XmlNodeType.Element)
                    {
                        switch (rd.Name)
                        {
                            case "Kinematic":
                                // Only the z components are read. A missing attribute makes
                                // float.Parse throw, which skips the rest of Init, including mesh
                                // loading. InvariantCulture keeps '.' as the decimal separator
                                // whatever the system locale is.
                                dist[0].z = float.Parse(rd.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
                                dist[1].z = float.Parse(rd.GetAttribute("lz1"), System.Globalization.CultureInfo.InvariantCulture);
                                dist[2].z = float.Parse(rd.GetAttribute("lz2"), System.Globalization.CultureInfo.InvariantCulture);
                                dist[3].z = float.Parse(rd.GetAttribute("lz3"), System.Globalization.CultureInfo.InvariantCulture);
                                dist[4].z = float.Parse(rd.GetAttribute("lz4"), System.Globalization.CultureInfo.InvariantCulture);
                                // set the translation matrices
                                for (int i = 0; i < 5; ++i)
                                {
                                    transMat[i] = new Matrix44();
                                    transMat[i].SetColumnVector(3, dist[i]);
                                }
                                break;
                        }
                    }
                }
                rd.Close();

                // Splitting on the backslash and removing the last segment's length leaves the
                // folder with its trailing separator, so a\b\robot.xml gives a\b\.
                string[] split = fn.Split(new Char[] { (char)92 });
                int dummy = split[split.Length - 1].Length;
                string basepath = fn.Remove(fn.Length - dummy);

                string filename = basepath + "Joint0.obj";
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(filename);
                filename = basepath + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(filename);
                filename = basepath + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(filename);
                filename = basepath + "Joint3.obj";
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(filename);
                filename = basepath + "Joint4.obj";
                ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(filename);

                // Sums the triangles of the five link meshes only; the tool mesh is not counted.
                int PolyTot = 0;
                for (int i = 0; i < 5; ++i)
                {
                    PolyTot += ((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
                }

                log.InfoFormat(DravaLix.App.LoadString("RobotCollisionObject_PolygonCount", PolyTot.ToString()));
            }
            catch (System.Exception e)
            {
                // Any failure above is logged here, and base.Init still runs afterwards whatever
                // happened.
                log.Error(DravaLix.App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobot3AxisPlane"));
                log.ErrorFormat(e.Message);
            }

            base.Init(fn);
        }

        //-----------------------------------------------------------------------
        public override int TestCollision(CollisionObject co)
        {
            // not in use at the moment!
            return 0;
        }

        //-----------------------------------------------------------------------
        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            // Each link mesh is tested in turn, and every hit overwrites link. The result is
            // therefore the highest-numbered link with a non-negative distance, or 0 when no link
            // is hit. The tool mesh is not tested.
            int link = 0;
            double dist;
            lock (this)
            {
                for (int i = 0; i < 5; ++i)
                {
                    dist = primitives[i].TestIntersectionWithSegment(start, end, ref intsectp);
                    if (dist >= 0.0)
                    {
                        link = i;
                    }
                }

                // The out point is replaced by the translation column of the stored position
                // matrix, so the caller receives the object's position rather than a hit point
                // from the loop.
                intsectp = new Vector3(position.mat.GetColumnVector(3));
            } // lock

            return link;

        }

        //-----------------------------------------------------------------------
        public override void SetPosition(RobotState p)
        {
            // Stored so that TestIntersectionSegment can read its matrix.
            position = new RobotState(p);

            // The base frame is built from the object's world offset, and the base mesh sits
            // directly at it.
            Matrix44 trafo = new Matrix44(offsetPos, offsetOri);

            ((CollisionPrimitiveMesh)primitives[0]).SetPosition(trafo);

            // Each step premultiplies the accumulated transform, so mesh n is placed with every
            // earlier link transform applied. A 0 degree turn about z leaves link 1 unrotated.
            // With all axes at 0 and the default lengths, meshes 1 to 4 sit at z 130, 192.5, 382.5
            // and 602.5 above the base.
            transMat[0].SetRotationDeg("z", 0);
            trafo = transMat[0] * trafo;
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(trafo);

            // Joint angles are in degrees, and all three joints turn about y, so the arm moves in
            // a single plane.
            transMat[1].SetRotationDeg("y", p.axis[0]);
            trafo = transMat[1] * trafo;
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(trafo);

            transMat[2].SetRotationDeg("y", p.axis[1]);
            trafo = transMat[2] * trafo;
            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(trafo);

            transMat[3].SetRotationDeg("y", p.axis[2]);
            trafo = transMat[3] * trafo;
            ((CollisionPrimitiveMesh)primitives[4]).SetPosition(trafo);
        }

        //-----------------------------------------------------------------------
        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            // Forwards the call to every primitive, including the tool.
            for (int i = 0; i < primitives.Count; ++i)
            {
                primitives[i].UpdateGraphics(vizAlwaysOn);
            }
        }

        //------------------------------------------------------------
        private void InitBBs()
        {
            dist[0] = new Vector3(0, 0, 130);
            dist[1] = new Vector3(0, 70, 62);
            dist[2] = new Vector3(0, -140, 190);
            dist[3] = new Vector3(0, 70, 220);
            dist[4] = new Vector3(0, 0, 48);

            for (int i = 0; i < 4; ++i)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
            ((CollisionPrimitiveOBB)primitives[0]).c = new Vector3(0, 0, dist[0].z / 2.0);
            ((CollisionPrimitiveOBB)primitives[0]).e.x = 70;
            ((CollisionPrimitiveOBB)primitives[0]).e.y = 70;
            ((CollisionPrimitiveOBB)primitives[0]).e.z = dist[0].z / 2.0f;
            ((CollisionPrimitiveOBB)primitives[1]).e.x = 70;
            ((CollisionPrimitiveOBB)primitives[1]).e.y = 70;
            ((CollisionPrimitiveOBB)primitives[1]).e.z = dist[1].z / 2.0f;
            ((CollisionPrimitiveOBB)primitives[2]).e.x = 60;
            ((CollisionPrimitiveOBB)primitives[2]).e.y = 20;
            ((CollisionPrimitiveOBB)primitives[2]).e.z = dist[2].z / 2.0f;
            ((CollisionPrimitiveOBB)primitives[3]).e.x = 60;
            ((CollisionPrimitiveOBB)primitives[3]).e.y = 20;
            ((CollisionPrimitiveOBB)primitives[3]).e.z = dist[3].z / 2.0f;
            ((CollisionPrimitiveOBB)primitives[4]).e.x = 60;
            ((CollisionPrimitiveOBB)primitives[4]).e.y = 70;
            ((CollisionPrimitiveOBB)primitives[4]).e.z = dist[4].z / 2.0f;
        }

    }
}
