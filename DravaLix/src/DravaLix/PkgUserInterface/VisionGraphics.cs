/*
 * Paints the vision view onto a WPF canvas on a 200 ms dispatcher timer. On each tick the canvas
 * is cleared. When the sensor manager's RealSense flag is set, the recognition algorithm's current
 * bitmap is added as an image, and the algorithm then adds its own elements on top. A fixed status
 * line is also written. The canvas and text block are public fields the caller assigns, and Init
 * only stores the robot. Mouse handlers record button state and pointer positions in canvas
 * coordinates.
 */
using System;
using System.Reflection;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Windows.Input;


using DravaLix;

using log4net;

using System.Windows.Media.Imaging;
using Kinematic;

using DravaLix.PkgSensor.Manager;
using System.Drawing;
using System.Data.SqlTypes;

namespace DravaLix.PkgUserInterface
{
    public class VisionGraphics
    {

        #region Members
        
        public Canvas m_Canvas;
        public TextBlock m_DebugText;
        private DispatcherTimer visionDispatcherTimer = new DispatcherTimer();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One Image element is reused: each tick removes it with the rest of the canvas children
        /// and adds it back with the new source.
        /// </summary>
        System.Windows.Controls.Image visImage = new System.Windows.Controls.Image();
        public RobotMaster pRobotMaster;
        #endregion

        public void Init(RobotMaster rm)
        {
            pRobotMaster = rm;

        }

        public void StartTimer()
        {
            visionDispatcherTimer.Tick += new EventHandler(visionDispatcherTimer_Tick);
            // 200 ms gives five refreshes per second. DispatcherTimer ticks run on the dispatcher
            // thread, so the canvas can be touched directly.
            visionDispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            visionDispatcherTimer.Start();
        }

        public void StopTimer()
        {
            visionDispatcherTimer.Stop();
        }

        void visionDispatcherTimer_Tick(object sender, EventArgs e)
        {
            UpdateVisionGraphics();
            UpdateVisionText();
        }

        public void Shutdown()
        {
            // Stopping the timer is all that shutdown does; the Tick subscription remains, so
            // StartTimer would resume updates.
            visionDispatcherTimer.Stop();
        }

        public void UpdateVisionText()
        {
            // A null text block just skips the text update, so the graphics can run without one.
            if (m_DebugText == null)
                return;
            m_DebugText.Text = "Vision up and running...";
        }
        bool flagMouseLeftPressed = false;
        bool flagMouseRightPressed = false;
        System.Windows.Point posOnRightClick;
        System.Windows.Point posOnLeftClick;
        System.Windows.Point currentPoint;
        public void UpdateVisionGraphics()
        {
            if (m_Canvas == null)
                return;

            // Clearing first keeps overlays from earlier ticks from piling up. If the RealSense
            // flag is off, the canvas stays empty.
            m_Canvas.Children.Clear();

            if (SensorManager.Instance.flagUseRealSense)
            {
                // The algorithm supplies both the frame and the overlay, so the image must be
                // added before AddToCanvas to sit beneath the drawn elements.
                BitmapSource ImageWrite = SensorManager.Instance.objRecAlgo.GetBMP();
                visImage.Source = ImageWrite;
                m_Canvas.Children.Add(visImage);
                SensorManager.Instance.objRecAlgo.AddToCanvas(m_Canvas);
            }

        }
        public void MyMapControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            flagMouseLeftPressed = true;
            // Both the click origin and the current point start at the press position, so a drag
            // begins with zero offset.
            posOnLeftClick = e.GetPosition(m_Canvas);
            currentPoint = e.GetPosition(m_Canvas);
        }
        public void MyMapControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            flagMouseLeftPressed = false;
        }
        public void MyMapControl_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            posOnRightClick = e.GetPosition(m_Canvas);
            currentPoint = e.GetPosition(m_Canvas);
            flagMouseRightPressed = true;
        }
        public void MyMapControl_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            flagMouseRightPressed = false;
        }
        public void MyMapControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The current point is updated on every move, whether or not a button is held.
            currentPoint = e.GetPosition(m_Canvas);

            if (flagMouseLeftPressed)
            {
            }
            else if (flagMouseRightPressed)
            {
            }
        }
        public void MyMapControl_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            double delta = e.Delta;
        }

    }
}
