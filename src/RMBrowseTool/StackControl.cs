/*
 * Subclasses TabControl to answer one window message (0x1328) itself, returning 1, outside design
 * mode.
 */
using System.Windows.Forms;
using System;

namespace RMBrowseTool
{
    public partial class StackControl : TabControl
    {
        public StackControl()
        {
            InitializeComponent();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x1328 && !this.DesignMode)
            {
                m.Result = new IntPtr(1);
                return;
            }

            base.WndProc(ref m);
        }
    }
}
