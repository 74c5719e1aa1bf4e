using System.Windows.Forms;

namespace Compatibility.MessageManager
{
    static class Dialog
    {
        // Shows the message modally and returns the button the user chose.
        public static DialogResult Message (string caption, string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
