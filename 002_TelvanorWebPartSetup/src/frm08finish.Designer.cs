namespace Telvanor.WebPart.Setup
{
    partial class frm08finish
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
            lblInfo = new System.Windows.Forms.Label();
            chkOpenApplication = new System.Windows.Forms.CheckBox();
            SuspendLayout();
            // 
            // lblInfo
            // 
            lblInfo.AutoSize = true;
            lblInfo.Location = new System.Drawing.Point(24, 133);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new System.Drawing.Size(10, 13);
            lblInfo.TabIndex = 6;
            lblInfo.Text = "-";
            // 
            // chkOpenApplication
            // 
            chkOpenApplication.AutoSize = true;
            chkOpenApplication.Location = new System.Drawing.Point(27, 239);
            chkOpenApplication.Name = "chkOpenApplication";
            chkOpenApplication.Size = new System.Drawing.Size(217, 17);
            chkOpenApplication.TabIndex = 7;
            chkOpenApplication.Text = "Launch 'AnalysisPortal' after click 'Finish'";
            chkOpenApplication.UseVisualStyleBackColor = true;
            chkOpenApplication.Visible = false;
            // 
            // frm08finish
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            ClientSize = new System.Drawing.Size(532, 361);
            Controls.Add(lblInfo);
            Controls.Add(chkOpenApplication);
            Name = "frm08finish";
            Controls.SetChildIndex(chkOpenApplication, 0);
            Controls.SetChildIndex(lblInfo, 0);
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.CheckBox chkOpenApplication;

    }
}
