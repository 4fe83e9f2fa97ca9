using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace RMBrowseTool
{
    /// <summary>
    /// Starts a search by IP address: over a range typed on the first page, or over the addresses
    /// of a loaded device file on the second. The dialog stays disabled while the search runs;
    /// the progress dialog enables it again after a cancel and closes it after Close.
    /// </summary>
    public partial class TcpDeviceSearchDialog : Form
    {
        private IBrowseManager m_manager;

        private const int WM_CLOSE = 0x0010;
        private const string InvalidRangeMessage = "Enter a start and an end IPv4 address, the start not after the end.";

        public TcpDeviceSearchDialog(IBrowseManager manager)
        {
            InitializeComponent();
            m_manager = manager;
            m_textBoxStart.Text = m_manager.GetCurrentIP();
            m_textBoxEnd.Text = m_manager.GetCurrentIP();
        }

        /// <summary>
        /// Shows the addresses of the loaded device file; Search then searches those.
        /// </summary>
        public void ShowDetailSetting()
        {
            m_stackControl.SelectedTab = m_tabPageDetail;
            m_listBoxAddress.Items.AddRange(m_manager.GetSearchIPAddress().ToArray());
        }

        private void ButtonSearch_Click(object sender, EventArgs e)
        {
            if (m_stackControl.SelectedTab == m_tabPageDetail)
            {
                List<uint> ipList = new List<uint>();
                foreach (string ip in m_manager.GetSearchIPAddress())
                {
                    uint address;
                    if (TryParseIPv4(ip, out address))
                    {
                        ipList.Add(address);
                    }
                }
                if (ipList.Count == 0)
                {
                    return;
                }
                Enabled = false;
                m_manager.StartDetectDevice(ipList);
            }
            else
            {
                uint start, end;
                if (!TryParseIPv4(m_textBoxStart.Text, out start) || !TryParseIPv4(m_textBoxEnd.Text, out end) || start > end)
                {
                    MessageBox.Show(this, InvalidRangeMessage, Text);
                    return;
                }
                Enabled = false;
                m_manager.StartDetectDevice(start, end);
            }
        }

        /// <summary>
        /// The progress dialog closes this one while it is still disabled, and Mono drops the
        /// close of a disabled form, so a close enables it first.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLOSE && !Enabled)
            {
                Enabled = true;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Gives the address in host byte order: 192.168.0.1 is 0xC0A80001.
        /// </summary>
        private static bool TryParseIPv4(string text, out uint address)
        {
            address = 0;
            IPAddress ip;
            if (!IPAddress.TryParse(text.Trim(), out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            foreach (byte b in ip.GetAddressBytes())
            {
                address = (address << 8) | b;
            }
            return true;
        }
    }
}
