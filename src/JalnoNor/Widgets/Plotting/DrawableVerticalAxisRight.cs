using JalnoNor.Graphics;

namespace JalnoNor.Widgets.Plotting
{
    /// <summary>
    /// A y axis whose tick labels and title are drawn on the right of the plot area.
    /// </summary>
    public class DrawableVerticalAxisRight : DrawableVerticalAxis
    {
        public DrawableVerticalAxisRight(SharedResources sharedResources) : base(sharedResources)
        {
        }

        protected override bool OnRight => true;

        /// <summary>
        /// To be called after the unit of the axis or of its series changed: the range is fitted
        /// again to the converted values.
        /// </summary>
        public void NotifyAxisUnitChanged()
        {
            ResetBounds();
        }
    }
}
