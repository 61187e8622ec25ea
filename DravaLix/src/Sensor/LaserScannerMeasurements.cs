/*
 * Shows laser scanner readings as a red polyline in a small fixed-size window that stays on top. A
 * timer invalidates the form every 200 ms, and each repaint copies the latest readings from the
 * shared blackboard, but only when its change flag is set. The points are then scaled to the
 * window size and joined point to point. ReadTCPData can instead build the point list from
 * space-separated numbers read off a network stream.
 */
namespace Sensor {
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Windows.Forms;

    public class LaserScannerMeasurements : Form {

        //logging
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public double[,] res = new double[100, 2];
        /// <summary>
        /// Z offset and cutoff. It is subtracted before scaling, and points at or below it are not
        /// drawn. It defaults to 0.
        /// </summary>
        public double sensorMinZ;
        public int nrOfRays = 320;
        /// <summary>
        /// Sensor x range that is stretched across the window width.
        /// </summary>
        public double sensorMaxX = 320f;
        /// <summary>
        /// Z range (above sensorMinZ) that is stretched across the window height.
        /// </summary>
        public double sensorHeight = 400;
        int wndX = 284;
        int wndY = 362;
        Pen penRed;
        Pen penGreen;
        Rectangle rectangleBounds;
        Brush SolidAzureBrush = Brushes.Azure;
        Brush CrossBrush = new HatchBrush(HatchStyle.DottedGrid, Color.Wheat, Color.White);
        private static Brush BrickBrush = new HatchBrush(HatchStyle.DiagonalBrick, Color.DarkGoldenrod, Color.Cyan);
        Brush GradientBrush = new LinearGradientBrush(new Point(0, 0), new Point(500, 500), Color.Gray, Color.Wheat);
        public Brush blackBrush = Brushes.Black;
        public Font arialFont10 = new Font("Arial", 10);
        public Font arialFont8 = new Font("Arial", 8);
        public Font arialFont7 = new Font("Arial", 7);
        public Font arialFont6 = new Font("Arial", 6);
        List<SensorPoint> sensorList;
        bool connected;
        bool done;
        TcpClient client;
        NetworkStream stream;
        private IContainer components;
        private Timer timer1;

        public LaserScannerMeasurements() {
            InitializeComponent();
            wndX = this.Width;
            wndY = this.Height;
            // Fixed at construction, so the background fill covers the size the form had at that
            // moment.
            rectangleBounds = new Rectangle(0, 0, wndX, wndY);
            // Double buffering keeps the 200 ms repaints from flickering.
            this.DoubleBuffered = true;
            
            penRed = new Pen(Color.Red, 2);
            penRed.DashStyle = DashStyle.Solid;
            
            penGreen = new Pen(Color.Green, 2);
            penGreen.DashStyle = DashStyle.Dot;

            sensorList = new List<SensorPoint>();
            connected = false;

            Initialize();

            //timer for repetivite calls to data analysis
            timer1.Interval = 200;//ms
            timer1.Enabled = true;
        }

        public void Initialize() {
        }

        protected override void OnPaint(PaintEventArgs e) {
            // When the flag is clear, the previous sensorList is drawn again. The field is passed
            // by ref so the call can fill or replace it.
            if (DataTypes.Blackboard.instance.flagSensorReadingsHaveChanged) {
                DataTypes.Blackboard.instance.GetSensorReadings(0, ref sensorList);
            }

            Graphics graphicsObj;
            graphicsObj = e.Graphics;

            //size
            graphicsObj.FillRectangle(CrossBrush, rectangleBounds);

            //sensor
            //the sensor data consists of a list of points

            //size
            int sensorSize = sensorList.Count();
            // Example: with a Width of 300, the scale is 300 / 320 = 0.9375, so x = 160 lands on
            // pixel 150.
            double xSizeScale = wndX / sensorMaxX;
            double zSizeScale = (double)wndY / sensorHeight;
            {
                // Each pass draws the segment from point i to point i + 1, so an empty or
                // one-point list draws nothing.
                for (int i = 0; i < sensorSize - 1; i++) {
                    // If either end is at or below sensorMinZ, that segment is skipped and the
                    // line has a gap. Larger z is drawn lower, because screen y grows downward.
                    if (sensorList[i].z > sensorMinZ && sensorList[i + 1].z > sensorMinZ) {
                        Point point1 = new Point((int)(xSizeScale * sensorList[i].x), (int)(zSizeScale * (sensorList[i].z - sensorMinZ)));
                        Point point2 = new Point((int)(xSizeScale * sensorList[i + 1].x), (int)(zSizeScale * (sensorList[i + 1].z - sensorMinZ)));
                        graphicsObj.DrawLine(penRed, point1, point2);
                    }
                }
            }
            // Raises the Paint event after the custom drawing.
            base.OnPaint(e);
        }

        private void timer1_Tick(object sender, EventArgs e) {
            // Schedules OnPaint, which performs the redraw.
            Invalidate();
        }

        //used for tc/ip support
        private void ReadTCPData() {
            // Receive the TcpServer.response.
            Byte[] data = new Byte[4096];
            String responseData = String.Empty;

            int nrBytesTotal = 0;
            Byte[] oneByte = new Byte[1];
            // The check runs before each read, so the byte with value 113 is itself stored and
            // counted before the loop ends.
            while (true) {
                if (oneByte[0] == 113) {
                    break;
                }
                Int32 nrBytes = stream.Read(oneByte, 0, 1);
                data[nrBytesTotal] = oneByte[0];
                nrBytesTotal++;
            }
            stream.Flush();

            // Splits on single spaces only. Doubled spaces give empty tokens, which make
            // Double.Parse throw.
            String[] dataString = System.Text.Encoding.ASCII.GetString(data, 0, nrBytesTotal).Split(new char[] { ' ' });

            //update sensor readings
            sensorList = new List<SensorPoint>();
            {
                // Always takes the first 32 tokens, with x spaced 10 apart (0 to 310). Fewer
                // tokens throw an index exception.
                for (int i = 0; i < 32; i++) {
                    SensorPoint sensor;
                    sensor = new SensorPoint();
                    sensor.x = i * 10;
                    sensor.z = Double.Parse(dataString[i]);
                    // Intensity is fixed, because the input only carries z values.
                    sensor.intensity = 200;
                    sensorList.Add(sensor);
                }
            }
        }

        protected override void Dispose(bool disposing) {
            // components owns timer1, so disposing it stops the timer.
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // LaserScannerMeasurements
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 362);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(300, 400);
            this.MinimumSize = new System.Drawing.Size(300, 400);
            this.Name = "LaserScannerMeasurements";
            this.ShowIcon = false;
            this.Text = "LaserScannerMeasurements";
            this.TopMost = true;
            this.ResumeLayout(false);

        }

        #endregion
    }
}
