using System;
using System.Net;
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
        /// <summary>
        /// Empty means no interface chosen. The OK handler overwrites it only when exactly one row
        /// is selected.
        /// </summary>
        private string m_selectedNicName = "";

        /// <summary>
        /// Creates an instance of the NetworkDialog
        /// </summary>
        public NetworkDialog()
        {
            InitializeComponent();

            SetupNicList();
        }

        /// <summary>
        /// Get or set selected network interface
        /// </summary>
        public string SelectedNICName
        {
            get
            {
                return m_selectedNicName;
            }
            set
            {
                m_selectedNicName = value;
                // Matching is on the interface name, so an interface with several IPv4 addresses
                // gets its first row selected. A name that matches no row is still stored, but
                // nothing is selected.
                foreach (var item in m_listViewNetworkInterface.Items)
                {
                    if ((item is ListViewItem listItem) && m_selectedNicName == listItem.Text)
                    {
                        listItem.Selected = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Setup network list
        /// </summary>
        void SetupNicList()
        {
            // One row is added per IPv4 unicast address on each interface that is up, so an
            // interface with two addresses appears twice under the same name.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                        {
                            ListViewItem item = new ListViewItem();
                            item.Text = nic.Name;
                            item.SubItems.Add(ip.Address.ToString());
                            item.SubItems.Add(ip.IPv4Mask.ToString());

                            m_listViewNetworkInterface.Items.Add(item);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Event handler for the OK button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonOK_Click(object sender, EventArgs e)
        {
            if (m_listViewNetworkInterface.SelectedItems.Count == 1)
            {
                m_selectedNicName = m_listViewNetworkInterface.SelectedItems[0].Text;
            }
        }

        /// <summary>
        /// Event handler for selecting ListView
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewNetworkInterface_SelectedIndexChanged(object sender, EventArgs e)
        {
            // MultiSelect is off, so this enables OK whenever a row is selected and disables it
            // when the selection is cleared.
            bool isSelected = (m_listViewNetworkInterface.SelectedItems.Count == 1);
            m_buttonOK.Enabled = isSelected;
        }

        /// <summary>
        /// Get subnet mask of selected network interface
        /// </summary>
        /// <returns>SubnetMask(String) : If there is no selected network interface, then return empty string.</returns>
        public string SubnetMask()
        {
            if (m_listViewNetworkInterface.SelectedItems.Count != 1)
            {
                return "";
            }
            // Sub-item 0 is the item text, so index 2 is the mask, the third column added in
            // SetupNicList.
            return m_listViewNetworkInterface.SelectedItems[0].SubItems[2].Text;
        }
    }
}
