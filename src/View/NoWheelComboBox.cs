/*
 * Ignores mouse-wheel messages while the list is closed, so wheeling over a closed box does not
 * change its selection. isDropped tracks the open state through the drop-down overrides.
 */
using System;
using System.Windows.Forms;

namespace Ixdalin.Vms.Client.MonitorWallControl.View 
{
    /// <summary>
    /// Combobox that doesn't break around if mouse wheeled when dropped down
    /// </summary>
    public sealed class NoWheelComboBox : ComboBox
    {
        private const int WmMousewheel = 522; // 0x020A

        private bool isDropped;

        protected override void OnDropDown(EventArgs e)
        {
            isDropped = true;
            base.OnDropDown(e);
        }

        protected override void OnDropDownClosed(EventArgs e)
        {
            isDropped = false;
            base.OnDropDownClosed(e);
        }

        protected override void WndProc(ref Message message)
        {
            // While the list is open, wheel messages pass through and scroll the list.
            if (message.Msg == WmMousewheel && !isDropped)
            {
                return;
            }
            base.WndProc(ref message);
        }
    }
}
