/*
 * Builds a dialog from a label and an OK button stacked vertically, sized to fit them, and returns
 * what ShowDialog gives. Clicking the button sets DialogResult to OK before closing; otherwise
 * DialogResult stays Cancel.
 */
using System;
using System.Linq;

namespace System.Windows.Forms
{
    public class MessageBox : Form
    {
        public DialogResult DialogResult { get; private set; } = DialogResult.Cancel;

        /// <summary>
        /// Has an empty body, so calling it shows nothing.
        /// </summary>
        public static void Show(string message)
        {

        }

        public static DialogResult Show(string message, string caption, MessageBoxButtons b = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton dButton = MessageBoxDefaultButton.Button1)
        {
            var mb = new MessageBox { Text = caption, Width = 400, Height = 250 };
            mb.Controls.Add(new Label
            {
                Top = 10,
                Width = mb.Width,
                Height = mb.Font.Height * (message.Count(c => c == '\n') + 1),
                AutoSize = false,
                TextAlign = Drawing.ContentAlignment2.TopCenter,
                Text = message,
                Font = new Drawing.Font("Microsoft Sans Serif", 16, Drawing.FontStyle.Regular)
            });
            mb.Controls.Add(new Button
            {
                Top = mb.Controls.Last().Top + mb.Controls.Last().Height + 10,
                Width = 200,
                Left = mb.Width / 2 - 100,
                Height = (int)(mb.Font.Height * 1.5),
                TextAlign = Drawing.ContentAlignment2.MiddleCenter,
                Text = "OK",
                Font = new Drawing.Font("Microsoft Sans Serif", 16, Drawing.FontStyle.Regular)
            });
            mb.Controls.Last().MouseClick += (s, e) => { mb.DialogResult = DialogResult.OK; mb.Close(); };
            // The dialog's height is reduced or grown to end 10 below the button.
            mb.Height = mb.Controls.Last().Top + mb.Controls.Last().Height + 10;
            return mb.ShowDialog();
        }
    }
}
