namespace Sensor
{
    partial class LaserScannerConfiguration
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LaserScannerConfiguration));
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.textBoxDInSensorActive = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxDOutSeamFound = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBoxDOutReached = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.checkBoxCenterFound = new System.Windows.Forms.CheckBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxDistanceToTarget = new System.Windows.Forms.TextBox();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.textBox6 = new System.Windows.Forms.TextBox();
            this.checkBox7 = new System.Windows.Forms.CheckBox();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.checkBox5 = new System.Windows.Forms.CheckBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.checkBoxRightFound = new System.Windows.Forms.CheckBox();
            this.checkBoxLeftFound = new System.Windows.Forms.CheckBox();
            this.checkBoxInCenter = new System.Windows.Forms.CheckBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBoxDInSensorActive);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.textBoxDOutSeamFound);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.textBoxDOutReached);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Location = new System.Drawing.Point(451, 12);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(170, 117);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Global Digital IO";
            // 
            // textBoxDInSensorActive
            // 
            this.textBoxDInSensorActive.Location = new System.Drawing.Point(109, 23);
            this.textBoxDInSensorActive.Name = "textBoxDInSensorActive";
            this.textBoxDInSensorActive.Size = new System.Drawing.Size(36, 20);
            this.textBoxDInSensorActive.TabIndex = 9;
            this.textBoxDInSensorActive.Text = "1";
            this.textBoxDInSensorActive.TextChanged += new System.EventHandler(this.textBox_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 26);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(73, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Sensor Active";
            // 
            // textBoxDOutSeamFound
            // 
            this.textBoxDOutSeamFound.Location = new System.Drawing.Point(109, 62);
            this.textBoxDOutSeamFound.Name = "textBoxDOutSeamFound";
            this.textBoxDOutSeamFound.Size = new System.Drawing.Size(36, 20);
            this.textBoxDOutSeamFound.TabIndex = 7;
            this.textBoxDOutSeamFound.Text = "4";
            this.textBoxDOutSeamFound.TextChanged += new System.EventHandler(this.textBox_TextChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(10, 65);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(64, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Seam found";
            // 
            // textBoxDOutReached
            // 
            this.textBoxDOutReached.Location = new System.Drawing.Point(108, 88);
            this.textBoxDOutReached.Name = "textBoxDOutReached";
            this.textBoxDOutReached.Size = new System.Drawing.Size(36, 20);
            this.textBoxDOutReached.TabIndex = 4;
            this.textBoxDOutReached.Text = "5";
            this.textBoxDOutReached.TextChanged += new System.EventHandler(this.textBox_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(9, 91);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(80, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Target reached";
            // 
            // checkBoxCenterFound
            // 
            this.checkBoxCenterFound.AutoSize = true;
            this.checkBoxCenterFound.Location = new System.Drawing.Point(39, 214);
            this.checkBoxCenterFound.Name = "checkBoxCenterFound";
            this.checkBoxCenterFound.Size = new System.Drawing.Size(87, 17);
            this.checkBoxCenterFound.TabIndex = 1;
            this.checkBoxCenterFound.Text = "CenterFound";
            this.checkBoxCenterFound.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.textBox2);
            this.groupBox4.Controls.Add(this.checkBox2);
            this.groupBox4.Controls.Add(this.checkBox1);
            this.groupBox4.Location = new System.Drawing.Point(13, 12);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(136, 117);
            this.groupBox4.TabIndex = 3;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "PreProcessing";
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(82, 43);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(37, 20);
            this.textBox2.TabIndex = 2;
            this.textBox2.Text = "5";
            // 
            // checkBox2
            // 
            this.checkBox2.AutoSize = true;
            this.checkBox2.Location = new System.Drawing.Point(7, 45);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new System.Drawing.Size(66, 17);
            this.checkBox2.TabIndex = 1;
            this.checkBox2.Text = "Average";
            this.checkBox2.UseVisualStyleBackColor = true;
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(7, 22);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(103, 17);
            this.checkBox1.TabIndex = 0;
            this.checkBox1.Text = "Eliminate Spikes";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.label1);
            this.groupBox5.Controls.Add(this.textBoxDistanceToTarget);
            this.groupBox5.Location = new System.Drawing.Point(155, 12);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(138, 117);
            this.groupBox5.TabIndex = 4;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "SeamFinding";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(74, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Distance [mm]";
            // 
            // textBoxDistanceToTarget
            // 
            this.textBoxDistanceToTarget.Location = new System.Drawing.Point(86, 19);
            this.textBoxDistanceToTarget.Name = "textBoxDistanceToTarget";
            this.textBoxDistanceToTarget.Size = new System.Drawing.Size(46, 20);
            this.textBoxDistanceToTarget.TabIndex = 0;
            this.textBoxDistanceToTarget.Text = "5.0";
            this.textBoxDistanceToTarget.TextChanged += new System.EventHandler(this.textBox_TextChanged);
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.textBox6);
            this.groupBox6.Controls.Add(this.checkBox7);
            this.groupBox6.Controls.Add(this.textBox4);
            this.groupBox6.Controls.Add(this.checkBox5);
            this.groupBox6.Location = new System.Drawing.Point(299, 12);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(146, 117);
            this.groupBox6.TabIndex = 4;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "PostProcessing";
            // 
            // textBox6
            // 
            this.textBox6.Location = new System.Drawing.Point(93, 45);
            this.textBox6.Name = "textBox6";
            this.textBox6.Size = new System.Drawing.Size(41, 20);
            this.textBox6.TabIndex = 4;
            this.textBox6.Text = "5";
            // 
            // checkBox7
            // 
            this.checkBox7.AutoSize = true;
            this.checkBox7.Location = new System.Drawing.Point(6, 45);
            this.checkBox7.Name = "checkBox7";
            this.checkBox7.Size = new System.Drawing.Size(80, 17);
            this.checkBox7.TabIndex = 3;
            this.checkBox7.Text = "Time Offset";
            this.checkBox7.UseVisualStyleBackColor = true;
            // 
            // textBox4
            // 
            this.textBox4.Location = new System.Drawing.Point(93, 19);
            this.textBox4.Name = "textBox4";
            this.textBox4.Size = new System.Drawing.Size(41, 20);
            this.textBox4.TabIndex = 2;
            this.textBox4.Text = "5";
            // 
            // checkBox5
            // 
            this.checkBox5.AutoSize = true;
            this.checkBox5.Location = new System.Drawing.Point(6, 22);
            this.checkBox5.Name = "checkBox5";
            this.checkBox5.Size = new System.Drawing.Size(66, 17);
            this.checkBox5.TabIndex = 1;
            this.checkBox5.Text = "Average";
            this.checkBox5.UseVisualStyleBackColor = true;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // checkBoxRightFound
            // 
            this.checkBoxRightFound.AutoSize = true;
            this.checkBoxRightFound.Location = new System.Drawing.Point(39, 191);
            this.checkBoxRightFound.Name = "checkBoxRightFound";
            this.checkBoxRightFound.Size = new System.Drawing.Size(84, 17);
            this.checkBoxRightFound.TabIndex = 5;
            this.checkBoxRightFound.Text = "Right Found";
            this.checkBoxRightFound.UseVisualStyleBackColor = true;
            // 
            // checkBoxLeftFound
            // 
            this.checkBoxLeftFound.AutoSize = true;
            this.checkBoxLeftFound.Location = new System.Drawing.Point(39, 169);
            this.checkBoxLeftFound.Name = "checkBoxLeftFound";
            this.checkBoxLeftFound.Size = new System.Drawing.Size(77, 17);
            this.checkBoxLeftFound.TabIndex = 6;
            this.checkBoxLeftFound.Text = "Left Found";
            this.checkBoxLeftFound.UseVisualStyleBackColor = true;
            // 
            // checkBoxInCenter
            // 
            this.checkBoxInCenter.AutoSize = true;
            this.checkBoxInCenter.Location = new System.Drawing.Point(39, 237);
            this.checkBoxInCenter.Name = "checkBoxInCenter";
            this.checkBoxInCenter.Size = new System.Drawing.Size(69, 17);
            this.checkBoxInCenter.TabIndex = 7;
            this.checkBoxInCenter.Text = "In Center";
            this.checkBoxInCenter.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Location = new System.Drawing.Point(13, 135);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(136, 304);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Results";
            // 
            // LaserScannerConfiguration
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(633, 451);
            this.Controls.Add(this.checkBoxInCenter);
            this.Controls.Add(this.checkBoxLeftFound);
            this.Controls.Add(this.groupBox6);
            this.Controls.Add(this.checkBoxRightFound);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.checkBoxCenterFound);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "LaserScannerConfiguration";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Configuration LaserScanner";
            this.TopMost = true;
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Drawing.Brush CrossBrush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DottedGrid, System.Drawing.Color.Wheat, System.Drawing.Color.White);
        public System.Drawing.Brush blackBrush = System.Drawing.Brushes.Black;
        public System.Drawing.Font arialFont10 = new System.Drawing.Font("Arial", 10);
        public System.Drawing.Font arialFont8 = new System.Drawing.Font("Arial", 8);
        public System.Drawing.Font arialFont7 = new System.Drawing.Font("Arial", 7);
        public System.Drawing.Font arialFont6 = new System.Drawing.Font("Arial", 6);

        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.CheckBox checkBox5;
        private System.Windows.Forms.TextBox textBoxDOutReached;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.TextBox textBox6;
        private System.Windows.Forms.CheckBox checkBox7;
        private System.Windows.Forms.CheckBox checkBoxCenterFound;
        private System.Windows.Forms.CheckBox checkBoxRightFound;
        private System.Windows.Forms.CheckBox checkBoxLeftFound;
        private System.Windows.Forms.CheckBox checkBoxInCenter;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxDistanceToTarget;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox textBoxDOutSeamFound;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox textBoxDInSensorActive;
        private System.Windows.Forms.Label label2;
    }
}
