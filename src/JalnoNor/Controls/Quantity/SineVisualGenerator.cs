/*
 * Defines editors for four waveform generator quantities: sawtooth, triangular, square pulse and
 * sine. Each builds a panel with the default header and its own image. It then adds dependency
 * slots 0 to 2 for frequency, amplitude and offset, followed by its own extras, and ends with Fit.
 * Each SetDefaults writes frequency 2, amplitude 5 and offset 0 into those same slots, so the slot
 * numbers in the editor and in SetDefaults must match.
 */
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Controls.Quantity
{
    public class SawToothVisualGenerator : QuantityVisualGenerator
    {
        public SawToothVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q) { }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);

            q.AddDefaultHeader();
            q.AddImage("SawtoothGenerator_Editor");
            q.AddDependencyEditField("Frequency", 0, true);
            q.AddDependencyEditField("Amplitude", 1, true);
            q.AddDependencyEditField("Offset", 2, true);
            // Inversion is a property under the key "inverted", not a dependency slot, so
            // SetDefaults does not touch it.
            q.AddBooleanPropertyEditField("Inverted", "inverted", "No", "Yes", "Click to Enable", "Click to Disable");

            q.Fit();
            return q;
        }

        internal override void SetDefaults()
        {
            Quantity.setDependency(0, 2f);
            Quantity.setDependency(1, 5f);
            Quantity.setDependency(2, 0f);
        }
    }

    /// <summary>
    /// Same fields, slots and defaults as the sawtooth generator; only the image key differs.
    /// </summary>
    public class TraingularWaveVisualGenerator : QuantityVisualGenerator
    {
        public TraingularWaveVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q) { }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);

            q.AddDefaultHeader();

            q.AddImage("TriangularWaveGenerator_Editor");
            q.AddDependencyEditField("Frequency", 0, true);
            q.AddDependencyEditField("Amplitude", 1, true);
            q.AddDependencyEditField("Offset", 2, true);
            q.AddBooleanPropertyEditField("Inverted", "inverted", "No", "Yes", "Click to Enable", "Click to Disable");

            q.Fit();
            return q;
        }

        internal override void SetDefaults()
        {
            Quantity.setDependency(0, 2f);
            Quantity.setDependency(1, 5f);
            Quantity.setDependency(2, 0f);
        }
    }

    public class SquarePulseVisualGenerator : QuantityVisualGenerator
    {
        public SquarePulseVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q) { }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);

            q.AddDefaultHeader();

            q.AddImage("SquarePulseGenerator_Editor");
            q.AddDependencyEditField("Frequency", 0, true);
            q.AddDependencyEditField("Amplitude", 1, true);
            q.AddDependencyEditField("Offset", 2, true);
            // Duty cycle takes slot 3, the only fourth slot among these generators, and
            // SetDefaults below seeds it as well.
            q.AddDependencyEditField("Duty Cycle", 3, true);
            q.AddBooleanPropertyEditField("Inverted", "inverted", "No", "Yes", "Click to Enable", "Click to Disable");

            q.Fit();
            return q;
        }

        /// <summary>
        /// A duty cycle of 50 gives equal high and low halves.
        /// </summary>
        internal override void SetDefaults()
        {
            Quantity.setDependency(0, 2f);
            Quantity.setDependency(1, 5f);
            Quantity.setDependency(2, 0f);
            Quantity.setDependency(3, 50f);
        }
    }

     /// <summary>
     /// Unlike the other three, the sine editor has no inversion flag and instead edits a phase.
     /// </summary>
     public class SineVisualGenerator : QuantityVisualGenerator
    {
        public SineVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q) { }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);

            q.AddDefaultHeader();

            q.AddImage("SineGenerator_Editor");
            q.AddDependencyEditField("Frequency", 0, true);
            q.AddDependencyEditField("Amplitude", 1, true);
            q.AddDependencyEditField("Offset", 2, true);
            // Phase is a property under the key "phi" rather than a slot, and SetDefaults gives it
            // no value.
            q.AddPropertyEditField("Phase", "phi", true);

            q.Fit();
            return q;
        }

        internal override void SetDefaults()
        {
            Quantity.setDependency(0, 2f);
            Quantity.setDependency(1, 5f);
            Quantity.setDependency(2, 0f);
        }
    }
}
