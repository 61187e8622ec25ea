/*
 * Finds blobs in a 640 x 480 float map, with both matrices indexed [x, y]. matFloat holds input
 * values, and negative values count as missing. FilterBoxBlur5x5 smooths it, Binarize thresholds
 * it into matByte as 0/1, Thinning erodes the foreground, and FindBlobs labels each 4-connected
 * region with FloodFill, recording its centroid and size. FindBlobs rebuilds the shared blob list,
 * and GetNrOfBlobs and GetBlobCoord only read it, so they give results only after FindBlobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

using System.Timers;

namespace DravaLix.Pkg3DObjRec
{
    class Image8bit
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Meaning of a matByte value: 0 background, 1 foreground after Binarize, then the marks
        /// of faulty pixels, blobs and lines.
        /// </summary>
        public enum Usage : byte
        {
            NONE = 0,
            RELEVANT = 1,
            FAULT = 2,
            BLOB = 3,
            LINE = 4
        }

        /// <summary>
        /// Holds 0/1 after Binarize, then blob labels 2..255 after FindBlobs.
        /// </summary>
        public byte[,] matByte; // <255
        public float[,] matFloat;

        /// <summary>
        /// One blob: its centroid (x, y) as truncated integer means, the label written into
        /// matByte, and its pixel count.
        /// </summary>
        private struct blobPoint
        {
            public int x;
            public int y;
            public int id;
            public int size;
        };
        struct imgPoint
        {
            public int x;
            public int y;
        };

        int sizex = 640, sizey = 480;

        List<blobPoint> blobs = new List<blobPoint>();

        public Image8bit()
        {
            this.matByte = new byte[sizex, sizey];
            this.matFloat = new float[sizex, sizey];

            for (int i = 0; i < sizex; i++)
            {
                for (int j = 0; j < sizey; j++)
                {
                    this.matByte[i, j] = 0;
                    this.matFloat[i, j] = 0;
                }
            }
        }

        /// <summary>
        /// Smooths matFloat with a 5 x 5 mean over non-negative samples only, leaving the outer 2
        /// rows and columns unchanged.
        /// </summary>
        public void FilterBoxBlur5x5()
        {
            float[,] weight = {{0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f},
                           {0.04f, 0.04f, 0.04f, 0.04f, 0.04f} };
            float[,] filterdMat = new float[sizex, sizey];

            int dist = 2, stencil = 5;
            int iv = 0, iw = 0;
            float val = 0;
            float mask = 0;
            float sum = 0;

            for (int ix = dist; ix < sizex - dist; ix++)
            {
                for (int iy = dist; iy < sizey - dist; iy++)
                {
                    val = 0;
                    sum = 0;
                    mask = 0;
                    for (int k = 0; k < stencil; k++)
                    {
                        for (int l = 0; l < stencil; l++)
                        {
                            iv = ix + k - dist;
                            iw = iy + l - dist;
                            // Negative samples are skipped. The result is then divided by (1 -
                            // mask) to restore the weight that was lost; cells with no valid
                            // sample stay negative.
                            if (this.matFloat[iv, iw] >= 0)
                            {
                                val = this.matFloat[iv, iw];
                                sum += val * weight[k, l];
                            }
                            else
                            {
                                mask += weight[k, l];
                            }
                        }
                    }
                    // With 5 negative samples, mask is 0.2 and the result is sum / 0.8, the mean
                    // of the 20 valid values. With all 25 samples negative, mask is about 1 and
                    // the cell becomes -1.
                    filterdMat[ix, iy] = mask < 0.99f ? sum / (1 - mask) : -1;
                }
            }

            for (int ix = dist; ix < sizex - dist; ix++)
            {
                for (int iy = dist; iy < sizey - dist; iy++)
                {
                    this.matFloat[ix, iy] = filterdMat[ix, iy];
                }
            }
        }

        /// <summary>
        /// Sets matByte to 1 where matFloat &gt;= val and to 0 elsewhere, replacing any earlier
        /// labels.
        /// </summary>
        public void Binarize(float val)
        {
            for (int i = 0; i < this.sizex; i++)
            {
                for (int j = 0; j < this.sizey; j++)
                {
                    if (this.matFloat[i, j] >= val)
                        this.matByte[i, j] = 1;
                    else
                        this.matByte[i, j] = 0;
                }
            }
        }

        /// <summary>
        /// Erodes the foreground px times: in each pass, every zero pixel off the outer frame
        /// clears its four neighbours. Each pass reads matByte and writes tMat, so zeros made
        /// during a pass do not spread within it; a bar 5 pixels wide is 1 pixel wide after 2
        /// passes. Any non-zero value is cleared, not only 1.
        /// </summary>
        public void Thinning(int px)
        {
            if (px == 0)
                return;

            byte[,] tMat = new byte[sizex, sizey];
            for (int k = 0; k < px; k++)
            {
                copy(matByte, ref tMat);
                for (int imgx = 1; imgx < sizex - 1; imgx++)
                    for (int imgy = 1; imgy < sizey - 1; imgy++)
                    {
                        if (this.matByte[imgx, imgy] == 0)
                        {
                            tMat[imgx, imgy - 1] = 0;
                            tMat[imgx, imgy + 1] = 0;
                            tMat[imgx - 1, imgy] = 0;
                            tMat[imgx + 1, imgy] = 0;
                        }
                    }
                copy(tMat, ref matByte);
            }
        }

        /// <summary>
        /// Breadth-first fill from (startx, starty) over 4-connected pixels equal to blobNr,
        /// relabelling each to nrToSet when reached. That relabelling is what stops revisits, so
        /// nrToSet must differ from blobNr. Out-of-bounds positions are dropped when dequeued. The
        /// start pixel must hold blobNr; otherwise pxCounter stays 0 and the integer division
        /// throws.
        /// </summary>
        public int FloodFill(byte blobNr, byte nrToSet, int startx, int starty)
        {
            blobPoint blob;
            blob.x = 0; blob.y = 0;
            int pxCounter = 0;

            Queue<imgPoint> point = new Queue<imgPoint>();
            imgPoint curPoint = new imgPoint();
            curPoint.x = startx;
            curPoint.y = starty;

            point.Enqueue(curPoint);

            imgPoint newPoint = new imgPoint();
            while (point.Count > 0)
            {
                curPoint = point.Dequeue();

                if (curPoint.x >= 0 && curPoint.x < sizex && curPoint.y >= 0 && curPoint.y < sizey)
                {
                    if (this.matByte[curPoint.x, curPoint.y] == blobNr)
                    {
                        this.matByte[curPoint.x, curPoint.y] = nrToSet;
                        blob.x += curPoint.x;
                        blob.y += curPoint.y;
                        pxCounter++;

                        newPoint.x = curPoint.x + 1; newPoint.y = curPoint.y; point.Enqueue(newPoint);
                        newPoint.x = curPoint.x - 1; newPoint.y = curPoint.y; point.Enqueue(newPoint);
                        newPoint.x = curPoint.x; newPoint.y = curPoint.y + 1; point.Enqueue(newPoint);
                        newPoint.x = curPoint.x; newPoint.y = curPoint.y - 1; point.Enqueue(newPoint);
                    }
                }
            }

            // Truncated mean: pixels (10,5), (11,5) and (12,6) give the centroid (11, 5).
            blob.x = blob.x / pxCounter;
            blob.y = blob.y / pxCounter;
            blob.id = nrToSet;
            blob.size = pxCounter;

            this.blobs.Add(blob);

            log.DebugFormat("Found Blob {0} with {1} px at ({2}|{3})", this.blobs.Count(), pxCounter, blob.x, blob.y);
            return pxCounter;
        }

        /// <summary>
        /// Clears the blob list, then floods every pixel still equal to 1, scanning column by
        /// column. It then drops blobs whose size lies outside minPxCnt..maxPxCnt, both ends
        /// included, and returns how many remain. Pixels of dropped blobs keep their labels in
        /// matByte.
        /// </summary>
        public int FindBlobs(int minPxCnt, int maxPxCnt)
        {
            this.blobs.Clear();

            int counter = 0;
            for (int i = 0; i < sizex; i++)
            {
                for (int j = 0; j < sizey; j++)
                {
                    if (this.matByte[i, j] == 1)
                    {
                        // Labels start at 2 so they cannot clash with foreground 1. They cycle
                        // through 2..255, so after 254 blobs labels are reused but never 0 or 1.
                        FloodFill(1, (byte)(2 + counter % 254), i, j);
                        counter++;
                    }
                }
            }

            //tage ungültige Blobs aus
            for (int i = this.blobs.Count() - 1; i >= 0; i--)
            {
                int pxCount = this.blobs[i].size;
                // Removal runs from the end of the list, so RemoveAt does not shift entries still
                // to be checked.
                if (pxCount < minPxCnt || pxCount > maxPxCnt)
                {
                    this.blobs.RemoveAt(i);
                }
            }

            counter = this.blobs.Count();
            return counter;
        }

        public int GetNrOfBlobs()
        {
            return this.blobs.Count();
        }

        /// <summary>
        /// Writes the centroid of blob nrOfBlob into x and y. For an index &gt;= the blob count, x
        /// and y are left unchanged.
        /// </summary>
        public void GetBlobCoord(int nrOfBlob, ref int x, ref int y)
        {
            if (this.blobs.Count() > nrOfBlob)
            {
                x = this.blobs[nrOfBlob].x;
                y = this.blobs[nrOfBlob].y;
            }
        }

        /// <summary>
        /// Copies every element; both arrays must be at least sizex by sizey.
        /// </summary>
        private void copy(byte[,] from, ref byte[,] to)
        {
            for (int i = 0; i < sizex; i++)
            {
                for (int j = 0; j < sizey; j++)
                {
                    to[i, j] = from[i, j];
                }
            }
        }
    }
}
