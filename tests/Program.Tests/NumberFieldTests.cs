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
    }
}
