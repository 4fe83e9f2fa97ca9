namespace RMBrowseTool
{
    partial class LoginDialog
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListView m_listViewDevice;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button m_buttonSubmit;
        private System.Windows.Forms.Button m_buttonCancel;
        private PlaceholderTextBox m_textBoxPassword;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label m_labelPasswordError;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.m_listViewDevice = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.m_buttonSubmit = new System.Windows.Forms.Button();
            this.m_buttonCancel = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.m_labelPasswordError = new System.Windows.Forms.Label();
            this.m_textBoxPassword = new PlaceholderTextBox();
            this.SuspendLayout();
            // 
            // m_listViewDevice
            // 
            this.m_listViewDevice.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_listViewDevice.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.m_listViewDevice.HideSelection = false;
            this.m_listViewDevice.Location = new System.Drawing.Point(12, 47);
            this.m_listViewDevice.Name = "m_listViewDevice";
            this.m_listViewDevice.Size = new System.Drawing.Size(466, 62);
            this.m_listViewDevice.TabIndex = 3;
            this.m_listViewDevice.UseCompatibleStateImageBehavior = false;
            this.m_listViewDevice.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Hostname";
            this.columnHeader1.Width = 120;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "";
            this.columnHeader2.Width = 30;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "IP Address";
            this.columnHeader3.Width = 160;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.Font = new System.Drawing.Font("MS UI Gothic", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(466, 35);
            this.label1.TabIndex = 2;
            this.label1.Text = "RM-Series Device Manager";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // m_buttonSubmit
            // 
            this.m_buttonSubmit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonSubmit.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_buttonSubmit.Location = new System.Drawing.Point(403, 152);
            this.m_buttonSubmit.Name = "m_buttonSubmit";
            this.m_buttonSubmit.Size = new System.Drawing.Size(75, 23);
            this.m_buttonSubmit.TabIndex = 11;
            this.m_buttonSubmit.Text = "Submit";
            this.m_buttonSubmit.UseVisualStyleBackColor = true;
            // 
            // m_buttonCancel
            // 
            this.m_buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_buttonCancel.Location = new System.Drawing.Point(12, 152);
            this.m_buttonCancel.Name = "m_buttonCancel";
            this.m_buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.m_buttonCancel.TabIndex = 10;
            this.m_buttonCancel.Text = "Cancel";
            this.m_buttonCancel.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 112);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(34, 12);
            this.label3.TabIndex = 8;
            this.label3.Text = "Login:";
            // 
            // m_labelPasswordError
            // 
            this.m_labelPasswordError.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_labelPasswordError.BackColor = System.Drawing.Color.Red;
            this.m_labelPasswordError.ForeColor = System.Drawing.Color.White;
            this.m_labelPasswordError.Location = new System.Drawing.Point(62, 112);
            this.m_labelPasswordError.Name = "m_labelPasswordError";
            this.m_labelPasswordError.Size = new System.Drawing.Size(416, 12);
            this.m_labelPasswordError.TabIndex = 12;
            this.m_labelPasswordError.Text = "The password you entered is incorrect. Please try again.";
            this.m_labelPasswordError.Visible = false;
            // 
            // m_textBoxPassword
            // 
            this.m_textBoxPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_textBoxPassword.Location = new System.Drawing.Point(12, 127);
            this.m_textBoxPassword.Name = "m_textBoxPassword";
            this.m_textBoxPassword.PasswordChar = '●';
            this.m_textBoxPassword.Placeholder = "";
            this.m_textBoxPassword.Size = new System.Drawing.Size(466, 19);
            this.m_textBoxPassword.TabIndex = 9;
            // 
            // LoginDialog
            // 
            this.AcceptButton = this.m_buttonSubmit;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_buttonCancel;
            this.ClientSize = new System.Drawing.Size(490, 187);
            this.ControlBox = false;
            this.Controls.Add(this.m_labelPasswordError);
            this.Controls.Add(this.m_buttonSubmit);
            this.Controls.Add(this.m_buttonCancel);
            this.Controls.Add(this.m_textBoxPassword);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.m_listViewDevice);
            this.Controls.Add(this.label1);
            this.Name = "LoginDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Login";
            this.Activated += new System.EventHandler(this.LoginDialog_Activated);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
