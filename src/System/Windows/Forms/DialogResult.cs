/*
 * Dialog results OK, Cancel and Yes, numbered as Windows Forms numbers them.
 */
namespace System.Windows.Forms {
    public enum DialogResult {
        OK = 1,
        Cancel = 2,
        Yes = 6
    }
}
