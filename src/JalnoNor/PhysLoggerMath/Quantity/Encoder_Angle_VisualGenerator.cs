/*
 * Builds the editor and icon for an encoder angle, a compound of an edge counter, a
 * count-to-rotation stage and a filter, where the filter is the quantity passed to the base.
 * SaveState stores only the edge-counter and count-to-rotation positions, since the filter is the
 * quantity passed to the base. With the two-argument constructor, ResumeState must run before
 * MakeEditorBasic or SaveState, because both read edgeCounter and countToRotation.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using CSharpMath.SkiaSharp;
using SkiaSharp;
using JalnoNor.Wizard;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    class Encoder_Angle_VisualGenerator : QuantityVisualGenerator, ICompoundQuantityVisualGenerator
    {
        LoggerTerminalQuantity edgeCounter;
        LoggerTerminalQuantity countToRotation;
        LoggerTerminalQuantity filter;

        public Encoder_Angle_VisualGenerator(SharedResources themedResources, LoggerTerminalQuantity edgeCounter, LoggerTerminalQuantity countToRotation, LoggerTerminalQuantity filter) : base(themedResources, filter)
        {
            this.edgeCounter = edgeCounter;
            this.countToRotation = countToRotation;
            this.filter = filter;
        }

        /// <summary>
        /// Used when a session or workspace is opened; ResumeState sets the edge counter and the
        /// count-to-rotation stage.
        /// </summary>
        public Encoder_Angle_VisualGenerator(SharedResources themedResources, LoggerTerminalQuantity filter) : base(themedResources, filter)
        {
            this.filter = filter;
        }

        public override QuantityVisual MakeEditorBasic()
        {
            var editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 650, 575);
            editor.AddTitle((string)Quantity.Title);
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            // Slot 0 is edited through the edge counter, which stays null on the restore path
            // until ResumeState runs.
            editor.AddDependencyEditField(edgeCounter, "Source", 0, false);
            editor.AddDependencyEditField("Filter cutoff frequency", 1, true);
            
            editor.Fit();
            return editor;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return this.MakeInputIcon("Encoder_Angle");
        }

        public void SaveState(DataSaver ds)
        {
            // ResumeState uses each stored number as an index into Quantity.HW.quantities.Qs, so
            // QIndex must name that position.
            ds.Args["q1"] = edgeCounter.QIndex.ToString();
            ds.Args["q2"] = countToRotation.QIndex.ToString();
        }

        public void ResumeState(DataSaver ds)
        {
            edgeCounter = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q1"])];
            countToRotation = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q2"])];
        }
    }
}
