using System.Reflection;
using JalnoNor;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class ExtremaTests
    {
        /// <summary>
        /// The Extrema widget (Extensions menu) takes a steady reading as its min and max, and a
        /// quantity dragged over it and away puts back the one it had with those extremes.
        /// </summary>
        [Fact]
        public void TheExtremaTakeASteadyReadingAndKeepItWhenADragPassesOver()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            var widget = new Extrema("numeric indicator", sr, hw, 0, 0, 400, 300);
            var zone = (DropZone)typeof(Extrema).GetField("qDropZone", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(widget);
            float extreme(string name) => (float)typeof(Extrema).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(widget);
            // Two pulse generators, left unset: both read a steady 0 while the logger does not run.
            var low = hw.MakeNewQuantity(ClassIDs.Defined.SquarePulseGenerator);
            var other = hw.MakeNewQuantity(ClassIDs.Defined.SquarePulseGenerator);

            widget.AdvertizeDropZones(new QuantityVisual("q", sr, low, new VisualState()));
            zone.NotifyMouseEnter(zone, null);
            zone.NotifyMouseUp(zone, null);
            widget.FeedData(1);
            Assert.Equal((0f, 0f), (extreme("minValue"), extreme("maxValue")));

            widget.AdvertizeDropZones(new QuantityVisual("q", sr, other, new VisualState()));
            zone.NotifyMouseEnter(zone, null);
            zone.NotifyMouseLeave(zone, null);
            Assert.Equal((0f, 0f), (extreme("minValue"), extreme("maxValue")));
        }
    }
}
