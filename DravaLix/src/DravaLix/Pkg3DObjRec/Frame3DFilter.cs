/*
 * Static box blurs of the z coordinate over any row-major point array whose size the caller
 * passes. Each filter stores that size in the static sx and sy, which GetIndex reads, so GetIndex
 * gives correct indices only for the size of the most recent filter call. Both filters weight
 * every sample equally and have no fault handling. They compute into a buffer before writing back,
 * and they leave the outer 1 or 2 rows and columns unchanged.
 */
using System.Collections.Concurrent;
using System.Media;
using System.Net.Sockets;



namespace DravaLix.Pkg3DObjRec
{
    public class Frame3DFilter
    {
        /// <summary>
        /// Grid size from the last filter call, shared by every caller of the class.
        /// </summary>
        static int sx, sy;

        /// <summary>
        /// Replaces z of each interior point by the mean of its 3 x 3 window, with weight
        /// 0.11111111 per sample; nine z values of 100 give about 100. Elements are replaced with
        /// copies that keep their x and y.
        /// </summary>
        public static void FilterBoxBlur3x3(int sizex, int sizey, ref DataTypes.Vector3[] points)
        {
            float[,] weight = {{0.11111111f, 0.11111111f, 0.11111111f},
                           {0.11111111f, 0.11111111f, 0.11111111f},
                           {0.11111111f, 0.11111111f, 0.11111111f} };
            sx = sizex;
            sy = sizey;
            float[] zValues = new float[sx * sy];
            int dist = 1, stencil = 3;
            int iv = 0, iw = 0;
            int imgindex = 0;
            float val = 0;
            float sum = 0;

            for (int i = dist; i < sizex - dist; i++)
            {
                for (int j = dist; j < sizey - dist; j++)
                {
                    val = 0;
                    sum = 0;
                    for (int k = 0; k < stencil; k++)
                    {
                        for (int l = 0; l < stencil; l++)
                        {
                            iv = i + k - dist;
                            iw = j + l - dist;
                            imgindex = GetIndex(iv, iw);
                            val = points[imgindex].z;
                            sum += val * weight[k, l];
                        }
                    }
                    imgindex = GetIndex(i, j);
                    zValues[imgindex] = (sum);
                }
            }

            for (int i = dist; i < sizex - dist; i++)
            {
                for (int j = dist; j < sizey - dist; j++)
                {
                    imgindex = GetIndex(i, j);
                    DataTypes.Vector3 p = new DataTypes.Vector3(points[imgindex]);
                    p.z = zValues[imgindex];
                    points[imgindex] = p;
                }
            }
        }

        /// <summary>
        /// Same as the 3 x 3 version, but with a 5 x 5 window, weight 0.04 per sample and a 2-cell
        /// border left unchanged.
        /// </summary>
        public static void FilterBoxBlur5x5(int sizex, int sizey, ref DataTypes.Vector3[] points)
        {
            float[,] weight = {{0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f} };
            sx = sizex;
            sy = sizey;
            float[] zValues = new float[sx * sy];
            int dist = 2, stencil = 5;
            int iv = 0, iw = 0;
            int imgindex = 0;
            float val = 0;
            float sum = 0;

            for (int i = dist; i < sizex - dist; i++)
            {
                for (int j = dist; j < sizey - dist; j++)
                {
                    val = 0;
                    sum = 0;
                    for (int k = 0; k < stencil; k++)
                    {
                        for (int l = 0; l < stencil; l++)
                        {
                            iv = i + k - dist;
                            iw = j + l - dist;
                            imgindex = GetIndex(iv, iw);
                            val = points[imgindex].z;
                            sum += val * weight[k, l];
                        }
                    }
                    imgindex = GetIndex(i, j);
                    zValues[imgindex] = (sum);
                }
            }

            for (int i = dist; i < sizex - dist; i++)
            {
                for (int j = dist; j < sizey - dist; j++)
                {
                    imgindex = GetIndex(i, j);
                    DataTypes.Vector3 p = new DataTypes.Vector3(points[imgindex]);
                    p.z = zValues[imgindex];
                    points[imgindex] = p;
                }
            }
        }

        /// <summary>
        /// Returns y * sx + x, using the sx from the most recent filter call.
        /// </summary>
        public static int GetIndex(int wx, int hy)
        {
            return (hy * sx) + wx;
        }
    }
}
