/*
 * Signature for mouse event handlers: the sender and its MouseEventArgs.
 */
namespace System.Windows.Forms {
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
}
