/*
 * Show returns DialogResult.OK at once without displaying anything.
 */
using System.Windows.Forms;

namespace ZennoZo.DNCPort
{
    public class FolderBrowserDialog
    {
        public DialogResult Show()
        {
            var res = DialogResult.OK;
            return res;
        }
    }
}
