/*
 * Shows one camera's name, type, status and target reading in a panel, and refreshes whenever the
 * camera raises CameraChanged. The constructor subscribes, Dispose unsubscribes, and every refresh
 * goes through UpdateUI so the text boxes are written only on the main window's UI thread.
 */
using DravaLix.PkgHardware.Camera;
using DataTypes;
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DravaLix.PkgUserInterface
{
    public partial class CameraControl : UserControl, IDisposable
    {
        readonly CameraInterface Camera;

        public CameraControl(CameraInterface camera)
        {
            InitializeComponent();

            Camera = camera;
            Camera.CameraChanged += OnCameraChanged;
            UpdateUI();
        }

        public void Dispose()
        {
            Camera.CameraChanged -= OnCameraChanged;
        }

        private void OnCameraChanged(CameraInterface camera)
        {
            UpdateUI();
        }

        public void UpdateUI()
        {
            // When called from another thread, the refresh is queued with BeginInvoke and runs
            // later, so the caller does not wait for it.
            if (!MainWindow.Instance.Dispatcher.CheckAccess())
            {
                // Use the dispatcher to to invoke this function.
                MainWindow.Instance.Dispatcher.BeginInvoke(new Action(InvokeUpdateUI));
            }
            else
                // The dispatcher is not required. Just call the method.
                InvokeUpdateUI();
        }

        private void InvokeUpdateUI()
        {
            gbCamera.Header = string.Format("{0} ({1})", Camera.Name, Camera.TypeUI);
            tbStatus.Text = Camera.GetStatusUI();

            Vector3 Pos = new Vector3();
            Vector3 Rot = new Vector3();
            // Starts at -1, so -1 is shown if GetTargetPos leaves the value unchanged.
            int ModelClass = -1;
            Camera.GetTargetPos(ref Pos, ref Rot, ref ModelClass);

            tbModelClass.Text = ModelClass.ToString();
            // F1 rounds to one decimal, so 12.345 shows as "12.3 mm".
            tbPositionX.Text = $"{Pos.x:F1} mm";
            tbPositionY.Text = $"{Pos.y:F1} mm";
            tbPositionZ.Text = $"{Pos.z:F1} mm";
            tbPositionA.Text = $"{Rot.x:F2}°";
        }
    }
}
