/*
 * Holds one keyboard shortcut as a fixed combination of Alt, Ctrl and Shift flags and a key code.
 * The constructor sets all four, and the properties only read them back.
 */
using System.Windows.Forms;

namespace TCPUDP
{
    class MyShortcutKey
    {
        private bool isAlt;
        private bool isCtrl;
        private bool isShift;
        private Keys keyCode;

        internal MyShortcutKey(bool isAlt, bool isCtrl, bool isShift, Keys keyCode)
        {
            this.isAlt = isAlt;
            this.isCtrl = isCtrl;
            this.isShift = isShift;
            this.keyCode = keyCode;
        }

        internal bool IsAlt
        {
            get { return isAlt; }
        }

        internal bool IsCtrl
        {
            get { return isCtrl; }
        }

        internal bool IsShift
        {
            get { return isShift; }
        }

        internal Keys KeyCode
        {
            get { return keyCode; }
        }
    }
}
