/*
 * Signature for handlers of drop events, taking the sender and DropEventArgs.
 */
namespace JalnoNor.Controls
{
    public delegate void DropEventHandler(object sender, DropEventArgs e);
}
