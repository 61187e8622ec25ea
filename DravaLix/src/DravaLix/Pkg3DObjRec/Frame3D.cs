/*
 * Holds one depth frame as a row-major 640 x 480 grid of 3D points, with parallel per-point arrays
 * for normals, a Usage state and a feature number, all indexed y * sizex + x. The cleanup steps
 * share the usage array: ScanForDefectivePoints marks out-of-range depths as fault, and
 * RemoveExterior marks points outside the box limits as exterior. The filters, ComputeNormals and
 * ComputeBBox then skip or treat those points differently, so their results depend on which marks
 * earlier calls left. SaveFrame and ReadFrame move the points to and from a text file under the
 * blackboard data directory, raising flagFileActivity while they work.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Threading;
using System.IO;



namespace DravaLix.Pkg3DObjRec
{
    public class Frame3D
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        const double grad2rad = Math.PI / 180.0;
        /// <summary>
        /// Converts radians to degrees; GetAngleToNormal multiplies its Math.Acos result by it.
        /// </summary>
        const double rad2grad = 180.0 / Math.PI;

        /// <summary>
        /// Fixed point grid of a frame (the camera's depth resolution); the algorithms loop over it.
        /// </summary>
        public const int framePointsWidth = 640;
        public const int framePointsHeight = 480;

        /// <summary>
        /// Grid width and height. Every flat index in this class is y * sizex + x, so (x, y) = (3,
        /// 2) is index 1283.
        /// </summary>
        public int sizex, sizey;
        /// <summary>
        /// sizex * sizey, which is 307200 for the fixed grid; this is the length of every per-point
        /// array.
        /// </summary>
        private int nrOfPoints = 0;
        public DataTypes.Vector3[] points;
        DataTypes.Vector3[] normals;
        float[] colors;
        /// <summary>
        /// Per-point state. Fault points are skipped by the filters, normals and both bounding
        /// boxes; exterior points are left out of the interior box only.
        /// </summary>
        Usage[] usage;
        /// <summary>
        /// Set to -1 for every point by the constructor.
        /// </summary>
        int[] featureNr;
        /// <summary>
        /// Written as the Source header line by SaveFrame.
        /// </summary>
        private string dataSource = "";

        /// <summary>
        /// Filled by ComputeBBox: the full box over non-fault points and the interior box over
        /// points that are also not exterior. Until then they hold -99999 and 99999 from the
        /// constructor.
        /// </summary>
        DataTypes.Vector3 bboxMax;
        DataTypes.Vector3 bboxMin;
        DataTypes.Vector3 bboxInteriorMax;
        DataTypes.Vector3 bboxInteriorMin;

        /// <summary>
        /// Width and height covered at depth 1000, scaled linearly by z in GetIndexFromCart.
        /// </summary>
        private float widthAt1m = 1000;
        /// <summary>
        /// Box limits tested by RemoveExterior; the constructor sets its own values, including z
        /// limits of 300..380.
        /// </summary>
        public float maxX = 150;
        public float minX = -150;
        private float heightAt1m = 600;
        public float maxY = 250;
        public float minY = -250;
        public float maxZ = 240;
        public float minZ = 150;

        /// <summary>
        /// True while SaveFrame or ReadFrame handles a file, from before the 100 ms pause until the
        /// stream is closed.
        /// </summary>
        public bool flagFileActivity = false;

        /// <summary>
        /// Allocates every per-point array for 640 x 480 points and fills the grid with a synthetic
        /// surface. Every point starts fresh, with normal (0, 0, 1) and feature -1.
        /// </summary>
        public Frame3D()
        {
            sizex = framePointsWidth;
            sizey = framePointsHeight;
            this.nrOfPoints = this.sizex * this.sizey;
            this.points = new DataTypes.Vector3[this.nrOfPoints];
            this.normals = new DataTypes.Vector3[this.nrOfPoints];
            this.colors = new float[this.nrOfPoints];
            this.featureNr = new int[this.nrOfPoints];
            this.usage = new Usage[this.nrOfPoints];

            this.bboxMin = new DataTypes.Vector3(-99999, -99999, -99999);
            this.bboxMax = new DataTypes.Vector3(99999, 99999, 99999);
            this.bboxInteriorMin = new DataTypes.Vector3(-99999, -99999, -99999);
            this.bboxInteriorMax = new DataTypes.Vector3(99999, 99999, 99999);

            // Only z in 300..380 counts as inside for RemoveExterior; these values replace the
            // field initializers.
            this.minZ = 30 * 10;
            this.maxZ = 38 * 10;
            this.minX = -150;
            this.maxX = 150;
            this.minY = -250;
            this.maxY = 250;

            float dx = 2.0f, dy = 2.0f;
            for (int y = 0; y < this.sizey; y++)
            {
                for (int x = 0; x < this.sizex; x++)
                {
                    this.points[y * this.sizex + x] = new DataTypes.Vector3();
                    // The grid spacing is 2 and the grid is centred on 0: column 0 gives x = -640,
                    // column 320 gives 0 and column 639 gives 638. Rows work the same way, giving
                    // y in -480..478.
                    this.points[y * this.sizex + x].x = x * dx - (this.sizex / 2 * dx);
                    this.points[y * this.sizex + x].y = y * dy - (this.sizey / 2 * dy);
                    this.points[y * this.sizex + x].z = 500;
                    this.points[y * this.sizex + x].z = (float)(400.0 + 0.002 * y * y);
                    // z = 500 + 25 sin(row/20) + 25 sin(column/20), which keeps it within
                    // 450..550; at row 0, column 0 it is 500.
                    this.points[y * this.sizex + x].z = (float)(500.0 + 25.0 * Math.Sin((double)y / 20.0) + 25.0 * Math.Sin((double)x / 20.0));
                    this.normals[y * this.sizex + x] = new DataTypes.Vector3(0f, 0f, 1.0f);
                    this.usage[y * this.sizex + x] = Usage.fresh;
                    this.featureNr[y * this.sizex + x] = -1;
                }
            }
        }

        /// <summary>
        /// x must be 0..sizex-1. Only the array bounds are checked, so x = 640 on row 0 reads the
        /// point at (0, 1).
        /// </summary>
        public DataTypes.Vector3 GetPointAt(int x, int y)
        {
            return this.points[x + y * this.sizex];
        }

        public DataTypes.Vector3 GetNormalAt(int x, int y)
        {
            return this.normals[x + y * this.sizex];
        }

        public Usage GetUsageAt(int x, int y)
        {
            return this.usage[x + y * this.sizex];
        }

        /// <summary>
        /// Overwrites the point's coordinates and resets its usage to fresh, which clears any fault
        /// or exterior mark.
        /// </summary>
        public void SetPointAt(int index_x, int index_y, float x, float y, float z)
        {
            this.points[index_x + index_y * this.sizex].x = x;
            this.points[index_x + index_y * this.sizex].y = y;
            this.points[index_x + index_y * this.sizex].z = z;
            this.usage[index_x + index_y * this.sizex] = Usage.fresh;
        }

        /// <summary>
        /// Projects a point to grid indices. The covered width and height at depth z are widthAt1m
        /// * z / 1000 and heightAt1m * z / 1000; the column comes from -y and the row from x, both
        /// offset to the grid centre. For (0, -100, 500) the width is 500, so the column is
        /// (int)(100 / 500 * 640 + 320) = 448; the height is 300, so the row is 240. The result is
        /// (448, 240, 0). It is not clamped to the grid.
        /// </summary>
        public DataTypes.Vector3 GetIndexFromCart(DataTypes.Vector3 p) {
            double w = this.widthAt1m * p.z / 1000.0f;
            double h = this.heightAt1m * p.z / 1000.0f;
             int wx = (int)(-p.y / w * this.sizex + (this.sizex / 2));
            int hy = (int)(p.x / h * this.sizey + (this.sizey / 2));
            var t = new DataTypes.Vector3((float)wx, (float)hy, 0);
            return t;
        }

        /// <summary>
        /// Replaces z of every point at least 2 cells from the border by a 5 x 5 mean with weight
        /// 0.04 per sample; x and y stay. The weight of each fault sample is given to the centre's
        /// own z, so with 3 fault samples the result is 0.04 * (sum of the 22 valid z) + 0.12 *
        /// centre z. Border rows and columns are not changed.
        /// </summary>
        public void FilterBoxBlur5x5()
        {
            float[,] weight = {{0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f} };
            float[] zValues = new float[this.nrOfPoints];
            int dist = 2, stencil = 5;
            int iv = 0, iw = 0;
            int imgindex = 0;
            float val = 0;
            float mask = 0;
            float sum = 0;
            float vy;

            // i walks columns and j walks rows, matching GetIndex(column, row).
            for (int i = dist; i < sizex - dist; i++)
            {
                for (int j = dist; j < sizey - dist; j++)
                {
                    val = 0;
                    sum = 0;
                    mask = 0;
                    for (int k = 0; k < stencil; k++)
                    {
                        for (int l = 0; l < stencil; l++)
                        {
                            iv = i + k - dist;
                            iw = j + l - dist;
                            imgindex = GetIndex(iv, iw);
                            if (this.usage[imgindex] != Usage.fault)
                            {
                                val = this.points[imgindex].z;
                                sum += val * weight[k, l];
                            }
                            else
                            {
                                mask += weight[k, l];
                            }
                        }
                    }
                    imgindex = GetIndex(i, j);
                    vy = mask * this.points[imgindex].z;
                    // Results go to a separate buffer, so later windows still read unfiltered z
                    // values.
                    zValues[imgindex] = (sum + vy);
                }
            }

            for (int i = dist; i < sizex - dist; i++)
            {
                for (int j = dist; j < sizey - dist; j++)
                {
                    imgindex = GetIndex(i, j);
                    // Stores a new vector that keeps the old x and y and carries the filtered z.
                    DataTypes.Vector3 p = new DataTypes.Vector3(this.points[imgindex]);
                    p.z = zValues[imgindex];
                    this.points[imgindex] = p;
                }
            }
        }

        /// <summary>
        /// Same row-major formula as GetPointAt: row * sizex + column.
        /// </summary>
        private int GetIndex(int wx, int hy)
        {
            return (hy * this.sizex) + wx;
        }

        /// <summary>
        /// Scans every point once. Each non-fault point widens the full box, and points that are
        /// also not exterior widen the interior box too. Bounds start at -10000 and 10000, so if no
        /// point qualifies, the stored min stays 10000 and the max stays -10000. Both boxes are
        /// logged at info level.
        /// </summary>
        public void ComputeBBox()
        {
            float maxX = -10000, minX = 10000, maxY = -10000, minY = 10000, maxZ = -10000, minZ = 10000;
            float Imaxx = -10000, Iminx = 10000, Imaxy = -10000, Iminy = 10000, Imaxz = -10000, Iminz = 10000;
            string s;

            for (int i = 0; i < this.nrOfPoints; i++)
            {
                if (this.usage[i] != Usage.fault)
                {
                    if (this.points[i].x > maxX)
                    {
                        maxX = this.points[i].x;
                    }
                    if (this.points[i].x < minX)
                    {
                        minX = this.points[i].x;
                    }
                    if (this.points[i].y > maxY)
                    {
                        maxY = this.points[i].y;
                    }
                    if (this.points[i].y < minY)
                    {
                        minY = this.points[i].y;
                    }
                    if (this.points[i].z > maxZ)
                    {
                        maxZ = this.points[i].z;
                    }
                    if (this.points[i].z < minZ)
                    {
                        minZ = this.points[i].z;
                    }
                    if (this.usage[i] != Usage.exterior)
                    {
                        if (this.points[i].x > Imaxx)
                        {
                            Imaxx = this.points[i].x;
                        }
                        if (this.points[i].x < Iminx)
                        {
                            Iminx = this.points[i].x;
                        }
                        if (this.points[i].y > Imaxy)
                        {
                            Imaxy = this.points[i].y;
                        }
                        if (this.points[i].y < Iminy)
                        {
                            Iminy = this.points[i].y;
                        }
                        if (this.points[i].z > Imaxz)
                        {
                            Imaxz = this.points[i].z;
                        }
                        if (this.points[i].z < Iminz)
                        {
                            Iminz = this.points[i].z;
                        }
                    }
                }
            }

            // The local maxX/minX/... hide the fields of the same name; only the bbox fields are
            // written here, and the RemoveExterior limits stay as they are.
            this.bboxMin.x = minX;
            this.bboxMax.x = maxX;
            this.bboxMin.y = minY;
            this.bboxMax.y = maxY;
            this.bboxMin.z = minZ;
            this.bboxMax.z = maxZ;

            this.bboxInteriorMin.x = Iminx;
            this.bboxInteriorMax.x = Imaxx;
            this.bboxInteriorMin.y = Iminy;
            this.bboxInteriorMax.y = Imaxy;
            this.bboxInteriorMin.z = Iminz;
            this.bboxInteriorMax.z = Imaxz;

            s = "Frame BBox            x: " + minX.ToString("0.0") + ".." + maxX.ToString("0.0") + "   y: " + minY.ToString("0.0") + ".." + maxY.ToString("0.0") + "   z: " + minZ.ToString("0.0") + ".." + maxZ.ToString("0.0");
            log.Info(s);
            s = "Frame BBox Interior   x: " + Iminx.ToString("0.0") + ".." + Imaxx.ToString("0.0") + "   y: " + Iminy.ToString("0.0") + ".." + Imaxy.ToString("0.0") + "   z: " + Iminz.ToString("0.0") + ".." + Imaxz.ToString("0.0");
            log.Info(s);
        }

        /// <summary>
        /// For each non-fault point whose four grid neighbours are all non-fault, sets the normal
        /// to the normalised cross product of (right - left) and (down - up). If the x step across
        /// or the y step along is zero, for example on the border where a neighbour is the point
        /// itself, the normal is (0, 0, 1) instead. Points with a fault neighbour keep their old
        /// normal and are marked fault only after the loop, so new marks do not spread further
        /// within the same call.
        /// </summary>
        public void ComputeNormals()
        {
            Stack<int> faults = new Stack<int>();
            for (int i = 0; i < this.nrOfPoints; i++)
            {
                if (this.usage[i] != Usage.fault)
                {
                    int neightborU = GetNeighborNr(i, Neighbors.front);
                    int neightborD = GetNeighborNr(i, Neighbors.back);
                    int neightborR = GetNeighborNr(i, Neighbors.right);
                    int neightborL = GetNeighborNr(i, Neighbors.left);

                    if (this.usage[neightborU] == Usage.fault || this.usage[neightborD] == Usage.fault ||
                        this.usage[neightborR] == Usage.fault || this.usage[neightborL] == Usage.fault)
                    {
                        faults.Push(i);
                    }
                    else
                    {
                        DataTypes.Vector3 up = this.GetNeighborPoint(i, Neighbors.front);
                        DataTypes.Vector3 down = this.GetNeighborPoint(i, Neighbors.back);
                        DataTypes.Vector3 right = this.GetNeighborPoint(i, Neighbors.right);
                        DataTypes.Vector3 left = this.GetNeighborPoint(i, Neighbors.left);

                        float u1 = down.y - up.y;
                        float r1 = right.x - left.x;

                        if (r1 == 0 || u1 == 0)
                        {
                            this.normals[i] = new DataTypes.Vector3(0, 0, 1.0f);
                        }
                        else
                        {
                            DataTypes.Vector3 v = new DataTypes.Vector3(down - up);
                            DataTypes.Vector3 u = new DataTypes.Vector3(right - left);
                            this.normals[i] = DataTypes.Vector3.Cross(u, v);
                            this.normals[i].Normalize();
                        }

                        // Every 807th index is logged at debug level together with its angle to
                        // (0, 0, 1).
                        if (i % 807 == 0)
                        {
                            float angle0 = (float)this.GetAngleToNormal(this.normals[i], new DataTypes.Vector3(0, 0, 1.0f));
                            log.DebugFormat("Normal at ({0}): {1}, angle {2}", i, this.normals[i].ToString(), angle0.ToString("0.000"));
                        }
                    }
                }
            }
            log.DebugFormat("Normals: {0} new faults", faults.Count);
            while (faults.Count > 0)
            {
                this.usage[faults.Pop()] = Usage.fault;
            }
        }

        /// <summary>
        /// Returns the index of a 4-neighbour: front is the previous row (i - sizex), back the next
        /// row (i + sizex), and left and right are the adjacent columns. At the grid edge the
        /// point's own index is returned, so i = 0 is its own front and left neighbour. The back
        /// test matches i &gt;= (sizey - 1) * sizex, which is 306560.
        /// </summary>
        public int GetNeighborNr(int i, Neighbors n)
        {
            int neighbor = 0;
            if (n == Neighbors.front)
            {
                if (i < this.sizex)
                {
                    neighbor = i;
                }
                else
                {
                    neighbor = i - this.sizex;
                }
            }
            else
            {
                if (n == Neighbors.back)
                {
                    if (i > (this.sizey - 1) * this.sizex - 1)
                    {
                        neighbor = i;
                    }
                    else
                    {
                        neighbor = i + this.sizex;
                    }
                }
                else
                {
                    if (n == Neighbors.left)
                    {
                        if (i % this.sizex == 0)
                        {
                            neighbor = i;
                        }
                        else
                        {
                            neighbor = i - 1;
                        }
                    }
                    else
                    {
                        if (n == Neighbors.right)
                        {
                            if (i % this.sizex == this.sizex - 1)
                            {
                                neighbor = i;
                            }
                            else
                            {
                                neighbor = i + 1;
                            }
                        }
                    }
                }
            }
            return neighbor;
        }

        /// <summary>
        /// Chooses the neighbour exactly as GetNeighborNr does, including returning the point
        /// itself at the edge, but returns the stored point instead of its index.
        /// </summary>
        public DataTypes.Vector3 GetNeighborPoint(int i, Neighbors n)
        {
            int neighbor = 0;
            if (n == Neighbors.front)
            {
                if (i < this.sizex)
                {
                    neighbor = i;
                }
                else
                {
                    neighbor = i - this.sizex;
                }
            }
            else
            {
                if (n == Neighbors.back)
                {
                    if (i > (this.sizey - 1) * this.sizex - 1)
                    {
                        neighbor = i;
                    }
                    else
                    {
                        neighbor = i + this.sizex;
                    }
                }
                else
                {
                    if (n == Neighbors.left)
                    {
                        if (i % this.sizex == 0)
                        {
                            neighbor = i;
                        }
                        else
                        {
                            neighbor = i - 1;
                        }
                    }
                    else
                    {
                        if (n == Neighbors.right)
                        {
                            if (i % this.sizex == this.sizex - 1)
                            {
                                neighbor = i;
                            }
                            else
                            {
                                neighbor = i + 1;
                            }
                        }
                    }
                }
            }
            return this.points[neighbor];
        }

        public DataTypes.Vector3 GetNeighborNormal(int i, Neighbors n)
        {
            DataTypes.Vector3 vector = new DataTypes.Vector3();
            return vector;
        }

        /// <summary>
        /// Marks a point exterior when x, y or z lies outside the min/max limits; the else chain
        /// stops at the first limit that fails. Points inside keep whatever state they had. A point
        /// outside becomes exterior even if it was marked fault.
        /// </summary>
        public void RemoveExterior()
        {
            for (int i = 0; i < this.nrOfPoints; i++)
            {
                if (this.points[i].z > this.maxZ)
                {
                    this.usage[i] = Usage.exterior;
                }
                else
                {
                    if (this.points[i].z < this.minZ)
                    {
                        this.usage[i] = Usage.exterior;
                    }
                    else
                    {
                        if (this.points[i].x > this.maxX)
                        {
                            this.usage[i] = Usage.exterior;
                        }
                        else
                        {
                            if (this.points[i].x < this.minX)
                            {
                                this.usage[i] = Usage.exterior;
                            }
                            else
                            {
                                if (this.points[i].y > this.maxY)
                                {
                                    this.usage[i] = Usage.exterior;
                                }
                                else
                                {
                                    if (this.points[i].y < this.minY)
                                    {
                                        this.usage[i] = Usage.exterior;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns Math.Acos of DataTypes.Vector3.Cos in degrees: a value of 1 gives 0 and a value
        /// of 0 gives 90. Math.Acos yields NaN for values outside -1..1.
        /// </summary>
        public double GetAngleToNormal(DataTypes.Vector3 test1, DataTypes.Vector3 test2)
        {
            double cos1 = DataTypes.Vector3.Cos(test1, test2);
            double angle1 = Math.Acos(cos1);
            double a1 = angle1 * rad2grad;
            return a1;
        }

        /// <summary>
        /// Replaces each fresh point, all three coordinates, by the mean of itself and its
        /// non-fault 4-neighbours. At the border the missing neighbour is the point itself, so a
        /// left-edge point with valid neighbours counts itself twice among 5 terms. A fresh point
        /// is never fault, so cnt is at least 1. Values are read from points and written to
        /// avpoints, so every mean uses unsmoothed neighbours.
        /// </summary>
        public void FilterAverage(int radius)
        {
            DataTypes.Vector3[] avpoints = new DataTypes.Vector3[this.nrOfPoints];

            int neighbor = 0;
            int cnt = 0;

            for (int i = 0; i < this.nrOfPoints; i++)
            {
                avpoints[i] = new DataTypes.Vector3(this.points[i]);
                if (this.usage[i] == Usage.fresh)
                {
                    DataTypes.Vector3 temp = new DataTypes.Vector3((float)0.0, (float)0.0, (float)0.0);
                    cnt = 0;
                    neighbor = GetNeighborNr(i, Neighbors.front);
                    if (this.usage[neighbor] != Usage.fault)
                    {
                        temp = temp + this.points[neighbor];
                        cnt++;
                    }
                    neighbor = GetNeighborNr(i, Neighbors.back);
                    if (this.usage[neighbor] != Usage.fault)
                    {
                        temp = temp + this.points[neighbor];
                        cnt++;
                    }
                    neighbor = GetNeighborNr(i, Neighbors.left);
                    if (this.usage[neighbor] != Usage.fault)
                    {
                        temp = temp + this.points[neighbor];
                        cnt++;
                    }
                    neighbor = GetNeighborNr(i, Neighbors.right);
                    if (this.usage[neighbor] != Usage.fault)
                    {
                        temp = temp + this.points[neighbor];
                        cnt++;
                    }
                    neighbor = i;
                    if (this.usage[neighbor] != Usage.fault)
                    {
                        temp = temp + this.points[neighbor];
                        cnt++;
                    }
                    if (cnt > 0)
                    {
                        temp /= (float)cnt;
                    }
                    // Only fresh points get an average. Every other point keeps a copy of its own
                    // coordinates in avpoints, and that copy is written back.
                    avpoints[i] = temp;
                }
            }
            // Copied back only after all means are computed, for the same reason.
            for (int i = 0; i < this.nrOfPoints; i++)
            {
                this.points[i] = new DataTypes.Vector3(avpoints[i]);
            }
        }

        /// <summary>
        /// Marks points with z below 50 or above 2000 as fault; the log names these limits in mm.
        /// Other points keep their state, so faults from earlier calls are never cleared here.
        /// </summary>
        public void ScanForDefectivePoints()
        {
            int cntBelowMin = 0, cntAboveMax = 0;

            for (int i = 0; i < this.nrOfPoints; i++)
            {
                if (this.points[i].z < 50)
                {
                    this.usage[i] = Usage.fault;
                    cntBelowMin += 1;
                }
                if (this.points[i].z > 2000)
                {
                    this.usage[i] = Usage.fault;
                    cntAboveMax += 1;
                }
            }
            log.DebugFormat("ScanForDefectivePoints: {0} ({1} < 50mm, {2}>2000)", cntBelowMin + cntAboveMax, cntBelowMin, cntAboveMax);
        }

        /// <summary>
        /// Writes to DataDirectory + \3DScans\ + fn. The file has three header lines (title,
        /// Source, sizes), then one text line per row with x y z for each point, each value with
        /// one decimal in invariant culture and followed by a space. Values are rounded to 0.1, so
        /// a later ReadFrame restores them only to that precision. flagFileActivity is set, then
        /// the thread waits 100 ms before opening the file.
        /// </summary>
        public void SaveFrame(string fn)
        {
            string fnpath = DataTypes.Blackboard.Instance.DataDirectory;
            fnpath += @"\3DScans\";
            fnpath += fn;
            log.InfoFormat("Saving 3D point cloud at {0}", fnpath);
            this.flagFileActivity = true;
            Thread.Sleep(100);

            // StreamWriter(path) creates the file or overwrites an existing one; the 3DScans
            // folder must already exist.
            StreamWriter sw = new StreamWriter(fnpath);

            sw.WriteLine("DravaLix Frame3D Data File");
            sw.WriteLine("Source: "+dataSource);
            sw.WriteLine("SizeX: " + this.sizex.ToString() +" SizeY: "+ this.sizey.ToString());

            for (int iy = 0; iy < this.sizey; iy++)
            {
                for (int ix = 0; ix < this.sizex; ix++)
                {
                    String line;
                    line = points[iy * sizex + ix].x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ";
                    line += points[iy * sizex + ix].y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ";
                    line += points[iy * sizex + ix].z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ";
                    sw.Write(line);
                }
                sw.Write(Environment.NewLine);
            }
            sw.Flush();
            sw.Close();
            this.flagFileActivity = false;
        }

        /// <summary>
        /// Reads a file in SaveFrame's format. It skips the three header lines without checking the
        /// sizes, then expects sizey lines with at least 3 * sizex space-separated numbers each.
        /// Each point is replaced and set fresh; normals and featureNr are left unchanged.
        /// </summary>
        public void ReadFrame(string fn)
        {
            string fnpath = DataTypes.Blackboard.Instance.DataDirectory;
            fnpath += @"\3DScans\";
            fnpath += fn;
            log.InfoFormat("Reading 3D point cloud at {0}", fnpath);
            this.flagFileActivity = true;
            Thread.Sleep(100);

            StreamReader sr = new StreamReader(fnpath);
            String line;
            line = sr.ReadLine();
            line = sr.ReadLine();
            line = sr.ReadLine();

            for (int iy = 0; iy < this.sizey; iy++)
            {
                line = sr.ReadLine();
                // The trailing space on each line yields an empty last token; the highest index
                // read is 3 * 639 + 2 = 1919, so that token is never parsed.
                String[] values = line.Split(' ');
                for (int ix = 0; ix < this.sizex; ix++)
                {
                    float valx = float.Parse(values[ix * 3], System.Globalization.CultureInfo.InvariantCulture);
                    float valy = float.Parse(values[ix * 3 + 1], System.Globalization.CultureInfo.InvariantCulture);
                    float valz = float.Parse(values[ix * 3 + 2], System.Globalization.CultureInfo.InvariantCulture);
                    this.points[iy * sizex + ix] = new DataTypes.Vector3(valx, valy, valz);
                    this.usage[iy * sizex + ix] = Usage.fresh;
                }
            }
            sr.Close();
            this.flagFileActivity = false;

            log.InfoFormat("Reading 3D point cloud done: {0} points, {1} x {2}", this.sizex * this.sizey, this.sizey, this.sizex);
        }
    }
}
