/*
 * Hosts an OpenTK GLControl inside a WinForms host within a WPF control, and routes drawing and
 * mouse input to SceneManager. Events from Blackboard, SceneManager and KinematicsManager lead to
 * Redraw, which invalidates the GL control. Its Paint handler calls Refresh, which either draws at
 * once or, in fixed-FPS mode, sets a flag that the timer tick consumes under m_DrawMutex. An
 * anti-aliasing change rebuilds the GL control with a new graphics mode. ComCentral bitmap
 * requests are rendered into the supplied bitmap.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using DataTypes;
using Kinematic;
using Scene;
using System.Windows.Input;


namespace DravaLix.PkgUserInterface
{
     public partial class SceneControl : UserControl
     {
        #region Input Handling

        //multimedia timer provides an accuarate time base

        Multimedia.Timer m_RefreshTimer = new Multimedia.Timer();

        /// <summary>
        /// While false, Refresh draws straight from Paint and the timer tick does nothing.
        /// </summary>
        bool m_FixedFPS = false;
        /// <summary>
        /// Set by Refresh and cleared by the timer tick, both while holding m_DrawMutex, so several
        /// refreshes between ticks collapse into one draw.
        /// </summary>
        bool m_RefreshRequired = true;
        /// <summary>
        /// The name is a fresh GUID, so the mutex is shared only within this instance.
        /// </summary>
        System.Threading.Mutex m_DrawMutex = new System.Threading.Mutex(false, Guid.NewGuid().ToString());

        #endregion


        #region  Constructor

        /// <summary>
        /// Read and written under lock(this) by ListenToPoseChanges and Instance_PoseChanged.
        /// </summary>
        private bool m_bListenToPoseChanges = true;

        private OpenTK.GLControl MyGLControl;

        /// <summary>
        /// Switching back to true redraws at once, so poses that changed while updates were ignored
        /// become visible.
        /// </summary>
        public bool ListenToPoseChanges
        {
            get { lock (this) { return m_bListenToPoseChanges; } }
            set
            {
                lock (this)
                {
                    if (m_bListenToPoseChanges != value)
                    {
                        m_bListenToPoseChanges = value;
                        if (value) Redraw();
                    }
                }
            }
        }



        /// <summary>
        /// Must run on the UI thread, which ResetGLControl ensures. The period is 1000 / FPS in
        /// whole milliseconds: FPS 25 gives 40 ms, and FPS 0 would throw DivideByZeroException.
        /// </summary>
        private void InvokeResetGLControl()
        {
            m_RefreshTimer.Period = 1000 / SceneManager.Instance.FPS;

            if (MyGLControl != null)
            {
                // Mouse handlers, bitmap capture and direct Refresh all check IsLoaded and skip
                // while it is false.
                SceneManager.Instance.IsLoaded = false;
                this.MyGLControl.Load -= new System.EventHandler(this.MyGLControl_Load);
                this.MyGLControl.Paint -= new System.Windows.Forms.PaintEventHandler(this.MyGLControl_Paint);
                this.MyGLControl.MouseDown -= new System.Windows.Forms.MouseEventHandler(this.MyGLControl_MouseDown);
                this.MyGLControl.MouseMove -= new System.Windows.Forms.MouseEventHandler(this.MyGLControl_MouseMove);
                this.MyGLControl.MouseUp -= new System.Windows.Forms.MouseEventHandler(this.MyGLControl_MouseUp);
                this.MyGLControl.MouseLeave -= new System.EventHandler(this.MyGLControl_MouseLeave);
                this.MyGLControl.MouseWheel -= new System.Windows.Forms.MouseEventHandler(this.MyGLControl_MouseWheel);
                MyGLControl = null;
            }

            // The GraphicsMode asks for 32-bit colour, a 24-bit depth buffer, an 8-bit stencil
            // buffer and AntiAliasing samples, with an OpenGL 2.1 context.
            MyGLControl = new OpenTK.GLControl(new OpenTK.Graphics.GraphicsMode(
                32, 24, 8, SceneManager.Instance.AntiAliasing),
               2, 1, OpenTK.Graphics.GraphicsContextFlags.Default);

            this.MyGLControl.Load += new System.EventHandler(this.MyGLControl_Load);
            this.MyGLControl.Paint += new System.Windows.Forms.PaintEventHandler(this.MyGLControl_Paint);
            this.MyGLControl.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MyGLControl_MouseDown);
            this.MyGLControl.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MyGLControl_MouseMove);
            this.MyGLControl.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MyGLControl_MouseUp);
            this.MyGLControl.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.MyGLControl_MouseWheel);
            this.MyGLControl.MouseLeave += new System.EventHandler(this.MyGLControl_MouseLeave);
            this.MyGLControl.Dock = System.Windows.Forms.DockStyle.Fill;

            this.MyGLControl.BorderStyle = System.Windows.Forms.BorderStyle.None;

            // Setting Child replaces any previous control in the host.
            MyFormsHost.Child = MyGLControl;
            // After the first control has loaded, a rebuilt control gets its graphics loaded here
            // at once instead of waiting for MyGLControl_Load.
            if (m_bLoaded) SceneManager.Instance.LoadGraphics(MyGLControl);
        }

        private void MyGLControl_MouseLeave(object sender, EventArgs e)
        {
            SceneManager.Instance.MouseLeave(MyGLControl);
        }

        /// <summary>
        /// The constructor calls this on the UI thread, but AntiAliasingChanged may arrive from
        /// elsewhere. BeginInvoke queues the rebuild, so a caller off the UI thread returns before
        /// it happens.
        /// </summary>
        private void ResetGLControl()
        {
            //needs to be a signal action because it needs to happen on the async UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeResetGLControl));
                return;
            }
            //if correct dispatchertype just call the InvokeMethod
            InvokeResetGLControl();
        }

        delegate void UpdateInvoker();

        /// <summary>
        /// ResetGLControl runs before any subscription, so MyGLControl exists before an event can
        /// reach Redraw; the timer is started last.
        /// </summary>
        public SceneControl() : base()
        {
            InitializeComponent();
            ResetGLControl();

            Blackboard.Instance.PoseChanged += Instance_PoseChanged;

            Blackboard.Instance.SceneChanged += Instance_SceneChanged;
            Blackboard.Instance.CameraChanged += Instance_CameraChanged;
            ComCentral.Instance.SceneBitmapRequested += Instance_SceneBitmapRequested;
            SceneManager.Instance.VisualizationModeChanged += Instance_VisualizationModeChanged;
            SceneManager.Instance.ShowCollisionShapesChanged += Instance_ShowCollisionShapesChanged;
            SceneManager.Instance.ShowTrailChanged += Instance_ShowTrailChanged;

            SceneManager.Instance.AntiAliasingChanged += Instance_AntiAliasingChanged;
            SceneManager.Instance.RequestRedraw += Instance_RequestRedraw;

            Blackboard.Instance.SelectedRobotChanged += Instance_SelectedRobotChanged;
            Blackboard.Instance.SelectedRobotAxisChanged += Instance_SelectedRobotAxisChanged;
            Blackboard.Instance.HighlightedRobotChanged += Instance_HighlightedRobotChanged;
            Blackboard.Instance.HighlightedRobotAxisChanged += Instance_HighlightedRobotAxisChanged;
            KinematicsManager.Instance.SensorChanged += Instance_SensorChanged;

            //Init refresh
            m_RefreshTimer.Mode = Multimedia.TimerMode.Periodic;
            m_RefreshTimer.Period = 1000 / SceneManager.Instance.FPS;
            m_RefreshTimer.Tick += new EventHandler(OnRefreshTimer_Tick);
            m_RefreshTimer.Start();
        }

        /// <summary>
        /// Returning inside the try still releases the mutex through finally. UpdateGraphics runs
        /// after release, so the lock covers only the flag check and reset.
        /// </summary>
        void OnRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (m_FixedFPS)
            {
                bool refresh = false;
                m_DrawMutex.WaitOne();
                try
                {
                    if (!SceneManager.Instance.IsLoaded) return;
                    if (!m_RefreshRequired) return;
                    refresh = true;
                    m_RefreshRequired = false;
                }
                finally { m_DrawMutex.ReleaseMutex(); }
                if (refresh)
                    Scene.SceneManager.Instance.UpdateGraphics(MyGLControl);
            }
        }



        private void Instance_SensorChanged(int robotNr)
        {
            Redraw();
        }

        private void Instance_RequestRedraw()
        {
            Redraw();
        }

        private void Instance_AntiAliasingChanged()
        {
            ResetGLControl();
        }

        private void Instance_HighlightedRobotAxisChanged()
        {
            Redraw();
        }

        private void Instance_HighlightedRobotChanged()
        {
            Redraw();
        }

        private void Instance_ShowTrailChanged()
        {
            Redraw();
        }

        private void Instance_SelectedRobotAxisChanged()
        {
            Redraw();
        }

        private void Instance_SelectedRobotChanged()
        {
            Redraw();
        }

        private void Instance_ShowCollisionShapesChanged()
        {
            Redraw();
        }

        private void Instance_SceneChanged()
        {
            Redraw();
        }

        private void Instance_VisualizationModeChanged()
        {
            Redraw();
        }

        /// <summary>
        /// If graphics are not loaded, the bitmap is left as received.
        /// </summary>
        private void Instance_SceneBitmapRequested(System.Drawing.Bitmap bmp)
        {
            if (SceneManager.Instance.IsLoaded)
                SceneManager.Instance.DrawToBitmap(MyGLControl, bmp);
        }

        /// <summary>
        /// Invalidate raises Paint on the WinForms control, and MyGLControl_Paint calls Refresh, so
        /// all event-driven redraws pass through Refresh.
        /// </summary>
        private void Redraw()
        {
            MyGLControl.Invalidate();
        }

        private void Instance_CameraChanged()
        {
            Redraw();
        }

        private void Instance_PoseChanged(int nr)
        {
            // Uses the same lock as the ListenToPoseChanges setter, so a pose change cannot slip
            // between that setter's check and its redraw.
            lock (this)
            {
                if (m_bListenToPoseChanges) Redraw();
            }
        }

        private void MyGLControl_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!SceneManager.Instance.IsLoaded) return;
            // WinForms reports 120 per wheel notch. With 3 scroll lines, one notch gives 120 * 3 /
            // 120 = 3.0 and one notch back gives -3.0.
            double delta = (e.Delta * System.Windows.Forms.SystemInformation.MouseWheelScrollLines / 120.0);
            SceneManager.Instance.MouseWheel(MyGLControl, delta, e.Location.X, e.Location.Y);
        }

        private void MyGLControl_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!SceneManager.Instance.IsLoaded) return;
            SceneManager.Instance.MouseUp(e.Button, e.Location.X, e.Location.Y);
        }

        private void MyGLControl_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!SceneManager.Instance.IsLoaded) return;
            SceneManager.Instance.MouseMove(MyGLControl, e.Button, e.Location.X, e.Location.Y);
        }

        private void MyGLControl_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!SceneManager.Instance.IsLoaded) return;
            SceneManager.Instance.MouseDown(MyGLControl, e.Button, e.Location.X, e.Location.Y);

            // After SceneManager handles the click, a left click with a valid active robot picks
            // the robot's motion mode. If robAxis is 0, Joint mode is set only when an axis is
            // selected (SelectedRobotAxis > -1); any other robAxis value sets CartTool.
            if (e.Button == System.Windows.Forms.MouseButtons.Left &&
                KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                if (SceneManager.Instance.robAxis == 0)
                {
                    if (Blackboard.Instance.SelectedRobotAxis > -1)
                        KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).SetMode(MotionType.Joint);
                }
                else
                {
                    Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).
                        SetMode(Kinematic.MotionType.CartTool);
                }

            }
        }

        private void MyGLControl_Load(object sender, EventArgs e)
        {
            SceneManager.Instance.LoadGraphics(MyGLControl);
            // Set after LoadGraphics, so later rebuilds in InvokeResetGLControl load the new
            // control immediately.
            m_bLoaded = true;
        }

        private bool m_bLoaded;

        private void MyGLControl_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            Refresh();
        }

        #endregion

        #region  Drawing

        /// <summary>
        /// Updates the scene. This method should be called instead of calling Invalidate() on GLControl.
        /// </summary>
        public void Refresh()
        {
            // In fixed-FPS mode this only marks a draw as needed for the next timer tick.
            // Otherwise it draws synchronously, but only once graphics are loaded.
            if (m_FixedFPS)
            {
                m_DrawMutex.WaitOne();
                try { m_RefreshRequired = true; }
                finally { m_DrawMutex.ReleaseMutex(); }
            }
            else
            {
                if (!SceneManager.Instance.IsLoaded) return;
                Scene.SceneManager.Instance.UpdateGraphics(MyGLControl);
            }
        }
        #endregion

        #region Menu

        private void Menu_Smooth_Click(object sender, RoutedEventArgs e)
        {
            // The view redraws through the VisualizationModeChanged subscription when SceneManager
            // raises that event.
            SceneManager.Instance.VizualizationMode = Visualization.VizMode.Smooth;
        }
        private void Menu_Flat_Click(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.VizualizationMode = Visualization.VizMode.Solid;
        }

        private void Menu_Wireframe_Click(object sender, RoutedEventArgs e)
        {
            SceneManager.Instance.VizualizationMode = Visualization.VizMode.WireFrame;
        }
        #endregion

    }

}
