/*
 * A text box control that hands its text, caret, selection, wrapping and read-only state to a
 * GLFWTextEntryHandler, passing itself to that handler as the ITextEntryContainer. The control's
 * mouse, key and paint events are routed into the handler. When the handler asks for caret focus,
 * focus is cleared across the whole control tree before this box takes it. Horizontal and vertical
 * scroll bars are added as child controls.
 */
using JalnoNor.Graphics;
using ZennoZo.DNCPort;
using System;
using System.Windows.Forms;
using static ZennoZo.DNCPort.GLFWTextEntryHandler;

namespace System.Windows.Forms
{
    public class TextBox : Control, ITextEntryContainer
    {
        public ITextScrollBar HorizontalScrollBar { get; private set; } = new HorizontalScrollBar();
        public ITextScrollBar VerticalScrollBar { get; private set; } = new VerticalScrollBar();

        /// <summary>
        /// Created at the start of the constructor; every property below reads or writes it, so
        /// none of them can be used before it exists.
        /// </summary>
        private GLFWTextEntryHandler textHandler;

        public int CaretDuration
        {
            get
            {
                return textHandler.CaretDuration;
            }
            set
            {
                textHandler.CaretDuration = value;
            }
        }

        public bool WordWarp
        {
            get
            {
                return textHandler.WordWarp;
            }
            set
            {
                textHandler.WordWarp = value;
            }
        }

        public override string Text
        {
            get
            {
                return textHandler.Text;
            }
            set
            {
                textHandler.Text = value;
            }
        }

        public string SelectedText
        {
            get
            {
                return textHandler.SelectedText;
            }
        }

        public bool Multiline
        {
            get
            {
                return textHandler.Multiline;
            }
            set
            {
                textHandler.Multiline = value;
            }
        }

        /// <summary>
        /// Reports the handler's caret focus, not the base control's flag. The focus-request
        /// handler in the constructor sets both.
        /// </summary>
        public override bool HasFocus
        {
            get
            {
                return textHandler.HasCaretFocus;
            }
            set
            {
                textHandler.HasCaretFocus = value;
            }
        }

        public bool ReadOnly
        {
            get
            {
                return textHandler.ReadOnly;
            }
            set
            {
                textHandler.ReadOnly = value;
            }
        }

        /// <summary>
        /// Explicit interface member: on each read it copies the control's Margin into the
        /// handler's Padding type, side by side.
        /// </summary>
        GLFWTextEntryHandler.Padding ITextEntryContainer.Margin
        {
            get
            {
                return new GLFWTextEntryHandler.Padding() { Left = base.Margin.Left, Bottom = base.Margin.Bottom, Top = base.Margin.Top, Right = base.Margin.Right };
            }
        }

        public TextBox()
        {
            textHandler = new GLFWTextEntryHandler(this);

            MouseMove += delegate (object s, MouseEventArgs e) { textHandler.NotifyMouseMove(e.Location); };
            MouseDown += delegate (object s, MouseEventArgs e) { textHandler.NotifyMouseDown(); };
            MouseUp += delegate (object s, MouseEventArgs e) { textHandler.NotifyMouseUp(); };
            OnMouseEnter += delegate (object s, MouseEventArgs e) { textHandler.NotifyOnMouseEnter(); };
            OnMouseLeave += delegate (object s, MouseEventArgs e) { textHandler.NotifyOnMouseLeave(); };
            KeyDown += delegate (object s, KeyEventArgs e) { textHandler.NotifyKeyDown(e); };
            Paint += delegate (object s, PaintEventArgs e) { textHandler.OnPaint(e.Graphics); };



            // Climbs to the root control and clears HasFocus on the whole tree, this box included.
            // It then sets caret focus and the base flag on this box, so it ends up as the focused
            // control.
            textHandler.OnCaretFocusRequired += delegate (object s, EventArgs e)
            {
                Control c = GetFirstControl(this);
                BlurOthers(c);
                HasFocus = true;

                base.HasFocus = true;
            };

            Cursor = Cursors.IBeam;

            // The casts hold because both properties start as the concrete scroll bar controls,
            // and their private setters keep them from being replaced outside this class.
            Controls.Add((Control)HorizontalScrollBar);
            Controls.Add((Control)VerticalScrollBar);
        }

        /// <summary>
        /// Recursively follows Parent up to the control that has none and returns that root; a
        /// control without a parent returns itself.
        /// </summary>
        internal static Control GetFirstControl(Control c)
        {
            if (c.Parent == null) return c;
            else return GetFirstControl(c.Parent);
        }

        /// <summary>
        /// Depth-first: clears HasFocus on c first and then on every descendant.
        /// </summary>
        internal static void BlurOthers(Control c)
        {
            c.HasFocus = false;
            foreach (Control a in c.Controls) BlurOthers(a);
        }
    }
}
