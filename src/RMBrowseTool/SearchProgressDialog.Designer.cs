namespace RMBrowseTool
{
    partial class SearchProgressDialog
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
            this.m_labelMessage = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.m_labelAddress = new System.Windows.Forms.Label();
            this.m_progressBar = new System.Windows.Forms.ProgressBar();
            this.m_buttonCancel = new System.Windows.Forms.Button();
            this.m_buttonClose = new System.Windows.Forms.Button();
            this.m_listViewDevice = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // m_labelMessage
            // 
            this.m_labelMessage.AutoSize = true;
            this.m_labelMessage.Location = new System.Drawing.Point(12, 9);
            this.m_labelMessage.Name = "m_labelMessage";
            this.m_labelMessage.Size = new System.Drawing.Size(122, 12);
            this.m_labelMessage.TabIndex = 0;
            this.m_labelMessage.Text = "Searching for devices...";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 37);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(63, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "IP Address:";
            // 
            // m_labelAddress
            // 
            this.m_labelAddress.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.m_labelAddress.Location = new System.Drawing.Point(81, 32);
            this.m_labelAddress.Name = "m_labelAddress";
            this.m_labelAddress.Size = new System.Drawing.Size(120, 23);
            this.m_labelAddress.TabIndex = 2;
            this.m_labelAddress.Text = "255.255.255.255";
            this.m_labelAddress.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // m_progressBar
            // 
            this.m_progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_progressBar.Location = new System.Drawing.Point(224, 32);
            this.m_progressBar.Name = "m_progressBar";
            this.m_progressBar.Size = new System.Drawing.Size(368, 23);
            this.m_progressBar.TabIndex = 3;
            // 
            // m_buttonCancel
            // 
            this.m_buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonCancel.Location = new System.Drawing.Point(611, 32);
            this.m_buttonCancel.Name = "m_buttonCancel";
            this.m_buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.m_buttonCancel.TabIndex = 4;
            this.m_buttonCancel.Text = "Cancel";
            this.m_buttonCancel.UseVisualStyleBackColor = true;
            this.m_buttonCancel.Click += new System.EventHandler(this.m_buttonCancel_Click);
            // 
            // m_buttonClose
            // 
            this.m_buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonClose.Enabled = false;
            this.m_buttonClose.Location = new System.Drawing.Point(611, 317);
            this.m_buttonClose.Name = "m_buttonClose";
            this.m_buttonClose.Size = new System.Drawing.Size(75, 23);
            this.m_buttonClose.TabIndex = 5;
            this.m_buttonClose.Text = "Close";
            this.m_buttonClose.UseVisualStyleBackColor = true;
            this.m_buttonClose.Click += new System.EventHandler(this.ButtonClose_Click);
            // 
            // m_listViewDevice
            // 
            this.m_listViewDevice.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_listViewDevice.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5});
            this.m_listViewDevice.FullRowSelect = true;
            this.m_listViewDevice.HideSelection = false;
            this.m_listViewDevice.Location = new System.Drawing.Point(14, 71);
            this.m_listViewDevice.Name = "m_listViewDevice";
            this.m_listViewDevice.OwnerDraw = true;
            this.m_listViewDevice.Size = new System.Drawing.Size(672, 240);
            this.m_listViewDevice.TabIndex = 6;
            this.m_listViewDevice.UseCompatibleStateImageBehavior = false;
            this.m_listViewDevice.View = System.Windows.Forms.View.Details;
            this.m_listViewDevice.VirtualMode = true;
            this.m_listViewDevice.ColumnWidthChanged += new System.Windows.Forms.ColumnWidthChangedEventHandler(this.ListViewDevice_ColumnWidthChanged);
            this.m_listViewDevice.ColumnWidthChanging += new System.Windows.Forms.ColumnWidthChangingEventHandler(this.ListViewDevice_ColumnWidthChanging);
            this.m_listViewDevice.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.ListViewDevice_DrawColumnHeader);
            this.m_listViewDevice.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.ListViewDevice_DrawSubItem);
            this.m_listViewDevice.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.ListViewDevice_RetrieveVirtualItem);
            this.m_listViewDevice.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ListViewDevice_MouseDown);
            this.m_listViewDevice.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ListViewDevice_MouseUp);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "IP Address";
            this.columnHeader1.Width = 120;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Model";
            this.columnHeader2.Width = 80;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Label";
            this.columnHeader3.Width = 160;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Version";
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Status";
            this.columnHeader5.Width = 160;
            // 
            // SearchProgressDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(698, 352);
            this.ControlBox = false;
            this.Controls.Add(this.m_listViewDevice);
            this.Controls.Add(this.m_buttonClose);
            this.Controls.Add(this.m_buttonCancel);
            this.Controls.Add(this.m_progressBar);
            this.Controls.Add(this.m_labelAddress);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_labelMessage);
            this.Name = "SearchProgressDialog";
            this.Text = "Device search by IP address";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label m_labelMessage;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label m_labelAddress;
        private System.Windows.Forms.ProgressBar m_progressBar;
        private System.Windows.Forms.Button m_buttonCancel;
        private System.Windows.Forms.Button m_buttonClose;
        private System.Windows.Forms.ListView m_listViewDevice;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
    }
}
