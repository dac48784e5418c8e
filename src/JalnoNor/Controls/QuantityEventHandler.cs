/*
 * Signature for handlers of quantity events, taking the sender and QuantityEventArgs.
 */
namespace JalnoNor.Controls
{
    public delegate void QuantityEventHandler(object sender, QuantityEventArgs e);
}
