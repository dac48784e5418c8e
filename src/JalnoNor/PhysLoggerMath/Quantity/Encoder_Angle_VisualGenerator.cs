using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using CSharpMath.SkiaSharp;
using SkiaSharp;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    /// <summary>
    /// Edits an encoder chain through the filter quantity, which is the one passed to the base. The
    /// source field is redirected to the edge counter.
    /// </summary>
    class Encoder_Angle_VisualGenerator : QuantityVisualGenerator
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

        public override QuantityVisual MakeEditorBasic()
        {
            var editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 650, 575);
            editor.AddTitle((string)Quantity.Title);
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            editor.AddDependencyEditField(edgeCounter, "Source", 0, false);
            // With no quantity given, slot 1 belongs to the filter quantity itself.
            editor.AddDependencyEditField("Filter cutoff frequency", 1, true);
            
            editor.Fit();
            return editor;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return this.MakeInputIcon("Encoder_Angle");
        }
    }
}
