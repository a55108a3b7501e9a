namespace GarteNix
{
    partial class BratalixNotify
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
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BratalixNotify));
            labelBratalix = new System.Windows.Forms.Label();
            labelTitle = new System.Windows.Forms.Label();
            labelDescription = new System.Windows.Forms.Label();
            labelClose = new System.Windows.Forms.Label();
            panel1 = new System.Windows.Forms.Panel();
            labelSlash = new System.Windows.Forms.Label();
            labelShow = new System.Windows.Forms.Label();
            TimerNotification = new System.Windows.Forms.Timer(components);
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // labelBratalix
            // 
            labelBratalix.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            labelBratalix.ForeColor = System.Drawing.Color.FromArgb(245, 250, 245);
            labelBratalix.Location = new System.Drawing.Point(33, 15);
            labelBratalix.Name = "labelBratalix";
            labelBratalix.Size = new System.Drawing.Size(89, 32);
            labelBratalix.TabIndex = 0;
            labelBratalix.Text = "Bratalix";
            labelBratalix.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelTitle
            // 
            labelTitle.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            labelTitle.ForeColor = System.Drawing.Color.FromArgb(170, 220, 230);
            labelTitle.Location = new System.Drawing.Point(8, 17);
            labelTitle.Name = "labelTitle";
            labelTitle.Size = new System.Drawing.Size(464, 32);
            labelTitle.TabIndex = 1;
            labelTitle.Text = "No threats found";
            labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelDescription
            // 
            labelDescription.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            labelDescription.ForeColor = System.Drawing.Color.FromArgb(245, 250, 245);
            labelDescription.Location = new System.Drawing.Point(21, 12);
            labelDescription.Name = "labelDescription";
            labelDescription.Size = new System.Drawing.Size(422, 74);
            labelDescription.TabIndex = 2;
            labelDescription.Text = "A total of 120 files finished scanning in 60 minutes. All files were deemed safe.";
            labelDescription.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // labelClose
            // 
            labelClose.AutoSize = true;
            labelClose.Font = new System.Drawing.Font("Segoe UI", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            labelClose.ForeColor = System.Drawing.Color.FromArgb(230, 57, 70);
            labelClose.Location = new System.Drawing.Point(239, 86);
            labelClose.Name = "labelClose";
            labelClose.Size = new System.Drawing.Size(58, 25);
            labelClose.TabIndex = 3;
            labelClose.Text = "Close";
            labelClose.Click += new System.EventHandler(labelClose_Click);
            // 
            // panel1
            // 
            panel1.Controls.Add(labelSlash);
            panel1.Controls.Add(labelShow);
            panel1.Controls.Add(labelDescription);
            panel1.Controls.Add(labelClose);
            panel1.Location = new System.Drawing.Point(8, 64);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(464, 119);
            panel1.TabIndex = 5;
            panel1.Paint += new System.Windows.Forms.PaintEventHandler(panel1_Paint);
            // 
            // labelSlash
            // 
            labelSlash.AutoSize = true;
            labelSlash.Font = new System.Drawing.Font("Segoe UI", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            labelSlash.ForeColor = System.Drawing.Color.FromArgb(245, 250, 245);
            labelSlash.Location = new System.Drawing.Point(222, 86);
            labelSlash.Name = "labelSlash";
            labelSlash.Size = new System.Drawing.Size(19, 25);
            labelSlash.TabIndex = 6;
            labelSlash.Text = "/";
            // 
            // labelShow
            // 
            labelShow.AutoSize = true;
            labelShow.Font = new System.Drawing.Font("Segoe UI", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            labelShow.ForeColor = System.Drawing.Color.FromArgb(170, 220, 230);
            labelShow.Location = new System.Drawing.Point(165, 86);
            labelShow.Name = "labelShow";
            labelShow.Size = new System.Drawing.Size(58, 25);
            labelShow.TabIndex = 4;
            labelShow.Text = "Show";
            labelShow.Click += new System.EventHandler(labelShow_Click);
            // 
            // TimerNotification
            // 
            TimerNotification.Enabled = true;
            TimerNotification.Interval = 10000;
            TimerNotification.Tick += new System.EventHandler(TimerNotification_Tick);
            // 
            // BratalixNotify
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(29, 52, 97);
            ClientSize = new System.Drawing.Size(467, 185);
            Controls.Add(panel1);
            Controls.Add(labelBratalix);
            Controls.Add(labelTitle);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "BratalixNotify";
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Text = "Scan Report";
            TopMost = true;
            Load += new System.EventHandler(BratalixNotify_Load);
            Shown += new System.EventHandler(BratalixNotify_Shown);
            Paint += new System.Windows.Forms.PaintEventHandler(BratalixNotify_Paint);
            MouseMove += new System.Windows.Forms.MouseEventHandler(BratalixNotify_MouseMove);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }

        private System.Windows.Forms.Label labelBratalix;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Label labelClose;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label labelShow;
        private System.Windows.Forms.Label labelSlash;
        private System.Windows.Forms.Timer TimerNotification;
    }
}
