/*
 * Builds the collision model of a robot made of up to six separate linear joints, each one mesh
 * primitive placed from its axis value. Init reads the joint count and the VariableJoints offsets
 * from the XML file. It loads the same Joint1.obj mesh into every active primitive, then calls the
 * base Init. SetPosition combines each joint's axis translation with the shared placement offset
 * and hands the result to that joint's primitive. TestIntersectionSegment and UpdateGraphics then
 * loop over the same active primitives. The nrOfJoints count set in Init bounds all three loops,
 * so Init must run before positioning, testing or drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Xml;

using log4net;

using CollisionDetection;
using DataTypes;

using DravaLix;

namespace CollisionDetection
{
    internal class CollisionObjectRobotSeparateJoints : CollisionObject
    {
        private DataTypes.Vector3[] dist = new DataTypes.Vector3[8];
        private Vector3 cartOffset = new DataTypes.Vector3(50, 50, 50);
        
        /// <summary>
        /// Stays 1 until Init reads a Joints element, and is clamped to 0..6 there, so it never
        /// indexes past the six primitives the constructor creates.
        /// </summary>
        private int nrOfJoints = 1;
        private float m_distJoints = 100.0f;

        private float m_OffsetX0;
        private float m_OffsetY0;
        private float m_OffsetZ0;

        private float m_LengthX0;

        public CollisionObjectRobotSeparateJoints(String nm, String ty)
        {
            name = nm;
            type = ty;

            // Six primitives are created whatever the joint count, named with the suffixes "_A0"
            // to "_A5"; only the first nrOfJoints of them are later loaded, positioned, tested and
            // drawn.
            for (int i = 0; i < 6; ++i)
            {
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i.ToString()));
            }

            // Only the first four entries get values here; each transform below takes entry 0, so
            // every joint starts at a translation of (0, 0, 205) until SetPosition replaces it.
            dist[0] = new Vector3(0, 0, 205);
            dist[1] = new Vector3(0, 0, 0);
            dist[2] = new Vector3(0, 0, 350);
            dist[3] = new Vector3(0, 0, 0);

            for (int i = 0; i < 6; i++)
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
                reader.XmlResolver = null;
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Joints")
                        {
                            // A missing or non-numeric NrOfJoints makes int.Parse throw, which
                            // jumps to the outer catch and skips mesh loading; the count then
                            // stays at its previous value.
                            int jointsCount = int.Parse(reader.GetAttribute("NrOfJoints"));
                            // Clamps the count into 0..6, for example 9 becomes 6 and -2 becomes
                            // 0; a count of 0 leaves no joint loaded, tested, positioned or drawn.
                            if (jointsCount <= 0)
                            {
                                jointsCount = 0;
                            }
                            if (jointsCount > 6)
                            {
                                jointsCount = 6;
                            }
                            this.nrOfJoints = jointsCount;
                        }
                        else if (reader.Name == "VariableJoints")
                        {
                            string sOffsetX0 = reader.GetAttribute("OffsetX0");
                            string sOffsetY0 = reader.GetAttribute("OffsetY0");
                            string sOffsetZ0 = reader.GetAttribute("OffsetZ0");

                            string sLengthX0 = reader.GetAttribute("LengthX0");

                            string sDistJoint = reader.GetAttribute("DistJoints");

                            // A failed parse stops at the bad attribute: fields parsed before it
                            // keep their new values, the rest keep their old ones, and reading the
                            // file continues.
                            try
                            {
                                this.m_OffsetX0 = float.Parse(sOffsetX0, CultureInfo.InvariantCulture);
                                this.m_OffsetY0 = float.Parse(sOffsetY0, CultureInfo.InvariantCulture);
                                this.m_OffsetZ0 = float.Parse(sOffsetZ0, CultureInfo.InvariantCulture);

                                this.m_LengthX0 = float.Parse(sLengthX0, CultureInfo.InvariantCulture);

                                this.m_distJoints = float.Parse(sDistJoint, CultureInfo.InvariantCulture);
                            }
                            catch (Exception e)
                            {
                                log.Error(App.LoadString("RobotCollisionObject_VariableJointsIllFormed", "CollisionObjectRobotCartesian2AxisLine", e.Message));
                            }
                        }
                    }
                }
                reader.Close();

                // Keeps everything up to the last backslash, so "cfg\robot.xml" yields
                // "cfg\Joint1.obj"; only backslashes count as separators, and a bare file name
                // yields just "Joint1.obj".
                string[]? split = fn.Split("\\".ToCharArray());
                var lastPartLength = split[split.Length - 1].Length;
                var objPath = fn.Remove(fn.Length - lastPartLength) + "Joint1.obj";

                for (int i = 0; i < this.nrOfJoints; ++i)
                {
                    ((CollisionPrimitiveMesh)primitives[i]).LoadFromFile(objPath);
                }

                // Sums the original triangles of the loaded primitives only for the log message
                // below.
                int tc = 0;
                for (int i = 0; i < this.nrOfJoints; ++i)
                {
                    tc += ((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
                }

                log.InfoFormat(App.LoadString("RobotCollisionObject_PolygonCount", tc.ToString()));
            }
            catch (Exception e)
            {
                log.Error(App.LoadString("RobotCollisionObject_NoIniFile", "CollisionObjectRobotCartesian2AxisLine"));
                log.ErrorFormat(e.Message);
            }

            // Runs after a failed read as well, so the base setup always happens.
            base.Init(fn);
        }

        /// <summary>
        /// Tests the segment against each active joint primitive and returns 2 plus the index of
        /// the nearest hit, or -1 if none hits; for example hits at 30 on joint 0 and 12 on joint 1
        /// give 3.
        /// </summary>
        override public int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int ret = -1;
            double dm;
            double maxDist = 1000000000;

            lock (this)
            {
                for (int i = 0; i < this.nrOfJoints; ++i) 
                {
                    dm = primitives[i].TestIntersectionWithSegment(start, end, ref intsectp);
                    // A negative distance means no hit; the strict comparison keeps the lower
                    // joint index when two distances are equal.
                    if (dm >= 0 && dm < maxDist)
                    {
                        ret = 2 + i;
                        maxDist = dm;
                    }
                }
 
                intsectp = new Vector3(position.mat.GetColumnVector(3));
            }

            return ret;
        }

        // set position of whole robot based on joint values
        override public void SetPosition(RobotState p)
        {
            position = new RobotState(p);
            // Builds the placement from the object's position and orientation offsets, then
            // prepends the negated VariableJoints offsets.
            Matrix44 offset = new Matrix44(this.offsetPos, this.offsetOri);
            // Note the sign pattern: X and Z are negated and Y is not. The joint translation below
            // uses the opposite signs, so the offsets cancel.
            offset = (new Matrix44() { [0, 3] = -this.m_OffsetX0, [1, 3] = this.m_OffsetY0, [2, 3] = -this.m_OffsetZ0 }) * offset;

            for (int i = 0; i < this.nrOfJoints; ++i) 
            {
                // Moves each joint along X by its axis value, plus the offset that the matrix above
                // removes.
                this.transMat[i].SetTranslation(this.m_OffsetX0 + (float)p.axis[i], -this.m_OffsetY0, this.m_OffsetZ0);
                // Where both matrices are pure translations, OffsetX0 = 40 and axis value 250 give
                // 290 along X, and the prepended -40 leaves a net move of 250 before the placement
                // offset.
                var finalOffset = this.transMat[i] * offset;
                var local = finalOffset;
                local[1, 3] = local[1, 3] + (i * this.m_distJoints);
                ((CollisionPrimitiveMesh)primitives[i]).SetPosition(finalOffset);
            }
        }

        public override void UpdateGraphics(bool vizAlwaysOn)
        {
            bool viz = vizAlwaysOn;

            for (int i = 0; i < this.nrOfJoints; ++i) 
            {
                // The flag is passed unchanged to each active joint primitive.
                primitives[i].UpdateGraphics(viz);
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
