/*
 * Shows the devices that the browse manager reports, one list row per IP address, and drives
 * detection, device actions and helper tools from that list. AppendDevice, ChangeDeviceInfo and
 * UpdateRefreshButtonEnable can be called off the UI thread and re-run themselves there through
 * Invoke. Every row keeps its DeviceInfo in Tag, and Contains, GetSelectedIPAddress and
 * CreateToolArguments read it back from there. A detection run starts from Shown, Refresh or
 * Network and disables Refresh and Network until a timer re-enables them, unless a helper tool is
 * still running. The three tools run as child processes, with arguments built from the current
 * rows, and FormClosed kills any that are still running. Column sorting uses CustomItemSorter, and
 * the header arrow is drawn through Win32 header messages in NativeMethods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace RMBrowseTool {
	/// <summary>
	/// メイン画面です。
	/// </summary>
	public class MainForm : Form, IForm {
		/// <summary>
		/// ブラウズマネージャです。
		/// </summary>
		private IBrowseManager m_browseManager;

		/// <summary>
		/// クリック座標です。
		/// </summary>
		private System.Drawing.Point m_clickPos;

		/// <summary>
		/// デバイスの検出待ち時間 [ms]
		/// </summary>
		private const int DetectWaitTime = 5000;

		/// <summary>
		///	バージョン情報
		/// </summary>
		private const string AppVersion = "RM Device Finder\nVer.3.0.0.0";

		/// <summary>
		///	ダイアログのタイトル
		/// </summary>
		private const string AboutTitle = "About";

		#region ツール

		/// <summary>
		///	ツールのフォルダー
		/// </summary>
		private const string ToolsFolder = "Tools";

		/// <summary>
		///	PresetRecallの実行ファイルの名前
		/// </summary>
		private const string ExePresetRecall = "PresetRecall.exe";

		/// <summary>
		///	RoomCombinerの実行ファイルの名前
		/// </summary>
		private const string ExeRoomCombiner = "RoomCombiner.exe";

		/// <summary>
		///	CTL-BN1Settingsの実行ファイルの名前
		/// </summary>
		private const string ExeCTLBN1Setting = "CTL-BN1Settings.exe";

		/// <summary>
		///	PresetRecallのプロセス
		/// </summary>
		private Process m_procPresetRecall;

		/// <summary>
		///	RoomCombinerのプロセス
		/// </summary>
		private Process m_procRoomCombiner;

		/// <summary>
		///	CTL-BN1Settingsのプロセス
		/// </summary>
		private Process m_procCTLBN1Setting;

		#endregion

		#region ダイアログのフィルター

		/// <summary>
		///	ダイアログのフィルター (CSV File)
		/// </summary>
		private const string FilterCSV = "CSV File|*.csv";

		/// <summary>
		///	デバイスリストファイルを保存できなかったときのメッセージ
		/// </summary>
		private const string SaveErrorMessage = "The device file could not be saved.";

		#endregion

		#region コントロール

		/// <summary>
		/// Container that owns the image list and the context menu, so that Dispose(bool) releases
		/// them together.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button m_buttonNetwork;
		private System.Windows.Forms.Button m_buttonRefresh;
		private System.Windows.Forms.Button m_buttonClose;
		private System.Windows.Forms.Button m_buttonBrowse;
		private System.Windows.Forms.ListView m_listViewDeviceInfo;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		private System.Windows.Forms.ColumnHeader columnHeader8;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.Button m_buttonIdentify;
		private System.Windows.Forms.MenuStrip m_menuStrip;
		private System.Windows.Forms.ToolStripMenuItem m_toolStripMenuItemFile;
		private System.Windows.Forms.ToolStripMenuItem m_toolStripMenuItemExit;
		private System.Windows.Forms.ToolStripMenuItem m_toolStripMenuItemHelp;
		private System.Windows.Forms.ToolStripMenuItem m_toolStripMenuItemAbout;
		private System.Windows.Forms.ColumnHeader columnHeaderWebUI;
		private System.Windows.Forms.ImageList m_imageList;
		private System.Windows.Forms.ContextMenuStrip m_contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
		private System.Windows.Forms.Button m_buttonUpdate;
		private System.Windows.Forms.ToolStripMenuItem updateUToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem legalToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem toolsTToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem presetRecallPToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem roomCombineWizardRToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem cTLBN1SettingsToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem optionToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem tCPDeviceSearchTToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripMenuItem importIToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exportEToolStripMenuItem;

		#endregion

		#region ネットワーク

		/// <summary>
		///	サブネットマスク
		/// </summary>
		private string m_subnetMask = "";

		/// <summary>
		/// デバイスの検出待ち時間の経過を待つタイマー
		/// </summary>
		private Timer m_detectWaitTimer = new Timer();

		#endregion


		/// <summary>
		/// コンストラクタです。
		/// </summary>
		/// <param name="browseManager">ブラウズマネージャです。</param>
		public MainForm(IBrowseManager browseManager) {
			// The form registers itself with the manager before its controls are created.
			m_browseManager = browseManager;
			m_browseManager.AppendForm(this);
			InitializeComponent();

			// Timer here is the Windows Forms timer, so Tick runs on the UI thread and its handler
			// can set Enabled on buttons without Invoke.
			m_detectWaitTimer.Interval = DetectWaitTime;
			m_detectWaitTimer.Tick += DetectWaitTimer_Tick;

			// ソート
			CustomItemSorter sorter = new CustomItemSorter();
			// The parameterless sorter means column 0 ascending. Assigning it sorts the list, and
			// SetSortMark draws the matching arrow so header and order agree from the start.
			m_listViewDeviceInfo.ListViewItemSorter = sorter;
			SetSortMark(m_listViewDeviceInfo.Handle, sorter.Column, sorter.Ascending);

			// DoubleBuffered
			System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
				System.Reflection.BindingFlags.SetProperty;
			// DoubleBuffered is protected on ListView, so it is set through reflection with
			// NonPublic. The null-conditional call does nothing if the property is not found.
			var type = m_listViewDeviceInfo.GetType();
			type.GetProperty("DoubleBuffered", flags)?.SetValue(m_listViewDeviceInfo, true);
		}

		/// <summary>
		/// デバイスの検出待ち時間が経過しました。
		/// </summary>
		private void DetectWaitTimer_Tick(object sender, EventArgs e) {
			// The timer is stopped so it fires once per detection run. A tool started meanwhile
			// keeps the buttons disabled.
			m_detectWaitTimer.Stop();
			// Only Refresh and Network are restored here. Identify and Browse come back through
			// ListViewDeviceInfo_SelectedIndexChanged when the selection changes.
			var isEnabled = IsRefreshButtonEnabled();
			m_buttonRefresh.Enabled = isEnabled;
			m_buttonNetwork.Enabled = isEnabled;
		}

		/// <summary>
		/// デバイス情報を追加します。
		/// </summary>
		/// <param name="info">デバイス情報です。</param>
		public void AppendDevice(DeviceInfo info) {
			// Invoke waits until the call has run on the UI thread. The method then calls itself
			// there, and the rest runs only on the UI thread.
			if( InvokeRequired ) {
				Invoke(new DeviceInfoDelegate(AppendDevice), info);
				return;
			}

			// IPアドレスの重複チェック
			if( Contains(info.IPAddress) ) {
				return;
			}

			// Sub-item order is 0 model, 1 label, 2 firmware, 3 IP, 4 MAC, 5 subnet mask, 6 web UI
			// flag. Other methods read these by index, for example 2 for firmware and 3 for the IP
			// sort, so reordering breaks them.
			ListViewItem item = new ListViewItem();
			item.Text = info.ModelName;
			item.SubItems.Add(info.Label);
			item.SubItems.Add(info.FirmVer);
			item.SubItems.Add(info.IPAddress);
			item.SubItems.Add(info.MacAddress);
			item.SubItems.Add(info.SubnetMask != "" ? info.SubnetMask : m_subnetMask);
			// The "1"/"0" text is not shown, because DrawSubItem paints an icon in this column
			// instead. Sorting on column 6 still compares these strings.
			var webUI = BrowseManager.HasWebUI(info.ModelName, info.FirmVer) ? "1" : "0";
			item.SubItems.Add(webUI);
			// Every row must carry a DeviceInfo in Tag. The lookups cast Tag with as and read it
			// straight away.
			item.Tag = info;
			m_listViewDeviceInfo.Items.Add(item);
		}

		/// <summary>
		/// IPアドレスが含まれているか判定します。
		/// </summary>
		private bool Contains(string ipAddress) {
			// Linear scan over all rows, comparing the IP stored in each Tag.
			for(int i = 0; i < m_listViewDeviceInfo.Items.Count; i++) {
				if( (m_listViewDeviceInfo.Items[i].Tag as DeviceInfo).IPAddress == ipAddress ) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// デバイス情報を変更します。
		/// </summary>
		public void ChangeDeviceInfo(string ip, DeviceInfo info) {
			if( InvokeRequired ) {
				Invoke(new ChangeDeviceInfoDelegate(ChangeDeviceInfo), ip, info);
				return;
			}

			// Finds the row by the IP stored in Tag. A null info removes that row. The loop stops
			// at the first match because AppendDevice keeps IPs unique.
			for(int i = 0; i < m_listViewDeviceInfo.Items.Count; i++) {
				ListViewItem item = m_listViewDeviceInfo.Items[i];
				var listed = item.Tag as DeviceInfo;
				if( listed.IPAddress == ip ) {
					if( info == null ) {
						m_listViewDeviceInfo.Items.Remove(item);
						break;
					}

					// Lostは淡色
					System.Drawing.Color color = info.Status.HasFlag(DeviceInfo.DeviceStatus.Lost) ? System.Drawing.Color.LightGray : System.Drawing.Color.Black;
					ChangeListViewItemColor(item, color);

					// Only label, firmware and MAC are refreshed. Model, IP, subnet mask and the
					// web UI flag keep the values from AppendDevice, while Tag takes the new info
					// for later reads.
					item.SubItems[1].Text = info.Label;
					item.SubItems[2].Text = info.FirmVer;
					item.SubItems[4].Text = info.MacAddress;
					item.Tag = info;
					break;
				}
			}
			
		}

		/// <summary>
		/// デバイスリストをクリアします。
		/// </summary>
		public void ClearDeviceList() {
			// Unlike AppendDevice, this has no Invoke step, so callers must already be on the UI
			// thread.
			m_listViewDeviceInfo.Items.Clear();
		}

		/// <summary>
		/// ListViewItemの色を変更します。
		/// </summary>
		private void ChangeListViewItemColor(ListViewItem item, System.Drawing.Color color) {
			// Sets the colour on every sub-item, including column 0, so the whole row changes.
			for(int j = 0; j < item.SubItems.Count; j++) {
				item.SubItems[j].ForeColor = color;
			}
		}

		/// <summary>
		/// 再検出ボタンが押下されました。
		/// </summary>
		private void ButtonRefresh_Click(object sender, EventArgs e) {
			// デバイスの検出待ち時間
			m_detectWaitTimer.Start();
			// Identify and Browse are disabled as well, because the selection may no longer match
			// what detection finds.
			m_buttonIdentify.Enabled = false;
			m_buttonBrowse.Enabled = false;
			m_buttonRefresh.Enabled = false;
			m_buttonNetwork.Enabled = false;
			// Detection starts after the wait timer, so the 5000 ms window counts from the moment
			// the run begins.
			m_browseManager.StartDetectDevice();
		}

		/// <summary>
		/// Networkが押下されました。
		/// </summary>
		private void ButtonNetwork_Click(object sender, EventArgs e) {
			// The dialog opens with the interface currently in use already selected. Cancel leaves
			// the interface, the mask and the list unchanged.
			NetworkDialog dlg = new NetworkDialog();
			dlg.SelectedNICName = m_browseManager.GetNetworkInterfaceName();
			if( dlg.ShowDialog() != DialogResult.OK ) {
				dlg.Dispose();
				return;
			}
			m_browseManager.SetNetworkInterfaceName(dlg.SelectedNICName);

			// The new mask is used only for rows appended after this point. Rows already listed
			// keep their own mask.
			m_subnetMask = dlg.SubnetMask();
			dlg.Dispose();

			// デバイスの検出待ち時間
			m_detectWaitTimer.Start();
			// Unlike MainForm_Shown, the list is not cleared here. Devices already listed stay,
			// and reports for their IPs are dropped by AppendDevice.
			m_buttonIdentify.Enabled = false;
			m_buttonBrowse.Enabled = false;
			m_browseManager.StartDetectDevice();
			m_buttonRefresh.Enabled = false;
			m_buttonNetwork.Enabled = false;
		}

		/// <summary>
		/// Identifyボタンが押下されました。
		/// </summary>
		private void ButtonIdentify_Click(object sender, EventArgs e) {
			// An empty string means no single row is selected.
			string ip = GetSelectedIPAddress();
			if( ip == "" ) {
				return;
			}
			// Sends an identify request to the selected device's IP.
			m_browseManager.SendIdentify(ip);
		}

		/// <summary>
		/// ブラウズボタンが押下されました。
		/// </summary>
		private void ButtonBrowse_Click(object sender, EventArgs e) {
			OpenBrowser();
		}

		/// <summary>
		/// ブラウザを開きます。
		/// </summary>
		private void OpenBrowser() {
			// Needs exactly one selected row. MultiSelect is false in the designer, so this
			// rejects only the case where nothing is selected.
			if( m_listViewDeviceInfo.SelectedItems.Count != 1 ) {
				return;
			}
			ListViewItem item = m_listViewDeviceInfo.SelectedItems[0];
			string modelName = item.Text;
			// Model and firmware are read from the displayed text, columns 0 and 2, not from Tag.
			string firmVer = item.SubItems[2].Text;
			if( BrowseManager.HasWebUI(modelName, firmVer) ) {
				string ip = GetSelectedIPAddress();
				// Opens the device's web UI in the browser.
				m_browseManager.OpenBrowser(ip);
			}
		}

		/// <summary>
		/// 選択されているデバイスの IP アドレスを取得します。
		/// </summary>
		/// <returns>複数選択されている場合は string.Empty</returns>
		private string GetSelectedIPAddress() {
			// With MultiSelect off, the count is 0 or 1, so "" here means nothing is selected.
			if( m_listViewDeviceInfo.SelectedItems.Count != 1 ) {
				return "";
			}
			DeviceInfo info = m_listViewDeviceInfo.SelectedItems[0].Tag as DeviceInfo;
			return info.IPAddress;
		}

		/// <summary>
		/// Closeボタンが押下されました。
		/// </summary>
		private void ButtonClose_Click(object sender, EventArgs e) {
			// Closing raises FormClosed, which ends any helper tools still running.
			Close();
		}

		/// <summary>
		/// フォームが表示されました。
		/// </summary>
		private void MainForm_Shown(object sender, EventArgs e) {
			// Runs once at startup. If the user cancels the network choice, no detection starts
			// and the list stays empty until Refresh or Network is used.
			NetworkDialog dlg = new NetworkDialog();
			if( dlg.ShowDialog() != DialogResult.OK ) {
				dlg.Dispose();
				return;
			}
			m_subnetMask = dlg.SubnetMask();
			m_browseManager.SetNetworkInterfaceName(dlg.SelectedNICName);
			dlg.Dispose();

			// Clears any rows added before the network was chosen, so the first run starts from an
			// empty list.
			m_listViewDeviceInfo.Items.Clear();

			// 検出する
			m_browseManager.StartDetectDevice();

			// デバイスの検出待ち時間
			m_detectWaitTimer.Start();
			// Identify and Browse start disabled from the designer, so only these two need
			// changing here.
			m_buttonRefresh.Enabled = false;
			m_buttonNetwork.Enabled = false;
		}

		#region ソート

		/// <summary>
		/// ソートマークを消します。
		/// </summary>
		private static void ClearSortMark(IntPtr handle, int col) {
			// Reads the header item's current format, clears both arrow bits and writes it back,
			// so any other format bits are kept.
			var columnHeader = new NativeMethods.HDITEM();

			// LVM_GETHEADER returns the header control's handle. The HDITEM is passed only because
			// this import's signature needs one.
			IntPtr headerHandle = NativeMethods.SendMessageEx(handle, NativeMethods.LVM_GETHEADER, IntPtr.Zero, ref columnHeader);
			IntPtr targetColumn = new IntPtr(col);

			// With only the format bit in the mask, the get and set calls touch just fmt and leave
			// text, width and image alone.
			columnHeader.mask = NativeMethods.HDI_FORMAT;
			NativeMethods.SendMessageEx(headerHandle, NativeMethods.HDM_GETITEM, targetColumn, ref columnHeader);
			columnHeader.fmt &= ~(NativeMethods.HDF_SORTUP | NativeMethods.HDF_SORTDOWN);
			NativeMethods.SendMessageEx(headerHandle, NativeMethods.HDM_SETITEM, targetColumn, ref columnHeader);
		}

		/// <summary>
		/// ソートマークをセットします。
		/// </summary>
		private static void SetSortMark(IntPtr handle, int col, bool asc) {
			// Same read-modify-write as ClearSortMark, but this one sets exactly one of the two
			// arrow bits.
			var columnHeader = new NativeMethods.HDITEM();

			IntPtr headerHandle = NativeMethods.SendMessageEx(handle, NativeMethods.LVM_GETHEADER, IntPtr.Zero, ref columnHeader);
			IntPtr targetColumn = new IntPtr(col);

			// 現在の状態を取得
			columnHeader.mask = NativeMethods.HDI_FORMAT;
			NativeMethods.SendMessageEx(headerHandle, NativeMethods.HDM_GETITEM, targetColumn, ref columnHeader);

			// 昇順と降順で表示変更
			if( asc ) {
				// Clearing the opposite bit first makes sure a header never shows both arrows at
				// once.
				columnHeader.fmt &= ~NativeMethods.HDF_SORTDOWN;
				columnHeader.fmt |= NativeMethods.HDF_SORTUP;
			} else {
				columnHeader.fmt &= ~NativeMethods.HDF_SORTUP;
				columnHeader.fmt |= NativeMethods.HDF_SORTDOWN;
			}

			NativeMethods.SendMessageEx(headerHandle, NativeMethods.HDM_SETITEM, targetColumn, ref columnHeader);
		}

		/// <summary>
		/// カラム押下されました。
		/// </summary>
		private void ListViewDeviceInfo_ColumnClick(object sender, ColumnClickEventArgs e) {
			// The constructor always sets a sorter, so the null branch runs only if it was removed
			// elsewhere. That branch sorts but draws no arrow.
			var current = m_listViewDeviceInfo.ListViewItemSorter;
			if( current == null ) {
				m_listViewDeviceInfo.ListViewItemSorter = new CustomItemSorter(e.Column, true);
			} else {
				CustomItemSorter sorter = current as CustomItemSorter;
				int col = sorter.Column;
				bool asc = sorter.Ascending;

				// Clicking the same column flips the direction. For example, column 3 ascending
				// becomes column 3 descending, and the arrow follows.
				if( col == e.Column ) {
					// 前回と同じ列なので昇順・降順を変更
					m_listViewDeviceInfo.ListViewItemSorter = new CustomItemSorter(col, !asc);
					SetSortMark(m_listViewDeviceInfo.Handle, e.Column, !asc);
				} else {
					// 前回と異なる列なので以前のソートマークを消して今回のソートマークをつける
					m_listViewDeviceInfo.ListViewItemSorter = new CustomItemSorter(e.Column, asc);
					// A new column keeps the previous direction. For example, column 0 descending
					// followed by a click on column 3 gives column 3 descending, and the arrow on
					// column 0 is removed.
					ClearSortMark(m_listViewDeviceInfo.Handle, col);
					SetSortMark(m_listViewDeviceInfo.Handle, e.Column, asc);
				}
			}
		}

		#endregion

		#region 選択が変更された

		/// <summary>
		/// 選択が変更されました。
		/// </summary>
		private void ListViewDeviceInfo_SelectedIndexChanged(object sender, EventArgs e) {
			// Identify and Browse are enabled whenever a row is selected. Browse may then be
			// turned off again just below.
			bool enabled = m_listViewDeviceInfo.SelectedIndices.Count == 0 ? false : true;
			m_buttonBrowse.Enabled = enabled;
			m_buttonIdentify.Enabled = enabled;

			// Browse stays enabled only if the selected model and firmware have a web UI, matching
			// the check in OpenBrowser.
			if( enabled ) {
				var item = m_listViewDeviceInfo.SelectedItems[0];
				string modelName = item.Text;
				string firmVer = item.SubItems[2].Text;
				if( !BrowseManager.HasWebUI(modelName, firmVer) ) {
					m_buttonBrowse.Enabled = false;
				}
			}
		}

		/// <summary>
		/// ダブルクリックされました。
		/// </summary>
		private void ListViewDeviceInfo_DoubleClick(object sender, EventArgs e) {
			// Double-clicking follows the same rules as the Browse button: one selected row with a
			// web UI.
			OpenBrowser();
		}

		#endregion

		#region メニュー

		/// <summary>
		/// 終了メニューが押下されました。
		/// </summary>
		private void ToolStripMenuItemExit_Click(object sender, EventArgs e) {
			// Under Mono Application.Exit does not raise FormClosed, so the form is closed first
			// to end the running tools as Close does.
			Close();
			System.Windows.Forms.Application.Exit();
		}

		/// <summary>
		/// Aboutメニューが押下されました。
		/// </summary>
		private void ToolStripMenuItemAbout_Click(object sender, EventArgs e) {
			// Shows the version text in a message box titled "About".
			MessageBox.Show(AppVersion, AboutTitle);
		}

		/// <summary>
		/// ファームウェア更新が押下されました。
		/// </summary>
		private void ToolStripMenuItemUpdate_Click(object sender, EventArgs e) {
			// The menu item and the Firmware Update button open the same dialog. Both are disabled
			// together while a tool runs.
			OpenUpdateDialog();
		}

		/// <summary>
		/// 法的情報が押下されました。
		/// </summary>
		private void ToolStripMenuItemLegal_Click(object sender, EventArgs e) {
			OpenLegalDialog();
		}

		/// <summary>
		/// インポートメニューが押下されました。
		/// </summary>
		private void ToolStripMenuItemImport_Click(object sender, EventArgs e) {
			// The using block disposes the file dialog on every path, including cancel.
			using(var openFileDialog = new OpenFileDialog()) {
				// filterを設定する
				openFileDialog.Filter = FilterCSV;

				// ダイアログを表示する
				if( openFileDialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK ) {
					// キャンセルされたので何もしない
					return;
				}

				// 読み込む
				string filePath = openFileDialog.FileName;
				// Only a file that loads successfully opens the IP search dialog with its detail
				// settings shown. A failed load ends here with no message.
				if( m_browseManager.LoadDeviceListFile(filePath) ) {
					var tcpDeviceSearchDlg = new TcpDeviceSearchDialog(m_browseManager);
					tcpDeviceSearchDlg.ShowDetailSetting();
					tcpDeviceSearchDlg.ShowDialog(this);
				}
			}
		}

		/// <summary>
		/// エクスポートメニューが押下されました。
		/// </summary>
		private void ToolStripMenuItemExport_Click(object sender, EventArgs e) {
			// The default file name includes the current local time to the second, in the form
			// DeviceList_yyyyMMdd_HHmmss.csv, so repeated exports get different names.
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = FilterCSV;
			saveFileDialog.FileName = string.Format("DeviceList_{0}.csv", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
			// ダイアログを表示する
			if( saveFileDialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK ) {
				// キャンセルされたので何もしない
				return;
			}
			// 保存する
			string savePath = saveFileDialog.FileName;
			// A failed save is reported in a message box titled with the form's caption.
			if( !m_browseManager.SaveDeviceListFile(savePath) ) {
				MessageBox.Show(this, SaveErrorMessage, Text);
			}
		}

		/// <summary>
		/// TCP デバイス検索が押下されました。
		/// </summary>
		private void ToolStripMenuItemTcpDeviceSearch_Click(object sender, EventArgs e) {
			// Opens the search-by-IP dialog modally, with the shared manager.
			var dlg = new TcpDeviceSearchDialog(m_browseManager);
			dlg.ShowDialog(this);
		}

		#endregion

		/// <summary>
		/// 列を描画します。
		/// </summary>
		private void ListViewDeviceInfo_DrawSubItem(object sender, DrawListViewSubItemEventArgs e) {
			// Only the web UI column is drawn here. Every other cell uses default drawing, and
			// rows without a web UI leave this cell blank.
			if( e.Header == columnHeaderWebUI ) {
				// WebUIの起動ボタン
				var modelName = e.Item.Text;
				var firmVer = e.Item.SubItems[2].Text;
				if( BrowseManager.HasWebUI(modelName, firmVer) ) {
					// Image 0 is the WebUI.png entry loaded in InitializeComponent. The image is
					// centred horizontally and aligned to the top of the cell. For example, a
					// 60-pixel column and a 16-pixel image give an offset of 22.
					var webImage = m_imageList.Images[0];
					var x = e.Bounds.X + (e.Bounds.Width - webImage.Width) / 2;
					var y = e.Bounds.Y;
					e.Graphics.DrawImage(webImage, x, y);
				}
			} else {
				// 既定の描画
				e.DrawDefault = true;
			}
		}

		/// <summary>
		/// カラムを描画します。
		/// </summary>
		private void ListViewDeviceInfo_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e) {
			// 既定の描画
			e.DrawDefault = true;
		}

		/// <summary>
		/// リストがクリックされました。
		/// </summary>
		private void ListViewDeviceInfo_MouseClick(object sender, MouseEventArgs e) {
			// Stores the click point because ItemClicked does not provide where the list was
			// clicked. CopyToClipboard uses it later to pick the column.
			if( e.Button.HasFlag(MouseButtons.Right) ) {
				m_clickPos = e.Location;
				m_contextMenuStrip.Show(m_listViewDeviceInfo, e.Location);
			}
		}

		/// <summary>
		/// コンテキストメニューがクリックされました。
		/// </summary>
		private void ContextMenuStrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e) {
			// The item is matched by its text "Copy", so renaming that menu text stops copying.
			if( e.ClickedItem.Text == "Copy" ) {
				CopyToClipboard(m_clickPos);
			}
		}

		/// <summary>
		/// クリップボードにコピーします。
		/// </summary>
		/// <param name="pos">クリックした座標</param>
		private void CopyToClipboard(System.Drawing.Point pos) {
			// Copies from the selected row. The click point only decides which column's text is
			// copied.
			if( m_listViewDeviceInfo.SelectedIndices.Count != 1 ) {
				return;
			}

			int index = m_listViewDeviceInfo.SelectedIndices[0];
			var item = m_listViewDeviceInfo.Items[index];

			// クリックした列を調べる
			int x = 0;
			// Adds up the column widths from the left. For example, widths 100, 100, 100 and 120
			// with X = 250 pick column 2, which spans 200 to 300. A point exactly on a border goes
			// to the left column.
			for(int i = 0; i < m_listViewDeviceInfo.Columns.Count; i++) {
				int w = m_listViewDeviceInfo.Columns[i].Width;
				if( x <= pos.X && pos.X <= x + w ) {
					// クリップボードにコピー
					string s = item.SubItems[i].Text;
					// Clipboard.SetText throws on null or empty text, so an empty cell clears the
					// clipboard instead.
					if( s != null && s != "" ) {
						// Clipboard errors, such as another process holding the clipboard, are
						// ignored, and the copy does nothing.
						try {
							Clipboard.SetText(s);
						} catch {
							// 何もしない
						}
					} else {
						try {
							Clipboard.Clear();
						} catch {
							// 何もしない
						}
					}
					break;
				}
				x += w;
			}
		}

		/// <summary>
		/// ファームウェア更新ボタンがクリックされました。
		/// </summary>
		private void ButtonUpdate_Click(object sender, EventArgs e) {
			// Same dialog as the File menu entry.
			OpenUpdateDialog();
		}

		/// <summary>
		/// ファームウェア更新ダイアログを開きます。
		/// </summary>
		private void OpenUpdateDialog() {
			// Modal, owned by this form, and disposed once it closes.
			var dlg = new FirmwareUpdateDialog(m_browseManager);
			dlg.ShowDialog(this);
			dlg.Dispose();
		}

		/// <summary>
		/// 法的情報ダイアログを開きます。
		/// </summary>
		private void OpenLegalDialog() {
			// Shown with no owner argument, and disposed after it closes.
			var dlg = new LegalDialog();
			dlg.ShowDialog();
			dlg.Dispose();
		}

		#region ツールメニュー

		/// <summary>
		/// Preset Recall メニューが押下されました。
		/// </summary>
		private void presetRecallPToolStripMenuItem_Click(object sender, EventArgs e) {
			// The relative path is resolved against the process's current directory. If the
			// executable is missing, the click does nothing.
			var file = new FileInfo(Path.Combine(ToolsFolder, ExePresetRecall));
			if( !file.Exists ) {
				return;
			}

			// 起動済みなら終了している場合のみ再起動する
			if( m_procPresetRecall != null ) {
				if( m_procPresetRecall.HasExited ) {
					m_procPresetRecall.StartInfo.Arguments = CreateToolArguments();
					m_procPresetRecall.Start();
				}
				UpdateRefreshButtonEnable();
				return;
			}

			try {
				m_procPresetRecall = new Process();
				m_procPresetRecall.StartInfo.FileName = file.FullName;
				m_procPresetRecall.StartInfo.Arguments = CreateToolArguments();
				// Exited is raised only when EnableRaisingEvents is true. It arrives off the UI
				// thread, which is why UpdateRefreshButtonEnable uses Invoke.
				m_procPresetRecall.EnableRaisingEvents = true;
				m_procPresetRecall.Exited += PresetRecallProcess_Exited;
				m_procPresetRecall.Start();
			} catch {
				// A tool that could not be started is not kept, so HasExited is never asked of it.
				m_procPresetRecall.Dispose();
				m_procPresetRecall = null;
			}
			// Runs after a start attempt, whether it succeeded or failed, so the controls match
			// whether any tool is running.
			UpdateRefreshButtonEnable();
		}

		/// <summary>
		/// PresetRecall が終了しました。
		/// </summary>
		private void PresetRecallProcess_Exited(object sender, EventArgs e) {
			// Re-enables the controls once no tool is left running.
			UpdateRefreshButtonEnable();
		}

		/// <summary>
		/// Room Combine Wizard メニューが押下されました。
		/// </summary>
		private void roomCombineWizardRToolStripMenuItem_Click(object sender, EventArgs e) {
			// Same start and restart pattern as Preset Recall, for this tool's executable and
			// field.
			var file = new FileInfo(Path.Combine(ToolsFolder, ExeRoomCombiner));
			if( !file.Exists ) {
				return;
			}

			// 起動済みなら終了している場合のみ再起動する
			if( m_procRoomCombiner != null ) {
				if( m_procRoomCombiner.HasExited ) {
					m_procRoomCombiner.StartInfo.Arguments = CreateToolArguments();
					m_procRoomCombiner.Start();
				}
				UpdateRefreshButtonEnable();
				return;
			}

			try {
				m_procRoomCombiner = new Process();
				m_procRoomCombiner.StartInfo.FileName = file.FullName;
				m_procRoomCombiner.StartInfo.Arguments = CreateToolArguments();
				m_procRoomCombiner.EnableRaisingEvents = true;
				m_procRoomCombiner.Exited += RoomCombinerProcess_Exited;
				m_procRoomCombiner.Start();
			} catch {
				// A tool that could not be started is not kept, so HasExited is never asked of it.
				m_procRoomCombiner.Dispose();
				m_procRoomCombiner = null;
			}
			UpdateRefreshButtonEnable();
		}

		/// <summary>
		/// RoomCombiner が終了しました。
		/// </summary>
		private void RoomCombinerProcess_Exited(object sender, EventArgs e) {
			UpdateRefreshButtonEnable();
		}

		/// <summary>
		/// CTL-BN1 Settings メニューが押下されました。
		/// </summary>
		private void CTL_BN1SettingsToolStripMenuItem_Click(object sender, EventArgs e) {
			// Same start and restart pattern as Preset Recall, for this tool's executable and
			// field.
			var file = new FileInfo(Path.Combine(ToolsFolder, ExeCTLBN1Setting));
			if( !file.Exists ) {
				return;
			}

			// 起動済みなら終了している場合のみ再起動する
			if( m_procCTLBN1Setting != null ) {
				if( m_procCTLBN1Setting.HasExited ) {
					m_procCTLBN1Setting.StartInfo.Arguments = CreateToolArguments();
					m_procCTLBN1Setting.Start();
				}
				UpdateRefreshButtonEnable();
				return;
			}

			try {
				m_procCTLBN1Setting = new Process();
				m_procCTLBN1Setting.StartInfo.FileName = file.FullName;
				m_procCTLBN1Setting.StartInfo.Arguments = CreateToolArguments();
				m_procCTLBN1Setting.EnableRaisingEvents = true;
				m_procCTLBN1Setting.Exited += CTLBN1SettingProcess_Exited;
				m_procCTLBN1Setting.Start();
			} catch {
				// A tool that could not be started is not kept, so HasExited is never asked of it.
				m_procCTLBN1Setting.Dispose();
				m_procCTLBN1Setting = null;
			}
			UpdateRefreshButtonEnable();
		}

		/// <summary>
		/// CTL-BN1Settings が終了しました。
		/// </summary>
		private void CTLBN1SettingProcess_Exited(object sender, EventArgs e) {
			UpdateRefreshButtonEnable();
		}

		#endregion

		/// <summary>
		/// ツールメニューからの起動中は [更新系ボタン] を Disable にする.
		/// </summary>
		private void UpdateRefreshButtonEnable() {
			// Can be reached from a process's Exited event, so it re-runs itself on the UI thread
			// first.
			if( InvokeRequired ) {
				Invoke(new UpdateRefreshButtonDelegate(UpdateRefreshButtonEnable));
				return;
			}
			// Covers more than the timer tick does: the Firmware Update button and its menu item
			// also follow the tools' state.
			var isEnabled = IsRefreshButtonEnabled();
			m_buttonRefresh.Enabled = isEnabled;
			m_buttonNetwork.Enabled = isEnabled;
			m_buttonUpdate.Enabled = isEnabled;
			updateUToolStripMenuItem.Enabled = isEnabled;
		}

		/// <summary>
		/// メニューから起動したツールの動作状況を確認して [更新系ボタン] の Enabled を返す.
		/// ツールの起動中なら Disable を返す.
		/// </summary>
		public bool IsRefreshButtonEnabled() {
			// Returns false if any of the three tools has been started and not yet exited. A null
			// field counts as not running.
			var enabled = true;
			if( (m_procPresetRecall != null) &&
				(!m_procPresetRecall.HasExited) ) {
				enabled = false;
			}
			if( (m_procRoomCombiner != null) &&
				(!m_procRoomCombiner.HasExited) ) {
				enabled = false;
			}
			if( (m_procCTLBN1Setting != null) &&
				(!m_procCTLBN1Setting.HasExited) ) {
				enabled = false;
			}

			return enabled;
		}

		/// <summary>
		/// Deviceをリストアップして起動オプションを生成する.
		/// </summary>
		private string CreateToolArguments() {
			// Builds "-N:<interface index>" followed by one quoted "-D:" argument per row, in the
			// list's current display order, all separated by spaces.
			var argumentList = new List<string>();

			// ネットワークインターフェイスインデックス
			string selectInterfaceName = m_browseManager.GetNetworkInterfaceName();
			// Index 0 is used when no interface has the chosen name.
			var index = ToNetworkInterfaceIndex(selectInterfaceName);
			var networkIndex = string.Format("-N:{0}", index);
			argumentList.Add(networkIndex);

			for(int i = 0; i < m_listViewDeviceInfo.Items.Count; i++) {
				var deviceInfo = m_listViewDeviceInfo.Items[i].Tag as DeviceInfo;
				var modelName = deviceInfo.ModelName;
				var label = deviceInfo.Label;
				var firmVer = deviceInfo.FirmVer;
				var ip = deviceInfo.IPAddress;
				var mac = deviceInfo.MacAddress;
				var password = deviceInfo.Password;
				// Any search type other than the three named ones stays empty, leaving an empty
				// field between two slashes.
				var searchType = "";
				switch( deviceInfo.SearchType ) {
					case DeviceInfo.DeviceSearchType.YSDP: {
							searchType = "YSDP";
							break;
						}
					case DeviceInfo.DeviceSearchType.SCP: {
							searchType = "SCP";
							break;
						}
					case DeviceInfo.DeviceSearchType.HTTP: {
							searchType = "HTTP";
							break;
						}
				}
				// Seven slash-separated fields in fixed order: model/label/firmware/IP/MAC/search
				// type/password. For example: -D:M/L/F/I/A/YSDP/P.
				var device = string.Format("-D:{0}/{1}/{2}/{3}/{4}/{5}/{6}", modelName, label, firmVer, ip, mac, searchType, password);
				// Quoting keeps spaces in labels or passwords inside a single argument.
				argumentList.Add(QuoteArgument(device));
			}

			return string.Join(" ", argumentList);
		}

		/// <summary>
		/// コマンドライン引数を1つの引数として扱われるように引用符で囲みます.
		/// </summary>
		/// <param name="arg">引数.</param>
		/// <returns>引用符で囲んだ引数.</returns>
		private static string QuoteArgument(string arg) {
			// Follows the Windows command-line parsing rules. Backslashes are doubled only before
			// a quote or at the end, and each quote gets one more backslash. For example, a\"b
			// becomes "a\\\"b", and abc\ becomes "abc\\".
			var sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach(char c in arg) {
				if( c == '\\' ) {
					backslashes++;
					continue;
				}
				if( c == '"' ) {
					// Before a quote, n backslashes become 2n + 1: the doubled ones stay literal,
					// and the extra one escapes the quote.
					sb.Append('\\', backslashes * 2 + 1);
				} else {
					sb.Append('\\', backslashes);
				}
				backslashes = 0;
				sb.Append(c);
			}
			// Trailing backslashes are doubled so that the closing quote is not read as escaped.
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		/// <summary>
		/// NetworkInterfaceの名前から対応するインデックスに変換します.
		/// </summary>
		/// <param name="name">NetworkInterfaceの名前.</param>
		/// <returns>NetworkInterfaceのインデックス.</returns>
		private int ToNetworkInterfaceIndex(string name) {
			// Stays 0 when no interface's name matches.
			int index = 0;
			var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			foreach(var n in networkInterfaces) {
				if( n.Name == name ) {
					// Uses the interface's IPv4 index, the number passed to the tools after -N:.
					index = n.GetIPProperties().GetIPv4Properties().Index;
					break;
				}
			}
			return index;
		}

		/// <summary>
		/// フォームが閉じられたときに呼び出されます.
		/// </summary>
		private void MainForm_FormClosed(object sender, FormClosedEventArgs e) {
			// Kills every tool that is still running and disposes all three Process objects. Tools
			// are not left running after the form closes.
			if( m_procPresetRecall != null ) {
				if( !m_procPresetRecall.HasExited ) {
					m_procPresetRecall.Kill();
				}
				m_procPresetRecall.Dispose();
			}
			if( m_procRoomCombiner != null ) {
				if( !m_procRoomCombiner.HasExited ) {
					m_procRoomCombiner.Kill();
				}
				m_procRoomCombiner.Dispose();
			}
			if( m_procCTLBN1Setting != null ) {
				if( !m_procCTLBN1Setting.HasExited ) {
					m_procCTLBN1Setting.Kill();
				}
				m_procCTLBN1Setting.Dispose();
			}
		}

		/// <summary>
		/// リソースの破棄をします。
		/// </summary>
		protected override void Dispose(bool disposing) {
			// components holds the image list and the context menu, as set up in
			// InitializeComponent.
			if( disposing && (components != null) ) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region コンポーネントの初期化

		/// <summary>
		/// コンポーネントを初期化します。
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.Windows.Forms.Label label3;
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.m_buttonNetwork = new System.Windows.Forms.Button();
			this.m_buttonRefresh = new System.Windows.Forms.Button();
			this.m_buttonClose = new System.Windows.Forms.Button();
			this.m_buttonBrowse = new System.Windows.Forms.Button();
			this.m_listViewDeviceInfo = new System.Windows.Forms.ListView();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderWebUI = new System.Windows.Forms.ColumnHeader();
			this.m_buttonIdentify = new System.Windows.Forms.Button();
			this.m_menuStrip = new System.Windows.Forms.MenuStrip();
			this.m_toolStripMenuItemFile = new System.Windows.Forms.ToolStripMenuItem();
			this.updateUToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.m_toolStripMenuItemExit = new System.Windows.Forms.ToolStripMenuItem();
			this.optionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.tCPDeviceSearchTToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.importIToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exportEToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolsTToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.presetRecallPToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.roomCombineWizardRToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.cTLBN1SettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.m_toolStripMenuItemHelp = new System.Windows.Forms.ToolStripMenuItem();
			this.m_toolStripMenuItemAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.legalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.m_imageList = new System.Windows.Forms.ImageList(this.components);
			this.m_contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.m_buttonUpdate = new System.Windows.Forms.Button();
			label3 = new System.Windows.Forms.Label();
			this.m_menuStrip.SuspendLayout();
			this.m_contextMenuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// label3
			// 
			label3.AutoSize = true;
			label3.Location = new System.Drawing.Point(12, 32);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(96, 12);
			label3.TabIndex = 0;
			label3.Text = "Detected Devices";
			// 
			// m_buttonNetwork
			// 
			this.m_buttonNetwork.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.m_buttonNetwork.Location = new System.Drawing.Point(12, 306);
			this.m_buttonNetwork.Name = "m_buttonNetwork";
			this.m_buttonNetwork.Size = new System.Drawing.Size(75, 23);
			this.m_buttonNetwork.TabIndex = 3;
			this.m_buttonNetwork.Text = "Network";
			this.m_buttonNetwork.UseVisualStyleBackColor = true;
			this.m_buttonNetwork.Click += new System.EventHandler(this.ButtonNetwork_Click);
			// 
			// m_buttonRefresh
			// 
			this.m_buttonRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.m_buttonRefresh.Location = new System.Drawing.Point(727, 27);
			this.m_buttonRefresh.Name = "m_buttonRefresh";
			this.m_buttonRefresh.Size = new System.Drawing.Size(75, 23);
			this.m_buttonRefresh.TabIndex = 1;
			this.m_buttonRefresh.Text = "Refresh";
			this.m_buttonRefresh.UseVisualStyleBackColor = true;
			this.m_buttonRefresh.Click += new System.EventHandler(this.ButtonRefresh_Click);
			// 
			// m_buttonClose
			// 
			this.m_buttonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_buttonClose.Location = new System.Drawing.Point(727, 306);
			this.m_buttonClose.Name = "m_buttonClose";
			this.m_buttonClose.Size = new System.Drawing.Size(75, 23);
			this.m_buttonClose.TabIndex = 7;
			this.m_buttonClose.Text = "Close";
			this.m_buttonClose.UseVisualStyleBackColor = true;
			this.m_buttonClose.Click += new System.EventHandler(this.ButtonClose_Click);
			// 
			// m_buttonBrowse
			// 
			this.m_buttonBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_buttonBrowse.Enabled = false;
			this.m_buttonBrowse.Location = new System.Drawing.Point(646, 306);
			this.m_buttonBrowse.Name = "m_buttonBrowse";
			this.m_buttonBrowse.Size = new System.Drawing.Size(75, 23);
			this.m_buttonBrowse.TabIndex = 6;
			this.m_buttonBrowse.Text = "Browse";
			this.m_buttonBrowse.UseVisualStyleBackColor = true;
			this.m_buttonBrowse.Click += new System.EventHandler(this.ButtonBrowse_Click);
			// 
			// m_listViewDeviceInfo
			// 
			this.m_listViewDeviceInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.m_listViewDeviceInfo.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.columnHeader4,
				this.columnHeader5,
				this.columnHeader6,
				this.columnHeader8,
				this.columnHeader1,
				this.columnHeader2,
				this.columnHeaderWebUI});
			this.m_listViewDeviceInfo.FullRowSelect = true;
			this.m_listViewDeviceInfo.HideSelection = false;
			this.m_listViewDeviceInfo.Location = new System.Drawing.Point(12, 56);
			this.m_listViewDeviceInfo.MultiSelect = false;
			this.m_listViewDeviceInfo.Name = "m_listViewDeviceInfo";
			this.m_listViewDeviceInfo.OwnerDraw = true;
			this.m_listViewDeviceInfo.Size = new System.Drawing.Size(790, 244);
			this.m_listViewDeviceInfo.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.m_listViewDeviceInfo.TabIndex = 2;
			this.m_listViewDeviceInfo.UseCompatibleStateImageBehavior = false;
			this.m_listViewDeviceInfo.View = System.Windows.Forms.View.Details;
			this.m_listViewDeviceInfo.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ListViewDeviceInfo_ColumnClick);
			this.m_listViewDeviceInfo.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.ListViewDeviceInfo_DrawColumnHeader);
			this.m_listViewDeviceInfo.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.ListViewDeviceInfo_DrawSubItem);
			this.m_listViewDeviceInfo.SelectedIndexChanged += new System.EventHandler(this.ListViewDeviceInfo_SelectedIndexChanged);
			this.m_listViewDeviceInfo.DoubleClick += new System.EventHandler(this.ListViewDeviceInfo_DoubleClick);
			this.m_listViewDeviceInfo.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ListViewDeviceInfo_MouseClick);
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Model";
			this.columnHeader4.Width = 100;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "Label";
			this.columnHeader5.Width = 100;
			// 
			// columnHeader6
			// 
			this.columnHeader6.Text = "Version";
			this.columnHeader6.Width = 100;
			// 
			// columnHeader8
			// 
			this.columnHeader8.Text = "IP Address";
			this.columnHeader8.Width = 120;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "MAC Address";
			this.columnHeader1.Width = 160;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Subnet Mask";
			this.columnHeader2.Width = 120;
			// 
			// columnHeaderWebUI
			// 
			this.columnHeaderWebUI.Text = "Web UI";
			// 
			// m_buttonIdentify
			// 
			this.m_buttonIdentify.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.m_buttonIdentify.Enabled = false;
			this.m_buttonIdentify.Location = new System.Drawing.Point(565, 306);
			this.m_buttonIdentify.Name = "m_buttonIdentify";
			this.m_buttonIdentify.Size = new System.Drawing.Size(75, 23);
			this.m_buttonIdentify.TabIndex = 5;
			this.m_buttonIdentify.Text = "Identify";
			this.m_buttonIdentify.UseVisualStyleBackColor = true;
			this.m_buttonIdentify.Click += new System.EventHandler(this.ButtonIdentify_Click);
			// 
			// m_menuStrip
			// 
			this.m_menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.m_toolStripMenuItemFile,
				this.optionToolStripMenuItem,
				this.toolsTToolStripMenuItem,
				this.m_toolStripMenuItemHelp});
			this.m_menuStrip.Location = new System.Drawing.Point(0, 0);
			this.m_menuStrip.Name = "m_menuStrip";
			this.m_menuStrip.Size = new System.Drawing.Size(814, 24);
			this.m_menuStrip.TabIndex = 8;
			this.m_menuStrip.Text = "menuStrip1";
			// 
			// m_toolStripMenuItemFile
			// 
			this.m_toolStripMenuItemFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.updateUToolStripMenuItem,
				this.toolStripSeparator1,
				this.m_toolStripMenuItemExit});
			this.m_toolStripMenuItemFile.Name = "m_toolStripMenuItemFile";
			this.m_toolStripMenuItemFile.Size = new System.Drawing.Size(51, 20);
			this.m_toolStripMenuItemFile.Text = "File(&F)";
			// 
			// updateUToolStripMenuItem
			// 
			this.updateUToolStripMenuItem.Name = "updateUToolStripMenuItem";
			this.updateUToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
			this.updateUToolStripMenuItem.Text = "Firmware Update(&U)";
			this.updateUToolStripMenuItem.Click += new System.EventHandler(this.ToolStripMenuItemUpdate_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(176, 6);
			// 
			// m_toolStripMenuItemExit
			// 
			this.m_toolStripMenuItemExit.Name = "m_toolStripMenuItemExit";
			this.m_toolStripMenuItemExit.ShortcutKeyDisplayString = "Alt+F4";
			this.m_toolStripMenuItemExit.Size = new System.Drawing.Size(179, 22);
			this.m_toolStripMenuItemExit.Text = "Exit(&X)";
			this.m_toolStripMenuItemExit.Click += new System.EventHandler(this.ToolStripMenuItemExit_Click);
			// 
			// optionToolStripMenuItem
			// 
			this.optionToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.tCPDeviceSearchTToolStripMenuItem,
				this.toolStripSeparator3,
				this.importIToolStripMenuItem,
				this.exportEToolStripMenuItem});
			this.optionToolStripMenuItem.Name = "optionToolStripMenuItem";
			this.optionToolStripMenuItem.Size = new System.Drawing.Size(116, 20);
			this.optionToolStripMenuItem.Text = "Search Options(&O)";
			// 
			// tCPDeviceSearchTToolStripMenuItem
			// 
			this.tCPDeviceSearchTToolStripMenuItem.Name = "tCPDeviceSearchTToolStripMenuItem";
			this.tCPDeviceSearchTToolStripMenuItem.Size = new System.Drawing.Size(195, 22);
			this.tCPDeviceSearchTToolStripMenuItem.Text = "Search by IP address(&S)";
			this.tCPDeviceSearchTToolStripMenuItem.Click += new System.EventHandler(this.ToolStripMenuItemTcpDeviceSearch_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(192, 6);
			// 
			// importIToolStripMenuItem
			// 
			this.importIToolStripMenuItem.Name = "importIToolStripMenuItem";
			this.importIToolStripMenuItem.Size = new System.Drawing.Size(195, 22);
			this.importIToolStripMenuItem.Text = "Search by file";
			this.importIToolStripMenuItem.Click += new System.EventHandler(this.ToolStripMenuItemImport_Click);
			// 
			// exportEToolStripMenuItem
			// 
			this.exportEToolStripMenuItem.Name = "exportEToolStripMenuItem";
			this.exportEToolStripMenuItem.Size = new System.Drawing.Size(195, 22);
			this.exportEToolStripMenuItem.Text = "Save device file";
			this.exportEToolStripMenuItem.Click += new System.EventHandler(this.ToolStripMenuItemExport_Click);
			// 
			// toolsTToolStripMenuItem
			// 
			this.toolsTToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.presetRecallPToolStripMenuItem,
				this.roomCombineWizardRToolStripMenuItem,
				this.cTLBN1SettingsToolStripMenuItem});
			this.toolsTToolStripMenuItem.Name = "toolsTToolStripMenuItem";
			this.toolsTToolStripMenuItem.Size = new System.Drawing.Size(60, 20);
			this.toolsTToolStripMenuItem.Text = "Tools(&T)";
			// 
			// presetRecallPToolStripMenuItem
			// 
			this.presetRecallPToolStripMenuItem.Name = "presetRecallPToolStripMenuItem";
			this.presetRecallPToolStripMenuItem.Size = new System.Drawing.Size(256, 22);
			this.presetRecallPToolStripMenuItem.Text = "Preset Recall(&P)";
			this.presetRecallPToolStripMenuItem.Click += new System.EventHandler(this.presetRecallPToolStripMenuItem_Click);
			// 
			// roomCombineWizardRToolStripMenuItem
			// 
			this.roomCombineWizardRToolStripMenuItem.Name = "roomCombineWizardRToolStripMenuItem";
			this.roomCombineWizardRToolStripMenuItem.Size = new System.Drawing.Size(256, 22);
			this.roomCombineWizardRToolStripMenuItem.Text = "Divide / Combine Room Wizard(&R)";
			this.roomCombineWizardRToolStripMenuItem.Click += new System.EventHandler(this.roomCombineWizardRToolStripMenuItem_Click);
			// 
			// cTLBN1SettingsToolStripMenuItem
			// 
			this.cTLBN1SettingsToolStripMenuItem.Name = "cTLBN1SettingsToolStripMenuItem";
			this.cTLBN1SettingsToolStripMenuItem.Size = new System.Drawing.Size(256, 22);
			this.cTLBN1SettingsToolStripMenuItem.Text = "CTL-BN1 Configuration Settings(&C)";
			this.cTLBN1SettingsToolStripMenuItem.Click += new System.EventHandler(this.CTL_BN1SettingsToolStripMenuItem_Click);
			// 
			// m_toolStripMenuItemHelp
			// 
			this.m_toolStripMenuItemHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.m_toolStripMenuItemAbout,
				this.legalToolStripMenuItem});
			this.m_toolStripMenuItemHelp.Name = "m_toolStripMenuItemHelp";
			this.m_toolStripMenuItemHelp.Size = new System.Drawing.Size(61, 20);
			this.m_toolStripMenuItemHelp.Text = "Help(&H)";
			// 
			// m_toolStripMenuItemAbout
			// 
			this.m_toolStripMenuItemAbout.Name = "m_toolStripMenuItemAbout";
			this.m_toolStripMenuItemAbout.Size = new System.Drawing.Size(123, 22);
			this.m_toolStripMenuItemAbout.Text = "About(&A)";
			this.m_toolStripMenuItemAbout.Click += new System.EventHandler(this.ToolStripMenuItemAbout_Click);
			// 
			// legalToolStripMenuItem
			// 
			this.legalToolStripMenuItem.Name = "legalToolStripMenuItem";
			this.legalToolStripMenuItem.Size = new System.Drawing.Size(123, 22);
			this.legalToolStripMenuItem.Text = "Legal(&L)";
			this.legalToolStripMenuItem.Click += new System.EventHandler(this.ToolStripMenuItemLegal_Click);
			// 
			// m_imageList
			// 
			this.m_imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("m_imageList.ImageStream")));
			this.m_imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.m_imageList.Images.SetKeyName(0, "WebUI.png");
			// 
			// m_contextMenuStrip
			// 
			this.m_contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.copyToolStripMenuItem});
			this.m_contextMenuStrip.Name = "m_contextMenuStrip";
			this.m_contextMenuStrip.Size = new System.Drawing.Size(102, 26);
			this.m_contextMenuStrip.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.ContextMenuStrip_ItemClicked);
			// 
			// copyToolStripMenuItem
			// 
			this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
			this.copyToolStripMenuItem.Size = new System.Drawing.Size(101, 22);
			this.copyToolStripMenuItem.Text = "Copy";
			// 
			// m_buttonUpdate
			// 
			this.m_buttonUpdate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.m_buttonUpdate.Location = new System.Drawing.Point(93, 306);
			this.m_buttonUpdate.Name = "m_buttonUpdate";
			this.m_buttonUpdate.Size = new System.Drawing.Size(122, 23);
			this.m_buttonUpdate.TabIndex = 4;
			this.m_buttonUpdate.Text = "Firmware Update";
			this.m_buttonUpdate.UseVisualStyleBackColor = true;
			this.m_buttonUpdate.Click += new System.EventHandler(this.ButtonUpdate_Click);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(814, 341);
			this.Controls.Add(this.m_buttonUpdate);
			this.Controls.Add(this.m_buttonIdentify);
			this.Controls.Add(this.m_buttonNetwork);
			this.Controls.Add(this.m_buttonRefresh);
			this.Controls.Add(this.m_buttonClose);
			this.Controls.Add(this.m_buttonBrowse);
			this.Controls.Add(this.m_listViewDeviceInfo);
			this.Controls.Add(label3);
			this.Controls.Add(this.m_menuStrip);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.m_menuStrip;
			this.MaximizeBox = false;
			this.MinimumSize = new System.Drawing.Size(800, 200);
			this.Name = "MainForm";
			this.Text = "RM Device Finder";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
			this.Shown += new System.EventHandler(this.MainForm_Shown);
			this.m_menuStrip.ResumeLayout(false);
			this.m_menuStrip.PerformLayout();
			this.m_contextMenuStrip.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		#region カスタムソート

		/// <summary>
		/// カスタムソートクラスです。
		/// </summary>
		private class CustomItemSorter : System.Collections.IComparer {
			/// <summary>
			/// 列番号です。
			/// </summary>
			private int m_column;

			/// <summary>
			/// 列番号です。
			/// </summary>
			public int Column {
				get { return m_column; }
			}

			/// <summary>
			/// 昇順ならtrue
			/// </summary>
			public bool Ascending {
				get { return m_ascending; }
			}
			/// <summary>
			/// Defaults to true, so the parameterless constructor means column 0 ascending.
			/// </summary>
			private bool m_ascending = true;

			/// <summary>
			/// コンストラクタです。
			/// </summary>
			public CustomItemSorter() {
				// NOP
			}

			/// <summary>
			/// コンストラクタです。
			/// </summary>
			/// <param name="col">列番号</param>
			/// <param name="ascending">昇順ならtrue</param>
			public CustomItemSorter(int col, bool ascending) {
				// Stores the column and direction. A sorter never changes, and ColumnClick
				// replaces it with a new one instead.
				m_column = col;
				m_ascending = ascending;
			}

			/// <summary>
			/// 比較します。
			/// </summary>
			public int Compare(object x, object y) {
				// Compares the display text of the sorted column. Both rows need at least m_column
				// + 1 sub-items, which AppendDevice always adds.
				string sx = ((ListViewItem)x).SubItems[m_column].Text;
				string sy = ((ListViewItem)y).SubItems[m_column].Text;
				int rc = 0;
				switch(m_column) {
					case 3: {// IP Address
						rc = CompareIPAddress(sx, sy);
						break;
					}
					default: {
						rc = string.Compare(sx, sy);
						break;
					}
				}

				// 降順なら反対にする
				return m_ascending ? rc : rc * -1;
			}

			/// <summary>
			/// IPアドレスを比較します。
			/// </summary>
			/// <returns>X が Y より小さい場合は負の数、
			/// X が Y と等しい場合は 0、
			/// X が Y より大きい場合は正の数</returns>
			private int CompareIPAddress(string x, string y) {
				// Parses both texts into IPAddress values before comparing their bytes.
				IPAddress ipx;
				IPAddress.TryParse(x, out ipx);
				IPAddress ipy;
				IPAddress.TryParse(y, out ipy);

				int result = 0;
				byte[] bx = ipx.GetAddressBytes();
				byte[] by = ipy.GetAddressBytes();
				// Compares only as many bytes as the shorter address has, so an IPv4 address and
				// an IPv6 address with the same leading bytes compare as equal.
				int end = Math.Min(bx.Length, by.Length);
				for(int i = 0; i < end; i++) {
					// The first differing byte decides the order. The result lies between -255 and
					// 255, and its sign is all that Compare uses.
					result = bx[i] - by[i];
					if( result != 0 ) {
						break;
					}
				}
				return result;
			}

		}
		#endregion

		/// <summary>
		/// ソートマーク操作
		/// </summary>
		public static class NativeMethods {
			/// <summary>
			/// Flag to get or set the header item format.
			/// </summary>
			public const int HDI_FORMAT = 0x0004;

			/// <summary>
			/// Up
			/// </summary>
			public const int HDF_SORTUP = 0x0400;

			/// <summary>
			/// Down
			/// </summary>
			public const int HDF_SORTDOWN = 0x0200;

			/// <summary>
			/// Retrieves the handle to the header control of a list-view control.
			/// </summary>
			public const int LVM_GETHEADER = 0x101F;

			/// <summary>
			/// Get the attributes of a header item.
			/// </summary>
			public const int HDM_GETITEM = 0x120B;

			/// <summary>
			/// Set the attributes of a header item.
			/// </summary>
			public const int HDM_SETITEM = 0x120C;

			/// <summary>
			/// メソッド
			/// </summary>
			/// <param name="handle">ハンドル</param>
			/// <param name="msg">メッセージ</param>
			/// <param name="wParam">wParam</param>
			/// <param name="lParam">lParam</param>
			/// <returns>結果</returns>
			[DllImport("User32.dll", EntryPoint = "SendMessage")]
			internal static extern IntPtr SendMessageEx(IntPtr handle, int msg, IntPtr wParam, ref HDITEM lParam);

			/// <summary>
			/// ヘッダー項目の情報
			/// </summary>
			public struct HDITEM {
				/// <summary>
				/// Mask
				/// </summary>
				public int mask;

				/// <summary>
				/// Item width
				/// </summary>
				public int cxy;

				/// <summary>
				/// Text
				/// </summary>
				[MarshalAs(UnmanagedType.LPTStr)]
				public string pszText;

				/// <summary>
				/// Bitmap
				/// </summary>
				private System.IntPtr hbm;

				/// <summary>
				/// Text width
				/// </summary>
				public int cchTextMax;

				/// <summary>
				/// HDF_SORTUP, HDF_SORTDOWN
				/// </summary>
				public int fmt;

				/// <summary>
				/// Application-supplied data
				/// </summary>
				public int lParam;

				/// <summary>
				/// Index to the system image list
				/// </summary>
				public int iImage;

				/// <summary>
				/// Offset of the header item within the header control
				/// </summary>
				public int iOrder;
			}
		}

		/// <summary>
		/// デバイス情報です。
		/// </summary>
		private delegate void DeviceInfoDelegate(DeviceInfo info);

		/// <summary>
		/// デバイス情報を変更します。
		/// </summary>
		private delegate void ChangeDeviceInfoDelegate(string ip, DeviceInfo info);

		/// <summary>
		/// 再検出ボタンの状態を変更します。
		/// </summary>
		private delegate void UpdateRefreshButtonDelegate();
	}
}
