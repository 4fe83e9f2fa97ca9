using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace RMBrowseTool
{
    /// <summary>
    /// Dialog to select network interface
    /// </summary>
    public partial class NetworkDialog : Form
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Dispose resources
        /// </summary>
        /// <param name="disposing">If true, managed resources should be disposed</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Create UI
        /// </summary>
        private void InitializeComponent()
        {
            m_listViewNetworkInterface = new System.Windows.Forms.ListView();
            columnHeader1 = new System.Windows.Forms.ColumnHeader();
            columnHeader2 = new System.Windows.Forms.ColumnHeader();
            columnHeader3 = new System.Windows.Forms.ColumnHeader();
            m_buttonOK = new System.Windows.Forms.Button();
            m_buttonCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // m_listViewNetworkInterface
            // 
            m_listViewNetworkInterface.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            m_listViewNetworkInterface.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { columnHeader1, columnHeader2, columnHeader3 });
            m_listViewNetworkInterface.FullRowSelect = true;
            m_listViewNetworkInterface.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            m_listViewNetworkInterface.HideSelection = false;
            m_listViewNetworkInterface.Location = new System.Drawing.Point(12, 12);
            m_listViewNetworkInterface.MultiSelect = false;
            m_listViewNetworkInterface.Name = "m_listViewNetworkInterface";
            m_listViewNetworkInterface.Size = new System.Drawing.Size(498, 155);
            m_listViewNetworkInterface.TabIndex = 0;
            m_listViewNetworkInterface.UseCompatibleStateImageBehavior = false;
            m_listViewNetworkInterface.View = System.Windows.Forms.View.Details;
            m_listViewNetworkInterface.SelectedIndexChanged += ListViewNetworkInterface_SelectedIndexChanged;
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "Name";
            columnHeader1.Width = 120;
            // 
            // columnHeader2
            // 
            columnHeader2.Text = "IP Address";
            columnHeader2.Width = 120;
            // 
            // columnHeader3
            // 
            columnHeader3.Text = "Subnet Mask";
            columnHeader3.Width = 120;
            // 
            // m_buttonOK
            // 
            m_buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            m_buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            m_buttonOK.Enabled = false;
            m_buttonOK.Location = new System.Drawing.Point(354, 173);
            m_buttonOK.Name = "m_buttonOK";
            m_buttonOK.Size = new System.Drawing.Size(75, 23);
            m_buttonOK.TabIndex = 1;
            m_buttonOK.Text = "OK";
            m_buttonOK.UseVisualStyleBackColor = true;
            m_buttonOK.Click += ButtonOK_Click;
            // 
            // m_buttonCancel
            // 
            m_buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            m_buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            m_buttonCancel.Location = new System.Drawing.Point(435, 173);
            m_buttonCancel.Name = "m_buttonCancel";
            m_buttonCancel.Size = new System.Drawing.Size(75, 23);
            m_buttonCancel.TabIndex = 2;
            m_buttonCancel.Text = "Cancel";
            m_buttonCancel.UseVisualStyleBackColor = true;
            // 
            // NetworkDialog
            // 
            AcceptButton = m_buttonOK;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = m_buttonCancel;
            ClientSize = new System.Drawing.Size(522, 208);
            Controls.Add(m_buttonCancel);
            Controls.Add(m_buttonOK);
            Controls.Add(m_listViewNetworkInterface);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NetworkDialog";
            ShowIcon = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Select Network Interface Card";
            ResumeLayout(false);
        }

        private ListView m_listViewNetworkInterface;
        private Button m_buttonOK;
        private Button m_buttonCancel;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
    }
}
