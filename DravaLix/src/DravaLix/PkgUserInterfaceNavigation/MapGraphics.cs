using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Line = System.Windows.Shapes.Line;
using Point = System.Windows.Point;
using System.Windows.Threading;

using DataTypes;
using DravaLix.PkgSensor;
using DravaLix.PkgSensor.Manager;
using DravaLix.PkgUserInterfaceNavigation.Mission;
using Kinematic;
using log4net;
using Navigation;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Draws the navigation of a mobile platform onto a canvas on a DispatcherTimer: occupancy
    /// grid, map walls and targets, lidar beams, localization particles, the platform poses, the
    /// mission path and a pose the user marked with the right mouse button. All of it lies on one
    /// layer in map coordinates (m, y up), which the left mouse button pans and the wheel zooms.
    /// A double click next to a mission node opens the node dialog.
    /// </summary>
    public class MapGraphics
    {
        #region Members

        public Canvas m_Canvas;
        public TextBlock m_DebugText;
        public NavigationMaster pNavMaster;
        public RobotMaster pRobotMaster;

        /// <summary>
        /// Set by a right click; userMarking then holds the marked pose (position of the click,
        /// heading towards where the button was released).
        /// </summary>
        public bool flagShowUserPose = false;
        public Pose userMarking = new Pose();

        /// <summary>
        /// Pixels per metre and the canvas position of the map origin.
        /// </summary>
        public double zoom = 50.0;
        public Point originOnCanvas = new Point(300, 300);

        private DispatcherTimer mapDispatcherTimer = new DispatcherTimer();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Canvas m_MapLayer = new Canvas();
        private readonly Image gridImage = new Image();
        private WriteableBitmap gridBitmap;
        private Pose[] particles = new Pose[0];
        #endregion

        public void Init(RobotMaster rm, NavigationMaster nav)
        {
            pRobotMaster = rm;
            pNavMaster = nav;
            RenderOptions.SetBitmapScalingMode(gridImage, BitmapScalingMode.NearestNeighbor);
        }

        public void StartTimer()
        {
            mapDispatcherTimer.Tick += new EventHandler(mapDispatcherTimer_Tick);
            mapDispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            mapDispatcherTimer.Start();
        }

        void mapDispatcherTimer_Tick(object sender, EventArgs e)
        {
            UpdateMapGraphics();
            UpdateMapText();
        }

        public void Shutdown()
        {
            mapDispatcherTimer.Stop();
        }

        public void UpdateMapText()
        {
            if (m_DebugText == null || pNavMaster == null)
                return;
            m_DebugText.Text = "Odometry " + pNavMaster.m_PosOdoCurrent.ToString() + Environment.NewLine +
                "Localizer " + pNavMaster.m_PosLocalizer.ToString() + " (" + pNavMaster.m_Reliability.ToString("0.0") + "%)";
        }

        /// <summary>
        /// Rebuilds the map layer from scratch; the grid bitmap is only redrawn when the grid has
        /// changed.
        /// </summary>
        public void UpdateMapGraphics()
        {
            if (m_Canvas == null || pNavMaster == null)
                return;

            m_Canvas.Children.Clear();
            m_MapLayer.Children.Clear();
            // map metres to canvas pixels, y pointing up
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform(zoom, -zoom));
            tg.Children.Add(new TranslateTransform(originOnCanvas.X, originOnCanvas.Y));
            m_MapLayer.RenderTransform = tg;
            m_Canvas.Children.Add(m_MapLayer);

            DrawGrid(pNavMaster.m_OGrid);
            pNavMaster.m_Map.DrawWPF(m_MapLayer);

            Lidar lidar = SensorManager.Instance.m_Lidar;
            if (lidar != null && pNavMaster.flagShowLidarRaysAll)
            {
                lidar.DrawWPF(m_MapLayer, pNavMaster.flagShowLidarRaysSpecial);
            }

            if (pNavMaster.m_AMCL != null && pNavMaster.flagShowAMCLSwarm)
            {
                pNavMaster.m_AMCL.GetParticles(ref particles);
                foreach (Pose p in particles)
                {
                    if (p != null)
                        DrawPose(p, Brushes.Orange, 0.1, 0.01);
                }
            }

            DrawMission();

            DrawPose(pNavMaster.m_PosLocalizer, Brushes.Blue, 0.4, 0.04);
            DrawPose(pNavMaster.m_PosOdoCurrent, Brushes.Black, 0.4, 0.04);
            if (flagShowUserPose)
            {
                DrawPose(userMarking, Brushes.Magenta, 0.5, 0.05);
            }
        }

        /// <summary>
        /// One grey pixel per cell; cell (Width/2, Height/2) is centred on the map origin.
        /// </summary>
        private void DrawGrid(OccupancyGrid grid)
        {
            if (grid.Width <= 0 || grid.Height <= 0)
                return;
            if (gridBitmap == null || gridBitmap.PixelWidth != grid.Width || gridBitmap.PixelHeight != grid.Height)
            {
                gridBitmap = new WriteableBitmap(grid.Width, grid.Height, 96, 96, PixelFormats.Gray8, null);
                grid.flagOccGridHasChanged = true;
            }
            if (grid.flagOccGridHasChanged)
            {
                grid.GetBitmap(gridBitmap);
            }
            double s = grid.CellSize;
            gridImage.Source = gridBitmap;
            gridImage.Width = grid.Width * s;
            gridImage.Height = grid.Height * s;
            gridImage.Stretch = Stretch.Fill;
            m_MapLayer.Children.Add(gridImage);
            Canvas.SetLeft(gridImage, (-(grid.Width / 2) - 0.5) * s);
            Canvas.SetTop(gridImage, (-(grid.Height / 2) - 0.5) * s);
        }

        /// <summary>
        /// The mission path from the current odometry pose through the end pose of each node.
        /// </summary>
        private void DrawMission()
        {
            Sequencer seq = pRobotMaster?.Sequencer;
            if (seq == null)
                return;
            Pose p = new Pose(pNavMaster.m_PosOdoCurrent);
            for (int i = 0; i < seq.Nodes.Count; i++)
            {
                Pose start = new Pose(p);
                seq.Nodes[i].GetEndPosition(ref p);
                Line line = new Line();
                line.X1 = start.x;
                line.Y1 = start.y;
                line.X2 = p.x;
                line.Y2 = p.y;
                line.StrokeThickness = 0.02;
                line.Stroke = Brushes.DarkGreen;
                m_MapLayer.Children.Add(line);
                DrawPose(p, i == seq.CurrentState ? Brushes.Red : Brushes.DarkGreen, 0.25, 0.03);
            }
        }

        /// <summary>
        /// A circle at the position with a line in heading direction; sizes in metres.
        /// </summary>
        private void DrawPose(Pose p, Brush b, double size, double thickness)
        {
            Ellipse e = new Ellipse();
            e.Width = size / 2.0;
            e.Height = size / 2.0;
            e.Stroke = b;
            e.StrokeThickness = thickness;
            m_MapLayer.Children.Add(e);
            Canvas.SetLeft(e, p.x - size / 4.0);
            Canvas.SetTop(e, p.y - size / 4.0);

            Line l = new Line();
            l.X1 = p.x;
            l.Y1 = p.y;
            l.X2 = p.x + size * Math.Cos(p.HeadingRad);
            l.Y2 = p.y + size * Math.Sin(p.HeadingRad);
            l.Stroke = b;
            l.StrokeThickness = thickness;
            m_MapLayer.Children.Add(l);
        }

        /// <summary>
        /// Opens the dialog for one mission node; it edits the node in place.
        /// </summary>
        public void EditMissionNode(SeqNode node)
        {
            EditMissionNodeDialog dlg = new EditMissionNodeDialog(node, this);
            dlg.ShowDialog();
        }

        /// <summary>
        /// The mission node whose end pose lies within 0.3 m of pos, or null.
        /// </summary>
        private SeqNode FindMissionNode(Point pos)
        {
            Sequencer seq = pRobotMaster?.Sequencer;
            if (seq == null || pNavMaster == null)
                return null;
            Pose p = new Pose(pNavMaster.m_PosOdoCurrent);
            SeqNode found = null;
            double best = 0.3;
            foreach (SeqNode node in seq.Nodes)
            {
                node.GetEndPosition(ref p);
                double d = Math.Sqrt((p.x - pos.X) * (p.x - pos.X) + (p.y - pos.Y) * (p.y - pos.Y));
                if (d < best)
                {
                    best = d;
                    found = node;
                }
            }
            return found;
        }

        bool flagMouseLeftPressed = false;
        bool flagMouseRightPressed = false;
        Point posOnRightClick;
        Point currentPoint;
        public void MyMapControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                SeqNode node = FindMissionNode(e.GetPosition(m_MapLayer));
                if (node != null)
                {
                    EditMissionNode(node);
                    return;
                }
            }
            flagMouseLeftPressed = true;
            currentPoint = e.GetPosition(m_Canvas);
        }
        public void MyMapControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            flagMouseLeftPressed = false;
        }
        public void MyMapControl_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // positions in map coordinates
            posOnRightClick = e.GetPosition(m_MapLayer);
            currentPoint = e.GetPosition(m_Canvas);
            flagMouseRightPressed = true;
            userMarking = new Pose(posOnRightClick.X, posOnRightClick.Y, userMarking.HeadingRad);
            flagShowUserPose = true;
        }
        public void MyMapControl_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            flagMouseRightPressed = false;
        }
        public void MyMapControl_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point p = e.GetPosition(m_Canvas);

            if (flagMouseLeftPressed)
            {
                // pan
                originOnCanvas = new Point(originOnCanvas.X + p.X - currentPoint.X, originOnCanvas.Y + p.Y - currentPoint.Y);
            }
            else if (flagMouseRightPressed)
            {
                // the heading points from the click to the mouse
                Point m = e.GetPosition(m_MapLayer);
                double dx = m.X - posOnRightClick.X;
                double dy = m.Y - posOnRightClick.Y;
                if (Math.Abs(dx) + Math.Abs(dy) > 0.05)
                    userMarking.HeadingRad = Math.Atan2(dy, dx);
            }
            currentPoint = p;
        }
        public void MyMapControl_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // zoom around the mouse position
            Point p = e.GetPosition(m_Canvas);
            double f = e.Delta > 0 ? 1.2 : 1.0 / 1.2;
            originOnCanvas = new Point(p.X - (p.X - originOnCanvas.X) * f, p.Y - (p.Y - originOnCanvas.Y) * f);
            zoom *= f;
        }
    }
}
