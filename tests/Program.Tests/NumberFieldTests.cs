using System.Windows.Forms;
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using Xunit;

namespace Program.Tests
{
    [Collection("server settings")]
    public class NumberFieldTests
    {
        /// <summary>
        /// One click on a number field (DXNumericUpdown, e.g. a gauge's range) opens its editor with
        /// the caret, so typed keys go in; text that is no number leaves the field's value as it was.
        /// </summary>
        [Fact]
        public void ANumberFieldTakesKeysAfterOneClickAndKeepsItsValueForText()
        {
            // A form of its own, its resources a second start in the tests' HOME (as in SettingsTests).
            _ = ProgramResources.Home;
            var form = new DXForm();
            var field = new DXNumericUpdown("range", form.SharedResources, new VisualState { Text = new DXString(form.SharedResources, "", 16) }) { Maximum = 100, Value = 7 };
            form.AddDXControl(field);
            void ClickAndType(params Keys[] keys)
            {
                field.NotifyClick();
                foreach (var key in keys) form.CaretFocus.ProcessKeyDown(new KeyEventArgs(key));
                form.CaretFocus = null; // editing ends
            }

            ClickAndType(Keys.Backspace, Keys.Backspace, Keys.Backspace, Keys.Backspace, Keys.Alpha4, Keys.Alpha2);
            Assert.Equal(42, field.Value);
            ClickAndType(Keys.X);
            Assert.Equal(42, field.Value);
        }

        /// <summary>
        /// A number field dragged upward by one pixel at a time counts each pixel once: twelve
        /// pixels over a range of 10 add 0.12, which shows as 0 with no decimals.
        /// </summary>
        [Fact]
        public void ASlowDragCountsEachPixelOnce()
        {
            _ = ProgramResources.Home;
            var form = new DXForm();
            var field = new DXNumericUpdown("range", form.SharedResources, new VisualState { Width = 100, Height = 30, Text = new DXString(form.SharedResources, "", 16) }) { Maximum = 10, Format = "F0", Value = 0 };
            form.AddDXControl(field);
            Cursor.Window = new GLFW.NativeWindow(1366, 768, "number field"); // the drag reads the cursor
            field.DXNumericUpdown_OnMouseMove(null, new MouseEventArgs(MouseButtons.None, 0, 50, 100, 0));
            field.NotifyMouseDown(null, new MouseEventArgs(MouseButtons.Left, 1, 50, 100, 0));
            for (int y = 99; y >= 88; y--)
                field.DXNumericUpdown_OnMouseMove(null, new MouseEventArgs(MouseButtons.Left, 0, 50, y, 0));
            Assert.Equal(0, field.Value);
        }

        /// <summary>
        /// A numbers-only box (a quantity editor's field, QuantityVisual.AddPropertyEditField) takes
        /// the digit keys of the top row and the keypad, and a function key types nothing.
        /// </summary>
        [Fact]
        public void ANumbersOnlyBoxTakesDigitKeysAndNoFunctionKey()
        {
            _ = ProgramResources.Home;
            var form = new DXForm();
            var box = new DXTextBoxWrapper("Edge Threshold editor", form.SharedResources, new System.Drawing.PointF(0, 0), new System.Drawing.SizeF(200, 30), System.Drawing.Color.White, new DXString(form.SharedResources, "", 22, false)) { NumbersOnly = true };
            form.AddDXControl(box);
            box.HasCaretFocus = true;
            foreach (var key in new[] { Keys.Alpha4, Keys.F5, Keys.Numpad2 }) form.CaretFocus.ProcessKeyDown(new KeyEventArgs(key));
            Assert.Equal("42", box.Text);
        }

        /// <summary>Numbers are shown with the SI prefix of their power of 1000 (SharedResources.FormatNumber).</summary>
        [Fact]
        public void NumbersAreShownWithTheirSIPrefix()
        {
            var suffix = JalnoNor.SharedResources.NumberFormatting.Suffix;
            Assert.Equal("2.5G", JalnoNor.SharedResources.FormatNumber(2.5e9f, 2, suffix));
            Assert.Equal("4n", JalnoNor.SharedResources.FormatNumber(4e-9f, 2, suffix));
        }
    }
}
