/*
 * Builds collision geometry for two kinds of two-axis Cartesian robot: one whose two axes move
 * along X and then Y, and one whose axes move along X and then down Z. A small
 * barycentric-coordinate helper sits alongside them. For each robot class, the constructor creates
 * named mesh primitives. Init reads an XML file for offsets and for whether segmented "variable
 * joint" meshes are used, then loads .obj meshes from the XML file's folder. SetPosition chains
 * translation matrices from the mounting offset through each axis value and places every mesh, and
 * TestCollision, TestIntersectionSegment and UpdateGraphics work on whichever mesh set
 * m_bVariableJoints selected. Init should run before SetPosition, since the flag and offsets it
 * reads decide which meshes are placed and where.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Globalization;
using System.Reflection;
using log4net;

using System.Windows;

using DataTypes;
using DravaLix;

namespace CollisionDetection
{
    /// <summary>
    /// Collision model of a robot whose first axis (axis 0) carries a second axis (axis 1) along Y.
    /// Mesh groups are joint 0 (frame), joint 1 (carriage) and primitives[2], each either one mesh
    /// or a set of segment meshes.
    /// </summary>
    public class CollisionObjectRobotCartesian2AxisPlane : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Chosen only by Init: true once all eight VariableJoints attributes parse, false after a
        /// parse failure or when no such element appears. Every other method branches on it in the
        /// same way, so the mesh sets they position, test and draw stay consistent.
        /// </summary>
        bool             m_bVariableJoints;
        /// <summary>
        /// Nine segment meshes laid out as a 3×3 grid over the frame: corners at indices 0, 2, 6,
        /// 8, edge pieces at 1, 3, 5, 7 and the centre at 4. File Joint0_k.obj loads into index
        /// k-1.
        /// </summary>
        CollisionPrimitiveMesh[]       m_VariableJoint0;
        /// <summary>
        /// Offsets and lengths stay 0 unless a VariableJoints element is parsed, so in the
        /// fixed-mesh case SetPosition's offset translations add nothing.
        /// </summary>
        private float                  m_OffsetX0;
        private float                  m_OffsetY0;
        private float                  m_OffsetZ0;
        /// <summary>
        /// Frame extent along X and Y. SetPosition uses these both as positions for the far corner
        /// pieces and as stretch factors for the edge and centre pieces.
        /// </summary>
        private float                  m_LengthX0;
        private float                  m_LengthY0;
        /// <summary>
        /// Only slots 0–2 are created and used: three segments of the carriage, placed along Y by
        /// SetPosition.
        /// </summary>
        CollisionPrimitiveMesh[]       m_VariableJoint1;
        private float                  m_OffsetX1;
        private float                  m_OffsetY1;
        private float                  m_OffsetZ1;

        /// <summary>
        /// Creates primitives named &lt;name&gt;_A0 … &lt;name&gt;_A3 plus &lt;name&gt;_Tool, and
        /// the segment meshes, and seeds transMat[0..3] with the dist translations. Field
        /// initializers run before this body, so dist and transMat already exist here.
        /// </summary>
        public CollisionObjectRobotCartesian2AxisPlane(string nm, string ty)
        {
            this.name = nm;
            this.type = ty;
            this.position = new RobotState();

            CollisionPrimitive p;

            for (int i = 0; i < 4; i++)
            {
                p = new CollisionPrimitiveMesh();
                p.name = name + "_A" + i.ToString();
                this.primitives.Add(p);
            }
            p = new CollisionPrimitiveMesh();
            p.name = name + "_Tool";
            this.primitives.Add(p);

            // Names <name>_A0_1 … <name>_A0_9 use the same 1-based numbering as the Joint0_1 …
            // Joint0_9 files Init loads into them.
            m_VariableJoint0 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 9; ++i)
            {
                m_VariableJoint0[i] = new CollisionPrimitiveMesh();
                m_VariableJoint0[i].name = name + "_A0_" + (i + 1).ToString();
            }

            m_VariableJoint1 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; ++i)
            {
                m_VariableJoint1[i] = new CollisionPrimitiveMesh();
                m_VariableJoint1[i].name = name + "_A1_" + (i + 1).ToString();
            }

            // Default link distances along Z. They only survive until Init meets a Kinematic
            // element, which replaces transMat[0..3] with fresh matrices.
            dist[0] = new Vector3(  0,  0,  205 );
            dist[1] = new Vector3(  0,  0,  0   );
            dist[2] = new Vector3(  0,  0,  350 );
            dist[3] = new Vector3(  0,  0,  0   );

            for (int i=0; i < 4; i++)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
        }

        // Cartesian Parameters
        private Vector3[]       dist                                = new Vector3[8];
        /// <summary>
        /// Defaults to 50 on each axis until Init reads xOffset, yOffset and zOffset from the
        /// Kinematic element.
        /// </summary>
        private Vector3         cartOffset                          = new Vector3(50,50,50);
        /// <summary>
        /// Only entries 0–3 are ever created. SetPosition reuses entries 0 and 1 for the two axis
        /// translations, so they must be non-null before the first SetPosition call.
        /// </summary>
        Matrix44[] transMat = new Matrix44[13];	    // transformation matrices
        RobotState robPos = new RobotState();	// the current robot position

        /// <summary>
        /// Parses the kinematic file fn, then loads meshes from the folder that holds fn. Any
        /// failure in the outer block is logged and skipped, and base.Init(fn) still runs. A
        /// missing VariableJoints element leaves the flag false, so the single Joint0.obj and
        /// Joint1.obj meshes are used.
        /// </summary>
        public override void Init(string fn)
        {
            try
            {
                // read the file and get the coordinates
                XmlTextReader reader = new XmlTextReader(fn);
                // With no resolver, the reader fetches no external DTDs or entities referenced by
                // the file.
                reader.XmlResolver = null;
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // A missing x/y/zOffset attribute makes float.Parse throw, which aborts
                        // the rest of Init through the outer catch.
                        if (reader.Name == "Kinematic")
                        {
                            this.cartOffset.x = float.Parse(reader.GetAttribute("xOffset"), CultureInfo.InvariantCulture);
                            this.cartOffset.y = float.Parse(reader.GetAttribute("yOffset"), CultureInfo.InvariantCulture);
                            this.cartOffset.z = float.Parse(reader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);

                            // Replaces the dist-seeded matrices from the constructor with new
                            // ones.
                            for (int i = 0; i < 4; i++)
                            {
                                transMat[i] = new Matrix44();
                            }
                        }
                        else if (reader.Name == "VariableJoints")
                        {
                            // All eight values are read as strings first. A missing attribute
                            // yields null, and float.Parse(null) throws inside the inner try, so
                            // the whole element is treated as ill-formed.
                            string offX0 = reader.GetAttribute("OffsetX0");
                            string offY0 = reader.GetAttribute("OffsetY0");
                            string offZ0 = reader.GetAttribute("OffsetZ0");
                            string lenX0 = reader.GetAttribute("LengthX0");
                            string lenY0 = reader.GetAttribute("LengthY0");
                            string offX1 = reader.GetAttribute("OffsetX1");
                            string offY1 = reader.GetAttribute("OffsetY1");
                            string offZ1 = reader.GetAttribute("OffsetZ1");

                            // Parsing stops at the first bad value. Fields assigned before it keep
                            // their parsed values even though the flag ends up false.
                            try
                            {
                                m_OffsetX0 = float.Parse(offX0, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(offY0, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(offZ0, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(lenX0, CultureInfo.InvariantCulture);
                                m_LengthY0 = float.Parse(lenY0, CultureInfo.InvariantCulture);
                                m_OffsetX1 = float.Parse(offX1, CultureInfo.InvariantCulture);
                                m_OffsetY1 = float.Parse(offY1, CultureInfo.InvariantCulture);
                                m_OffsetZ1 = float.Parse(offZ1, CultureInfo.InvariantCulture);
                                m_bVariableJoints = true;
                            }
                            catch (Exception exc)
                            {
                                log.Error(App.LoadString("RobotCollisionObject_VariableJointsIllFormed", "CollisionObjectRobotCartesian2AxisPlane", exc.Message));

                                // Variable joints are ill formed, so disable
                                m_bVariableJoints = false;
                            }
                        }
                    }
                }
                reader.Close();

                // Strips the file name to get its folder with the trailing backslash. For example,
                // "cfg\robot.xml" splits into "cfg" and "robot.xml" (9 chars), and removing 9
                // chars leaves "cfg\". If fn has no backslash, the whole string is removed and
                // meshes are looked up relative to the current directory.
                string[] strlist = fn.Split('\\');
                int length = strlist[strlist.Length - 1].Length;
                string ini_filename = fn.Remove(fn.Length - length);
                string filename = "";

                if (m_bVariableJoints)
                {
                    // Segment files that do not exist are skipped silently, leaving that mesh
                    // without loaded geometry but still positioned and drawn later.
                    for (int i = 0; i < 9; ++i)
                    {
                        string joint = System.IO.Path.GetFullPath(ini_filename + "Joint0_" + (i + 1).ToString() + ".obj");
                        if (System.IO.File.Exists(joint))
                        {
                            m_VariableJoint0[i].LoadFromFile(joint);
                        }
                    }
                }
                else
                {
                    // Fixed-mesh case: the single frame mesh goes into primitives[0]. A missing
                    // file here throws into the outer catch, so nothing after it loads.
                    filename = ini_filename + "Joint0.obj";
                    ((CollisionPrimitiveMesh)this.primitives[0]).LoadFromFile(filename);
                }

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; ++i)
                    {
                        string joint = System.IO.Path.GetFullPath(ini_filename + "Joint1_" + (i + 1).ToString() + ".obj");
                        if (System.IO.File.Exists(joint))
                        {
                            m_VariableJoint1[i].LoadFromFile(joint);
                        }
                    }
                }
                else
                {
                    filename = ini_filename + "Joint1.obj";
                    ((CollisionPrimitiveMesh)this.primitives[1]).LoadFromFile(filename);
                }

                // primitives[2] is loaded from Joint2.obj in both modes.
                filename = ini_filename + "Joint2.obj";
                ((CollisionPrimitiveMesh)this.primitives[2]).LoadFromFile(filename);

                // Sums triangles of primitives 0–2 only. In variable-joint mode, primitives 0 and
                // 1 were not loaded, so the segment meshes are not part of this count.
                int count = 0;
                for (int i = 0; i < 3; i++)
                {
                    count += ((CollisionPrimitiveMesh)this.primitives[i]).trisOriginal.Count;
                }
                log.InfoFormat(App.LoadString("RobotCollisionObject_PolygonCount", count.ToString()));
            }
            catch (Exception exc)
            {
                // Init does not rethrow; the object remains usable with whatever meshes were
                // loaded before the failure.
                log.Error(App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotCartesian2AxisPlane"));
                log.ErrorFormat(exc.Message);
            }

            base.Init(fn);
        }

        /// <summary>
        /// Tests every primitive of co against every primitive of this robot, in the set chosen by
        /// m_bVariableJoints. Each hit flags the robot's primitive and posts a CollisionMessage
        /// with the current time and both primitive names to the Blackboard. The return value stays
        /// 0 in every case, so callers learn of collisions only through flags and messages.
        /// </summary>
        public override int TestCollision(CollisionObject co)
        {		
            int ret =  0;

            lock (this)
            {
                int count = co.primitives.Count;

                bool bRobotArm = false;
                // Testing the robot against itself reports nothing: bRobotArm short-circuits the
                // condition before any primitive test runs.
                if (co.Equals(this))
                {
                    bRobotArm = true;
                }

                // With variable joints, their meshes are tested too.
                List<CollisionPrimitive> selfPrimitives = m_bVariableJoints ? PrimitivesWithMeshes(m_VariableJoint0, m_VariableJoint1) : primitives;

                // Outer loop over the other object's primitives, inner loop over this robot's.
                // With 3 partner primitives and 5 own primitives, 15 pairwise tests run, and one
                // pair can post at most one message per call.
                for (int j = 0; j < count; j++)
                {
                    for (int i = 0; i < selfPrimitives.Count; i++)
                    {
                        // select the object under test
                        if (bRobotArm == false && selfPrimitives[i].TestCollision(co.primitives[j]) > 0)
                        {
                            // The flag is only ever set here, never cleared.
                            selfPrimitives[i].flagCollisionOccured = true;

                            CollisionMessage msg = new CollisionMessage();
                            msg.collTime = DateTime.Now;
                            msg.partnerOne = selfPrimitives[i].name;
                            msg.partnerTwo = co.primitives[j].name;
                            Blackboard.Instance.AddCollisionMessage(msg);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Tests the segment against the groups in order: joint 0 (result 1), joint 1 (2), then
        /// primitives[2] (3). A later hit overwrites an earlier result, so the highest-numbered
        /// group hit is returned, or -1 for none. intsectp is passed to every test, so it holds
        /// whatever the last test call wrote.
        /// </summary>
        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int robIsecPri = -1;
            lock (this)
            {
                // Within a segment group, the first hit ends that group's loop; the following
                // groups are still tested.
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 9; ++i)
                    {
                        if (this.m_VariableJoint0[i].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                        {
                            robIsecPri = 1;
                            break;
                        }
                    }
                }
                else
                {
                    if (this.primitives[0].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                    {
                        robIsecPri = 1;
                    }
                }
                
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; ++i)
                    {
                        if (m_VariableJoint1[i].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                        {
                            robIsecPri = 2;
                            break;
                        }
                    }
                }
                else
                {
                    if (this.primitives[1].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                    {
                        robIsecPri = 2;
                    }
                }

                // primitives[2] is tested in both modes and, if hit, always wins over the joint
                // groups.
                if (this.primitives[2].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                {
                    robIsecPri = 3;
                }
            }

            return robIsecPri;
        }

        /// <summary>
        /// Stores a copy of p and places every mesh. The base pose is the mounting translation
        /// (offsetPos) rotated by offsetOri about Z, Y and X. Each later stage pre-multiplies a
        /// local translation onto robMat, so each link inherits the pose of the one before.
        /// </summary>
        public override void SetPosition(RobotState p)
        {
            this.position = new RobotState(p);

            // offset first
            Matrix44 projectorPos = new Matrix44();
            // Column 3 holds the translation, the same column the constructor fills from dist.
            projectorPos[0, 3] = this.offsetPos.x; projectorPos[1, 3] = this.offsetPos.y; projectorPos[2, 3] = this.offsetPos.z;

            Matrix44 a = new Matrix44();
            a.ABCToMatrix(0.0f, 0.0f, this.offsetOri.z);
            Matrix44 b = new Matrix44();
            b.ABCToMatrix(0.0f, this.offsetOri.y, 0.0f);
            Matrix44 c = new Matrix44();
            c.ABCToMatrix(this.offsetOri.x, 0.0f, 0.0f);
            Matrix44 robMat = a * b * c * projectorPos;

            // Shifts the frame so that its variable-joint offsets sit at the origin. In the
            // fixed-mesh case these offsets are 0, and this is an identity shift.
            robMat = new Matrix44() { [0, 3] = -m_OffsetX0, [1, 3] = -m_OffsetY0, [2, 3] = m_OffsetZ0 - m_OffsetZ1 } * robMat;

            Matrix44 xyPos = p.mat;

            // axis0 drives the carriage along X and axis1 drives the next link along Y. Both are
            // converted to float for matrix use.
            float axis0 = (float)p.axis[0];
            float axis1 = (float)p.axis[1];
            float axis2 = (float)p.axis[2];

            if (m_bVariableJoints)
            {
                // Corner pieces are only translated. The edge and centre pieces are translated to
                // midpoints and stretched by the matching length. For example, with LengthX0=1000
                // and LengthY0=600, index 4 sits at (500, 300) scaled 1000 in X and 600 in Y, and
                // index 8 sits at (1000, 600) unscaled.
                Matrix44 m0_0 = new Matrix44();
                m0_0.SetTranslation(0.0f, 0.0f, 0.0f);
                m_VariableJoint0[0].SetPosition(m0_0 * robMat);

                Matrix44 m0_2 = new Matrix44();
                m0_2.SetTranslation(0.0f, m_LengthY0, 0.0f);
                m_VariableJoint0[2].SetPosition(m0_2 * robMat);

                Matrix44 m0_1 = new Matrix44();
                m0_1.SetTranslation(0.0f, 0.5f * m_LengthY0, 0.0f);
                Matrix44 s0_1 = new Matrix44();
                s0_1[1, 1] = m_LengthY0;
                // The scale is multiplied first, so in this left-multiplied chain it acts in the
                // mesh's local frame, before the midpoint translation.
                m_VariableJoint0[1].SetPosition(s0_1 * m0_1 * robMat);

                Matrix44 m0_3 = new Matrix44();
                m0_3.SetTranslation(0.5f * m_LengthX0, 0.0f, 0.0f);
                Matrix44 s0_3 = new Matrix44();
                s0_3[0, 0] = m_LengthX0;
                m_VariableJoint0[3].SetPosition(s0_3 * m0_3 * robMat);

                Matrix44 m0_4 = new Matrix44();
                m0_4.SetTranslation(0.5f * m_LengthX0, 0.5f * m_LengthY0, 0.0f);
                Matrix44 s0_4 = new Matrix44();
                s0_4[0, 0] = m_LengthX0; s0_4[1, 1] = m_LengthY0;
                m_VariableJoint0[4].SetPosition(s0_4 * m0_4 * robMat);

                Matrix44 m0_5 = new Matrix44();
                m0_5.SetTranslation(0.5f * m_LengthX0, m_LengthY0, 0.0f);
                Matrix44 s0_5 = new Matrix44();
                s0_5[0, 0] = m_LengthX0; 
                m_VariableJoint0[5].SetPosition(s0_5 * m0_5 * robMat);

                Matrix44 m0_6 = new Matrix44();
                m0_6.SetTranslation(m_LengthX0, 0.0f, 0.0f);
                m_VariableJoint0[6].SetPosition(m0_6 * robMat);

                Matrix44 m0_7 = new Matrix44();
                m0_7.SetTranslation(m_LengthX0, 0.5f * m_LengthY0, 0.0f);
                Matrix44 s0_7 = new Matrix44();
                s0_7[1, 1] = m_LengthY0;
                m_VariableJoint0[7].SetPosition(s0_7 * m0_7 * robMat);

                Matrix44 m0_8 = new Matrix44();
                m0_8.SetTranslation(m_LengthX0, m_LengthY0, 0.0f);
                m_VariableJoint0[8].SetPosition(m0_8 * robMat);
            }
            else
            {
                ((CollisionPrimitiveMesh)(this.primitives[0])).SetPosition(robMat);
            }

            // Composed with the earlier shift, pure translations add up. X gives -OffsetX0 +
            // OffsetX0 + axis0 = axis0, Y gives 0, and Z gives OffsetZ0 - OffsetZ1 - OffsetZ0 =
            // -OffsetZ1. For axis0=250, the carriage frame is the base pose moved by (250, 0,
            // -OffsetZ1).
            transMat[0].SetTranslation(m_OffsetX0 + axis0, m_OffsetY0, -m_OffsetZ0);
            robMat = transMat[0] * robMat;

            if (m_bVariableJoints)
            {
                // The three carriage segments lie along Y at 0, half and the full LengthY0, offset
                // by -OffsetX1, -OffsetY1 and +OffsetZ1. The middle one is stretched by LengthY0,
                // so the carriage spans the same Y length as the frame.
                Matrix44 m1_0 = new Matrix44();
                m1_0.SetTranslation(-m_OffsetX1, -m_OffsetY1, m_OffsetZ1);
                m_VariableJoint1[0].SetPosition(m1_0 * robMat);

                Matrix44 m1_2 = new Matrix44();
                m1_2.SetTranslation(-m_OffsetX1, -m_OffsetY1 + m_LengthY0, m_OffsetZ1);
                m_VariableJoint1[2].SetPosition(m1_2 * robMat);

                Matrix44 m1_1 = new Matrix44();
                m1_1.SetTranslation(-m_OffsetX1, -m_OffsetY1 + 0.5f * m_LengthY0, m_OffsetZ1);
                Matrix44 s1_1 = new Matrix44();
                s1_1[1, 1] = m_LengthY0;
                m_VariableJoint1[1].SetPosition(s1_1 * m1_1 * robMat);
            }
            else
            {
                ((CollisionPrimitiveMesh)(this.primitives[1])).SetPosition(robMat);
            }

            // Adds axis1 along Y and cancels the earlier -OffsetZ1. The last link is therefore at
            // (axis0, axis1, 0) relative to the base pose. For example, axis0=250 and axis1=120
            // give (250, 120, 0).
            transMat[1].SetTranslation(0, axis1, m_OffsetZ1);
            robMat = transMat[1] * robMat;

            ((CollisionPrimitiveMesh)(this.primitives[2])).SetPosition(robMat);
            
        }

        /// <summary>
        /// Refreshes graphics for the same mesh groups that SetPosition places: nine frame segments
        /// and three carriage segments, or primitives 0 and 1, plus primitives[2] in both modes.
        /// </summary>
        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            bool bAlwaysOn = vizAlwaysOn;

            if (m_bVariableJoints)
            {
                m_VariableJoint0[0].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[1].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[2].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[3].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[4].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[5].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[6].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[7].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[8].UpdateGraphics(bAlwaysOn);
            }
            else
            {
                this.primitives[0].UpdateGraphics(bAlwaysOn);
            }

            if (m_bVariableJoints)
            {
                m_VariableJoint1[0].UpdateGraphics(bAlwaysOn);
                m_VariableJoint1[1].UpdateGraphics(bAlwaysOn);
                m_VariableJoint1[2].UpdateGraphics(bAlwaysOn);
            }
            else
            {
                this.primitives[1].UpdateGraphics(bAlwaysOn);
            }

            this.primitives[2].UpdateGraphics(bAlwaysOn);
        }

    }

    /// <summary>
    /// Collision model of a robot whose axis 0 moves along X and whose axis 1 moves a vertical
    /// stroke along Z. Here joint 0 and joint 2 can be segmented, while primitives[1] is always a
    /// single mesh.
    /// </summary>
    public class CollisionObjectRobotCartesian2AxisLine : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Selects between segmented and single meshes for joints 0 and 2, with the same parsing
        /// rules as the X-Y variant.
        /// </summary>
        bool m_bVariableJoints;
        /// <summary>
        /// Three segment meshes along X: start, stretched middle and end of the LengthX0 span.
        /// </summary>
        CollisionPrimitiveMesh[] m_VariableJoint0;
        private float m_OffsetX0;
        private float m_OffsetY0;
        private float m_OffsetZ0;
        private float m_LengthX0;
        /// <summary>
        /// Only slots 0–2 are created and used: three segments of the Z stroke, spread over
        /// LengthZ2.
        /// </summary>
        CollisionPrimitiveMesh[] m_VariableJoint2;
        private float m_OffsetX2;
        private float m_OffsetY2;
        private float m_OffsetZ2;
        private float m_LengthZ2;

        /// <summary>
        /// Creates primitives &lt;name&gt;_A0 … &lt;name&gt;_A2 plus &lt;name&gt;_Tool, three X
        /// segments and three Z segments, and seeds transMat[0..2] from dist.
        /// </summary>
        public CollisionObjectRobotCartesian2AxisLine(string nm, string ty)
        {
            this.name = nm;
            this.type = ty;
            this.position = new RobotState();

            CollisionPrimitive p;

            for (int i = 0; i < 3; i++)
            {
                p = new CollisionPrimitiveMesh();
                p.name = name + "_A" + i.ToString();
                this.primitives.Add(p);
            }
            p = new CollisionPrimitiveMesh();
            p.name = name + "_Tool";
            this.primitives.Add(p);

            m_VariableJoint0 = new CollisionPrimitiveMesh[3];
            for (int i = 0; i < 3; ++i)
            {
                m_VariableJoint0[i] = new CollisionPrimitiveMesh();
                m_VariableJoint0[i].name = name + "_A0_" + (i + 1).ToString();
            }

            m_VariableJoint2 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; ++i)
            {
                m_VariableJoint2[i] = new CollisionPrimitiveMesh();
                m_VariableJoint2[i].name = name + "_A2_" + (i + 1).ToString();
            }

            dist[0] = new Vector3(0, 0, 205);
            dist[1] = new Vector3(0, 0, 0);
            dist[2] = new Vector3(0, 0, 350);
            dist[3] = new Vector3(0, 0, 0);

            for (int i = 0; i < 3; i++)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
        }

        // Cartesian Parameters
        private Vector3[] dist = new Vector3[8];
        /// <summary>
        /// Defaults to 50 on each axis until Init reads the Kinematic offsets.
        /// </summary>
        private Vector3 cartOffset = new Vector3(50, 50, 50);
        Matrix44[] transMat = new Matrix44[13];	    // transformation matrices
        RobotState robPos = new RobotState();	// the current robot position

        /// <summary>
        /// Reads the same file layout as the X-Y variant, but the VariableJoints attributes are
        /// OffsetX0/Y0/Z0, LengthX0, OffsetX2/Y2/Z2 and LengthZ2. Segment files are Joint0_1..3 and
        /// Joint2_1..3, and Joint1.obj is loaded in both modes.
        /// </summary>
        public override void Init(string fn)
        {
            try
            {
                // read the file and get the coordinates
                XmlTextReader reader = new XmlTextReader(fn);
                reader.XmlResolver = null;
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Kinematic")
                        {
                            this.cartOffset.x = float.Parse(reader.GetAttribute("xOffset"), CultureInfo.InvariantCulture);
                            this.cartOffset.y = float.Parse(reader.GetAttribute("yOffset"), CultureInfo.InvariantCulture);
                            this.cartOffset.z = float.Parse(reader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);

                            // Creates entries 0–3, replacing the three dist-seeded matrices and
                            // adding a fourth.
                            for (int i = 0; i < 4; i++)
                            {
                                transMat[i] = new Matrix44();
                            }
                        }
                        else if (reader.Name == "VariableJoints")
                        {
                            string offX0 = reader.GetAttribute("OffsetX0");
                            string offY0 = reader.GetAttribute("OffsetY0");
                            string offZ0 = reader.GetAttribute("OffsetZ0");
                            string lenX0 = reader.GetAttribute("LengthX0");
                            string offX2 = reader.GetAttribute("OffsetX2");
                            string offY2 = reader.GetAttribute("OffsetY2");
                            string offZ2 = reader.GetAttribute("OffsetZ2");
                            string lenZ2 = reader.GetAttribute("LengthZ2");

                            // As with the X-Y variant, one missing or malformed attribute disables
                            // variable joints but keeps any fields already parsed.
                            try
                            {
                                m_OffsetX0 = float.Parse(offX0, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(offY0, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(offZ0, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(lenX0, CultureInfo.InvariantCulture);
                                m_OffsetX2 = float.Parse(offX2, CultureInfo.InvariantCulture);
                                m_OffsetY2 = float.Parse(offY2, CultureInfo.InvariantCulture);
                                m_OffsetZ2 = float.Parse(offZ2, CultureInfo.InvariantCulture);
                                m_LengthZ2 = float.Parse(lenZ2, CultureInfo.InvariantCulture);
                                m_bVariableJoints = true;
                            }
                            catch (Exception exc)
                            {
                                log.Error(App.LoadString("RobotCollisionObject_VariableJointsIllFormed", "CollisionObjectRobotCartesian2AxisLine", exc.Message));

                                // Variable joints are ill formed, so disable
                                m_bVariableJoints = false;
                            }
                        }
                    }
                }
                reader.Close();

                // Folder derivation works as in the X-Y variant: "cfg\robot.xml" yields "cfg\".
                string[] strlist = fn.Split('\\');
                int length = strlist[strlist.Length - 1].Length;
                string ini_filename = fn.Remove(fn.Length - length);
                string filename = "";

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; ++i)
                    {
                        string joint = System.IO.Path.GetFullPath(ini_filename + "Joint0_" + (i + 1).ToString() + ".obj");
                        if (System.IO.File.Exists(joint))
                        {
                            m_VariableJoint0[i].LoadFromFile(joint);
                        }
                    }
                }
                else
                {
                    filename = ini_filename + "Joint0.obj";
                    ((CollisionPrimitiveMesh)this.primitives[0]).LoadFromFile(filename);
                }

                // The middle link is always the single Joint1.obj mesh; a missing file ends
                // loading through the outer catch.
                filename = ini_filename + "Joint1.obj";
                ((CollisionPrimitiveMesh)this.primitives[1]).LoadFromFile(filename);

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; ++i)
                    {
                        string joint = System.IO.Path.GetFullPath(ini_filename + "Joint2_" + (i + 1).ToString() + ".obj");
                        if (System.IO.File.Exists(joint))
                        {
                            m_VariableJoint2[i].LoadFromFile(joint);
                        }
                    }
                }
                else
                {
                    filename = ini_filename + "Joint2.obj";
                    ((CollisionPrimitiveMesh)this.primitives[2]).LoadFromFile(filename);
                }

                int count = 0;
                for (int i = 0; i < 3; i++)
                {
                    count += ((CollisionPrimitiveMesh)this.primitives[i]).trisOriginal.Count;
                }
                log.InfoFormat(App.LoadString("RobotCollisionObject_PolygonCount", count.ToString()));
            }
            catch (Exception exc)
            {
                log.Error(App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotCartesian2AxisLine"));
                log.ErrorFormat(exc.Message);
            }

            base.Init(fn);
        }

        /// <summary>
        /// Same pairwise test as the X-Y variant, using the joint 0 and joint 2 segments when
        /// variable joints are on. The result is always 0, and hits are reported only through flags
        /// and Blackboard messages.
        /// </summary>
        public override int TestCollision(CollisionObject co)
        {
            int ret = 0;

            lock (this)
            {
                int count = co.primitives.Count;

                bool bRobotArm = false;
                // Self-tests are skipped entirely, as bRobotArm blocks every primitive test.
                if (co.Equals(this))
                {
                    bRobotArm = true;
                }

                // With variable joints, their meshes are tested too.
                List<CollisionPrimitive> selfPrimitives = m_bVariableJoints ? PrimitivesWithMeshes(m_VariableJoint0, m_VariableJoint2) : primitives;

                for (int j = 0; j < count; j++)
                {
                    for (int i = 0; i < selfPrimitives.Count; i++)
                    {
                        // select the object under test
                        if (bRobotArm == false && selfPrimitives[i].TestCollision(co.primitives[j]) > 0)
                        {
                            selfPrimitives[i].flagCollisionOccured = true;

                            CollisionMessage msg = new CollisionMessage();
                            msg.collTime = DateTime.Now;
                            msg.partnerOne = selfPrimitives[i].name;
                            msg.partnerTwo = co.primitives[j].name;
                            Blackboard.Instance.AddCollisionMessage(msg);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Group results are 1 for joint 0, 2 for primitives[1] and 3 for joint 2, with later hits
        /// overwriting earlier ones and -1 for no hit.
        /// </summary>
        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int robIsecPri = -1;

            lock (this)
            {
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; ++i)
                    {
                        if (this.m_VariableJoint0[i].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                        {
                            robIsecPri = 1;
                            break;
                        }
                    }
                }
                else
                {
                    if (this.primitives[0].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                    {
                        robIsecPri = 1;
                    }
                }

                if (this.primitives[1].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                {
                    robIsecPri = 2;
                }

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; ++i)
                    {
                        if (m_VariableJoint2[i].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                        {
                            robIsecPri = 3;
                            break;
                        }
                    }
                }
                else
                {
                    if (this.primitives[2].TestIntersectionWithSegment(start, end, ref intsectp) >= 0)
                    {
                        robIsecPri = 3;
                    }
                }

                // After all tests, intsectp is replaced by the translation column of the last
                // state passed to SetPosition, whether or not anything was hit.
                intsectp = new Vector3(this.position.mat.GetColumnVector(3));
            }

            return robIsecPri;
        }

        /// <summary>
        /// Same base pose as the X-Y variant, then axis 0 along X and axis 1 as a downward Z
        /// translation.
        /// </summary>
        public override void SetPosition(RobotState p)
        {
            this.position = new RobotState(p);

            // offset first
            Matrix44 projectorPos = new Matrix44();
            projectorPos[0, 3] = this.offsetPos.x; projectorPos[1, 3] = this.offsetPos.y; projectorPos[2, 3] = this.offsetPos.z;

            Matrix44 a = new Matrix44();
            a.ABCToMatrix(0.0f, 0.0f, this.offsetOri.z);
            Matrix44 b = new Matrix44();
            b.ABCToMatrix(0.0f, this.offsetOri.y, 0.0f);
            Matrix44 c = new Matrix44();
            c.ABCToMatrix(this.offsetOri.x, 0.0f, 0.0f);
            Matrix44 robMat = a * b * c * projectorPos;

            // The Y and Z signs are the reverse of the X-Y variant; they are cancelled again by
            // transMat[0] below.
            robMat = new Matrix44() { [0, 3] = -m_OffsetX0, [1, 3] = m_OffsetY0, [2, 3] = -m_OffsetZ0 } * robMat;

            Matrix44 xyPos = p.mat;

            float axis0 = (float)p.axis[0];
            float axis1 = (float)p.axis[1];

            if (m_bVariableJoints)
            {
                // Start piece at 0, end piece at LengthX0, and middle piece at half length
                // stretched by LengthX0. For LengthX0=800, index 1 sits at 400 scaled 800 along X.
                Matrix44 m0_0 = new Matrix44();
                m0_0.SetTranslation(0.0f, 0.0f, 0.0f);
                m_VariableJoint0[0].SetPosition(m0_0 * robMat);

                Matrix44 m0_2 = new Matrix44();
                m0_2.SetTranslation(m_LengthX0, 0.0f, 0.0f);
                m_VariableJoint0[2].SetPosition(m0_2 * robMat);

                Matrix44 m0_1 = new Matrix44();
                m0_1.SetTranslation(0.5f * m_LengthX0, 0.0f, 0.0f );
                Matrix44 s0_1 = new Matrix44();
                s0_1[0, 0] = m_LengthX0;
                m_VariableJoint0[1].SetPosition(s0_1 * m0_1 * robMat);
            }
            else
            {
                ((CollisionPrimitiveMesh)(this.primitives[0])).SetPosition(robMat);
            }

            // Adds to the earlier shift: X gives -OffsetX0 + OffsetX0 + axis0 = axis0, Y gives
            // OffsetY0 - OffsetY0 = 0, and Z gives -OffsetZ0 + OffsetZ0 = 0. The middle link
            // therefore sits at (axis0, 0, 0) from the base pose.
            transMat[0].SetTranslation(m_OffsetX0 + axis0, -m_OffsetY0, m_OffsetZ0);
            robMat = transMat[0] * robMat;
            ((CollisionPrimitiveMesh)(this.primitives[1])).SetPosition(robMat);

            // A positive axis1 moves the stroke toward negative Z. For example, axis0=300 and
            // axis1=150 put it at (300, 0, -150).
            transMat[1].SetTranslation(0, 0, -axis1);
            robMat = transMat[1] * robMat;

            if (m_bVariableJoints)
            {
                // The stroke segments lie along Z at OffsetZ2 plus 0, half and the full LengthZ2,
                // shifted by -OffsetX2 and -OffsetY2, with the middle stretched by LengthZ2.
                Matrix44 m2_0 = new Matrix44();
                m2_0.SetTranslation(-m_OffsetX2, -m_OffsetY2, m_OffsetZ2);
                m_VariableJoint2[0].SetPosition(m2_0 * robMat);

                Matrix44 m2_2 = new Matrix44();
                m2_2.SetTranslation(-m_OffsetX2, -m_OffsetY2, m_OffsetZ2 + m_LengthZ2);
                m_VariableJoint2[2].SetPosition(m2_2 * robMat);

                Matrix44 m2_1 = new Matrix44();
                m2_1.SetTranslation(-m_OffsetX2, -m_OffsetY2, m_OffsetZ2 + 0.5f * m_LengthZ2);
                Matrix44 s2_1 = new Matrix44();
                s2_1[2, 2] = m_LengthZ2;
                m_VariableJoint2[1].SetPosition(s2_1 * m2_1 * robMat);
            }
            else
            {
                ((CollisionPrimitiveMesh)(this.primitives[2])).SetPosition(robMat);
            }
        }

        /// <summary>
        /// Draws the same groups SetPosition places: three X segments or primitives[0], always
        /// primitives[1], then three Z segments or primitives[2].
        /// </summary>
        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            bool bAlwaysOn = vizAlwaysOn;

            if (m_bVariableJoints)
            {
                m_VariableJoint0[0].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[1].UpdateGraphics(bAlwaysOn);
                m_VariableJoint0[2].UpdateGraphics(bAlwaysOn);
            }
            else
            {
                this.primitives[0].UpdateGraphics(bAlwaysOn);
            }

            this.primitives[1].UpdateGraphics(bAlwaysOn);

            if (m_bVariableJoints)
            {
                m_VariableJoint2[0].UpdateGraphics(bAlwaysOn);
                m_VariableJoint2[1].UpdateGraphics(bAlwaysOn);
                m_VariableJoint2[2].UpdateGraphics(bAlwaysOn);
            }
            else
            {
                this.primitives[2].UpdateGraphics(bAlwaysOn);
            }
        }
    }

    /// <summary>
    /// Converts between points and barycentric weights relative to triangle a, b, c.
    /// </summary>
    class Barycentrics
    {

        /// <summary>
        /// Rebuilds a point from the weights of b (v) and c (w); the weight of a is 1 - v - w, so
        /// the three always sum to one.
        /// </summary>
        public static Vector3 FromBarycentric(Vector3 a, Vector3 b, Vector3 c, float u, float v, float w)
        {
            return (1 - v - w) * a + v * b + w * c;
        }

        /// <summary>
        /// Solves p - a = v·(b - a) + u·(c - a) from dot products by Cramer's rule. For a point off
        /// the triangle's plane, this gives the weights of its projection onto that plane.
        /// </summary>
        public static float[] ToBarycentric(Vector3 a, Vector3 b, Vector3 c, Vector3 p)
        {
            float[] result = new float[3] { 0, 0, 0 };
            float uTemp,
                  vTemp, 
                  wTemp;
            Vector3 v0 = b - a, v1 = c - a, v2 = p - a;
            float d00 = Vector3.Dot(v0, v0);
            float d01 = Vector3.Dot(v0, v1);
            float d11 = Vector3.Dot(v1, v1);
            float d20 = Vector3.Dot(v2, v0);
            float d21 = Vector3.Dot(v2, v1);
            // This is zero when a, b and c are collinear or coincide, and float division then
            // yields infinities or NaN rather than an exception.
            float denom = d00 * d11 - d01 * d01;
            vTemp = (d11 * d20 - d01 * d21) / denom;
            uTemp = (d00 * d21 - d01 * d20) / denom;
            wTemp = 1 - vTemp - uTemp;
            // The result is ordered as the weights of a, b and c. For a=(0,0,0), b=(1,0,0),
            // c=(0,1,0) and p=(0.25,0.5,0), it is [0.25, 0.25, 0.5]. Passing result[1] and
            // result[2] as v and w to FromBarycentric rebuilds p.
            result[0] = wTemp;
            result[1] = vTemp;
            result[2] = uTemp;
            return result;
        }
    }
}
