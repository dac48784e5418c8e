using JalnoNor.Graphics;

namespace JalnoNor.Forms
{
    /// <summary>
    /// The settings page that holds the number format and significant figures rows.
    /// </summary>
    public class PlotLocalizationHost : RectangularPatch
    {
        public PlotLocalizationHost(string name, SharedResources themedResources, VisualState vs) : base(name, themedResources, vs)
        {
        }
    }
}
