/*
 * Blocks mouse-wheel scrolling on a combo box while its list is closed, so the wheel cannot change
 * the selection; the drop-down open and close overrides keep the flag that WndProc checks.
 */
using System;
using System.Windows.Forms;

namespace Ixdalin.Vms.Client.MonitorWallControl.Gui
{
    #region Monitor Wall Control's own combo box control

    /// <summary>
    ///     NoWheelComboBox
    /// 
    /// This class represents a ComboBox Control without MouseWheel support
    /// </summary>
    public sealed class NoWheelComboBox : ComboBox
    {
        private bool isDropped;
        private const int WM_MOUSEWHEEL = 0x20a;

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

        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // Returning without calling the base handler drops the wheel message, while an open
            // list still gets it and can scroll.
            if (message.Msg == WM_MOUSEWHEEL && !isDropped)
                return;

            base.WndProc(ref message);
        }
    }

    #endregion
}
