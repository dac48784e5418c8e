/*
 * Form start positions: Manual is 0 and CenterScreen is 1.
 */
namespace System.Windows.Forms {
    public enum FormStartPosition {
        Manual = 0,
        CenterScreen = 1
    }
}
