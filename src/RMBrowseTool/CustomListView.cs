/*
 * A ListView drawn by its owner. Column 4 shows each row's update status as text or a progress
 * bar, with a label that blinks. Column 5 shows an embedded web UI image when
 * BrowseManager.HasWebUI accepts the row's model and firmware. Every other column and the headers
 * use default drawing. A thread-pool timer flips a blink flag and repaints the whole control on
 * the UI thread. Status drawing applies only to CustomListViewItem rows, and column 5 takes the
 * model from the item text and the firmware from sub-item 2.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace RMBrowseTool {
    /// <summary>
    /// 標準リストビューではColumnを幅を固定すると端数が適用されないために
    /// 見た目が悪いので描画位置のcustomもついでにしたListView
    /// </summary>
    internal class CustomListView : ListView, IDisposable {
        /// <summary>
        /// Update state and percent for one row, read by OnDrawSubItem when the status column is
        /// painted.
        /// </summary>
        public class DeviceStatusInfo{
            public UpdateStatus Status { get; set; }
            public int Progress { get; set; }
            /// <summary>
            /// Both waiting and updating read "Updating...", StartError shows as "Skip", and a
            /// status not listed gives "".
            /// </summary>
            public string ToStatusString() {
                string retStr = "";
                switch (Status) {
                    case UpdateStatus.None:
                        retStr = "";
                        break;
                    case UpdateStatus.UpdateWait:
                        retStr = "Updating...";
                        break;
                    case UpdateStatus.Updating:
                        retStr = "Updating...";
                        break;
                    case UpdateStatus.Error:
                        retStr = "Error";
                        break;
                    case UpdateStatus.Skip:
                        retStr = "Skip";
                        break;
                    case UpdateStatus.StartError:
                        retStr = "Skip";
                        break;
                    case UpdateStatus.Complete:
                        retStr = "Complete";
                        break;
                    case UpdateStatus.Failed:
                        retStr = "Failed";
                        break;
                    case UpdateStatus.Success:
                        retStr = "Success";
                        break;
                    // A VXL1 update that also sent the Dante file ends with Sending_DANTE.
                    case UpdateStatus.Sending_DANTE:
                    case UpdateStatus.SendFinish:
                        retStr = "Firmware sent";
                        break;
                }
                return retStr;
            }
        }

        public class CustomListViewItem : ListViewItem {
            /// <summary>
            /// Created with each item, so OnDrawSubItem never finds it null.
            /// </summary>
            public CustomListView.DeviceStatusInfo DeviceStatusInfo = new CustomListView.DeviceStatusInfo();
        }

        delegate void BlinkDelegate();
        /// <summary>
        /// Toggled on the timer thread and read when painting the progress label.
        /// </summary>
        bool m_blinkText = false;
        System.Threading.Timer m_blinkTimer = null;
        bool m_disposed = false;
        public CustomListView() {
            DoubleBuffered = true;
            // Due time 0 and a period of 750 ms, so the label changes colour every 750 ms, one
            // full cycle every 1.5 s.
            m_blinkTimer = new System.Threading.Timer(BlinkTimer_callback, this, 0, 750);
            // With OwnerDraw set, painting goes through the OnDraw overrides below.
            OwnerDraw = true;
        }

        private void BlinkTimer_callback(Object state){
            m_blinkText = ! m_blinkText;
            if (this.InvokeRequired){
                // Painting has to happen on the UI thread; Invoke blocks the timer thread until
                // the repaint finishes. A tick that comes while the handle is destroyed, as the
                // form closes, has nothing left to paint.
                try {
                    this.Invoke(new BlinkDelegate(UpdateBlink));
                } catch (InvalidOperationException) {
                }
                return;
            }
            UpdateBlink();
        }

        private void UpdateBlink() {
            // Refresh invalidates and repaints the whole control at once, on every tick.
            this.Refresh();
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e) {
            e.DrawDefault = true;
            base.OnDrawColumnHeader(e);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e) {
            // ステータスカラムなので状態によってはプログレス描画があるかも
            if (e.ColumnIndex == 4) {
                CustomListViewItem item = e.Item as CustomListViewItem;
                if (item != null) {
                    DeviceStatusInfo statusInfo = item.DeviceStatusInfo;
                    if ((statusInfo.Status == UpdateStatus.Updating) ||
                        (statusInfo.Status == UpdateStatus.UpdateWait)) {
                            // A bar is drawn only while waiting or updating; every other status is
                            // drawn as text.
                            DrawProgress(e.Graphics, e.Bounds, statusInfo.Progress);
                    } else {
                        DrawText(e.Graphics, e.Bounds, statusInfo.ToStatusString());
                    }
                } else {
                    // CustomListViewItemでない項目は
                    // デフォルトの描画で
                    e.DrawDefault = true;
                    base.OnDrawSubItem(e);
                }
            } else if (e.ColumnIndex == 5) {
                // WebUIカラム
                // Hasの表示
                string model = e.Item.Text;
                // Relies on the column layout: model in the item text, firmware version in
                // sub-item 2.
                string firmVer = e.Item.SubItems[2].Text;
                if (BrowseManager.HasWebUI(model, firmVer)) {
                    // The image is loaded from the embedded resource on every paint and disposed
                    // after it.
                    using (Bitmap imgBitmap = new Bitmap(this.GetType(), "WebUI.png")) {
                        // Centered horizontally and aligned to the top of the cell.
                        int imgLeft = e.Bounds.X + (e.Bounds.Width - imgBitmap.Width) / 2;
                        int imgTop = e.Bounds.Y;
                        e.Graphics.DrawImage(imgBitmap, imgLeft, imgTop);
                    }
                }
            } else {
                e.DrawDefault = true;
                base.OnDrawSubItem(e);
            }
        }

        /// <summary>
        /// The label sits at the left; the outline starts 63 px in and the fill 2 px further. For a
        /// 170 px cell at rate 50, the fill is (170-70+1)*50/100 = 50 px inside a 104 px outline.
        /// </summary>
        private void DrawProgress(Graphics gr, Rectangle bounds, int rate) {
            // プログレスインジケーター
            int indicatorX = bounds.X + 63;
            int indicatorY = bounds.Y + 3;
            int indicatorWidth = bounds.Width - 66;
            int indicatorHeight = bounds.Height - 6;
            // プログレスバー
            int progressX = bounds.X + 65;
            int progressY = bounds.Y + 5;
            int progressWidth = (bounds.Width - 70 + 1) * rate / 100;
            int progressHeight = bounds.Height - 10 + 1;
            // テキスト
            Rectangle textRect = bounds;
            textRect.X += 3;
            textRect.Y += 1;
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Center;
            gr.DrawString("Updating...", this.Font, (m_blinkText)?Brushes.Black:Brushes.LightGray, textRect, format);
            format.Dispose();
            // 他エラー状態だったりで比較するrate値が入っていないstatus(abort等)
            if (rate >= 0) {
                gr.DrawRectangle(Pens.Black, indicatorX, indicatorY, indicatorWidth, indicatorHeight);
                gr.FillRectangle(Brushes.Black, progressX, progressY, progressWidth, progressHeight);
            }
        }
        
        /// <summary>
        /// Same position and alignment as the progress label, but always black.
        /// </summary>
        private void DrawText(Graphics gr, Rectangle bounds, string text) {
            // テキスト
            Rectangle textRect = bounds;
            textRect.X += 3;
            textRect.Y += 1;
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Center;
            gr.DrawString(text, this.Font, Brushes.Black, textRect, format);
            format.Dispose();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes the timer stop and the base disposal happen only once.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (m_disposed) {
                return;
            }
            if (disposing) {
                if (m_blinkTimer != null) {
                    // The timer is stopped before disposal so no callback fires on a disposed
                    // control.
                    m_blinkTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    m_blinkTimer.Dispose();
                    m_blinkTimer = null;
                }
            }
            m_disposed = true;
            base.Dispose(disposing);
        }
    }
}
