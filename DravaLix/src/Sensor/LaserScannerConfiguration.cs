/*
 * Shows laser line scanner readings in a scaled view and finds a seam where two straight edges
 * meet, then sets digital outputs and a motion request from the result. A 200 ms timer polls the
 * sensor-active input; while it is on, the timer queues a repaint and calls SetSensorValues.
 * OnPaint takes new readings from Blackboard when they are flagged as changed, draws the search
 * areas, the target cross and the profile, then calls findEdges. findEdges fits one line to the
 * points in each area and intersects the two lines to get fittedSeamCenter. SetSensorValues turns
 * the offset between that center and target into a clamped motion vector, and textBox_TextChanged
 * reads the signal numbers and finish distance from the text boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using DataTypes;


namespace Sensor
{

    public partial class LaserScannerConfiguration : Form
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Display area placed at startEdge with size wndX by wndY; every sensor coordinate is
        /// mapped into it.
        /// </summary>
        Rectangle rectangleBounds;              //rectangle to show sensor readings
        Pen penRed, penGreen, penWideRed, penWideGreen;

        bool flagSensorActive;
        bool flagSeamFound;
        bool flagSeamInCenter;
        bool flagLeftLine, flagRightLine;
        /// <summary>
        /// Signal numbers for the sensor-active input and the two outputs; textBox_TextChanged
        /// replaces them with the text box value minus one.
        /// </summary>
        int DInActive;
        int DOutSeamFound = 4;
        int DOutTargetReached = 5;

        /// <summary>
        /// The constructor runs textBox_TextChanged, so the distance box (5.0 in the designer)
        /// replaces this value at startup.
        /// </summary>
        double finishDist = 3;              //how near must the target be found?

        public int nrOfRays = 320;
        /// <summary>
        /// Together with wndX and wndY these fix the drawing scale: 400 / 160 = 2.5 pixels per unit
        /// in x and 300 / 200 = 1.5 in y.
        /// </summary>
        public double sensorMaxX = 160;
        /// <summary>
        /// Subtracted from every z reading; readings at or below it are neither drawn nor fitted.
        /// </summary>
        public double sensorMinZ = 80;
        public double sensorHeight = 200;

        /// <summary>
        /// Same frame as the fitted points: x as read, y as z minus sensorMinZ.
        /// </summary>
        public Point target = new Point(80, 70);
        public double targetDist = 999;

        /// <summary>
        /// A point joins the left or right fit only when its x lies strictly between the min and
        /// max of that area.
        /// </summary>
        double areaLeftMin = 30, areaLeftMax = 50;
        double areaRightMin = 110, areaRightMax = 130;

        /// <summary>
        /// Reused across paints; Blackboard refills it by ref only when new readings are flagged.
        /// </summary>
        List<SensorPoint> sensorList;

        /// <summary>
        /// Kept in sensor coordinates and converted by ToPaintCoord when drawn.
        /// </summary>
        Point fittedLineLeftStart, fittedLineLeftEnd, fittedLineRightStart, fittedLineRightEnd;
        Point fittedSeamCenter;

        Point startEdge = new Point(200, 140);
        int wndX = 400;
        int wndY = 300;

        public LaserScannerConfiguration()
        {
            InitializeComponent();

            penRed = new Pen(Color.Red, 2);
            penRed.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
            penGreen = new Pen(Color.Green, 2);
            penGreen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;

            penWideGreen = new Pen(Color.ForestGreen, 5);
            penWideGreen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;

            penWideRed = new Pen(Color.OrangeRed, 5);
            penWideRed.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;

            rectangleBounds = new Rectangle(startEdge.X, startEdge.Y, wndX, wndY);    //display position and size of viewing rectangle

            // Placeholder endpoints that cover the same x ranges findEdges later uses, 30 to 70
            // and 90 to 130.
            fittedLineLeftStart = new Point(30, 50);
            fittedLineLeftEnd = new Point(70, 50);

            fittedLineRightStart = new Point(90, 50);
            fittedLineRightEnd = new Point(130, 50);

            sensorList = new List<SensorPoint>();

            //need to initialize strings
            textBox_TextChanged(this, new EventArgs());

            // Polling starts as soon as the form is built.
            timer1.Interval = 200;
            timer1.Enabled = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.FillRectangle(CrossBrush, rectangleBounds);

            // With no new readings, the previous sensorList is drawn and fitted again.
            if (Blackboard.instance.flagSensorReadingsHaveChanged == true)
            {
                Blackboard.instance.GetSensorReadings(0, ref sensorList);
            }

            int nrOfReadings = sensorList.Count();

            // wndX is an int, but dividing by the double sensorMaxX gives double division, so
            // scaleX is 2.5, not a truncated value.
            double scaleX = wndX / sensorMaxX;
            double scaleY = wndY / sensorHeight;

            int bx = rectangleBounds.X;
            int by = rectangleBounds.Y;
            int h = rectangleBounds.Height;

            // draw left area box
            Point start = new Point(bx + (int)(areaLeftMin * scaleX), by + 20);
            // With the default scale the left area lines sit at bx + 75 and bx + 125 and the right
            // ones at bx + 275 and bx + 325, each inset 20 pixels from the top and bottom.
            Point end = new Point(bx + (int)(areaLeftMin * scaleX), by + h - 20);
            g.DrawLine(penGreen, start, end);

            start = new Point(bx + (int)(areaLeftMax * scaleX), by + 20);
            end = new Point(bx + (int)(areaLeftMax * scaleX), by + h - 20);
            g.DrawLine(penGreen, start, end);

            //draw right area box
            start = new Point(bx + (int)(areaRightMin * scaleX), by + 20);
            end = new Point(bx + (int)(areaRightMin * scaleX), by + h - 20);
            g.DrawLine(penGreen, start, end);

            start = new Point(bx + (int)(areaRightMax * scaleX), by + 20);
            end = new Point(bx + (int)(areaRightMax * scaleX), by + h - 20);
            g.DrawLine(penGreen, start, end);

            //draw target lines
            start = new Point(bx + (int)(target.X * scaleX) + 20, by + (int)(target.Y * scaleY));
            // Target cross made of 40-pixel strokes centered on target; the default target (80,
            // 70) lands at (400, 245).
            end = new Point(start.X - 40, start.Y);
            g.DrawLine(penGreen, start, end);

            start = new Point(bx + (int)(target.X * scaleX), by + (int)(target.Y * scaleY) + 20);
            end = new Point(start.X, start.Y - 40);
            g.DrawLine(penGreen, start, end);

            // draw left edge line
            if (flagLeftLine)
            {
                // Green when the fit passed the quality test; a failed fit is still drawn, in red,
                // at its last computed position.
                g.DrawLine(penWideGreen, ToPaintCoord(fittedLineLeftStart), ToPaintCoord(fittedLineLeftEnd));
            }
            else
            {
                g.DrawLine(penWideRed, ToPaintCoord(fittedLineLeftStart), ToPaintCoord(fittedLineLeftEnd));
            }

            // draw right edge line
            if (flagRightLine)
            {
                g.DrawLine(penWideGreen, ToPaintCoord(fittedLineRightStart), ToPaintCoord(fittedLineRightEnd));
            }
            else
            {
                g.DrawLine(penWideRed, ToPaintCoord(fittedLineRightStart), ToPaintCoord(fittedLineRightEnd));
            }

            //draw accumulated readings of laser line
            for (int n = 0; n < nrOfReadings - 1; n++)
            {
                // A segment is drawn only when both neighbouring readings are above sensorMinZ, so
                // dropped readings leave gaps in the profile.
                if (sensorList[n].z > sensorMinZ && sensorList[n + 1].z > sensorMinZ)
                {
                    // draw line segment
                    start = new Point((int)(bx + scaleX * (sensorList[n].x)), (int)(by + scaleY * (sensorList[n].z - sensorMinZ)));
                    end = new Point((int)(bx + scaleX * (sensorList[n + 1].x)), (int)(by + scaleY * (sensorList[n + 1].z - sensorMinZ)));

                    g.DrawLine(penRed, start, end);
                }
            }

            // Reset before findEdges, which writes the center only when both lines are found.
            // Otherwise it stays at (0, 0), about 106.3 from the default target, so in-center
            // stays false with the default finish distance.
            flagSeamInCenter = false;
            fittedSeamCenter = new Point(0, 0);
            // draw fitted line out of data not filtered by the region definition lines above

            findEdges();

            // Computed from integer points even when no seam was found this paint.
            double dist = Math.Sqrt((target.X - fittedSeamCenter.X) * (target.X - fittedSeamCenter.X) + (target.Y - fittedSeamCenter.Y) * (target.Y - fittedSeamCenter.Y));
            if (dist < finishDist)
            {
                flagSeamInCenter = true;
                checkBoxInCenter.Checked = true;
                // Both outputs are written on every paint, so they follow the latest fit.
                GlobalSignalsSingleton.instance.SetSignal(DOutTargetReached, true, 89);
            }
            else
            {
                flagSeamInCenter = false;
                checkBoxInCenter.Checked = false;
                GlobalSignalsSingleton.instance.SetSignal(DOutTargetReached, false, 89);
            }


            if (flagSeamFound)
            {
                Point fittedCenter = ToPaintCoord(fittedSeamCenter);
                g.DrawEllipse(penGreen, new Rectangle(fittedCenter.X - 10, fittedCenter.Y - 10, 20, 20));
                checkBoxCenterFound.Checked = true;

                GlobalSignalsSingleton.instance.SetSignal(DOutSeamFound, true, 89);
            }
            else
            {
                checkBoxCenterFound.Checked = false;
                GlobalSignalsSingleton.instance.SetSignal(DOutSeamFound, false, 89);
            }

            base.OnPaint(e);

        }

        /// <summary>
        /// Publishes a six-element motion in which only elements 1 and 2 can be nonzero. It uses
        /// flagSeamFound and fittedSeamCenter as left by the last completed paint.
        /// </summary>
        public void SetSensorValues()
        {

            // y axis is from bottom (TCP, target) to top of large plate seam (current)
            // x axis is from left to right

            double[] sensorMotion = new double[6];
            for (int i = 0; i < 6; ++i) sensorMotion[i] = 0.0;
            // Without a seam, an all-zero motion is published.
            if (!flagSeamFound)
            {
                Blackboard.instance.SetSensorMotion(sensorMotion);
                return;
            }

            double maxMovementSpeed = 0.4;    // max movement speed of robot for following the seam
            double minMovementSpeed = 0.02;
            // Example: an offset of 5 gives 5 * 0.03 = 0.15, which lies inside the 0.02 to 0.4
            // band and is used as is.
            double factor = 0.03;   // factor for slow down of distance to target (high is fast, low is slow)
            double dX = target.X - fittedSeamCenter.X;
            double dY = target.Y - fittedSeamCenter.Y;
            targetDist = Math.Sqrt(dX * dX + dY * dY);

            // Clamps the magnitude to 0.02..0.4 while keeping the sign: 20 gives 0.6 and is cut to
            // 0.4, and 0.5 gives 0.015 and is raised to 0.02. An offset of exactly 0 takes the
            // else branch and becomes -0.02.
            if (dX > 0)
                dX = Math.Max(minMovementSpeed, Math.Min(maxMovementSpeed, dX * factor));
            else
                dX = Math.Min(-minMovementSpeed, Math.Max(-maxMovementSpeed, dX * factor));
            if (dY > 0)
                dY = Math.Max(minMovementSpeed, Math.Min(maxMovementSpeed, dY * factor));
            else
                dY = Math.Min(-minMovementSpeed, Math.Max(-maxMovementSpeed, dY * factor));

            sensorMotion[0] = 0.0;
            // Signs are inverted: a center left of the target (dX > 0) gives a negative element 1.
            sensorMotion[1] = -dX;
            sensorMotion[2] = -dY;

            Blackboard.instance.SetSensorMotion(sensorMotion);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            flagSensorActive = GlobalSignalsSingleton.instance.GetSignal(DInActive);
            if (flagSensorActive)
            {
                // Invalidate only queues a repaint, so SetSensorValues runs on the previous
                // paint's result.
                this.Invalidate();
                SetSensorValues();
            }

        }
        
        /// <summary>
        /// Uses the same scale and origin as OnPaint. sensorMinZ is not subtracted because the
        /// points passed in are already offset. Results are truncated to int.
        /// </summary>
        private Point ToPaintCoord(Point p)
        {
            double scaleX = wndX / sensorMaxX;
            double scaleY = wndY / sensorHeight;

            int bx = rectangleBounds.X;
            int by = rectangleBounds.Y;
 
            Point p1 = new Point();

            p1.X = (int)(p.X * scaleX + bx);
            p1.Y = (int)(p.Y * scaleY + by);
            return p1;
        }

        public void findEdges()
        {
            // Each side holds at most 150 points.
            Point[] pLeft = new Point[150];       // points of interest on the left side of the seam
            Point[] pRight = new Point[150];      // points of interest on the right side of the seam
            int nrOfLeft = 0, nrOfRight = 0;

            for (int n = 0; n < sensorList.Count(); n++)
            {
                double x = sensorList[n].x;
                double y = sensorList[n].z - sensorMinZ;   //z
                double intens = sensorList[n].intensity;

                // Keeps only readings above sensorMinZ with intensity over 50; coordinates are
                // truncated to int before fitting.
                if (y > 0 && intens > 50)   // only include points above a minimum height
                {
                    if (areaLeftMin < x && x < areaLeftMax)
                    {
                        Point p = new Point((int)x, (int)y);
                        pLeft[nrOfLeft] = p;
                        nrOfLeft++;
                    }
                    else if (areaRightMin < x && x < areaRightMax)
                    {
                        Point p = new Point((int)x, (int)y);
                        pRight[nrOfRight] = p;
                        nrOfRight++;
                    }
                }

            }

            double M_Left = 0;
            double B_left = 0;
            double M_Right = 0;
            double B_Right = 0;

            try
            {
                // A fit is accepted when its mean squared residual is below 20. Fewer than 10
                // points always fails, because CheckFitQuality returns 9999.9.
                LeastSquaresFitLinear(pLeft, nrOfLeft, ref M_Left, ref B_left);

                if (CheckFitQuality(pLeft, nrOfLeft, M_Left, B_left) < 20)
                {
                    flagLeftLine = true;
                    checkBoxLeftFound.Checked = true;
                }
                else
                {
                    flagLeftLine = false;
                    checkBoxLeftFound.Checked = false;
                }

                // left line points: based on fitted line equation
                double Xs_left = areaLeftMin, Ys_left = 0, Xe_left = areaLeftMax + 20, Ye_left = 0;
                // The left line runs from areaLeftMin to areaLeftMax + 20, and the right one from
                // areaRightMin - 20 to areaRightMax, so both reach toward the seam.
                Ys_left = M_Left * Xs_left + B_left;
                Ye_left = M_Left * Xe_left + B_left;
                fittedLineLeftStart = new Point((int)Xs_left, (int)Ys_left);
                fittedLineLeftEnd = new Point((int)Xe_left, (int)Ye_left);

                LeastSquaresFitLinear(pRight, nrOfRight, ref M_Right, ref B_Right);
                if (CheckFitQuality(pRight, nrOfRight, M_Right, B_Right) < 20)
                {
                    flagRightLine = true;
                    checkBoxRightFound.Checked = true;
                }
                else
                {
                    flagRightLine = false;
                    checkBoxRightFound.Checked = false;
                }

                // right line points: based on fitted line equation
                double Xs_right = areaRightMin - 20, Ys_right = 0, Xe_right = areaRightMax, Ye_right = 0;
                Ys_right = M_Right * Xs_right + B_Right;
                Ye_right = M_Right * Xe_right + B_Right;
                fittedLineRightStart = new Point((int)Xs_right, (int)Ys_right);
                fittedLineRightEnd = new Point((int)Xe_right, (int)Ye_right);

                // Set to true only when both lines pass and their slopes differ.
                flagSeamFound = false;
                if (flagLeftLine && flagRightLine)
                {
                    // The x of the intersection solves M_Left x + B_left = M_Right x + B_Right.
                    // Example: slopes 0.5 and -0.5 with intercepts 10 and 90 give x = 80 / 1 = 80
                    // and y = 80 * 0.5 + 10 = 50.
                    double DM = M_Left - M_Right;
                    double Xcenter_fit = 0, Ycenter_fit = 0;
                    // For nearly parallel lines no seam is reported, and (0, 0) is written as the
                    // center.
                    if (Math.Abs(DM) > 0.0001)
                    {
                        double B_center_fit = (B_Right - B_left) / DM;   // height where laser is exactly on seam
                        Xcenter_fit = B_center_fit;
                        Ycenter_fit = Xcenter_fit * M_Left + B_left;
                        flagSeamFound = true;
                    }
                    fittedSeamCenter.X = (int)Xcenter_fit;
                    fittedSeamCenter.Y = (int)Ycenter_fit;

                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the mean squared vertical distance from the points to y = m x + b. Example:
        /// residuals 1, -2 and 3 over 10 points with the rest 0 give 14 / 10 = 1.4.
        /// </summary>
        public double CheckFitQuality(Point[] points, int numPoints, double m, double b)
        {
            if (numPoints < 10) return 9999.9;
            double errorSum = 0;
            for (int i = 0; i < numPoints; i++)
            {
                double x = points[i].X;
                double y = points[i].Y;
                double err = x * m + b;
                errorSum += (err - y) * (err - y);
            }
            errorSum /= ((double)numPoints);


            return errorSum;
        }

        /// <summary>
        /// Ordinary least squares from the summed normal equations. DIV is 0 when numPoints is 0 or
        /// all x are equal, and then M and B are both set to 0.
        /// </summary>
        public static void LeastSquaresFitLinear(Point[] points, int numPoints, ref double M, ref double B)
        {
            double sumX = 0;
            double sumY = 0;
            double sumXY = 0;
            double sumXSquared = 0;

            for (int i = 0; i < numPoints; i++)
            {
                sumX = sumX + points[i].X;
                sumY = sumY + points[i].Y;
                sumXY = sumXY + points[i].X * points[i].Y;
                sumXSquared = sumXSquared + points[i].X * points[i].X;
            }
            double DIV = numPoints * sumXSquared - sumX * sumX;

            if (DIV != 0)
            {
                M = (numPoints * sumXY - sumX * sumY) / DIV;
                // Rounds to three decimals, half up: 0.12345 becomes floor(123.95) / 1000 = 0.123.
                M = Math.Floor(1000 * M + 0.5) / 1000;

                B = (sumY * sumXSquared - sumX * sumXY) / DIV;
                B = Math.Floor(1000 * B + 0.5) / 1000;
                return;
            }
            M = 0;
            B = 0;

        }

        /// <summary>
        /// Any change re-parses all four boxes. Each integer is reduced by one and kept only if the
        /// result is 1 to 30, so the text must be 2 to 31. With the designer defaults, "4" becomes
        /// 3 and "5" becomes 4, while "1" becomes 0, fails the check and leaves DInActive at 0. A
        /// parse failure stops at that box, and the boxes after it are not read.
        /// </summary>
        private void textBox_TextChanged(object sender, EventArgs e)
        {
            try
            {
                int n = int.Parse(textBoxDOutSeamFound.Text);
                n--;
                if (n > 0 && n < 31)
                {
                    DOutSeamFound = n;
                }

                n = int.Parse(textBoxDOutReached.Text);
                n--;
                if (n > 0 && n < 31)
                {
                    DOutTargetReached = n;
                }

                n = int.Parse(textBoxDInSensorActive.Text);
                n--;
                if (n > 0 && n < 31)
                {
                    DInActive = n;
                }


                // Parsed with the current culture; the value must exceed 0.1 to be kept.
                double x = double.Parse(textBoxDistanceToTarget.Text);
                if (x > 0.1)
                {
                    finishDist = x;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("LaserScannerConfig: cannot parse text boxes: {0}", ex.Message);
            }
        }



    }
}
