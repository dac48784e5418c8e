/*
 * Default-button choices for a message box; only Button1, value 0, is declared.
 */
namespace System.Windows.Forms {
    public enum MessageBoxDefaultButton {
        Button1 = 0
    }
}
