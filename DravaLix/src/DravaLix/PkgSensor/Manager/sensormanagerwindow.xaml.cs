/*
 * Code-behind for a window that polls the sensor manager every 500 ms. It shows connection state
 * and text for the lidar, the external DIO and the RealSense sensor, and passes the reconnect
 * buttons' clicks on to the manager.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace DravaLix.PkgSensor.Manager
{
    /// <summary>
    /// Interaction logic for SensorManagerWindow.xaml
    /// </summary>
    public partial class SensorManagerWindow : Window
    {
        /// <summary>
        /// Must be assigned before the first timer tick, about 500 ms after construction, because
        /// every tick calls into it.
        /// </summary>
        public SensorManager pSensorM;
        DispatcherTimer dispatcherTimer = new DispatcherTimer();

        public SensorManagerWindow()
        {
            InitializeComponent();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            bool b = false;
            string t = "n/a";
            int i = -1;
            // The integer status output is not used. The defaults b = false and t = "n/a" are
            // reset before each query.
            pSensorM.GetSensorStatus("LidarFront", ref b, ref t, ref i);
            CheckBoxLidarFront.IsChecked = b;
            LabelLidarFront.Content = t;

            b = false;
            t = "n/a";
            i = -1;
            pSensorM.GetSensorStatus("ExtDIO", ref b, ref t, ref i);
            CheckBoxExtDIO.IsChecked = b;
            LabelExtDIO.Content = t;

            b = false;
            t = "n/a";
            i = -1;
            // The RealSense status is shown in the IMU check box and label.
            pSensorM.GetSensorStatus("RealSense", ref b, ref t, ref i);
            CheckBoxIMU.IsChecked = b;
            LabelIMU.Content = t;
        }

        private void ButtonLidarFrontReconnect_Click(object sender, RoutedEventArgs e)
        {
            pSensorM.RestartLidarFront();
        }
        private void ButtonExtDIOReconnect_Click(object sender, RoutedEventArgs e)
        {
            pSensorM.RestartExtDIO();
        }

        private void ButtonIMUReset_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
