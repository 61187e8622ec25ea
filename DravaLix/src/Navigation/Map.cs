using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Media;
using System.Collections.Generic;
using System.Globalization;

using System.Reflection;
using System.Windows.Shapes;
using System.Windows.Controls;

namespace Navigation
{
    public class Map
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string File;
        public List<CollisionDetection.LineSegment>	wallSegments = new List<CollisionDetection.LineSegment>();
        public List<MapTargetPos> targetPositions = new List<MapTargetPos>();

        /// <summary>
        /// Walls come first in wallSegments, then target walls; code using nrOfWallSegmentsMapOnly
        /// as a prefix count relies on that order.
        /// </summary>
        public int nrOfWallSegments = 0;        //  MapOnly + TargetsOnly
        public int nrOfWallSegmentsTargetsOnly = 0;
        public int nrOfWallSegmentsMapOnly = 0;
        public double headingOffset = 0.0f;

        /// <summary>
        /// Bounds start inverted so the first wall point sets both; GetMinMax never resets them, so
        /// values from an earlier map stay.
        /// </summary>
        public DataTypes.Vector3 max = new DataTypes.Vector3(-999999, -999999, 0.0f);
        public DataTypes.Vector3 min = new DataTypes.Vector3(999999, 999999, 0.0f);
        public double maxScanLength = 25.0;
        public bool m_bInitialized;

        public Map()
        {
        }

        public void DeleteMap()
        {
            m_bInitialized = false;
            nrOfWallSegments = 0;
            nrOfWallSegmentsMapOnly = 0;
            nrOfWallSegmentsTargetsOnly = 0;
            wallSegments.Clear();
            targetPositions.Clear();
        }

        /// <summary>
        /// Loads the map from DataDirectory\Maps\&lt;fn&gt; and returns the wall count; an empty
        /// name returns 0 and leaves the map as it was.
        /// </summary>
        public int LoadMap(string fn)
        {
            File = fn;
            if(fn == null || fn.Length == 0)
                return 0;

            fn = System.IO.Path.Combine("Maps", fn);                      // when using subdirectories
            fn = System.IO.Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, fn);

            bool haveTarget = false;
            DeleteMap();
            CultureInfo invC = CultureInfo.InvariantCulture;

