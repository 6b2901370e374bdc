namespace Telvanor.WebPart.Setup
{
    partial class frm07Install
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
            this.ddlSiteCollections = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnDeploy = new System.Windows.Forms.Button();
            this.btnRetract = new System.Windows.Forms.Button();
            this.lblMsgs = new System.Windows.Forms.TextBox();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // ddlSiteCollections
            // 
            this.ddlSiteCollections.FormattingEnabled = true;
            this.ddlSiteCollections.Location = new System.Drawing.Point(111, 95);
            this.ddlSiteCollections.Name = "ddlSiteCollections";
            this.ddlSiteCollections.Size = new System.Drawing.Size(295, 21);
            this.ddlSiteCollections.TabIndex = 10;
            this.ddlSiteCollections.SelectedIndexChanged += new System.EventHandler(this.ddlSiteCollections_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 98);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(82, 13);
            this.label1.TabIndex = 11;
            this.label1.Text = "Web applications: ";
            // 
            // btnDeploy
            // 
            this.btnDeploy.Location = new System.Drawing.Point(111, 122);
            this.btnDeploy.Name = "btnDeploy";
            this.btnDeploy.Size = new System.Drawing.Size(75, 23);
            this.btnDeploy.TabIndex = 12;
            this.btnDeploy.Text = "Deploy";
            this.btnDeploy.UseVisualStyleBackColor = true;
            // 
            // btnRetract
            // 
            this.btnRetract.Location = new System.Drawing.Point(192, 122);
            this.btnRetract.Name = "btnRetract";
            this.btnRetract.Size = new System.Drawing.Size(75, 23);
            this.btnRetract.TabIndex = 13;
            this.btnRetract.Text = "Retract";
            this.btnRetract.UseVisualStyleBackColor = true;
            // 
            // lblMsgs
            // 
            this.lblMsgs.BackColor = System.Drawing.SystemColors.ScrollBar;
            this.lblMsgs.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lblMsgs.Location = new System.Drawing.Point(111, 167);
            this.lblMsgs.Multiline = true;
            this.lblMsgs.Name = "lblMsgs";
            this.lblMsgs.Size = new System.Drawing.Size(309, 133);
            this.lblMsgs.TabIndex = 14;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // frm07Install
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(532, 361);
            this.Controls.Add(this.lblMsgs);
            this.Controls.Add(this.btnRetract);
            this.Controls.Add(this.ddlSiteCollections);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnDeploy);
            this.Name = "frm07Install";
            this.Text = "Telvanor OLAPCharts for SharePoint 2010 Setup";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frm07Install_FormClosing);
            this.Controls.SetChildIndex(this.btnDeploy, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.ddlSiteCollections, 0);
            this.Controls.SetChildIndex(this.btnRetract, 0);
            this.Controls.SetChildIndex(this.lblMsgs, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.ComboBox ddlSiteCollections;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnDeploy;
        private System.Windows.Forms.Button btnRetract;
        private System.Windows.Forms.TextBox lblMsgs;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
    }
}
