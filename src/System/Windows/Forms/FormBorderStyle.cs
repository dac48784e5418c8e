/*
 * Form border styles from None to FixedToolWindow, numbered 0 to 5 in order.
 */
namespace System.Windows.Forms {
    public enum FormBorderStyle {
        None = 0,
        FixedSingle = 1,
        Fixed3D = 2,
        FixedDialog = 3,
        Sizable = 4,
        FixedToolWindow = 5
    }
}
