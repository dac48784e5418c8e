/*
 * Flags enum of font styles: Regular sets no bit and Italic sets bit 2.
 */
namespace System.Drawing {
    [Flags]
    public enum FontStyle {
        Regular = 0,
        Italic = 2
    }
}
