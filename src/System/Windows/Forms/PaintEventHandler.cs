/*
 * Signature for paint event handlers: the sender and its PaintEventArgs.
 */
namespace System.Windows.Forms {
    public delegate void PaintEventHandler(object sender, PaintEventArgs e);
}
