namespace RMBrowseTool
{
    partial class TcpDeviceSearchDialog
    {
        private System.ComponentModel.IContainer components = null;
        private StackControl m_stackControl;
        private System.Windows.Forms.TabPage m_tabPageRange;
        private System.Windows.Forms.TabPage m_tabPageDetail;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox m_textBoxStart;
        private System.Windows.Forms.TextBox m_textBoxEnd;
        private System.Windows.Forms.ListBox m_listBoxAddress;
        private System.Windows.Forms.Button m_buttonSearch;
        private System.Windows.Forms.Button m_buttonCancel;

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
            this.m_stackControl = new StackControl();
            this.m_tabPageRange = new System.Windows.Forms.TabPage();
            this.m_tabPageDetail = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.m_textBoxStart = new System.Windows.Forms.TextBox();
            this.m_textBoxEnd = new System.Windows.Forms.TextBox();
            this.m_listBoxAddress = new System.Windows.Forms.ListBox();
            this.m_buttonSearch = new System.Windows.Forms.Button();
            this.m_buttonCancel = new System.Windows.Forms.Button();
            this.m_stackControl.SuspendLayout();
            this.m_tabPageRange.SuspendLayout();
            this.m_tabPageDetail.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_stackControl
            // 
            this.m_stackControl.Controls.Add(this.m_tabPageRange);
            this.m_stackControl.Controls.Add(this.m_tabPageDetail);
            this.m_stackControl.Location = new System.Drawing.Point(12, 12);
            this.m_stackControl.Name = "m_stackControl";
            this.m_stackControl.SelectedIndex = 0;
            this.m_stackControl.Size = new System.Drawing.Size(336, 150);
            this.m_stackControl.TabIndex = 0;
            // 
            // m_tabPageRange
            // 
            this.m_tabPageRange.Controls.Add(this.label1);
            this.m_tabPageRange.Controls.Add(this.m_textBoxStart);
            this.m_tabPageRange.Controls.Add(this.label2);
            this.m_tabPageRange.Controls.Add(this.m_textBoxEnd);
            this.m_tabPageRange.Name = "m_tabPageRange";
            this.m_tabPageRange.Text = "Range";
            this.m_tabPageRange.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 20);
            this.label1.Name = "label1";
            this.label1.Text = "Start IP Address:";
            // 
            // m_textBoxStart
            // 
            this.m_textBoxStart.Location = new System.Drawing.Point(130, 17);
            this.m_textBoxStart.Name = "m_textBoxStart";
            this.m_textBoxStart.Size = new System.Drawing.Size(180, 19);
            this.m_textBoxStart.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 55);
            this.label2.Name = "label2";
            this.label2.Text = "End IP Address:";
            // 
            // m_textBoxEnd
            // 
            this.m_textBoxEnd.Location = new System.Drawing.Point(130, 52);
            this.m_textBoxEnd.Name = "m_textBoxEnd";
            this.m_textBoxEnd.Size = new System.Drawing.Size(180, 19);
            this.m_textBoxEnd.TabIndex = 2;
            // 
            // m_tabPageDetail
            // 
            this.m_tabPageDetail.Controls.Add(this.label3);
            this.m_tabPageDetail.Controls.Add(this.m_listBoxAddress);
            this.m_tabPageDetail.Name = "m_tabPageDetail";
            this.m_tabPageDetail.Text = "Device file";
            this.m_tabPageDetail.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 3);
            this.label3.Name = "label3";
            this.label3.Text = "IP addresses of the device file:";
            // 
            // m_listBoxAddress
            // 
            this.m_listBoxAddress.Location = new System.Drawing.Point(6, 20);
            this.m_listBoxAddress.Name = "m_listBoxAddress";
            this.m_listBoxAddress.Size = new System.Drawing.Size(304, 100);
            this.m_listBoxAddress.TabIndex = 3;
            // 
            // m_buttonSearch
            // 
            this.m_buttonSearch.Location = new System.Drawing.Point(192, 168);
            this.m_buttonSearch.Name = "m_buttonSearch";
            this.m_buttonSearch.Size = new System.Drawing.Size(75, 23);
            this.m_buttonSearch.TabIndex = 4;
            this.m_buttonSearch.Text = "Search";
            this.m_buttonSearch.UseVisualStyleBackColor = true;
            this.m_buttonSearch.Click += new System.EventHandler(this.ButtonSearch_Click);
            // 
            // m_buttonCancel
            // 
            this.m_buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_buttonCancel.Location = new System.Drawing.Point(273, 168);
            this.m_buttonCancel.Name = "m_buttonCancel";
            this.m_buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.m_buttonCancel.TabIndex = 5;
            this.m_buttonCancel.Text = "Cancel";
            this.m_buttonCancel.UseVisualStyleBackColor = true;
            // 
            // TcpDeviceSearchDialog
            // 
            this.AcceptButton = this.m_buttonSearch;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_buttonCancel;
            this.ClientSize = new System.Drawing.Size(360, 203);
            this.Controls.Add(this.m_stackControl);
            this.Controls.Add(this.m_buttonSearch);
            this.Controls.Add(this.m_buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TcpDeviceSearchDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Search by IP address";
            this.m_stackControl.ResumeLayout(false);
            this.m_tabPageRange.ResumeLayout(false);
            this.m_tabPageRange.PerformLayout();
            this.m_tabPageDetail.ResumeLayout(false);
            this.m_tabPageDetail.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
