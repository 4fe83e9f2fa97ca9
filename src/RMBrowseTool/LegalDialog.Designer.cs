namespace RMBrowseTool
{
    partial class LegalDialog
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox m_textBoxLegal;
        private System.Windows.Forms.Button m_buttonOK;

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
            this.m_textBoxLegal = new System.Windows.Forms.TextBox();
            this.m_buttonOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // m_textBoxLegal
            // 
            this.m_textBoxLegal.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_textBoxLegal.Location = new System.Drawing.Point(12, 12);
            this.m_textBoxLegal.Multiline = true;
            this.m_textBoxLegal.Name = "m_textBoxLegal";
            this.m_textBoxLegal.ReadOnly = true;
            this.m_textBoxLegal.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.m_textBoxLegal.Size = new System.Drawing.Size(466, 300);
            this.m_textBoxLegal.TabIndex = 1;
            // 
            // m_buttonOK
            // 
            this.m_buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_buttonOK.Location = new System.Drawing.Point(403, 318);
            this.m_buttonOK.Name = "m_buttonOK";
            this.m_buttonOK.Size = new System.Drawing.Size(75, 23);
            this.m_buttonOK.TabIndex = 0;
            this.m_buttonOK.Text = "OK";
            this.m_buttonOK.UseVisualStyleBackColor = true;
            // 
            // LegalDialog
            // 
            this.AcceptButton = this.m_buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_buttonOK;
            this.ClientSize = new System.Drawing.Size(490, 353);
            this.Controls.Add(this.m_buttonOK);
            this.Controls.Add(this.m_textBoxLegal);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LegalDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Legal";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
