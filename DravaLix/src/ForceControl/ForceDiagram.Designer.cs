namespace ForceControl
{
    partial class ForceDiagram
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea2 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend2 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series2 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea3 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend3 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series3 = new System.Windows.Forms.DataVisualization.Charting.Series();
            this.chartJoint0 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.chartJoint1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.chartJoint2 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            ((System.ComponentModel.ISupportInitialize)(this.chartJoint0)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartJoint1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartJoint2)).BeginInit();
            this.SuspendLayout();
            // 
            // chartJoint0
            // 
            chartArea1.Name = "ChartArea1";
            this.chartJoint0.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this.chartJoint0.Legends.Add(legend1);
            this.chartJoint0.Location = new System.Drawing.Point(11, 10);
            this.chartJoint0.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.chartJoint0.Name = "chartJoint0";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chartJoint0.Series.Add(series1);
            this.chartJoint0.Size = new System.Drawing.Size(612, 180);
            this.chartJoint0.TabIndex = 0;
            this.chartJoint0.Text = "chart";
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // chartJoint1
            // 
            chartArea2.Name = "ChartArea1";
            this.chartJoint1.ChartAreas.Add(chartArea2);
            legend2.Name = "Legend1";
            this.chartJoint1.Legends.Add(legend2);
            this.chartJoint1.Location = new System.Drawing.Point(11, 194);
            this.chartJoint1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.chartJoint1.Name = "chartJoint1";
            series2.ChartArea = "ChartArea1";
            series2.Legend = "Legend1";
            series2.Name = "Series1";
            this.chartJoint1.Series.Add(series2);
            this.chartJoint1.Size = new System.Drawing.Size(612, 360);
            this.chartJoint1.TabIndex = 1;
            this.chartJoint1.Text = "chart";
            // 
            // chartJoint2
            // 
            chartArea3.Name = "ChartArea1";
            this.chartJoint2.ChartAreas.Add(chartArea3);
            legend3.Name = "Legend1";
            this.chartJoint2.Legends.Add(legend3);
            this.chartJoint2.Location = new System.Drawing.Point(12, 558);
            this.chartJoint2.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.chartJoint2.Name = "chartJoint2";
            series3.ChartArea = "ChartArea1";
            series3.Legend = "Legend1";
            series3.Name = "Series1";
            this.chartJoint2.Series.Add(series3);
            this.chartJoint2.Size = new System.Drawing.Size(612, 180);
            this.chartJoint2.TabIndex = 2;
            this.chartJoint2.Text = "chart";
            // 
            // ForceDiagram
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(636, 744);
            this.Controls.Add(this.chartJoint2);
            this.Controls.Add(this.chartJoint1);
            this.Controls.Add(this.chartJoint0);
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.Name = "ForceDiagram";
            this.Text = "ForceDiagram";
            ((System.ComponentModel.ISupportInitialize)(this.chartJoint0)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartJoint1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chartJoint2)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataVisualization.Charting.Chart chartJoint0;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.DataVisualization.Charting.Chart chartJoint1;
        private System.Windows.Forms.DataVisualization.Charting.Chart chartJoint2;
    }
}
