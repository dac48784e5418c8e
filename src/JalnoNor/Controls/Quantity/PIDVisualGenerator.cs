/*
 * Builds the editor for a PID quantity and seeds its gains. MakeEditorBasic lays out title and
 * symbol, then dependency slots 0 to 4 for feedback, target and the three gains, then the output
 * limits, and ends with Fit. SetDefaults writes into the same slot numbers, so the editor's slot
 * indices and the defaults must stay in agreement.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;


namespace JalnoNor.Controls.Quantity
{
    public class PIDVisualGenerator : QuantityVisualGenerator
    {
        public PIDVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q) { }
        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);

            q.AddTitle(Quantity.Title);
            q.AddPropertyEditField("Title", "title", false);
            q.AddPropertyEditField("Symbol", "symbol", false);
            q.AddDependencyEditField("Target Value", 1, true);
            // Feedback is slot 0 but is listed after the target in slot 1, so the order on screen
            // does not follow the slot index.
            q.AddDependencyEditField("Feedback",0,false);
            q.AddDependencyEditField("Proportional Gain", 2, true);
            q.AddDependencyEditField("Integral Gain", 3, true);
            q.AddDependencyEditField("Derivative Gain", 4, true);
            q.AddPropertyEditField("Output Maximum", "max");
            q.AddPropertyEditField("Output minimum", "min");

            q.Fit();
            return q;
        }

        internal override void SetDefaults()
        {
            // Gain slots 2, 3 and 4 get 1, 0 and 0, so only the proportional gain starts nonzero.
            // Target and feedback in slots 0 and 1 are left as they are.
            Quantity.setDependency(2, 1f);
            Quantity.setDependency(3, 0f);
            Quantity.setDependency(4, 0f);
        }
    }
}
