using JalnoNor.Graphics;
using System.Windows.Forms;

namespace JalnoNor.Controls
{
    /// <summary>
    /// A one-line option button with the three-state look (normal, enlarged on hover, active on
    /// press). Its text is set by the owner.
    /// </summary>
    public class CheckButton : RectangularPatch
    {
        public CheckButton(SharedResources themedResources)
            : base("check button", themedResources, new VisualState()
            {
                Width = 310,
                Height = 40,
                Text = new DXString(themedResources, "", 11)
            })
        {
            Cursor = Cursors.Hand;
            VisualPresets.TripleVisualState.Setup(this, true);
        }
    }
}
