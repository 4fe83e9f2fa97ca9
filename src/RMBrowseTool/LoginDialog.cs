/*
 * Shows a login prompt for one device. The list gets a single row with the host, a blank column
 * and the IP. The caller reads the typed text with GetPassword and can show the red error label
 * before showing the dialog again.
 */
using System;
using System.Windows.Forms;

namespace RMBrowseTool
{
    public partial class LoginDialog : Form
    {
        public LoginDialog(string host, string ip)
        {
            InitializeComponent();
            ListViewItem item = new ListViewItem();
            // An empty host name is shown as "---".
            item.Text = host == "" ? "---" : host;
            item.SubItems.Add("");
            item.SubItems.Add(ip);
            m_listViewDevice.Items.Add(item);
            // The designer leaves the placeholder empty, so it is set here, after
            // InitializeComponent.
            m_textBoxPassword.Placeholder = "Password";
        }

        public void SetVisibleErrorMessage(bool visible)
        {
            m_labelPasswordError.Visible = visible;
        }

        public string GetPassword()
        {
            return m_textBoxPassword.Text;
        }

        private void LoginDialog_Activated(object sender, EventArgs e)
        {
            m_textBoxPassword.Focus();
        }
    }
}
