/*
 * Menu item type that passes its arguments to ToolStripItem and adds nothing else.
 */
namespace System.Windows.Forms
{
    public class ToolStripMenuItem : ToolStripItem
    {
        public ToolStripMenuItem(string name, JalnoNor.SharedResources sharedResources, JalnoNor.Graphics.VisualState vs) : base (name, sharedResources, vs)
        {
        }
    }

}
