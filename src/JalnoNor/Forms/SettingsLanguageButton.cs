using JalnoNor.Graphics;
using System.Windows.Forms;

namespace JalnoNor.Forms
{
    /// <summary>
    /// One language choice on the languages settings page: a square button for the language's
    /// image and title, both set by the owner.
    /// </summary>
    public class SettingsLanguageButton : RectangularPatch
    {
        public SettingsLanguageButton(SharedResources themedResources)
            : base("language button", themedResources, new VisualState()
            {
                Width = 150,
                Height = 150,
                Text = new DXString(themedResources, "", 18)
            })
        {
            Cursor = Cursors.Hand;
            VisualPresets.TripleVisualState.Setup(this, true);
        }
    }
}
