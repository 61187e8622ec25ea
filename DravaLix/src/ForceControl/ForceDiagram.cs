/*
 * Shows three scrolling line charts, one per joint, each plotting a force value in red, a
 * simulated value in blue and a current value in green across a ten-unit X window. Callers hand in
 * values through AddPoint, which only stores the newest values per channel in three arrays. A
 * WinForms timer firing every 50 ms then drops the oldest point of each of the nine series, moves
 * the rest 0.05 to the left and appends the stored values at the right edge. The arrays are the
 * only state AddPoint and the tick share, so a value is redrawn on every tick until AddPoint
 * replaces it.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using log4net;

namespace ForceControl
{
    public partial class ForceDiagram : Form
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Width of the visible X window. It sets the X axis maximum, the end of the zero prefill
        /// and the X of every appended point, so changing it moves the right edge and the number of
        /// points together.
        /// </summary>
        private float sizeS = 10;

        /// <summary>
        /// Three series per chart are built here because the constructor clears the designer's
        /// series; the digit in each name matches the chart and the array slot it reads.
        /// </summary>
        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesForce0 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Force0");
        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesSimu0 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Sim0");
        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesCurr0 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Curr0");

        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesForce1 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Force1");
        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesSimu1 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Sim1");
        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesCurr1 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Curr1");

        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesForce2 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Force2");
        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesSimu2 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Sim2");
        readonly System.Windows.Forms.DataVisualization.Charting.Series seriesCurr2 =
            new System.Windows.Forms.DataVisualization.Charting.Series("Curr2");

        /// <summary>
        /// Newest values per channel, written by AddPoint and read by each tick; six slots exist,
        /// but the tick reads only slots 0 to 2, one per chart.
        /// </summary>
        readonly float[] newForces = new float[6];
        readonly float[] newSim = new float[6];
        readonly float[] newCurrent = new float[6];

        public ForceDiagram()
        {
            this.InitializeComponent();

            // The designer's placeholder series and chart areas are discarded, so each chart shows
            // only the three series built below.
            chartJoint0.Series.Clear();
            chartJoint1.Series.Clear();
            chartJoint2.Series.Clear();

            // set chart area
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea0 =
                new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            this.chartJoint0.ChartAreas.Clear();
            this.chartJoint0.ChartAreas.Add(chartArea0);

            // set chart area
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 =
                new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            this.chartJoint1.ChartAreas.Clear();
            this.chartJoint1.ChartAreas.Add(chartArea1);

            // set chart area
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea2 =
                new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            this.chartJoint2.ChartAreas.Clear();
            this.chartJoint2.ChartAreas.Add(chartArea2);

            ///////////////////////////////////////////////////////////////////////////

            chartArea0.AxisY.Minimum = -5;
            // Y limits are fixed, so the scale does not follow the data: charts 0 and 2 span -5 to
            // 5, and chart 1 spans -10 to 10.
            chartArea0.AxisY.Maximum = 5;
            chartArea0.AxisY.Interval = 5;
            chartArea0.AxisY.Name = "Torque [Nm]";
            chartArea0.AxisY.LabelStyle.Interval = 5;

            chartArea0.AxisX.Minimum = 0;
            // X runs from 0 to sizeS; because the tick shifts every point left, the newest value
            // sits at the right edge and the oldest near 0.
            chartArea0.AxisX.Maximum = sizeS;
            chartArea0.AxisX.Name = "Time [s]";
            chartArea0.AxisX.Interval = 1;

            this.seriesForce0.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesForce0.Color = Color.Red;

            this.seriesSimu0.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesSimu0.Color = Color.Blue;

            this.seriesCurr0.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesCurr0.Color = Color.Green;

            ///////////////////////////////////////////////////////////////////////////

            chartArea1.AxisY.Minimum = -10;
            chartArea1.AxisY.Maximum = 10;
            chartArea1.AxisY.Interval = 5;
            chartArea1.AxisY.Name = "Torque [Nm]";
            chartArea1.AxisY.LabelStyle.Interval = 5;

            chartArea1.AxisX.Minimum = 0;
            chartArea1.AxisX.Maximum = sizeS;
            chartArea1.AxisX.Name = "Time [s]";
            chartArea1.AxisX.Interval = 1;

            this.seriesForce1.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesForce1.Color = Color.Red;
            this.seriesSimu1.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesSimu1.Color = Color.Blue;

            this.seriesCurr1.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesCurr1.Color = Color.Green;

            ///////////////////////////////////////////////////////////////////////////

            chartArea2.AxisY.Minimum = -5;
            chartArea2.AxisY.Maximum = 5;
            chartArea2.AxisY.Interval = 5;
            chartArea2.AxisY.Name = "Torque [Nm]";
            chartArea2.AxisY.LabelStyle.Interval = 5;

            chartArea2.AxisX.Minimum = 0;
            chartArea2.AxisX.Maximum = sizeS;
            chartArea2.AxisX.Name = "Time [s]";
            chartArea2.AxisX.Interval = 1;

            this.seriesForce2.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesForce2.Color = Color.Red;
            this.seriesSimu2.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesSimu2.Color = Color.Blue;

            this.seriesCurr2.ChartType =
                System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            this.seriesCurr2.Color = Color.Green;

            ///////////////////////////////////////////////////////////////////////////

            for (float d = 0; d < sizeS; d += 0.05f) {
                // Every series is prefilled with zeros spaced 0.05 apart, about 200 points for a
                // sizeS of 10, so the window is full from the start and the tick's RemoveAt(0)
                // always finds a point to drop.
                seriesForce0.Points.AddXY(d, 0);
                seriesSimu0.Points.AddXY(d, 0);
                seriesCurr0.Points.AddXY(d, 0);

                seriesForce1.Points.AddXY(d, 0);
                seriesSimu1.Points.AddXY(d, 0);
                seriesCurr1.Points.AddXY(d, 0);

                seriesForce2.Points.AddXY(d, 0);
                seriesSimu2.Points.AddXY(d, 0);
                seriesCurr2.Points.AddXY(d, 0);
            }

            this.chartJoint0.Series.Add(this.seriesForce0);
            this.chartJoint0.Series.Add(this.seriesSimu0);
            this.chartJoint0.Series.Add(this.seriesCurr0);

            this.chartJoint1.Series.Add(this.seriesForce1);
            this.chartJoint1.Series.Add(this.seriesSimu1);
            this.chartJoint1.Series.Add(this.seriesCurr1);

            this.chartJoint2.Series.Add(this.seriesForce2);
            this.chartJoint2.Series.Add(this.seriesSimu2);
            this.chartJoint2.Series.Add(this.seriesCurr2);

            // The 50 ms interval matches the 0.05 X step, so one tick advances the window by one
            // point and the X axis reads as seconds while ticks arrive on time.
            timer1.Interval = 50;
            timer1.Enabled = true;
        }

        /// <summary>
        /// Only stores values and never touches the charts. ch must lie in 0 to 5 or the array
        /// write throws, and only 0 to 2 are plotted. Calls between two ticks overwrite each other,
        /// so only the last one before a tick is drawn.
        /// </summary>
        public void AddPoint(int ch, float f, float sim, float curr)
        {
            newForces[ch] = f;
            newSim[ch] = sim;
            newCurrent[ch] = curr;
        }

        /// <summary>
        /// Removing before appending keeps each series at a constant length, and appending after
        /// the shift keeps the new point from being moved.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            this.seriesForce0.Points.RemoveAt(0);
            this.seriesSimu0.Points.RemoveAt(0);
            this.seriesCurr0.Points.RemoveAt(0);

            this.seriesForce1.Points.RemoveAt(0);
            this.seriesSimu1.Points.RemoveAt(0);
            this.seriesCurr1.Points.RemoveAt(0);

            this.seriesForce2.Points.RemoveAt(0);
            this.seriesSimu2.Points.RemoveAt(0);
            this.seriesCurr2.Points.RemoveAt(0);

            // The count of seriesForce0 stands for all nine series, which holds because every
            // series is filled and trimmed in the same steps. Example: a point at X 0.05 moves to
            // 0.00 and is the one removed on the next tick.
            int count = this.seriesForce0.Points.Count;
            for (int ic = 0; ic < count; ic++)
            {
                this.seriesForce0.Points[ic].XValue -= 0.05;
                this.seriesSimu0.Points[ic].XValue -= 0.05;
                this.seriesCurr0.Points[ic].XValue -= 0.05;

                this.seriesForce1.Points[ic].XValue -= 0.05;
                this.seriesSimu1.Points[ic].XValue -= 0.05;
                this.seriesCurr1.Points[ic].XValue -= 0.05;

                this.seriesForce2.Points[ic].XValue -= 0.05;
                this.seriesSimu2.Points[ic].XValue -= 0.05;
                this.seriesCurr2.Points[ic].XValue -= 0.05;
            }

            // If AddPoint has not been called since the last tick, the previous values are plotted
            // again; before any call, the arrays still hold their initial zeros.
            this.seriesForce0.Points.AddXY(this.sizeS, newForces[0]);
            this.seriesSimu0.Points.AddXY(this.sizeS, newSim[0]);
            this.seriesCurr0.Points.AddXY(this.sizeS, newCurrent[0]);

            this.seriesForce1.Points.AddXY(this.sizeS, newForces[1]);
            this.seriesSimu1.Points.AddXY(this.sizeS, newSim[1]);
            this.seriesCurr1.Points.AddXY(this.sizeS, newCurrent[1]);

            this.seriesForce2.Points.AddXY(this.sizeS, newForces[2]);
            this.seriesSimu2.Points.AddXY(this.sizeS, newSim[2]);
            this.seriesCurr2.Points.AddXY(this.sizeS, newCurrent[2]);
        }

    }

}
