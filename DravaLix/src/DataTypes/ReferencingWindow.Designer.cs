namespace DataTypes
{
    partial class ReferencingWindow
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReferencingWindow));
            this.buttonClose = new System.Windows.Forms.Button();
            this.buttonReset = new System.Windows.Forms.Button();
            this.buttonEnable = new System.Windows.Forms.Button();
            this.labelJ1 = new System.Windows.Forms.Label();
            this.buttonReferencingA1 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.labelJ2 = new System.Windows.Forms.Label();
            this.button4 = new System.Windows.Forms.Button();
            this.labelJ3 = new System.Windows.Forms.Label();
            this.button5 = new System.Windows.Forms.Button();
            this.labelJ4 = new System.Windows.Forms.Label();
            this.button6 = new System.Windows.Forms.Button();
            this.labelJ5 = new System.Windows.Forms.Label();
            this.button7 = new System.Windows.Forms.Button();
            this.labelJ6 = new System.Windows.Forms.Label();
            this.buttonStop = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.buttonE1 = new System.Windows.Forms.Button();
            this.labelE1 = new System.Windows.Forms.Label();
            this.buttonE2 = new System.Windows.Forms.Button();
            this.labelE2 = new System.Windows.Forms.Label();
            this.buttonE3 = new System.Windows.Forms.Button();
            this.labelE3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // buttonClose
            // 
            this.buttonClose.Location = new System.Drawing.Point(483, 422);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 0;
            this.buttonClose.Text = "Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // buttonReset
            // 
            this.buttonReset.Location = new System.Drawing.Point(25, 107);
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.Size = new System.Drawing.Size(75, 23);
            this.buttonReset.TabIndex = 1;
            this.buttonReset.Text = "Reset";
            this.buttonReset.UseVisualStyleBackColor = true;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // buttonEnable
            // 
            this.buttonEnable.Location = new System.Drawing.Point(25, 136);
            this.buttonEnable.Name = "buttonEnable";
            this.buttonEnable.Size = new System.Drawing.Size(75, 23);
            this.buttonEnable.TabIndex = 2;
            this.buttonEnable.Text = "Enable";
            this.buttonEnable.UseVisualStyleBackColor = true;
            this.buttonEnable.Click += new System.EventHandler(this.buttonEnable_Click);
            // 
            // labelJ1
            // 
            this.labelJ1.AutoSize = true;
            this.labelJ1.Location = new System.Drawing.Point(137, 112);
            this.labelJ1.Name = "labelJ1";
            this.labelJ1.Size = new System.Drawing.Size(40, 13);
            this.labelJ1.TabIndex = 3;
            this.labelJ1.Text = "labelJ1";
            // 
            // buttonReferencingA1
            // 
            this.buttonReferencingA1.Location = new System.Drawing.Point(273, 107);
            this.buttonReferencingA1.Name = "buttonReferencingA1";
            this.buttonReferencingA1.Size = new System.Drawing.Size(118, 23);
            this.buttonReferencingA1.TabIndex = 4;
            this.buttonReferencingA1.Text = "Start Referencing J1";
            this.buttonReferencingA1.UseVisualStyleBackColor = true;
            this.buttonReferencingA1.Click += new System.EventHandler(this.buttonReferencingA1_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(273, 136);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(118, 23);
            this.button3.TabIndex = 6;
            this.button3.Text = "Start Referencing J2";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // labelJ2
            // 
            this.labelJ2.AutoSize = true;
            this.labelJ2.Location = new System.Drawing.Point(137, 141);
            this.labelJ2.Name = "labelJ2";
            this.labelJ2.Size = new System.Drawing.Size(35, 13);
            this.labelJ2.TabIndex = 5;
            this.labelJ2.Text = "label2";
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(273, 165);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(118, 23);
            this.button4.TabIndex = 8;
            this.button4.Text = "Start Referencing J3";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // labelJ3
            // 
            this.labelJ3.AutoSize = true;
            this.labelJ3.Location = new System.Drawing.Point(137, 170);
            this.labelJ3.Name = "labelJ3";
            this.labelJ3.Size = new System.Drawing.Size(35, 13);
            this.labelJ3.TabIndex = 7;
            this.labelJ3.Text = "label3";
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(273, 194);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(118, 23);
            this.button5.TabIndex = 10;
            this.button5.Text = "Start Referencing J4";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // labelJ4
            // 
            this.labelJ4.AutoSize = true;
            this.labelJ4.Location = new System.Drawing.Point(137, 199);
            this.labelJ4.Name = "labelJ4";
            this.labelJ4.Size = new System.Drawing.Size(35, 13);
            this.labelJ4.TabIndex = 9;
            this.labelJ4.Text = "label4";
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(273, 223);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(118, 23);
            this.button6.TabIndex = 12;
            this.button6.Text = "Start Referencing J5";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // labelJ5
            // 
            this.labelJ5.AutoSize = true;
            this.labelJ5.Location = new System.Drawing.Point(137, 228);
            this.labelJ5.Name = "labelJ5";
            this.labelJ5.Size = new System.Drawing.Size(35, 13);
            this.labelJ5.TabIndex = 11;
            this.labelJ5.Text = "label5";
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(273, 252);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(118, 23);
            this.button7.TabIndex = 14;
            this.button7.Text = "Start Referencing J6";
            this.button7.UseVisualStyleBackColor = true;
            this.button7.Click += new System.EventHandler(this.button7_Click);
            // 
            // labelJ6
            // 
            this.labelJ6.AutoSize = true;
            this.labelJ6.Location = new System.Drawing.Point(137, 257);
            this.labelJ6.Name = "labelJ6";
            this.labelJ6.Size = new System.Drawing.Size(35, 13);
            this.labelJ6.TabIndex = 13;
            this.labelJ6.Text = "label6";
            // 
            // buttonStop
            // 
            this.buttonStop.Location = new System.Drawing.Point(437, 99);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(104, 88);
            this.buttonStop.TabIndex = 1;
            this.buttonStop.Text = "Stop!";
            this.buttonStop.UseVisualStyleBackColor = true;
            this.buttonStop.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(209, 13);
            this.label1.TabIndex = 15;
            this.label1.Text = "Use this window to reference the robot arm";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 30);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(351, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "In the standard configuration the joints perform a oszillation search motion";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 51);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(351, 13);
            this.label3.TabIndex = 17;
            this.label3.Text = "Jog the joints to approx. zero position before starting the reference motion";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 72);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(196, 13);
            this.label4.TabIndex = 18;
            this.label4.Text = "Pay attention and stop when necessary!";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(273, 408);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(118, 23);
            this.button1.TabIndex = 19;
            this.button1.Text = "Reference All Joints";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // buttonE1
            // 
            this.buttonE1.Location = new System.Drawing.Point(273, 297);
            this.buttonE1.Name = "buttonE1";
            this.buttonE1.Size = new System.Drawing.Size(118, 23);
            this.buttonE1.TabIndex = 21;
            this.buttonE1.Text = "Start Referencing E1";
            this.buttonE1.UseVisualStyleBackColor = true;
            this.buttonE1.Click += new System.EventHandler(this.buttonE1_Click);
            // 
            // labelE1
            // 
            this.labelE1.AutoSize = true;
            this.labelE1.Location = new System.Drawing.Point(137, 302);
            this.labelE1.Name = "labelE1";
            this.labelE1.Size = new System.Drawing.Size(35, 13);
            this.labelE1.TabIndex = 20;
            this.labelE1.Text = "label6";
            // 
            // buttonE2
            // 
            this.buttonE2.Location = new System.Drawing.Point(273, 326);
            this.buttonE2.Name = "buttonE2";
            this.buttonE2.Size = new System.Drawing.Size(118, 23);
            this.buttonE2.TabIndex = 23;
            this.buttonE2.Text = "Start Referencing E2";
            this.buttonE2.UseVisualStyleBackColor = true;
            this.buttonE2.Click += new System.EventHandler(this.buttonE2_Click);
            // 
            // labelE2
            // 
            this.labelE2.AutoSize = true;
            this.labelE2.Location = new System.Drawing.Point(137, 331);
            this.labelE2.Name = "labelE2";
            this.labelE2.Size = new System.Drawing.Size(35, 13);
            this.labelE2.TabIndex = 22;
            this.labelE2.Text = "label6";
            // 
            // buttonE3
            // 
            this.buttonE3.Location = new System.Drawing.Point(273, 355);
            this.buttonE3.Name = "buttonE3";
            this.buttonE3.Size = new System.Drawing.Size(118, 23);
            this.buttonE3.TabIndex = 25;
            this.buttonE3.Text = "Start Referencing E3";
            this.buttonE3.UseVisualStyleBackColor = true;
            this.buttonE3.Click += new System.EventHandler(this.buttonE3_Click);
            // 
            // labelE3
            // 
            this.labelE3.AutoSize = true;
            this.labelE3.Location = new System.Drawing.Point(137, 360);
            this.labelE3.Name = "labelE3";
            this.labelE3.Size = new System.Drawing.Size(35, 13);
            this.labelE3.TabIndex = 24;
            this.labelE3.Text = "label6";
            // 
            // ReferencingWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(570, 457);
            this.Controls.Add(this.buttonE3);
            this.Controls.Add(this.labelE3);
            this.Controls.Add(this.buttonE2);
            this.Controls.Add(this.labelE2);
            this.Controls.Add(this.buttonE1);
            this.Controls.Add(this.labelE1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button7);
            this.Controls.Add(this.labelJ6);
            this.Controls.Add(this.button6);
            this.Controls.Add(this.labelJ5);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.labelJ4);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.labelJ3);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.labelJ2);
            this.Controls.Add(this.buttonReferencingA1);
            this.Controls.Add(this.labelJ1);
            this.Controls.Add(this.buttonEnable);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.buttonReset);
            this.Controls.Add(this.buttonClose);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ReferencingWindow";
            this.Text = "ReferencingWindow";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Button buttonReset;
        private System.Windows.Forms.Button buttonEnable;
        private System.Windows.Forms.Label labelJ1;
        private System.Windows.Forms.Button buttonReferencingA1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Label labelJ2;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Label labelJ3;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Label labelJ4;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Label labelJ5;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Label labelJ6;
        private System.Windows.Forms.Button buttonStop;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button buttonE1;
        private System.Windows.Forms.Label labelE1;
        private System.Windows.Forms.Button buttonE2;
        private System.Windows.Forms.Label labelE2;
        private System.Windows.Forms.Button buttonE3;
        private System.Windows.Forms.Label labelE3;
    }
}
