/*
 * Builds an editor for a quantity with two inputs, A and B in dependency slots 0 and 1, and two
 * outputs in slots 2 and 3, used when the comparison is true or false. It also adds title, symbol
 * and unit fields. SetDefaults gives both output slots starting values, so they are set before the
 * user picks them.
 */
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Controls.Quantity
{
    public class BinaryComparatorVisualGenerator : QuantityVisualGenerator
    {
        public BinaryComparatorVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
        }
        public override QuantityVisual MakeEditorBasic()
        {
            var qV = QuantityVisual.BeginEditor(SharedResources, Quantity);
            qV.AddTitle(Quantity.Title);
            qV.AddPropertyEditField("Title", "title");
            qV.AddPropertyEditField("Symbol", "symbol");
            qV.AddUnitEditField();
            qV.AddDependencyEditField("A", 0);
            qV.AddDependencyEditField("B", 1);
            qV.AddDependencyEditField("Output when true", 2);
            qV.AddDependencyEditField("Output when false", 3);
            qV.Fit();
            return qV;
        }

        #region override
        /// <summary>
        /// Slot 2, the output when true, gets 1 and slot 3, the output when false, gets 0.
        /// </summary>
        internal override void SetDefaults()
        {
            Quantity.setDependency(2, 1);
            Quantity.setDependency(3, 0);
        }
        #endregion
    }
}
