/*
 * Builds the editor and icon for an encoder angular velocity, a chain of edge counter,
 * count-to-rotation stage, filter and differentiator, with the differentiator passed to the base.
 * SaveState records the positions of the other three stages under "q1" to "q3", and ResumeState
 * looks them up again in Quantity.HW.quantities.Qs. With the two-argument constructor those three
 * fields stay null until ResumeState runs, so it must come before MakeEditorBasic or SaveState.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using CSharpMath.SkiaSharp;
using SkiaSharp;
using JalnoNor.Wizard;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    class Encoder_AngularVelocity_VisualGenerator : QuantityVisualGenerator, ICompoundQuantityVisualGenerator
    {
        LoggerTerminalQuantity edgeCounter;
        LoggerTerminalQuantity countToRotation;
        LoggerTerminalQuantity differntiator;
        LoggerTerminalQuantity filter;

        /// <summary>
        /// The filter comes before the differentiator in the parameters, so callers must keep that
        /// order.
        /// </summary>
        public Encoder_AngularVelocity_VisualGenerator(SharedResources themedResources, LoggerTerminalQuantity edgeCounter, LoggerTerminalQuantity countToRotation,LoggerTerminalQuantity filter , LoggerTerminalQuantity differntiator) : base(themedResources, differntiator)
        {
            this.edgeCounter = edgeCounter;
            this.countToRotation = countToRotation;
            this.filter = filter;
            this.differntiator = differntiator;
        }

        /// <summary>
        /// Used when a session or workspace is opened; ResumeState sets the other stages.
        /// </summary>
        public Encoder_AngularVelocity_VisualGenerator(SharedResources themedResources, LoggerTerminalQuantity differntiator) : base(themedResources, differntiator)
        {
            this.differntiator = differntiator;
        }

        public override QuantityVisual MakeEditorBasic()
        {
            var editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 650, 575);
            editor.AddTitle((string)Quantity.Title);
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            editor.AddDependencyEditField(edgeCounter, "Source", 0, false);
            // Both dependency fields name the stage they edit: the edge counter for the source and
            // the filter for the cutoff.
            editor.AddDependencyEditField(filter, "Filter cutoff frequency", 1, true);
            
            editor.Fit();
            return editor;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return this.MakeInputIcon("Encoder_AngularDisplacement");
        }

        public void SaveState(DataSaver ds)
        {
            ds.Args["q1"] = edgeCounter.QIndex.ToString();
            ds.Args["q2"] = countToRotation.QIndex.ToString();
            ds.Args["q3"] = filter.QIndex.ToString();
        }

        public void ResumeState(DataSaver ds)
        {
            edgeCounter = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q1"])];
            countToRotation = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q2"])];
            // The keys must match the ones SaveState writes.
            filter = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q3"])];
        }
    }
}
