/*
 * Message box icons None, Question and Information, with the values 0, 32 and 64.
 */
namespace System.Windows.Forms {
    public enum MessageBoxIcon {
        None = 0,
        Question = 32,
        Information = 64
    }
}
