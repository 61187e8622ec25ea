/*
 * Records robot joint samples into fixed-length history buffers and periodically draws them as
 * oscilloscope traces on a WPF canvas. ReceiveCurrentData derives velocity and acceleration from
 * consecutive positions and appends them under a mutex. A 200 ms DispatcherTimer builds the canvas
 * transform on its first tick, enables recording, and from then on redraws the background and the
 * last 500 samples of each selected trace. The mutex guards the buffers, while peak trackers
 * shared by both paths set the vertical scale.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Threading;

namespace DravaLix.PkgUserInterface.Oscilloscope
{
    /// <summary>
    /// Interaction logic for OscilloscopeWindow.xaml
    /// </summary>

    public partial class OscilloscopeWindow : Window
    {
        // initialize variables
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// One queue per joint; the constructor pre-fills each with dataSizeT zeros so Last() and
        /// the ElementAt reads in the tick have data before any sample arrives.
        /// </summary>
        private SizedQueue<double>[] valuesJoint = new SizedQueue<double>[3];
        private SizedQueue<double>[] valuesJointVel = new SizedQueue<double>[3];
        private SizedQueue<double>[] valuesJointAcc = new SizedQueue<double>[3];
        private SizedQueue<double>[] valuesVelocityOverall = new SizedQueue<double>[1];
        /// <summary>
        /// The mutex is named with a fresh GUID, so each window instance gets its own.
        /// </summary>
        System.Threading.Mutex m_Mutex = new System.Threading.Mutex(false, System.Guid.NewGuid().ToString());
        int nrOfJoints = 3;       // number of axes
        int dataSizeT = 1000;      // number of data points to save
        /// <summary>
        /// Sample period used for finite differences; dividing by milliseconds and multiplying by
        /// 1000 yields per-second rates.
        /// </summary>
        double cycleTime = 20.0;  // ms
        double mapWidth = 500;
        double mapHeight = 500;
        /// <summary>
        /// Drawing coordinates inside the 500x500 map: the time axis ends near x=480 and zero sits
        /// at y=250.
        /// </summary>
        double mapCenterX = 480;
        double mapCenterY = 250;

        /// <summary>
        /// Counts joint samples since the last rescale; it grows by nrOfJoints per received state.
        /// </summary>
        int minmaxCnt = 0;
        double minmaxJoint = 0;
        double minmaxVel = 0;
        double minmaxAcc = 0;

        bool flagTransformDone = false;
        /// <summary>
        /// Stays false until the first timer tick, so samples arriving before the canvas is set up
        /// are dropped.
        /// </summary>
        bool flagInitialized = false;
        bool flagRecording = true;
        double scaleYJoint = 1;
        double scaleYVel = 1;
        double scaleYAcc = 1;

        public OscilloscopeWindow()
        {
            // initialize
            this.InitializeComponent();
            // Ties the three per-joint arrays to nrOfJoints; they are sized 3, so a larger count
            // would overrun them.
            for (int d = 0; d < nrOfJoints; d++)
            {
                this.valuesJoint[d] = new SizedQueue<double>(dataSizeT);
                this.valuesJointVel[d] = new SizedQueue<double>(dataSizeT);
                this.valuesJointAcc[d] = new SizedQueue<double>(dataSizeT);
                for (int t = 0; t < dataSizeT; t++)
                {
                    this.valuesJoint[d].Enqueue(0);
                    this.valuesJointVel[d].Enqueue(0);
                    this.valuesJointAcc[d].Enqueue(0);
                }
            }
            this.valuesVelocityOverall[0] = new SizedQueue<double>(dataSizeT);
            for (int t = 0; t < dataSizeT; t++) this.valuesVelocityOverall[0].Enqueue(0);
            cbJoint1.IsChecked = true;
            cbJoint2.IsChecked = true;
            cbJoint3.IsChecked = true;

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(this.dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            dispatcherTimer.Start();
        }

        public void ReceiveCurrentData(DataTypes.RobotState rs)
        {
            m_Mutex.WaitOne();
            try
            {
                // When recording is paused or the first tick hasn't run, the sample is discarded
                // rather than buffered.
                if (flagInitialized && flagRecording)
                {
                    for (int j = 0; j < nrOfJoints; j++)
                    {
                        double lastJoint = this.valuesJoint[j].Last();
                        double newJoint = rs.axis[j];
                        // Backward difference: a joint moving from 10.0 to 10.5 in one 20 ms cycle
                        // gives 1000*0.5/20 = 25 per second; acceleration is derived the same way
                        // from successive velocities.
                        double newVel = 1000 * (newJoint - lastJoint) / cycleTime;
                        double lastVel = this.valuesJointVel[j].Last();
                        double newAcc = 1000 * (newVel - lastVel) / cycleTime;
                        this.valuesJoint[j].Enqueue(newJoint);
                        this.valuesJointVel[j].Enqueue(newVel);
                        this.valuesJointAcc[j].Enqueue(newAcc);
                        // Peak magnitudes since the last rescale; the tick turns them into scale
                        // factors and resets them.
                        if (Math.Abs(newJoint) > minmaxJoint) minmaxJoint = Math.Abs(newJoint);
                        if (Math.Abs(newVel) > minmaxVel) minmaxVel = Math.Abs(newVel);
                        if (Math.Abs(newAcc) > minmaxAcc) minmaxAcc = Math.Abs(newAcc);
                        minmaxCnt++;
                    }
                    // Euclidean norm of the three latest joint velocities, e.g. 3, 4 and 0 give 5;
                    // indices 0 to 2 are fixed regardless of nrOfJoints.
                    double q1dOverall = Math.Sqrt(
                        this.valuesJointVel[0].Last() * this.valuesJointVel[0].Last() + this.valuesJointVel[1].Last() * this.valuesJointVel[1].Last() + this.valuesJointVel[2].Last() * this.valuesJointVel[2].Last());
                    this.valuesVelocityOverall[0].Enqueue(q1dOverall);
                }
            }
            finally { m_Mutex.ReleaseMutex(); }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Clearing the canvas each tick means every frame is rebuilt from scratch; the
            // background is added first so the traces added later draw on top.
            if (OscCanvas == null) return;
            OscCanvas.Children.Clear();
            // The transform depends on the canvas's ActualWidth/ActualHeight, which are read here
            // on the first tick only.
            if (!flagTransformDone)
            {
                InitializeTransform();
                OscCanvas.Background = Brushes.LightYellow;
                flagInitialized = true;
            }
            DrawBackground();

            // check min/max
            if (minmaxCnt > 300)
            {
                scaleYJoint = Math.Min(1, mapHeight / 2.0 / minmaxJoint);
                scaleYVel = Math.Min(1, mapHeight / 2.0 / minmaxVel);
                scaleYAcc = Math.Min(1, mapHeight / 2.0 / minmaxAcc);
                minmaxJoint = 0;
                minmaxVel = 0;
                minmaxAcc = 0;
                minmaxCnt = 0;
            }

            // joints
            double scaleY;
            for (int j = 0; j < nrOfJoints; j++)
            {
                if (j == 0 && cbJoint1.IsChecked == false) continue;
                if (j == 1 && cbJoint2.IsChecked == false) continue;
                if (j == 2 && cbJoint3.IsChecked == false) continue;
                var polyJoints = new Polyline();
                polyJoints.StrokeThickness = 1;
                if (j == 0) polyJoints.Stroke = Brushes.Red;
                if (j == 1) polyJoints.Stroke = Brushes.Green;
                if (j == 2) polyJoints.Stroke = Brushes.Blue;
                // Reads the newest 500 of dataSizeT entries (indices 500 to 999), assuming each
                // queue holds exactly dataSizeT items. The mutex is taken per point so the
                // receiver is never blocked for a whole trace.
                for (int t = 0; t < 500; t++)
                {
                    m_Mutex.WaitOne();
                    try { scaleY = scaleYJoint * this.valuesJoint[j].ElementAt(dataSizeT - 500 + t); }
                    finally { m_Mutex.ReleaseMutex(); }
                    // The x coordinate reduces to t - 20 with these settings, so t=0 lands at
                    // x=-20 and t=499 at x=479, just left of the vertical axis; y is offset by 250
                    // so zero lies on the horizontal axis.
                    polyJoints.Points.Add(new Point((mapWidth / 500.0) * (t) - (mapWidth - mapCenterX), (scaleY + mapCenterY)));
                }
                OscCanvas.Children.Add(polyJoints);
            }

            // velocities
            for (int j = 0; j < nrOfJoints; j++)
            {
                if (j == 0 && cbJoint1Vel.IsChecked == false) continue;
                if (j == 1 && cbJoint2Vel.IsChecked == false) continue;
                if (j == 2 && cbJoint3Vel.IsChecked == false) continue;
                var polyJoints = new Polyline();
                polyJoints.StrokeThickness = 1;
                if (j == 0) polyJoints.Stroke = Brushes.Red;
                if (j == 1) polyJoints.Stroke = Brushes.Green;
                if (j == 2) polyJoints.Stroke = Brushes.Blue;
                for (int t = 0; t < 500; t++)
                {
                    m_Mutex.WaitOne();
                    try { scaleY = scaleYVel * this.valuesJointVel[j].ElementAt(dataSizeT - 500 + t); }
                    finally { m_Mutex.ReleaseMutex(); }
                    polyJoints.Points.Add(new Point((mapWidth / 500.0) * (t) - (mapWidth - mapCenterX), (scaleY + mapCenterY)));
                }
                OscCanvas.Children.Add(polyJoints);
            }

            // accelerations
            for (int j = 0; j < nrOfJoints; j++)
            {
                if (j == 0 && cbJoint1Acc.IsChecked == false) continue;
                if (j == 1 && cbJoint2Acc.IsChecked == false) continue;
                if (j == 2 && cbJoint3Acc.IsChecked == false) continue;
                var polyJoints = new Polyline();
                polyJoints.StrokeThickness = 1;
                if (j == 0) polyJoints.Stroke = Brushes.Red;
                if (j == 1) polyJoints.Stroke = Brushes.Green;
                if (j == 2) polyJoints.Stroke = Brushes.Blue;
                for (int t = 0; t < 500; t++)
                {
                    m_Mutex.WaitOne();
                    try { scaleY = scaleYAcc * this.valuesJointAcc[j].ElementAt(dataSizeT - 500 + t); }
                    finally { m_Mutex.ReleaseMutex(); }
                    polyJoints.Points.Add(new Point((mapWidth / 500.0) * (t) - (mapWidth - mapCenterX), (scaleY + mapCenterY)));
                }
                OscCanvas.Children.Add(polyJoints);
            }

            // overall velocity
            var polyOverall = new Polyline();
            polyOverall.StrokeThickness = 1;
            polyOverall.Stroke = Brushes.Black;
            for (int t = 0; t < 500; t++)
            {
                m_Mutex.WaitOne();
                // The overall speed uses the velocity scale, so it is directly comparable with the
                // per-joint velocity traces.
                try { scaleY = scaleYVel * this.valuesVelocityOverall[0].ElementAt(dataSizeT - 500 + t); }
                finally { m_Mutex.ReleaseMutex(); }
                polyOverall.Points.Add(new Point((mapWidth / 500.0) * (t) - (mapWidth - mapCenterX), (scaleY + mapCenterY)));
            }
            OscCanvas.Children.Add(polyOverall);
        }

        /// <summary>
        /// Coordinates are in map units; the canvas RenderTransform stretches them to the actual
        /// canvas size.
        /// </summary>
        protected void DrawBackground()
        {
            // beige area
            var rectBg = new Rectangle();
            rectBg.Width = mapWidth;
            rectBg.Height = mapHeight;
            Canvas.SetLeft(rectBg, 0);
            Canvas.SetTop(rectBg, 0);
            rectBg.Fill = Brushes.Beige;
            OscCanvas.Children.Add(rectBg);

            // horizonal line
            var yAxe = new Line();
            yAxe.StrokeThickness = 2;
            yAxe.Stroke = Brushes.Black;
            // Drawn at mapCenterY, the level where a zero value ends up after the 250 offset.
            yAxe.X1 = 0; yAxe.Y1 = mapCenterY; yAxe.X2 = mapWidth; yAxe.Y2 = mapCenterY;
            OscCanvas.Children.Add(yAxe);

            // vertical line
            var lineV = new Line();
            lineV.StrokeThickness = 2;
            lineV.Stroke = Brushes.Black;
            // Drawn at mapCenterX, marking where the newest sample is plotted.
            lineV.X1 = mapCenterX; lineV.Y1 = 0; lineV.X2 = mapCenterX; lineV.Y2 = mapHeight;
            OscCanvas.Children.Add(lineV);
        }

        /// <summary>
        /// TransformGroup applies children in order. With sx = W/500 and sy = H/500 the net mapping
        /// is x' = W*x/500 and y' = H - H*y/500. So the 500x500 map fills the canvas with y
        /// pointing up: y=250 lands at H/2, and y=500 lands at the top edge.
        /// </summary>
        protected void InitializeTransform()
        {
            // 3) translate center of canvas to origin of graphs
            TransformGroup group = new TransformGroup();
            group.Children.Add(new TranslateTransform(-mapWidth / 2.0, -mapHeight / 2.0));

            // 2) scale up to canvas size
            double scaleX = OscCanvas.ActualWidth / mapWidth;
            double scaleY = OscCanvas.ActualHeight / mapHeight;
            group.Children.Add(new ScaleTransform(scaleX, scaleY));

            // 1) reflect
            group.Children.Add(new ScaleTransform(1, -1));
            group.Children.Add(new TranslateTransform(0.0, OscCanvas.ActualHeight));

            // 0) shift image to center or screen
            group.Children.Add(new TranslateTransform(OscCanvas.ActualWidth/2, -OscCanvas.ActualHeight/2));

            OscCanvas.RenderTransform = group;
            // Set here so later ticks keep this transform even if the canvas size changes.
            flagTransformDone = true;
        }

        public void Shutdown()
        {
            // Only stops redrawing; ReceiveCurrentData still records while flagRecording is true.
            dispatcherTimer.Stop();
        }

        private void StartStopButton_Click(object sender, RoutedEventArgs e)
        {
            // While paused, incoming samples are dropped but the timer keeps redrawing the frozen
            // buffers, and the peak trackers stop growing.
            if (flagRecording)
            {
                flagRecording = false;
            }
            else
            {
                flagRecording = true;
            }
        }

    }
}
