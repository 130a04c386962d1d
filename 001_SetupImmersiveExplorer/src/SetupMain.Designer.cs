namespace SetupImmersiveExplorer
{
    partial class SetupMain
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SetupMain));
            this.btnInstall = new System.Windows.Forms.Button();
            this.lbTitle = new System.Windows.Forms.Label();
            this.linkExtract = new System.Windows.Forms.LinkLabel();
            this.lbMain = new System.Windows.Forms.Label();
            this.linkLicense = new System.Windows.Forms.LinkLabel();
            this.lbStatus = new System.Windows.Forms.Label();
            this.linkUninstall = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // btnInstall
            // 
            this.btnInstall.Location = new System.Drawing.Point(471, 361);
            this.btnInstall.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(144, 50);
            this.btnInstall.TabIndex = 0;
            this.btnInstall.Text = "Install";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // lbTitle
            // 
            this.lbTitle.AutoSize = true;
            this.lbTitle.Font = new System.Drawing.Font("Segoe UI", 21.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbTitle.ForeColor = System.Drawing.Color.FromArgb(56, 128, 180);
            this.lbTitle.Location = new System.Drawing.Point(10, 11);
            this.lbTitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbTitle.Name = "lbTitle";
            this.lbTitle.Size = new System.Drawing.Size(334, 50);
            this.lbTitle.TabIndex = 1;
            this.lbTitle.Text = "Immersive Explorer";
            // 
            // linkExtract
            // 
            this.linkExtract.AutoSize = true;
            this.linkExtract.Location = new System.Drawing.Point(15, 379);
            this.linkExtract.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.linkExtract.Name = "linkExtract";
            this.linkExtract.Size = new System.Drawing.Size(153, 19);
            this.linkExtract.TabIndex = 2;
            this.linkExtract.TabStop = true;
            this.linkExtract.Text = "Extract portable version";
            this.linkExtract.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkExtract_LinkClicked);
            // 
            // lbMain
            // 
            this.lbMain.AutoSize = true;
            this.lbMain.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbMain.Location = new System.Drawing.Point(14, 85);
            this.lbMain.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbMain.Name = "lbMain";
            this.lbMain.Size = new System.Drawing.Size(24, 25);
            this.lbMain.TabIndex = 3;
            this.lbMain.Text = "...";
            // 
            // linkLicense
            // 
            this.linkLicense.AutoSize = true;
            this.linkLicense.Location = new System.Drawing.Point(15, 238);
            this.linkLicense.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.linkLicense.Name = "linkLicense";
            this.linkLicense.Size = new System.Drawing.Size(283, 19);
            this.linkLicense.TabIndex = 4;
            this.linkLicense.TabStop = true;
            this.linkLicense.Text = "https://www.product-site.example/license/";
            this.linkLicense.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLicense_LinkClicked);
            // 
            // lbStatus
            // 
            this.lbStatus.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbStatus.Location = new System.Drawing.Point(15, 290);
            this.lbStatus.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(600, 25);
            this.lbStatus.TabIndex = 5;
            // 
            // linkUninstall
            // 
            this.linkUninstall.AutoSize = true;
            this.linkUninstall.Location = new System.Drawing.Point(15, 345);
            this.linkUninstall.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.linkUninstall.Name = "linkUninstall";
            this.linkUninstall.Size = new System.Drawing.Size(62, 19);
            this.linkUninstall.TabIndex = 6;
            this.linkUninstall.TabStop = true;
            this.linkUninstall.Text = "Uninstall";
            this.linkUninstall.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkUninstall_LinkClicked);
            // 
            // SetupMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(630, 426);
            this.Controls.Add(this.linkUninstall);
            this.Controls.Add(this.lbStatus);
            this.Controls.Add(this.linkLicense);
            this.Controls.Add(this.lbMain);
            this.Controls.Add(this.linkExtract);
            this.Controls.Add(this.lbTitle);
            this.Controls.Add(this.btnInstall);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.Name = "SetupMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Immersive Explorer setup";
            this.Load += new System.EventHandler(this.SetupMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button btnInstall;
        private System.Windows.Forms.Label lbTitle;
        private System.Windows.Forms.LinkLabel linkExtract;
        private System.Windows.Forms.Label lbMain;
        private System.Windows.Forms.LinkLabel linkLicense;
        private System.Windows.Forms.Label lbStatus;
        private System.Windows.Forms.LinkLabel linkUninstall;
    }
}
