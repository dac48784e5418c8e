/*
 * Message box button sets OK, YesNo and RetryCancel, with the values 0, 4 and 5.
 */
namespace System.Windows.Forms {
    public enum MessageBoxButtons {
        OK = 0,
        YesNo = 4,
        RetryCancel = 5
    }
}
