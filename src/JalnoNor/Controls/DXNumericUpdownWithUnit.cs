/*
 * Pairs a DXNumericUpdown with a clickable unit label. The inner field holds its number as stored.
 * Value, Minimum and Maximum pass through Unit.Selected.TF when written and Unit.Selected.ITF when
 * read. Clicking the label selects the next unit and raises OnValueChanged. The inner number is
 * left as it is, so Value is then read through the new unit.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Windows.Forms;

namespace JalnoNor.Controls
{
    public class DXNumericUpdownWithUnit : DXControl
    {
        DXNumericUpdown valueNUD;
        RectangularPatch unitCont;
        public event EventHandler? OnValueChanged;
        public UnitCollection Unit { get; private set; }
        public DXNumericUpdownWithUnit(string name, SharedResources SharedResources, float left, float top, float valueWidth, float unitWidth, float height, DXFont font, UnitCollection unit) :
            base(name, SharedResources, new VisualState(left, top, valueWidth + unitWidth, height))
        {
            // The label text is taken from the caller's selected unit before Unit is cloned.
            unitCont = new RectangularPatch("unit", SharedResources, new VisualState(0, 0, unitWidth, height)
            {
                Text = new DXString(SharedResources, unit.Selected.Symbol) { DXFont = font }
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                Cursor = Cursors.Hand
            };
            unitCont.OnClick += UnitCont_OnClick;

            Unit = unit.Clone();
            // Re-finds the selected unit by symbol in the clone's list, so Selected refers to an
            // item that UnitCont_OnClick can locate with FindIndex.
            Unit.Selected = Unit.Units.Find(uu => uu.Symbol == Unit.Selected.Symbol);
            valueNUD = new DXNumericUpdown("value", SharedResources, new VisualState(0, 0, valueWidth, height)
            {
                Text = new DXString(this.SharedResources, "") { DXFont = font.Clone() }
            })
            {
                Cursor = Cursors.Hand,
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft,
            };
            valueNUD.OnValueChanged += ValueNUD_OnValueChanged;
            valueNUD.VisualStates.SetText(new DXString(SharedResources, "") { DXFont = font });
            valueNUD.Cursor = Cursors.SizeNS;
            valueNUD.Format = "F2";
            valueNUD.Suffix = "";
            // Round-trips the inner value through ITF and TF and writes it back, which also
            // refreshes the label.
            this.Value = this.Value;

            this.AddDXControl(valueNUD, unitCont);

            this.CenterAllignCentersHorizontally(valueNUD, unitCont);
            this.DistributeHorizontally(valueNUD, unitCont);
        }

        /// <summary>
        /// Re-raised with this control as the sender.
        /// </summary>
        private void ValueNUD_OnValueChanged(object? sender, EventArgs e)
        {
            this.OnValueChanged?.Invoke(this, new EventArgs());
        }

        private void UnitCont_OnClick(object? sender, MouseEventArgs e)
        {
            var valBefore = this.Value;
            var minBefore = this.Minimum;
            var maxBefore = this.Maximum;
            // Moves to the next unit and wraps: with three units, index 2 goes to 0. If the symbol
            // is not found, FindIndex gives -1 and the first unit is chosen.
            Unit.Selected = Unit.Units[(Unit.Units.FindIndex(uu => uu.Symbol == Unit.Selected.Symbol) + 1 ) % Unit.Units.Count];
            this.unitCont.VisualStates.SetText(Unit.Selected.Symbol);

            // Raised even though the inner field did not change, because Value is now read through
            // a different unit.
            this.OnValueChanged?.Invoke(this, new EventArgs());
        }

        public string Prefix
        {
            get { return valueNUD.Prefix; }
            set { valueNUD.Prefix = value; }
        }

        public string Format
        {
            get { return valueNUD.Format; }
            set { valueNUD.Format = value; }
        }

        public float Value
        {
            get { return Unit.Selected.ITF(valueNUD.Value); }
            set { valueNUD.Value = Unit.Selected.TF(value); }
        }

        public float Minimum
        {
            get { return Unit.Selected.ITF(valueNUD.Minimum); }
            set { valueNUD.Minimum = Unit.Selected.TF(value); }
        }

        public float Maximum
        {
            get { return Unit.Selected.ITF(valueNUD.Maximum); }
            set { valueNUD.Maximum = Unit.Selected.TF(value); }
        }

       
    }
}
