namespace Scene
{
    partial class WorkpieceAlign
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WorkpieceAlign));
            this.buttonStoreVirt2 = new System.Windows.Forms.Button();
            this.buttonStoreReal2 = new System.Windows.Forms.Button();
            this.labelV2 = new System.Windows.Forms.Label();
            this.labelR2 = new System.Windows.Forms.Label();
            this.labelDV2 = new System.Windows.Forms.Label();
            this.labelDR2 = new System.Windows.Forms.Label();
            this.labelDR1 = new System.Windows.Forms.Label();
            this.labelDV1 = new System.Windows.Forms.Label();
            this.labelR1 = new System.Windows.Forms.Label();
            this.labelV1 = new System.Windows.Forms.Label();
            this.buttonStoreReal1 = new System.Windows.Forms.Button();
            this.buttonStoreVirt1 = new System.Windows.Forms.Button();
            this.labelDR3 = new System.Windows.Forms.Label();
            this.labelDV3 = new System.Windows.Forms.Label();
            this.labelR3 = new System.Windows.Forms.Label();
            this.labelV3 = new System.Windows.Forms.Label();
            this.buttonStoreReal3 = new System.Windows.Forms.Button();
            this.buttonStoreVirt3 = new System.Windows.Forms.Button();
            this.labelStatus = new System.Windows.Forms.Label();
            this.buttonApply = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonStoreVirt2
            // 
            this.buttonStoreVirt2.Location = new System.Drawing.Point(12, 89);
            this.buttonStoreVirt2.Name = "buttonStoreVirt2";
            this.buttonStoreVirt2.Size = new System.Drawing.Size(104, 23);
            this.buttonStoreVirt2.TabIndex = 2;
            this.buttonStoreVirt2.Text = "Store Virtual P2";
            this.buttonStoreVirt2.UseVisualStyleBackColor = true;
            this.buttonStoreVirt2.Click += new System.EventHandler(this.buttonStoreVirt2_Click);
            // 
            // buttonStoreReal2
            // 
            this.buttonStoreReal2.Location = new System.Drawing.Point(176, 89);
            this.buttonStoreReal2.Name = "buttonStoreReal2";
            this.buttonStoreReal2.Size = new System.Drawing.Size(104, 23);
            this.buttonStoreReal2.TabIndex = 5;
            this.buttonStoreReal2.Text = "Store Real P2";
            this.buttonStoreReal2.UseVisualStyleBackColor = true;
            this.buttonStoreReal2.Click += new System.EventHandler(this.buttonStoreReal2_Click);
            // 
            // labelV2
            // 
            this.labelV2.AutoSize = true;
            this.labelV2.Location = new System.Drawing.Point(9, 115);
            this.labelV2.Name = "labelV2";
            this.labelV2.Size = new System.Drawing.Size(124, 13);
            this.labelV2.TabIndex = 6;
            this.labelV2.Text = "1500.0 - 1300.1 - 2100.7";
            // 
            // labelR2
            // 
            this.labelR2.AutoSize = true;
            this.labelR2.Location = new System.Drawing.Point(173, 115);
            this.labelR2.Name = "labelR2";
            this.labelR2.Size = new System.Drawing.Size(124, 13);
            this.labelR2.TabIndex = 7;
            this.labelR2.Text = "1500.0 - 1300.1 - 2100.7";
            // 
            // labelDV2
            // 
            this.labelDV2.AutoSize = true;
            this.labelDV2.Location = new System.Drawing.Point(9, 132);
            this.labelDV2.Name = "labelDV2";
            this.labelDV2.Size = new System.Drawing.Size(90, 13);
            this.labelDV2.TabIndex = 8;
            this.labelDV2.Text = "Dist P3-P1: 230.4";
            // 
            // labelDR2
            // 
            this.labelDR2.AutoSize = true;
            this.labelDR2.Location = new System.Drawing.Point(173, 132);
            this.labelDR2.Name = "labelDR2";
            this.labelDR2.Size = new System.Drawing.Size(90, 13);
            this.labelDR2.TabIndex = 9;
            this.labelDR2.Text = "Dist P3-P1: 230.4";
            // 
            // labelDR1
            // 
            this.labelDR1.AutoSize = true;
            this.labelDR1.Location = new System.Drawing.Point(173, 55);
            this.labelDR1.Name = "labelDR1";
            this.labelDR1.Size = new System.Drawing.Size(90, 13);
            this.labelDR1.TabIndex = 15;
            this.labelDR1.Text = "Dist P3-P1: 230.4";
            // 
            // labelDV1
            // 
            this.labelDV1.AutoSize = true;
            this.labelDV1.Location = new System.Drawing.Point(9, 55);
            this.labelDV1.Name = "labelDV1";
            this.labelDV1.Size = new System.Drawing.Size(90, 13);
            this.labelDV1.TabIndex = 14;
            this.labelDV1.Text = "Dist P3-P1: 230.4";
            // 
            // labelR1
            // 
            this.labelR1.AutoSize = true;
            this.labelR1.Location = new System.Drawing.Point(173, 38);
            this.labelR1.Name = "labelR1";
            this.labelR1.Size = new System.Drawing.Size(124, 13);
            this.labelR1.TabIndex = 13;
            this.labelR1.Text = "1500.0 - 1300.1 - 2100.7";
            // 
            // labelV1
            // 
            this.labelV1.AutoSize = true;
            this.labelV1.Location = new System.Drawing.Point(9, 38);
            this.labelV1.Name = "labelV1";
            this.labelV1.Size = new System.Drawing.Size(124, 13);
            this.labelV1.TabIndex = 12;
            this.labelV1.Text = "1500.0 - 1300.1 - 2100.7";
            // 
            // buttonStoreReal1
            // 
            this.buttonStoreReal1.Location = new System.Drawing.Point(176, 12);
            this.buttonStoreReal1.Name = "buttonStoreReal1";
            this.buttonStoreReal1.Size = new System.Drawing.Size(104, 23);
            this.buttonStoreReal1.TabIndex = 11;
            this.buttonStoreReal1.Text = "Store Real P1";
            this.buttonStoreReal1.UseVisualStyleBackColor = true;
            this.buttonStoreReal1.Click += new System.EventHandler(this.buttonStoreReal1_Click);
            // 
            // buttonStoreVirt1
            // 
            this.buttonStoreVirt1.Location = new System.Drawing.Point(12, 12);
            this.buttonStoreVirt1.Name = "buttonStoreVirt1";
            this.buttonStoreVirt1.Size = new System.Drawing.Size(104, 23);
            this.buttonStoreVirt1.TabIndex = 10;
            this.buttonStoreVirt1.Text = "Store Virtual P1";
            this.buttonStoreVirt1.UseVisualStyleBackColor = true;
            this.buttonStoreVirt1.Click += new System.EventHandler(this.buttonStoreVirt1_Click);
            // 
            // labelDR3
            // 
            this.labelDR3.AutoSize = true;
            this.labelDR3.Location = new System.Drawing.Point(173, 211);
            this.labelDR3.Name = "labelDR3";
            this.labelDR3.Size = new System.Drawing.Size(90, 13);
            this.labelDR3.TabIndex = 21;
            this.labelDR3.Text = "Dist P3-P1: 230.4";
            // 
            // labelDV3
            // 
            this.labelDV3.AutoSize = true;
            this.labelDV3.Location = new System.Drawing.Point(9, 211);
            this.labelDV3.Name = "labelDV3";
            this.labelDV3.Size = new System.Drawing.Size(90, 13);
            this.labelDV3.TabIndex = 20;
            this.labelDV3.Text = "Dist P3-P1: 230.4";
            // 
            // labelR3
            // 
            this.labelR3.AutoSize = true;
            this.labelR3.Location = new System.Drawing.Point(173, 194);
            this.labelR3.Name = "labelR3";
            this.labelR3.Size = new System.Drawing.Size(124, 13);
            this.labelR3.TabIndex = 19;
            this.labelR3.Text = "1500.0 - 1300.1 - 2100.7";
            // 
            // labelV3
            // 
            this.labelV3.AutoSize = true;
            this.labelV3.Location = new System.Drawing.Point(9, 194);
            this.labelV3.Name = "labelV3";
            this.labelV3.Size = new System.Drawing.Size(124, 13);
            this.labelV3.TabIndex = 18;
            this.labelV3.Text = "1500.0 - 1300.1 - 2100.7";
            // 
            // buttonStoreReal3
            // 
            this.buttonStoreReal3.Location = new System.Drawing.Point(176, 168);
            this.buttonStoreReal3.Name = "buttonStoreReal3";
            this.buttonStoreReal3.Size = new System.Drawing.Size(104, 23);
            this.buttonStoreReal3.TabIndex = 17;
            this.buttonStoreReal3.Text = "Store Real P3";
            this.buttonStoreReal3.UseVisualStyleBackColor = true;
            this.buttonStoreReal3.Click += new System.EventHandler(this.buttonStoreReal3_Click);
            // 
            // buttonStoreVirt3
            // 
            this.buttonStoreVirt3.Location = new System.Drawing.Point(12, 168);
            this.buttonStoreVirt3.Name = "buttonStoreVirt3";
            this.buttonStoreVirt3.Size = new System.Drawing.Size(104, 23);
            this.buttonStoreVirt3.TabIndex = 16;
            this.buttonStoreVirt3.Text = "Store Virtual P3";
            this.buttonStoreVirt3.UseVisualStyleBackColor = true;
            this.buttonStoreVirt3.Click += new System.EventHandler(this.buttonStoreVirt3_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(344, 185);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(131, 13);
            this.labelStatus.TabIndex = 22;
            this.labelStatus.Text = "Status: Not enough Points";
            // 
            // buttonApply
            // 
            this.buttonApply.Location = new System.Drawing.Point(373, 211);
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Size = new System.Drawing.Size(75, 23);
            this.buttonApply.TabIndex = 23;
            this.buttonApply.Text = "Apply";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // WorkpieceAlign
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 262);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.labelDR3);
            this.Controls.Add(this.labelDV3);
            this.Controls.Add(this.labelR3);
            this.Controls.Add(this.labelV3);
            this.Controls.Add(this.buttonStoreReal3);
            this.Controls.Add(this.buttonStoreVirt3);
            this.Controls.Add(this.labelDR1);
            this.Controls.Add(this.labelDV1);
            this.Controls.Add(this.labelR1);
            this.Controls.Add(this.labelV1);
            this.Controls.Add(this.buttonStoreReal1);
            this.Controls.Add(this.buttonStoreVirt1);
            this.Controls.Add(this.labelDR2);
            this.Controls.Add(this.labelDV2);
            this.Controls.Add(this.labelR2);
            this.Controls.Add(this.labelV2);
            this.Controls.Add(this.buttonStoreReal2);
            this.Controls.Add(this.buttonStoreVirt2);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "WorkpieceAlign";
            this.Text = "Align Workpiece";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        private System.Windows.Forms.Button buttonStoreVirt2;
        private System.Windows.Forms.Button buttonStoreReal2;
        private System.Windows.Forms.Label labelV2;
        private System.Windows.Forms.Label labelR2;
        private System.Windows.Forms.Label labelDV2;
        private System.Windows.Forms.Label labelDR2;
        private System.Windows.Forms.Label labelDR1;
        private System.Windows.Forms.Label labelDV1;
        private System.Windows.Forms.Label labelR1;
        private System.Windows.Forms.Label labelV1;
        private System.Windows.Forms.Button buttonStoreReal1;
        private System.Windows.Forms.Button buttonStoreVirt1;
        private System.Windows.Forms.Label labelDR3;
        private System.Windows.Forms.Label labelDV3;
        private System.Windows.Forms.Label labelR3;
        private System.Windows.Forms.Label labelV3;
        private System.Windows.Forms.Button buttonStoreReal3;
        private System.Windows.Forms.Button buttonStoreVirt3;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.Button buttonApply;
    }
}
