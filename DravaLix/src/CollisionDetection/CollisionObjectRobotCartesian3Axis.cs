/*
 * Models a three-axis Cartesian robot for collision checks. SetPosition chains each axis onto the
 * world offset as a translation: axis 0 along x, axis 1 along y, and axis 2 along negative z. Init
 * reads the kinematic settings and optional VariableJoints settings from an XML file and loads
 * meshes from the same folder. When VariableJoints parses, links 0, 1 and 3 are built from grids
 * of stretchable pieces sized from the config rather than single meshes. Every method switches on
 * m_bVariableJoints to pick which set to place, test and draw. TestCollision reports hits through
 * the Blackboard, not through its return value.
 */
namespace CollisionDetection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using log4net;
    using System.Xml;
    using System.IO;
    using DataTypes;

    public class CollisionObjectRobotCartesian3Axis : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only entries 0 to 3 are set, in the constructor, and only transMat entries 0 to 3 are
        /// used.
        /// </summary>
        Vector3[] dist = new Vector3[8];
        Matrix44[] transMat = new Matrix44[13];
        /// <summary>
        /// Set by Init only when every VariableJoints attribute parses. It chooses between the
        /// single meshes in primitives and the piece arrays below.
        /// </summary>
        bool m_bVariableJoints;
        // even if cartesian estimates for the limits are known, we used very unperfomant maximum values
        // the joint ref here is used to adjust first base after set global position, arms after execution of motion
        RobotState robPos = new RobotState();

        /// <summary>
        /// Replaced by the xOffset, yOffset and zOffset attributes of the Kinematic element.
        /// </summary>
        Vector3 cartOffset = new Vector3(50, 50, 50);
        /// <summary>
        /// Nine pieces forming a 3 by 3 grid over the base footprint. SetPosition places piece
        /// 3*row+col, with rows at x = 0, LengthX0/2, LengthX0 and columns at y = 0, LengthY0/2,
        /// LengthY0.
        /// </summary>
        CollisionPrimitiveMesh[] m_VariableJoint0 = null;
        /// <summary>
        /// Offsets and lengths read from the VariableJoints element. They stay 0 when that element
        /// is absent, which turns the base shift and its cancellation in SetPosition into no-ops.
        /// </summary>
        float m_OffsetX0;
        float m_OffsetY0;
        float m_OffsetZ0;
        float m_LengthX0;
        float m_LengthY0;
        /// <summary>
        /// Only slots 0 to 2 are created, as a row along y; the remaining slots stay null.
        /// </summary>
        CollisionPrimitiveMesh[] m_VariableJoint1 = null;
        float m_OffsetX1;
        float m_OffsetY1;
        float m_OffsetZ1;
        /// <summary>
        /// Three pieces stacked along z for the last link: bottom, stretched middle, and top,
        /// spread over LengthZ3.
        /// </summary>
        CollisionPrimitiveMesh[] m_VariableJoint3 = null;
        float m_OffsetX3;
        float m_OffsetY3;
        float m_OffsetZ3;
        float m_LengthZ3;
        //-----------------------------------------------------------------------
        public CollisionObjectRobotCartesian3Axis(string nm, string ty)
        {
            name = nm;
            type = ty;
            position = new RobotState();

            // when this object is created the default workspace has to be loaded
            CollisionPrimitive prim;
            // Indices 0 to 3 are the four links and index 4 is the tool; other methods index these
            // entries directly, so this order must be kept.
            for (int i = 0; i < 4; ++i)
            {
                prim = new CollisionPrimitiveMesh();
                prim.name = name + "_A" + i.ToString();
                primitives.Add(prim);
            }

            // tool
            prim = new CollisionPrimitiveMesh();
            prim.name = name + "_Tool";
            primitives.Add(prim);

            // structure for config in config file
            // A0: 9 for composited cube structure
            m_VariableJoint0 = new CollisionPrimitiveMesh[9];
            // Piece names end in 1 to 9, matching the Joint0_1.obj to Joint0_9.obj files that Init
            // looks for.
            for (int i = 0; i < 9; i++)
            {
                m_VariableJoint0[i] = new CollisionPrimitiveMesh();
                m_VariableJoint0[i].name = name + "_A0_" + (i + 1).ToString();
            }
            // A1: 3 for composited cube structure
            m_VariableJoint1 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; i++)
            {
                m_VariableJoint1[i] = new CollisionPrimitiveMesh();
                m_VariableJoint1[i].name = name + "_A1_" + (i + 1).ToString();
            }
            // A3: 3 for composited cube structure
            m_VariableJoint3 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; i++)
            {
                m_VariableJoint3[i] = new CollisionPrimitiveMesh();
                m_VariableJoint3[i].name = name + "_A3_" + (i + 1).ToString();
            }

            // default distances
            dist[0] = new Vector3(0, 0, 205);
            dist[1] = new Vector3(0, 0, 0);
            dist[2] = new Vector3(0, 0, 350);
            dist[3] = new Vector3(0, 0, 0);

            for (int i = 0; i < 4; ++i)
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
                                // Each attribute is required. A missing one makes float.Parse
                                // throw and jumps to the outer catch, which skips all mesh
                                // loading.
                                cartOffset.x = float.Parse(rd.GetAttribute("xOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                cartOffset.y = float.Parse(rd.GetAttribute("yOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                cartOffset.z = float.Parse(rd.GetAttribute("zOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                // set the translation matrices
                                for (int i = 0; i < 4; ++i)
                                {
                                    // The matrices are only reset to identity here, because
                                    // SetPosition sets their translations on every call.
                                    transMat[i] = new Matrix44();
                                }
                                break;
                            case "VariableJoints":
                                string slOffsetX0 = rd.GetAttribute("OffsetX0");
                                string slOffsetY0 = rd.GetAttribute("OffsetY0");
                                string slOffsetZ0 = rd.GetAttribute("OffsetZ0");
                                string slLengthX0 = rd.GetAttribute("LengthX0");
                                string slLengthY0 = rd.GetAttribute("LengthY0");
                                string slOffsetX1 = rd.GetAttribute("OffsetX1");
                                string slOffsetY1 = rd.GetAttribute("OffsetY1");
                                string slOffsetZ1 = rd.GetAttribute("OffsetZ1");
                                string slOffsetX3 = rd.GetAttribute("OffsetX3");
                                string slOffsetY3 = rd.GetAttribute("OffsetY3");
                                string slOffsetZ3 = rd.GetAttribute("OffsetZ3");
                                string slLengthZ3 = rd.GetAttribute("LengthZ3");
                                // The separate try means a malformed or incomplete VariableJoints
                                // element only turns variable mode off. Reading continues, and the
                                // single meshes are loaded instead.
                                try
                                {
                                    m_OffsetX0 = float.Parse(slOffsetX0, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetY0 = float.Parse(slOffsetY0, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetZ0 = float.Parse(slOffsetZ0, System.Globalization.CultureInfo.InvariantCulture);
                                    m_LengthX0 = float.Parse(slLengthX0, System.Globalization.CultureInfo.InvariantCulture);
                                    m_LengthY0 = float.Parse(slLengthY0, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetX1 = float.Parse(slOffsetX1, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetY1 = float.Parse(slOffsetY1, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetZ1 = float.Parse(slOffsetZ1, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetX3 = float.Parse(slOffsetX3, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetY3 = float.Parse(slOffsetY3, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetZ3 = float.Parse(slOffsetZ3, System.Globalization.CultureInfo.InvariantCulture);
                                    m_LengthZ3 = float.Parse(slLengthZ3, System.Globalization.CultureInfo.InvariantCulture);
                                    // Set last, so it is true only when all twelve values parsed;
                                    // values parsed before a failure remain in the fields.
                                    m_bVariableJoints = true;
                                }
                                catch (System.Exception ex)
                                {
                                    log.Error(DravaLix.App.LoadString("RobotCollisionObject_VariableJointsIllFormed", "CollisionObjectRobotCartesian3Axis", ex.Message));
                                    m_bVariableJoints = false;
                                }
                                break;
                        }
                    }
                }
                rd.Close();
                // Strips everything after the last backslash, which leaves the folder with its
                // trailing separator; every mesh file is looked up there.
                string[] split = fn.Split(new Char[] { (char)92 });
                int dummy = split[split.Length - 1].Length;
                string basepath = fn.Remove(fn.Length - dummy);
                string filename;

                filename = "";
                // Meshes are loaded only after the whole file has been read, so the order of the
                // Kinematic and VariableJoints elements in the file does not matter.
                if (m_bVariableJoints == true)
                {
                    for (int neighbor = 0; neighbor < 9; neighbor++)
                    {
                        // The piece files are optional: a missing file is skipped, and its piece
                        // stays as the constructor created it.
                        String tempFilename = Path.GetFullPath(basepath + "Joint0_" + (neighbor + 1).ToString() + ".obj");
                        if (File.Exists(tempFilename) == true)
                        {
                            m_VariableJoint0[neighbor].LoadFromFile(tempFilename);
                        }
                    }
                }
                else
                {
                    filename = basepath + "Joint0.obj";
                    ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(filename);
                }

                if (m_bVariableJoints == true)
                {
                    for (int neighbor = 0; neighbor < 3; neighbor++)
                    {
                        String tempFilename = Path.GetFullPath(basepath + "Joint1_" + (neighbor + 1).ToString() + ".obj");
                        if (File.Exists(tempFilename) == true)
                        {
                            m_VariableJoint1[neighbor].LoadFromFile(tempFilename);
                        }
                    }
                }
                else
                {
                    filename = basepath + "Joint1.obj";
                    ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(filename);
                }

                // The second axis has no composite form and always loads Joint2.obj.
                filename = basepath + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(filename);

                if (m_bVariableJoints == true)
                {
                    for (int neighbor = 0; neighbor < 3; neighbor++)
                    {
                        String tempFilename = Path.GetFullPath(basepath + "Joint3_" + (neighbor + 1).ToString() + ".obj");
                        if (File.Exists(tempFilename) == true)
                        {
                            m_VariableJoint3[neighbor].LoadFromFile(tempFilename);
                        }
                    }
                }
                else
                {
                    filename = basepath + "Joint3.obj";
                    ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(filename);
                }

                int PolyTot = 0;
                // Counts primitives 0 to 3 but no composite pieces, so in variable mode the only
                // mesh loaded into them here is Joint2.obj.
                for (int i = 0; i < 4; ++i)
                {
                    PolyTot += ((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
                }

                log.InfoFormat(DravaLix.App.LoadString("RobotCollisionObject_PolygonCount", PolyTot.ToString()));
            }
            catch (System.Exception e)
            {
                log.Error(DravaLix.App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotCartesian3Axis"));
                log.ErrorFormat(e.Message);
            }

            base.Init(fn);
        }

        //-----------------------------------------------------------------------
        public override int TestCollision(CollisionObject co)
        {
            lock (this)
            {
                // Every own primitive is tested against every primitive of the other object, and a
                // positive result counts as a hit.
                int maxCOPrimitive = co.primitives.Count;
                bool sameCO = false;
                // A test against itself is skipped entirely: sameCO makes every pair condition
                // false, so no self-collision is ever reported.
                if (co.Equals(this))
                {
                    sameCO = true;
                }

                // In variable mode the list comes from PrimitivesWithMeshes over the three piece
                // arrays instead of the fixed primitives list.
                List<CollisionPrimitive> selfPrimitives = m_bVariableJoints ? PrimitivesWithMeshes(m_VariableJoint0, m_VariableJoint1, m_VariableJoint3) : primitives;

                for (int coPrimitiveIndex = 0; coPrimitiveIndex < maxCOPrimitive; ++coPrimitiveIndex)
                {
                    for (int selfCollPrimitiveIndex = 0; selfCollPrimitiveIndex < selfPrimitives.Count; ++selfCollPrimitiveIndex)
                    {
                        if (!sameCO && (selfPrimitives[selfCollPrimitiveIndex].TestCollision(co.primitives[coPrimitiveIndex]) > 0))
                        {
                            // A hit flags the primitive and posts a timestamped message naming
                            // both primitives. The return value stays 0 either way, so callers
                            // must read the flags or the Blackboard.
                            selfPrimitives[selfCollPrimitiveIndex].flagCollisionOccured = true;
                            CollisionMessage collMessage = new CollisionMessage()
                            {
                                collTime = DateTime.Now,
                                partnerOne = selfPrimitives[selfCollPrimitiveIndex].name,
                                partnerTwo = co.primitives[coPrimitiveIndex].name,
                            };

                            Blackboard.Instance.AddCollisionMessage(collMessage);
                        }
                    }
                }
            } // lock
            return 0;
        }

        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            // Links are numbered from 1 here: 1 is the base, 2 the first axis, 3 primitive 2, and
            // 4 the last link; -1 means no hit. Checks run in that order, and each hit overwrites
            // link, so the highest-numbered link that is hit wins. Within a piece array, the loop
            // stops at the first piece hit.
            int link = -1;
            double dist;
            lock (this)
            {
                if (m_bVariableJoints == true)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        dist = m_VariableJoint0[i].TestIntersectionWithSegment(start, end, ref intsectp);
                        if (dist >= 0.0)
                        {
                            link = 1;
                            break;
                        }
                    }
                }
                else
                {
                    dist = primitives[0].TestIntersectionWithSegment(start, end, ref intsectp);
                    if (dist >= 0.0)
                    {
                        link = 1;
                    }
                }
                if (m_bVariableJoints == true)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        dist = m_VariableJoint1[i].TestIntersectionWithSegment(start, end, ref intsectp);
                        if (dist >= 0.0)
                        {
                            link = 2;
                            break;
                        }
                    }
                }
                else
                {
                    dist = primitives[1].TestIntersectionWithSegment(start, end, ref intsectp);
                    if (dist >= 0.0)
                    {
                        link = 2;
                    }
                }
                // Primitive 2 has no composite form, so it is tested directly in both modes.
                dist = primitives[2].TestIntersectionWithSegment(start, end, ref intsectp);
                if (dist >= 0.0)
                {
                    link = 3;
                }
                if (m_bVariableJoints == true)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        dist = m_VariableJoint3[i].TestIntersectionWithSegment(start, end, ref intsectp);
                        if (dist >= 0.0)
                        {
                            link = 4;
                            break;
                        }
                    }
                }
                else
                {
                    dist = primitives[3].TestIntersectionWithSegment(start, end, ref intsectp);
                    if (dist >= 0.0)
                    {
                        link = 4;
                    }
                }
                // intsectp is passed to every test above, but this line overwrites it whether or
                // not anything was hit.
                intsectp = new Vector3(position.mat.GetColumnVector(3));  // that will create the effect of actual robot position, not the breaking one
            } // lock

            return link;
        }

        //-----------------------------------------------------------------------
        public override void SetPosition(RobotState p)
        {
            position = new RobotState(p);

            // The world offset is applied as a pure translation.
            Matrix44 m44 = new Matrix44();
            // move from world to the initial frame!
            m44[0, 3] = offsetPos.x;
            m44[1, 3] = offsetPos.y;
            m44[2, 3] = offsetPos.z;

            // The orientation offset is split into single-angle matrices, each built by
            // ABCToMatrix with the other two angles at 0. Its z is used as yaw, y as pitch, and x
            // as roll.
            Matrix44 trafoYaw = new Matrix44();
            trafoYaw.ABCToMatrix(0, 0, offsetOri.z);
            Matrix44 trafoPitch = new Matrix44();
            trafoPitch.ABCToMatrix(0, offsetOri.y, 0);
            Matrix44 trafoRoll = new Matrix44();
            trafoRoll.ABCToMatrix(offsetOri.x, 0, 0);

            // Every later link transform is premultiplied onto this product, so the world offset
            // and orientation apply to all links.
            Matrix44 trafo = trafoYaw * trafoPitch * trafoRoll * m44;

            // now the transformation of the base respecting m_Offsets[0/1/2]
            Matrix44 m44Offset = new Matrix44();
            // Shifts the base by (-OffsetX0, -OffsetY0, +OffsetZ0) so the base pieces start at the
            // configured corner; transMat[0] further down adds the opposite shift back.
            m44Offset[0, 3] = -m_OffsetX0;
            m44Offset[1, 3] = -m_OffsetY0;
            m44Offset[2, 3] = m_OffsetZ0;
            trafo = m44Offset * trafo;

            // Axis values are used directly as translation distances along their axes, not as
            // angles.
            double a0 = p.axis[0];
            double a1 = p.axis[1];
            double a2 = p.axis[2];

            if (m_bVariableJoints == true)
            {
                // Corner pieces are placed unscaled at the rectangle's corners. Edge pieces go to
                // the edge midpoints, scaled along their edge, and piece 4 goes to the centre,
                // scaled in both x and y. For LengthX0 = 400 and LengthY0 = 600, piece 4 lands at
                // (200, 300, 0) with scale 400 in x and 600 in y, and piece 8 lands at (400, 600,
                // 0) unscaled.
                Matrix44 axTestLeft = new Matrix44();
                // min values => left down back
                axTestLeft.SetTranslation(0, 0, 0);
                m_VariableJoint0[0].SetPosition( axTestLeft * trafo);
                //min axis for second monoblock is equivalent m_LengthY0 from first
                //max of firts + min of second
                Matrix44 axTestRight = new Matrix44();
                axTestRight.SetTranslation(0, 1*m_LengthY0, 0);
                m_VariableJoint0[2].SetPosition(axTestRight * trafo);
                Matrix44 axTestMid = new Matrix44();
                axTestMid.SetTranslation(0, .5f*m_LengthY0, 0);
                Matrix44 boxMid = new Matrix44();
                // Scaling only y by LengthY0 stretches the middle piece along the left edge. The
                // scale is the leftmost factor, in the same place as the link-local transforms.
                boxMid[1, 1] = m_LengthY0;
                m_VariableJoint0[1].SetPosition(boxMid * axTestMid * trafo);


                Matrix44 axTestFrontL = new Matrix44();
                // min values => left down back
                axTestFrontL.SetTranslation(.5f*m_LengthX0, 0, 0);
                Matrix44 boxFrontL = new Matrix44();
                boxFrontL[0, 0] = m_LengthX0;
                // Piece 3 is the midpoint of the y = 0 edge, stretched along x by LengthX0.
                m_VariableJoint0[3].SetPosition(boxFrontL * axTestFrontL * trafo);
                //min axis for second monoblock is equivalent m_LengthY0 from first
                //max of firts + min of second
                Matrix44 axTestFrontR = new Matrix44();
                axTestFrontR.SetTranslation( .5f * m_LengthX0, 1 * m_LengthY0, 0);
                Matrix44 boxFrontR = new Matrix44();
                boxFrontR[0, 0] = m_LengthX0;
                m_VariableJoint0[5].SetPosition(boxFrontR * axTestFrontR * trafo);
                Matrix44 axTestFrontMid = new Matrix44();
                axTestFrontMid.SetTranslation(.5f * m_LengthX0, .5f * m_LengthY0, 0);
                Matrix44 boxFrontMid = new Matrix44();
                boxFrontMid[0, 0] = m_LengthX0;
                boxFrontMid[1, 1] = m_LengthY0;
                m_VariableJoint0[4].SetPosition(boxFrontMid * axTestFrontMid * trafo);
                
                Matrix44 axTestBackL = new Matrix44();
                // min values => left down back
                axTestBackL.SetTranslation(m_LengthX0, 0, 0);
                // Pieces 6 to 8 repeat the first row at x = LengthX0.
                m_VariableJoint0[6].SetPosition(axTestBackL * trafo);
                //min axis for second monoblock is equivalent m_LengthY0 from first
                //max of firts + min of second
                Matrix44 axTestBackR = new Matrix44();
                axTestBackR.SetTranslation(m_LengthX0, 1 * m_LengthY0, 0);
                m_VariableJoint0[8].SetPosition(axTestBackR * trafo);
                Matrix44 axTestBackMid = new Matrix44();
                axTestBackMid.SetTranslation(m_LengthX0, .5f * m_LengthY0, 0);
                Matrix44 boxBackMid = new Matrix44();
                boxBackMid[1, 1] = m_LengthY0;
                m_VariableJoint0[7].SetPosition(boxBackMid * axTestBackMid * trafo);
            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[0]).SetPosition(trafo);
            }
            //basement
            transMat[0].SetTranslation( m_OffsetX0 + (float)a0, m_OffsetY0, -m_OffsetZ0);
            trafo = transMat[0] * trafo;

            // first axis
            if (m_bVariableJoints == true)
            {
                // Three pieces along y at (-OffsetX1, -OffsetY1 + k*LengthY0, OffsetZ1) for k = 0,
                // 0.5 and 1. The span uses the base's LengthY0, and only the middle piece is
                // stretched.
                Matrix44 axTestLeft = new Matrix44();
                // min values => left down back
                axTestLeft.SetTranslation(-m_OffsetX1, -m_OffsetY1, m_OffsetZ1);
                m_VariableJoint1[0].SetPosition(axTestLeft* trafo);
                //min axis for second monoblock is equivalent m_LengthY0 from first
                //max of firts + min of second
                Matrix44 axTestRight = new Matrix44();
                axTestRight.SetTranslation(-m_OffsetX1, -m_OffsetY1 + m_LengthY0, m_OffsetZ1);
                m_VariableJoint1[2].SetPosition(axTestRight * trafo);
                Matrix44 axTestMid = new Matrix44();
                axTestMid.SetTranslation(-m_OffsetX1, -m_OffsetY1 + .5f * m_LengthY0, m_OffsetZ1);
                Matrix44 boxMid = new Matrix44();
                boxMid[1, 1] = m_LengthY0;
                m_VariableJoint1[1].SetPosition(boxMid * axTestMid * trafo);
            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[1]).SetPosition(trafo);
            }
            // Axis 1 moves along y. The first-axis pieces were placed before this product, so they
            // follow a0 but not a1.
            transMat[1].SetTranslation( 0, (float)a1, 0);
            trafo = transMat[1] * trafo;

            // second axis
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(trafo);
            // Axis 2 moves along negative z, so a positive a2 lowers the last link.
            transMat[2].SetTranslation( 0, 0, (float)-a2);
            trafo = transMat[2] * trafo;

            // final translation for the third axis
            if (m_bVariableJoints == true)
            {
                // Bottom, middle and top pieces run along z from OffsetZ3 to OffsetZ3 + LengthZ3,
                // with the middle piece scaled by LengthZ3 in z. Because they are placed after all
                // three axis products, they follow every axis.
                Matrix44 axTestLeft = new Matrix44();
                // min values => left down back
                //ax3 down
                axTestLeft.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3);
                m_VariableJoint3[0].SetPosition(axTestLeft * trafo);
                //min axis for second monoblock is equivalent m_LengthY0 from first
                //max of firts + min of second
                //axTestRight up
                Matrix44 axTestRight = new Matrix44();
                axTestRight.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + m_LengthZ3);
                m_VariableJoint3[2].SetPosition(axTestRight * trafo);
                //mid point with composited box
                Matrix44 axTestMid = new Matrix44();
                axTestMid.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + .5f*m_LengthZ3);
                Matrix44 boxMid = new Matrix44();
                boxMid[2, 2] = m_LengthZ3;
                m_VariableJoint3[1].SetPosition(boxMid * axTestMid * trafo);
            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[3]).SetPosition(trafo);
            }
        }

        //-----------------------------------------------------------------------
        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            // In variable mode the piece arrays are drawn instead of primitives 0, 1 and 3;
            // primitive 2 and the tool at index 4 are drawn in both modes.
            bool visible = vizAlwaysOn;
            if (m_bVariableJoints == true)
            {
                m_VariableJoint0[0].UpdateGraphics(visible);
                m_VariableJoint0[1].UpdateGraphics(visible);
                m_VariableJoint0[2].UpdateGraphics(visible);
                m_VariableJoint0[3].UpdateGraphics(visible);
                m_VariableJoint0[4].UpdateGraphics(visible);
                m_VariableJoint0[5].UpdateGraphics(visible);
                m_VariableJoint0[6].UpdateGraphics(visible);
                m_VariableJoint0[7].UpdateGraphics(visible);
                m_VariableJoint0[8].UpdateGraphics(visible);
            }
            else
            {
                primitives[0].UpdateGraphics(visible);
            }
            if (m_bVariableJoints == true)
            {
                m_VariableJoint1[0].UpdateGraphics(visible);
                m_VariableJoint1[1].UpdateGraphics(visible);
                m_VariableJoint1[2].UpdateGraphics(visible);
            }
            else
            {
                primitives[1].UpdateGraphics(visible);
            }
            primitives[2].UpdateGraphics(visible);
            if (m_bVariableJoints == true)
            {
                m_VariableJoint3[0].UpdateGraphics(visible);
                m_VariableJoint3[1].UpdateGraphics(visible);
                m_VariableJoint3[2].UpdateGraphics(visible);
            }
            else
            {
                primitives[3].UpdateGraphics(visible);
            }
            primitives[4].UpdateGraphics(visible);
        }
    }
}
