using JalnoNor.Graphics;
using System.Windows.Forms;

namespace JalnoNor.Controls
{
    /// <summary>
    /// A square button that shows one shared image and takes its looks from a preset.
    /// </summary>
    public class DXImageButton : RectangularPatch
    {
        public DXImageButton(string name, SharedResources themedResources, VisualPresets preset, string imageName)
            : base(name, themedResources, new VisualState()
            {
                Width = 50,
                Height = 50,
                Image = themedResources.GetDXImage(imageName)
            })
        {
            Cursor = Cursors.Hand;
            preset.Setup(this, true);
        }
    }
}
