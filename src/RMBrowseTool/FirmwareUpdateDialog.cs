using System;
using System.Windows.Forms;

namespace RMBrowseTool
{
    /// <summary>
    /// Firmware update: a firmware file is chosen and expanded (or checked as a VXL1 program
    /// image), the listed devices it fits are shown, and Update sends it to each of them with
    /// per-row status. The dialog cannot be closed while the update runs.
    /// </summary>
    public partial class FirmwareUpdateDialog : Form
    {
        private IBrowseManager m_manager;
        private UpdateManager m_updateManager;

        private const string FilterFirmware = "Firmware File|*.*";
        private const string NoDeviceMessage = "No listed device fits this firmware file.";
        private const string VXL1Message = "VXL1 devices below V2.5 are updated without the Dante module. Update them again after this update to send it.\n\nContinue?";
        private const string ErrorMessage = "Firmware update failed on some devices.";
        private const string SkipMessage = "Firmware update was skipped on every device.";
        private const string CompleteMessage = "Firmware update completed.";

        public FirmwareUpdateDialog(IBrowseManager manager)
        {
            InitializeComponent();
            m_manager = manager;
            m_updateManager = new UpdateManager(SetUpdateStatus, CompleteUpdate);
        }

        private void ButtonBrowse_Click(object sender, EventArgs e)
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = FilterFirmware;
                if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                LoadFirmware(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Lists the devices the firmware file fits and queues them for the update.
        /// </summary>
        public void LoadFirmware(string path)
        {
            m_textBoxFile.Text = path;
            m_listViewDevice.Items.Clear();
            m_updateManager.ClearDeviceList();
            m_updateManager.SetBundleFilePath(path);
            m_updateManager.ExpandBundle();
            BundleExpander.BundleFileInfo[] infos = m_updateManager.GetBundleFileInfos();
            if (infos.Length == 0)
            {
                // Not a bundle: a VXL1 program image is sent as it is, from its own path.
                FileChecker checker = new FileChecker(path);
                if (checker.IsValid)
                {
                    m_updateManager.ClearTFTPPath();
                    infos = new[] { new BundleExpander.BundleFileInfo { Model = "VXL1", Version = checker.Version, Path = path } };
                }
            }

            foreach (DeviceInfo dev in m_manager.CurrentDeviceList())
            {
                foreach (var info in infos)
                {
                    string model = dev.ModelName.ToUpper();
                    if (model == info.Model || (model.StartsWith("VXL1") && info.Model.StartsWith("VXL1")))
                    {
                        m_updateManager.AppendDevice(dev, info.Path, string.IsNullOrEmpty(info.DantePath) ? null : info.DantePath);
                        var item = new CustomListView.CustomListViewItem();
                        item.Text = dev.ModelName;
                        item.SubItems.Add(dev.Label);
                        item.SubItems.Add(dev.FirmVer);
                        item.SubItems.Add(dev.IPAddress);
                        item.SubItems.Add("");
                        item.SubItems.Add("");
                        m_listViewDevice.Items.Add(item);
                        break;
                    }
                }
            }

            m_buttonUpdate.Enabled = m_listViewDevice.Items.Count > 0;
            if (m_listViewDevice.Items.Count == 0)
            {
                MessageBox.Show(this, NoDeviceMessage, Text);
            }
        }

        private void ButtonUpdate_Click(object sender, EventArgs e)
        {
            if (m_updateManager.HasVXL1_Update20to25() &&
                MessageBox.Show(this, VXL1Message, Text, MessageBoxButtons.OKCancel) != DialogResult.OK)
            {
                return;
            }
            if (!m_updateManager.StartUpdate())
            {
                return;
            }
            m_buttonBrowse.Enabled = false;
            m_buttonUpdate.Enabled = false;
            m_buttonClose.Enabled = false;
        }

        /// <summary>
        /// Called from the update's threads with the status of one device.
        /// </summary>
        private void SetUpdateStatus(string ip, UpdateStatus status, int progress)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateManager.SetUpdateStatus(SetUpdateStatus), ip, status, progress);
                return;
            }
            foreach (CustomListView.CustomListViewItem item in m_listViewDevice.Items)
            {
                if (item.SubItems[3].Text == ip)
                {
                    item.DeviceStatusInfo.Status = status;
                    item.DeviceStatusInfo.Progress = progress;
                }
            }
            m_listViewDevice.Refresh();
        }

        private void CompleteUpdate()
        {
            // Posted, so the thread that finished the last device does not wait for the message.
            if (InvokeRequired)
            {
                BeginInvoke(new UpdateManager.CompleteUpdate(CompleteUpdate));
                return;
            }
            m_buttonBrowse.Enabled = true;
            m_buttonClose.Enabled = true;
            string message = CompleteMessage;
            if (m_updateManager.HasError())
            {
                message = ErrorMessage;
            }
            else if (m_updateManager.IsAllSkipped())
            {
                message = SkipMessage;
            }
            MessageBox.Show(this, message, Text);
        }

        private void FirmwareUpdateDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_updateManager.IsUpdating())
            {
                e.Cancel = true;
            }
        }

        private void FirmwareUpdateDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            m_updateManager.Dispose();
        }
    }
}
