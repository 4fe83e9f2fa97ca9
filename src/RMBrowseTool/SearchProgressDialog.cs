/*
 * A progress window for an address-by-address device search. A worker thread reports the current
 * address, the progress count, each found device and completion through the public methods, and
 * each method moves itself onto the UI thread with Invoke when needed. Found devices are kept in
 * m_items and shown in a virtual-mode, owner-drawn list view, which fetches rows from that list by
 * index. Rows whose DeviceInfo has the NeedLogin flag get a drawn Login button in the Status
 * column. Pressing and releasing the mouse inside that cell starts the login flow, and a
 * successful login replaces the row's DeviceInfo and raises UpdateDeviceInfoEvent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Collections.Generic;

namespace RMBrowseTool
{
    public partial class SearchProgressDialog : Form
    {
        /// <summary>
        /// Parameterless signature shared by the Cancel and Close notifications.
        /// </summary>
        public delegate void ClickEventHander();

        /// <summary>
        /// Raised from the Cancel button before m_cancel is set.
        /// </summary>
        public event ClickEventHander CancelClickEvent;
        public event ClickEventHander CloseClickEvent;
        /// <summary>
        /// Raised by LoginButtonClicked with the refreshed DeviceInfo after a successful login,
        /// before the row's cells are rewritten.
        /// </summary>
        public event UpdateDeviceInfoEventHandler UpdateDeviceInfoEvent;
        public delegate void UpdateDeviceInfoEventHandler(DeviceInfo info);

        /// <summary>
        /// These delegates let the public methods re-invoke themselves on the UI thread when a
        /// worker thread calls them.
        /// </summary>
        private delegate void SetTargetAddressDelegate(uint ip);
        private delegate void SetProgressDelegate(int progress);
        private delegate void AddDeviceDelegate(DeviceInfo info);
        private delegate void FinishedDelegate();

        /// <summary>
        /// Backing store for the virtual list: list position equals row index, items are only
        /// appended, and VirtualListSize is kept equal to its count.
        /// </summary>
        private List<ListViewItem> m_items = new List<ListViewItem>();
        /// <summary>
        /// Row whose Login cell is being pressed; it is drawn in the Pressed state, and null means
        /// no press is pending.
        /// </summary>
        private ListViewItem m_clickedItem;

        private const string NeedLoginMessage = "Login required to proceed";
        /// <summary>
        /// Index of the fifth column, Status, which is custom drawn and width-limited.
        /// </summary>
        private const int ColumnStatus = 4;
        /// <summary>
        /// Both the starting width and the minimum width of the Status column; the two width
        /// handlers enforce it.
        /// </summary>
        private const int StatusWidth = 200;
        private const string ButtonTitle = "Login...";
        /// <summary>
        /// Set once Cancel is clicked; it decides what Close does to the owner form and which final
        /// message Finished shows.
        /// </summary>
        private bool m_cancel = false;
        private const string CompleteMessage = "Device search completed.";
        private const string CancelMessage = "Device search canceled.";

        public SearchProgressDialog()
        {
            InitializeComponent();
            
            // Replaces the designer's width of 160 for this column with StatusWidth.
            m_listViewDevice.Columns[ColumnStatus].Width = StatusWidth;

            // Avoid flickering
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty;
            // DoubleBuffered is not public on Control, so it is set through reflection; the ?.
            // skips the call if the property lookup finds nothing.
            m_listViewDevice.GetType().GetProperty("DoubleBuffered", flags)?.SetValue(m_listViewDevice, true);
        }

        /// <summary>
        /// Close is enabled only by Finished. After a completed search, Close also closes the owner
        /// form; after a canceled search, it leaves the owner open and re-enables it.
        /// </summary>
        private void ButtonClose_Click(object sender, EventArgs e)
        {
            if (!m_cancel)
            {
                Owner?.Close();
            }
            else
            {
                if (Owner != null)
                {
                    Owner.Enabled = true;
                }
            }

            // Subscribers run while the dialog is still open; the detector reports its found
            // devices from this event.
            CloseClickEvent?.Invoke();

            Close();
        }

        private void m_buttonCancel_Click(object sender, EventArgs e)
        {
            // Cancel stays enabled until Finished, so it can be clicked more than once and raise
            // this event each time.
            CancelClickEvent?.Invoke();
            m_cancel = true;
        }

        private void ListViewDevice_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            // ItemIndex is below VirtualListSize, which AddDevice keeps equal to m_items.Count.
            e.Item = m_items[e.ItemIndex];
        }

        public void SetTargetAddress(uint ip)
        {
            if (InvokeRequired)
            {
                // Invoke is synchronous, so the worker thread waits until the label is updated.
                Invoke(new SetTargetAddressDelegate(SetTargetAddress), ip);
                return;
            }
  
            string target = "";
            target += ((ip & 0xff000000) >> 24).ToString();
            target += ".";
            target += ((ip & 0x00ff0000) >> 16).ToString();
            target += ".";
            target += ((ip & 0x0000ff00) >> 8).ToString();
            target += ".";
            target += (ip & 0x000000ff).ToString();

            m_labelAddress.Text = target;
        }

        /// <summary>
        /// This has no thread check, so it must be called on the UI thread. The detector calls it
        /// before the worker starts, with the target count, which is the largest value SetProgress
        /// receives.
        /// </summary>
        public void SetTotal(int total)
        {
            m_progressBar.Maximum = total;
        }

        public void SetProgress(int progress)
        {
            if (InvokeRequired)
            {
                Invoke(new SetProgressDelegate(SetProgress), progress);
                return;
            }

            // The value must lie between the bar's Minimum and Maximum, or ProgressBar throws; the
            // worker passes i + 1, so the last address gives exactly the total.
            m_progressBar.Value = progress;
        }

        public void AddDevice(DeviceInfo info)
        {
            if (InvokeRequired)
            {
                Invoke(new AddDeviceDelegate(AddDevice), info);
                return;
            }

            // Builds the five cells in column order. The Status cell stays empty because
            // DrawSubItem paints that column, and Tag carries the DeviceInfo that the mouse and
            // draw handlers read.
            ListViewItem item = new ListViewItem();
            item.Text = info.IPAddress;
            item.SubItems.Add(info.ModelName);
            item.SubItems.Add(info.Label);
            item.SubItems.Add(info.FirmVer);
            item.SubItems.Add("");
            item.Tag = info;

            m_items.Add(item);

            // Raising VirtualListSize after the append is what makes the new row appear.
            m_listViewDevice.VirtualListSize = m_items.Count;
        }

        public void Finished()
        {
            if (InvokeRequired)
            {
                Invoke(new FinishedDelegate(Finished));
                return;
            }

			// The progress bar is hidden, and the message reports completion or cancellation
			// depending on whether Cancel was clicked.
			m_buttonClose.Enabled = true;
            m_buttonCancel.Enabled = false;
            m_progressBar.Visible = false;

            if (m_cancel)
            {
                m_labelMessage.Text = CancelMessage;
            }
            else
            {
                m_labelMessage.Text = CompleteMessage;
            }

        }

        /// <summary>
        /// Hit-tests the Status cell of every NeedLogin row. A match becomes the pressed row, and
        /// the list is repainted so the button draws as pressed.
        /// </summary>
        private void ListViewDevice_MouseDown(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < m_items.Count; i++)
            {
                ListViewItem item = m_items[i];

                if ((item.Tag as DeviceInfo).Status.HasFlag(DeviceInfo.DeviceStatus.NeedLogin))
                {
                    if (item.SubItems[ColumnStatus].Bounds.Contains(e.Location) )
                    {
                        m_clickedItem = item;

                        m_listViewDevice.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// The login starts only if the button is released inside the same cell that was pressed.
        /// The press is cleared after the modal login dialogs close, and the list is repainted.
        /// </summary>
        private void ListViewDevice_MouseUp(object sender, MouseEventArgs e)
        {
            if (m_clickedItem == null)
            {
                return;
            }

            if (m_clickedItem.SubItems[ColumnStatus].Bounds.Contains(e.Location))
            {
                LoginButtonClicked(m_clickedItem);
            }

            m_clickedItem = null;

            m_listViewDevice.Refresh();
        }

        /// <summary>
        /// Headers keep the system look, because OwnerDraw would otherwise leave them to this
        /// handler.
        /// </summary>
        private void ListViewDevice_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Other columns use default drawing. In the Status column, a NeedLogin row shows the
        /// message followed by a button that fills the rest of the cell; any other row's Status
        /// cell gets no drawing and stays blank.
        /// </summary>
        private void ListViewDevice_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            if (e.ColumnIndex == ColumnStatus)
            {
                if ((e.Item.Tag as DeviceInfo).Status.HasFlag(DeviceInfo.DeviceStatus.NeedLogin))
                {
                    // For example, if the text measures 150 px in a 200 px cell, the text takes
                    // the first 150 px and the button the last 50 px, and it is drawn 1 px taller
                    // above and below.
                    int textWidth = TextRenderer.MeasureText(NeedLoginMessage, Font).Width;
                    Rectangle textRect = new Rectangle(e.Bounds.X, e.Bounds.Y, textWidth, e.Bounds.Height);

                    TextRenderer.DrawText(e.Graphics, NeedLoginMessage, Font, textRect, Color.Black);

                    // The verical scroll bar sometimes overwrites the column boudary line.
                    // Drawing a button that overwrites the line can avoid the trouble.
                    Rectangle buttonBounds = new Rectangle(e.Bounds.X + textWidth, e.Bounds.Y - 1, e.Bounds.Width - textWidth, e.Bounds.Height + 2);

                    var state = System.Windows.Forms.VisualStyles.PushButtonState.Normal;
                    // A reference comparison against the row stored by MouseDown.
                    if (m_clickedItem == e.Item)
                    {
                        state = System.Windows.Forms.VisualStyles.PushButtonState.Pressed;
                    }

                    ButtonRenderer.DrawButton(e.Graphics, buttonBounds, state);

                    TextRenderer.DrawText(e.Graphics, ButtonTitle, Font, buttonBounds, Color.Black);
                }
            }
            else
            {
                e.DrawDefault = true;
            }
        }

        /// <summary>
        /// Cancels any user resize that would make the Status column narrower than StatusWidth.
        /// </summary>
        private void ListViewDevice_ColumnWidthChanging(object sender, ColumnWidthChangingEventArgs e)
        {
            if(e.ColumnIndex == ColumnStatus)
            {
                if(e.NewWidth < StatusWidth)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Restores StatusWidth when a narrower width gets through without the Changing check.
        /// </summary>
        private void ListViewDevice_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            if (e.ColumnIndex == ColumnStatus)
            {
                if (m_listViewDevice.Columns[ColumnStatus].Width < StatusWidth)
                {
                    m_listViewDevice.Columns[ColumnStatus].Width = StatusWidth;
                }
            }
        }

        /// <summary>
        /// For a NeedValidate device, first asks for an initial password, and cancelling that ends
        /// the flow. Then it repeats the login dialog until Cancel or a successful check. For
        /// NeedValidate, the login entry must match the initial password; otherwise the typed
        /// password is used. Each attempt runs HttpDeviceDetector on the UI thread. AccessDenied
        /// shows the error text, and any other non-Valid result simply asks again.
        /// </summary>
        private void LoginButtonClicked(ListViewItem item)
        {
            string userPassword = "";

            DeviceInfo info = item.Tag as DeviceInfo;

            if (info.Status.HasFlag(DeviceInfo.DeviceStatus.NeedValidate))
            {
                using (InitialPasswordDialog initialPasswordDialog = new InitialPasswordDialog(info.Label, info.IPAddress))
                {
                    if (initialPasswordDialog.ShowDialog() == DialogResult.Cancel)
                    {
                        return;
                    }

                    userPassword = initialPasswordDialog.GetPassword();
                }
            }

            LoginDialog loginDialog = new LoginDialog(info.Label, info.IPAddress);

            while (true)
            {
                if (loginDialog.ShowDialog(this) == DialogResult.Cancel)
                {
                    break;
                }
                
                if (info.Status.HasFlag(DeviceInfo.DeviceStatus.NeedValidate))
                {
                    if (userPassword != loginDialog.GetPassword())
                    {
                        loginDialog.SetVisibleErrorMessage(true);

                        continue;
                    }
                }
                else
                {
                    userPassword = loginDialog.GetPassword();
                }
                
                HttpDeviceDetector detector = new HttpDeviceDetector(info.IPAddress, userPassword);
                
                detector.StartDetect();
                
                HttpDeviceDetector.ResultType result = detector.GetResult();

                if (result == HttpDeviceDetector.ResultType.Valid)
                {
                    DeviceInfo newInfo = detector.GetInfo();

                    // The new Tag changes what DrawSubItem sees, so the Login button disappears
                    // once the new status lacks NeedLogin; the IP address cell is left as it was.
                    item.Tag = newInfo;

                    UpdateDeviceInfoEvent?.Invoke(newInfo);
                    
                    item.SubItems[1].Text = newInfo.ModelName;
                    item.SubItems[2].Text = newInfo.Label;
                    item.SubItems[3].Text = newInfo.FirmVer;

                    m_listViewDevice.Refresh();

                    break;
                }
                else if (result == HttpDeviceDetector.ResultType.AccessDenied)
                {
                    loginDialog.SetVisibleErrorMessage(true);
                }
            }
            loginDialog.Dispose();
        }
    }
}