            try
            {
                using(XmlTextReader textReader = new XmlTextReader(fn))
                {
                    textReader.MoveToContent();
                    while(textReader.Read())
                    {
                        if(textReader.NodeType == XmlNodeType.Element)
                        {

                            if(textReader.Name == "MapInfo")
                            {
                                var rot = Double.Parse(textReader.GetAttribute("HeadingOffset"), invC);
                                headingOffset = rot;
                            }
                            if(textReader.Name == "WallPolySolid")
                            {
                                // Targets append their own walls, so a wall after a target would
                                // break the walls-first order above.
                                if(haveTarget) throw new Exception("Map file error: Targets have to be defined after all walls!");

                                DataTypes.Vector3 n = new DataTypes.Vector3();
                                n.x = float.Parse(textReader.GetAttribute("sx"), invC);
                                n.y = float.Parse(textReader.GetAttribute("sy"), invC);
                                DataTypes.Vector3 m = new DataTypes.Vector3();
                                m.x = float.Parse(textReader.GetAttribute("ex"), invC);
                                m.y = float.Parse(textReader.GetAttribute("ey"), invC);

                                CollisionDetection.LineSegment wall = new CollisionDetection.LineSegment(n, m);
                                wall.type = 1;
                                wallSegments.Add(wall);
                                nrOfWallSegmentsMapOnly++;
                            }

                            if(textReader.Name == "WallPolyVirtual")
                            {
                                if(haveTarget) throw new Exception("Map file error: Targets have to be defined after all walls!");

                                DataTypes.Vector3 n = new DataTypes.Vector3();
                                n.x = float.Parse(textReader.GetAttribute("sx"), invC);
                                n.y = float.Parse(textReader.GetAttribute("sy"), invC);
                                DataTypes.Vector3 m = new DataTypes.Vector3();
                                m.x = float.Parse(textReader.GetAttribute("ex"), invC);
                                m.y = float.Parse(textReader.GetAttribute("ey"), invC);

                                CollisionDetection.LineSegment wall = new CollisionDetection.LineSegment(n, m);
                                // Virtual walls are type 0; ray casts ignore them but the inside
                                // test counts them.
                                wall.type = 0;
                                wallSegments.Add(wall);
                                nrOfWallSegmentsMapOnly++;
                            }

                            if(textReader.Name == "Target")
                            {
                                haveTarget = true;
                                string name = textReader.GetAttribute("Name");
                                double x = float.Parse(textReader.GetAttribute("x"), invC);
                                double y = float.Parse(textReader.GetAttribute("y"), invC);
                                double heading = float.Parse(textReader.GetAttribute("heading"), invC);

                                DataTypes.Vector3 offset = new DataTypes.Vector3(x, y, 0.0);

                                // Target walls come from a separate file, rotated by the heading
                                // in degrees and moved to the target position.
                                LoadTarget(name, offset, heading);
                                MapTargetPos mtp = new MapTargetPos();
                                mtp.nm = name;
                                mtp.targetx = x;
                                mtp.targety = y;
                                mtp.targetHeading = heading;
                                targetPositions.Add(mtp);
                            }
                        }
                    }
                    textReader.Close();
                    // The total is set only after a full read; if parsing throws, the total is not
                    // set and the map stays uninitialized.
                    nrOfWallSegments = nrOfWallSegmentsMapOnly + nrOfWallSegmentsTargetsOnly;
                }
                log.InfoFormat("Map: Data with {0} solid poly lines read, {1}° heading offset", nrOfWallSegments, headingOffset.ToString("0.0"));
                GetMinMax();
                m_bInitialized = true;
            }
            catch(Exception ex)
            {
                log.ErrorFormat("Map: Error in reading map data: {0}", ex.Message);
            }
            return nrOfWallSegments;
        }
        public void LoadTarget(string fn, DataTypes.Vector3 trans, double heading)
        {
            CultureInfo invC = CultureInfo.InvariantCulture;
            try
            {
                fn = DataTypes.Blackboard.Instance.DataDirectory + "\\Maps\\" + fn;
                using(XmlTextReader textReader = new XmlTextReader(fn))
                {
                    textReader.MoveToContent();
                    while(textReader.Read())
                    {
                        if((textReader.NodeType == XmlNodeType.Element) && (textReader.Name == "WallPolySolid"))
                        {
                            DataTypes.Vector3 v1 = new DataTypes.Vector3();
                            v1.x = float.Parse(textReader.GetAttribute("sx"), invC);
                            v1.y = float.Parse(textReader.GetAttribute("sy"), invC);
                            DataTypes.Vector3 v2 = new DataTypes.Vector3();
                            v2.x = float.Parse(textReader.GetAttribute("ex"), invC);
                            v2.y = float.Parse(textReader.GetAttribute("ey"), invC);

                            v1.RotateZDeg(heading);
                            v2.RotateZDeg(heading);
                            DataTypes.Vector3 s = v1 + trans;
                            DataTypes.Vector3 e = v2 + trans;

                            CollisionDetection.LineSegment wall = new CollisionDetection.LineSegment(s, e);
                            wall.type = 2;
                            wallSegments.Add(wall);
                            nrOfWallSegmentsTargetsOnly++;
                        }
                    }
                    textReader.Close();
                }
            }
            catch(Exception ex)
            {
                log.ErrorFormat("Map: Error in reading target data: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Map walls are written as WallPolySolid or WallPolyVirtual by type; target walls are not
        /// written, since they are loaded again through their Target entry.
        /// </summary>
        public void WriteMap(string fn)
        {
            try
            {
                CultureInfo invC = CultureInfo.InvariantCulture;
                StreamWriter sw = new StreamWriter(fn);

                sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sw.WriteLine("<!-- Map Data for Example Labs Navigation -->");
                sw.WriteLine("<!-- Position Data in Meter -->");
                sw.WriteLine("<!--Targets have to be inserted at the end!-->");

                sw.WriteLine("<NavigationMapPolygon>");
                sw.WriteLine("   <Info Name = \"TestEnvironment\" Author = \"nn\" />");
                sw.WriteLine("");

                double rot = 0.0;  // not used
                sw.WriteLine("   <MapInfo HeadingOffset=\"" + rot.ToString("0.000", invC) + "\"/>");


                for(int n = 0; n < nrOfWallSegmentsMapOnly; n++)
                {
                    sw.WriteLine("   <" + (wallSegments[n].type == 0 ? "WallPolyVirtual" : "WallPolySolid") + " sx=\"" + wallSegments[n].start.x.ToString("0.000", invC) + "\" sy=\"" + wallSegments[n].start.y.ToString("0.000", invC)
                        + "\" ex=\"" + wallSegments[n].end.x.ToString("0.000", invC) + "\" ey=\"" + wallSegments[n].end.y.ToString("0.000", invC) + "\"/>");
                }
                for(int n = 0; n < targetPositions.Count; n++)
                {
                    sw.WriteLine("   <Target Name=\"" + targetPositions[n].nm + "\" x=\"" + targetPositions[n].targetx.ToString("0.000", invC) + "\" y=\"" + targetPositions[n].targety.ToString("0.000", invC) + "\" heading=\"" + targetPositions[n].targetHeading.ToString("0.000", invC) + "\"/>");
                }
                sw.WriteLine("</NavigationMapPolygon>");

                sw.Flush();
                sw.Close();
                log.InfoFormat("Map file written on {0}", fn);

                string[] tok = fn.Split('\\');
                // Keeps only the last path part after a backslash, e.g. C:\a\Maps\x.xml gives
                // x.xml.
                File = tok[tok.Length - 1];
            }
            catch(Exception ex)
            {
                log.ErrorFormat("Map: Error in writing map file: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Casts a ray of maxScanLength from pos and returns the nearest hit on a type 1 or 2 wall,
        /// or maxScanLength when nothing is hit.
        /// </summary>
        public double GetClosestWallDistance(DataTypes.Vector3 pos, double heading)
        {
            DataTypes.Vector3 vRay = new DataTypes.Vector3(maxScanLength, 0, 0);
            vRay.RotateZRad(heading);
            CollisionDetection.LineSegment rayLine = new CollisionDetection.LineSegment(pos, pos + vRay);
            
            double returnDistance = maxScanLength;
            int numWallSegments = nrOfWallSegments;
            for(int id = 0; id < numWallSegments; id++)
            {
                DataTypes.Vector3 intersection = new DataTypes.Vector3();
                DataTypes.Vector3 nouse = new DataTypes.Vector3();
                
                var distance = CollisionDetection.LineSegment.Distance(rayLine, wallSegments[id], ref intersection, ref nouse);
                double realDist = (intersection - rayLine.start).Magnitude();
                
                // Distance under 1 cm counts as a hit; shortening the ray end to each hit keeps
                // later hits nearer.
                if(distance < 0.01 && wallSegments[id].type > 0 && realDist < returnDistance)
                {
                    returnDistance = realDist;
                    rayLine.end = intersection;
                }
            }
            return returnDistance;
        }

        void GetMinMax()
        {
            for(int n = 0; n < nrOfWallSegmentsMapOnly; n++)  // use only map values, do not recalculate the dimensions in case of moving objects!
            {
                if(wallSegments[n].start.x > max.x)
                    max.x = wallSegments[n].start.x;
                if(wallSegments[n].start.y > max.y)
                    max.y = wallSegments[n].start.y;
                if(wallSegments[n].end.x > max.x)
                    max.x = wallSegments[n].end.x;
                if(wallSegments[n].end.y > max.y)
                    max.y = wallSegments[n].end.y;

                if(wallSegments[n].start.x < min.x)
                    min.x = wallSegments[n].start.x;
                if(wallSegments[n].start.y < min.y)
                    min.y = wallSegments[n].start.y;
                if(wallSegments[n].end.x < min.x)
                    min.x = wallSegments[n].end.x;
                if(wallSegments[n].end.y < min.y)
                    min.y = wallSegments[n].end.y;
            }
            log.InfoFormat("Map Dimensions from {0} to {1}", min.ToString(), max.ToString());
        }

        /// <summary>
        /// Horizontal ray across the bounds; the point is inside only if both sides see an odd
        /// number of crossings. A ray through a wall end may count twice.
        /// </summary>
        public bool CheckInside(DataTypes.Vector3 p)  // checks, if point is inside the polygon
        {
            int hitCntPos = 0;
            int hitCntNeg = 0;
            CollisionDetection.LineSegment ray = new CollisionDetection.LineSegment(min.x, p.y, 0.0f, max.x, p.y, 0.0f);
            DataTypes.Vector3 av1 = new DataTypes.Vector3();
            DataTypes.Vector3 av2 = new DataTypes.Vector3();
            for(int t = 0; t < nrOfWallSegmentsMapOnly; t++)
            {
                if(CollisionDetection.LineSegment.Distance(ray, wallSegments[t], ref av1, ref av2) < 0.001)
                {
                    if(av1.x < p.x)
                        hitCntNeg++;
                    if(av1.x > p.x)
                        hitCntPos++;
                }
            }
            hitCntNeg = hitCntNeg % 2;  // must be odd number per side, otherwise p is outside!
            hitCntPos = hitCntPos % 2;
            if(hitCntPos == 1 && hitCntNeg == 1)
                return true;
            else
                return false;
        }

        public void DrawWPF(Canvas canvas)
        {
            for(int i = 0; i < nrOfWallSegments; i++)
            {
                Line line = new Line();
                // Thicknesses are in map metres, so the canvas must be scaled for lines to show.
                line.StrokeThickness = 0.03;
                line.Stroke = System.Windows.Media.Brushes.Black;
                line.X1 = wallSegments[i].start.x;
                line.X2 = wallSegments[i].end.x;
                line.Y1 = wallSegments[i].start.y;
                line.Y2 = wallSegments[i].end.y;

                if(wallSegments[i].type == 0)
                    line.Stroke = System.Windows.Media.Brushes.Green;    // Virtual Line
                else if(wallSegments[i].type == 1)
                    line.Stroke = System.Windows.Media.Brushes.Blue;   // Map, Solid Line
                else if(wallSegments[i].type == 2)
                {
                    line.StrokeThickness = 0.05;
                    line.Stroke = System.Windows.Media.Brushes.Red;  // Target
                }
                canvas.Children.Add(line);
                Canvas.SetLeft(line, 0);
                Canvas.SetTop(line, 0);
            }
        }
    }
}
