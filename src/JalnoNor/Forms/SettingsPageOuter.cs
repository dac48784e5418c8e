using JalnoNor.Graphics;

namespace JalnoNor.Forms
{
    /// <summary>
    /// A settings page. AddButton lays the buttons out left to right with a 10 px gap, starting
    /// a new line below when the next one would pass the right edge. A button joins the page when
    /// the page is placed, unless a row has taken it by then, so it is drawn once.
    /// </summary>
    public class SettingsPageOuter : RectangularPatch
    {
        float nextLeft = 10, nextTop = 10, lineBottom = 10;

        public SettingsPageOuter(string name, SharedResources themedResources, VisualState vs) : base(name, themedResources, vs)
        {
        }

        public void AddButton(DXControl button)
        {
            if (nextLeft > 10 && nextLeft + button.Width > Width - 10)
            {
                nextLeft = 10;
                nextTop = lineBottom + 10;
            }
            button.VisualStates.SetLocation(nextLeft, nextTop, true);
            OnAdded += (s, e) => { if (button.Parent == null) AddDXControl(button); };
            nextLeft += button.Width + 10;
            if (nextTop + button.Height > lineBottom) lineBottom = nextTop + button.Height;
        }
    }
}
