/*
 * Signature for key event handlers: the sender and its KeyEventArgs.
 */
namespace System.Windows.Forms {
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}
