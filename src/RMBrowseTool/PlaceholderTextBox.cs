/*
 * Draws grey placeholder text over an empty text box. After the normal paint message is handled,
 * Placeholder is painted vertically centred in the client area, so it disappears once any text is
 * typed.
 */
using System.Windows.Forms;
using System.Drawing;

namespace RMBrowseTool
{
    class PlaceholderTextBox : TextBox
    {
        public string Placeholder { get; set; } = "";

        const int WM_PAINT = 0x000F;

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if ((m.Msg == WM_PAINT) && (this.Text == ""))
            {
                using (Graphics g = this.CreateGraphics())
                {
                    var flags = TextFormatFlags.VerticalCenter;
                    TextRenderer.DrawText(g, Placeholder, this.Font, this.ClientRectangle, Color.LightGray, flags);
                }
            }
        }
    }
}
