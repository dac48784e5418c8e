/*
 * Builds the editor for a range-bounded quantity. It holds a title, a source in dependency slot 0,
 * and upper and lower limits edited as properties under the keys "up" and "low", and ends with Fit
 * to size the panel.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Controls.Quantity
{
    /// <summary>
    /// Implements the editor of a range constrained quantity with all standard UI.
    /// </summary>
    public class RangeVisualGenerator : QuantityVisualGenerator
    {
       public RangeVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q) { }
        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);
            q.AddTitle(Quantity.Title);
            q.AddPropertyEditField("Title", "title", false);
            // The source is a dependency slot, while the two limits below are plain properties
            // addressed by key.
            q.AddDependencyEditField("Source",0, true);
            q.AddPropertyEditField("Upper Limit", "up");
            q.AddPropertyEditField("Lower Limit", "low");

            q.Fit();
            return q;
        }
    }
}
