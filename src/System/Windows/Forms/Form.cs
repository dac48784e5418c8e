/*
 * Provides the top-level window control and a simple GroupBox. A Form subscribes to its own mouse
 * events and forwards each one to its top-level children from last to first. The control returned
 * by mouse down is kept as the capture target and passed as the filter to move, click, wheel and
 * up until the up clears it. Key presses go to the form's handlers and then to the first focused
 * control found depth first. Show runs Application.Run on a new thread, while ShowDialog runs it
 * on the caller's thread.
 */
using JalnoNor.Graphics;

using ZennoZo.DNCPort;

using static ZennoZo.DNCPort.GLFWTextEntryHandler;

using SkiaSharp;

using System.Drawing;



using GLFW;
namespace System.Windows.Forms
{
    public class Form : Control
    {
        /// <summary>
        /// Updated on every form-level move with the raw event coordinates. It is separate from the
        /// MousePosition property inherited from Control.
        /// </summary>
        private PointF _MousePosition = new PointF();

        #region props

        public bool TopMost { get; set; } = false;
        public FormStartPosition StartPosition { get; set; }
        public SizeF AutoScaleDimensions { get; set; }
        public AutoScaleMode AutoScaleMode { get; set; }
        public Size ClientSize
        {
            get { return new Size(Width, Height); }
            set { Width = value.Width; Height = value.Height; }
        }
        public FormBorderStyle FormBorderStyle { get; set; } = System.Windows.Forms.FormBorderStyle.Sizable;
        public string Icon { get; set; } = "";

        public JalnoNor.Graphics.HybridGraphics HyG { get; set; }

        public event EventHandler FormClosing;

        #endregion
        #region functions
        public void NotifyFormClosing(object sender, EventArgs e)
        {

            FormClosing?.Invoke(sender, e);
        }


        /// <summary>
        /// The form's own handlers run first. Then the key goes to the focused control found by
        /// SearchForFocusedPort, with the form as sender.
        /// </summary>
        public override void NotifyKeyDown(object sender, KeyEventArgs e)
        {
            base.NotifyKeyDown(sender, e);
            if (Controls.Count > 0)
            {
                Control first = SearchForFocusedPort(this);
                if (first != null) first.NotifyKeyDown(this, e);

            }
        }
        #endregion

        public Form()
        {

            MouseMove += Form_MouseMove;
            MouseClick += Form_MouseClick;
            MouseDown += Form_MouseDown;
            MouseWheel += Form_MouseWheel;
            MouseUp += Form_MouseUp;

            // The form owns and parents its children directly, unlike other controls, whose
            // collection has no owner.
            this.Controls = new ControlsCollection(this, this);
        }

        private void Form_MouseMove(object sender, MouseEventArgs e)
        {
            if (Controls.Count == 0) return;
            _MousePosition = new System.Drawing.PointF(e.X, e.Y);
            // Stops at the first top-level child that takes the move, passing the captured control
            // so the others ignore it.
            for (int i = Controls.Count - 1; i >= 0; i--)
                if (Controls[i].ProcessMouseMove(this, e, currentControlUnderMouse))
                    break;

        }
        private void Form_MouseClick(object sender, MouseEventArgs e)
        {
            if (Controls.Count == 0) return;
            // Every top-level child is offered the click whatever the results; the filter limits
            // which control answers.
            for (int i = Controls.Count - 1; i >= 0; i--)
                Controls[i].ProcessMouseClick(sender, e, currentControlUnderMouse);
        }

        /// <summary>
        /// Holds the control hit by the last mouse down, or null. Form_MouseUp clears it.
        /// </summary>
        Control currentControlUnderMouse;
        private void Form_MouseDown(object sender, MouseEventArgs e)
        {
            if (Controls.Count == 0) return;
            for (int i = Controls.Count - 1; i >= 0; i--)
            {
                // The first child that returns a control wins. If none does, the field ends up
                // null and later events go out unfiltered.
                currentControlUnderMouse = Controls[i].ProcessMouseDown(sender, e);
                if (currentControlUnderMouse != null) break;
            }

        }

        private void Form_MouseWheel(object sender, MouseEventArgs e)
        {
            if (Controls.Count == 0) return;
            for (int i = Controls.Count - 1; i >= 0; i--)
                if (Controls[i].ProcessMouseWheel(this, e, currentControlUnderMouse))
                    break;
        }
        /// <summary>
        /// Simulates a left-button release at MousePosition, which ends any drag and clears the
        /// captured control.
        /// </summary>
        public void forceMouseUp()
        {
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, MousePosition.X, MousePosition.Y, 0);
            Form_MouseUp(this, e);
        }
        private void Form_MouseUp(object sender, MouseEventArgs e)
        {
            for (int i = Controls.Count - 1; i >= 0; i--)
                Controls[i].ProcessMouseUp(sender, e, currentControlUnderMouse);
            // Cleared only after the walk, so every control still received the filter during the
            // release.
            currentControlUnderMouse = null;
        }



       

        /// <summary>
        /// Searches in preorder: returns parent if it has focus, otherwise the first focused
        /// descendant in collection order, or null.
        /// </summary>
        internal static Control SearchForFocusedPort(Control parent)
        {
            if (parent.HasFocus) return parent;
            else
            {
                foreach (Control child in parent.Controls)
                {
                    Control c = SearchForFocusedPort(child);
                    if (c != null) return c;
                }

                return null;
            }
        }

        /// <summary>
        /// Maps a cursor to a GLFW shape. SizeAll and any cursor not listed map to Hand.
        /// </summary>
        internal static GLFW.CursorType toGLFWCursor(Cursors c)
        {
            if (c == Cursors.Default) return CursorType.Arrow;
            if (c == Cursors.IBeam) return CursorType.Beam;
            if (c == Cursors.Cross) return CursorType.Crosshair;
            if (c == Cursors.Hand) return CursorType.Hand;
            if (c == Cursors.NoMoveVert || c == Cursors.SizeNS) return CursorType.ResizeVertical;
            if (c == Cursors.NoMoveHoriz || c == Cursors.SizeWE) return CursorType.ResizeHorizontal;
            if (c == Cursors.SizeAll) return CursorType.Hand;
            return CursorType.Hand;
        }

        public void SendToBack()
        {
            GLFW.Glfw.IconifyWindow(HyG.Window);
        }

        public void ResumeLayout(bool something)
        {
            
        }

        public void Show()
        {
            // Application.Run runs on a new thread, so Show returns at once.
            new System.Threading.Thread(new System.Threading.ThreadStart(delegate {
                Application.Run(this);
            })).Start();
            
        }

        /// <summary>
        /// Blocks until Application.Run returns, then reports OK.
        /// </summary>
        public DialogResult ShowDialog() {
            Application.Run(this);
            return DialogResult.OK;
        }
        public void Hide()
        {
            
        }

        public void BringToFront()
        {
            
        }

        public void PerformLayout()
        {
            
        }

        public void CenterToScreen()
        {
            
        }

        public void Close()
        {
            HyG?.Window.Close();
        }

        public void SuspendLayout()
        {
            
        }

        public void SetStyle(ControlStyles param, bool value)
        {
            
        }
    }

    /// <summary>
    /// Draws a bordered frame with its Text as a caption over the top edge.
    /// </summary>
    public class GroupBox : Control
    {
        public GroupBox()
        {
            this.Paint += new PaintEventHandler(GroupBox_Paint);
        }
        private void GroupBox_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
           
            g.FillRectangle(BackColor, 0, 0, Width, Height);
            // The border starts half a font height down so the caption sits across the top line.
            // The strip filled at x 15 with the caption's measured width hides the border behind
            // the text.
            g.DrawRoundedRectangle(System.Drawing.Pens.Gray, 0, Font.Height/2, Width, Height - Font.Height / 2,3);



            SkiaSharp.SKTypeface p_ = SkiaSharp.SKTypeface.FromFamilyName(Font.FontFamily.Name);
            var paint = new SkiaSharp.SKPaint() { Color = new SkiaSharp.SKColor(ForeColor.R, ForeColor.G,ForeColor.B, ForeColor.A), TextSize = Font.Height * 0.8f, IsAntialias = true, Typeface = p_ };


            var textbounds = g.MeasureString(this.Text, Font.FontFamily.Name, Font.Height*0.92f);

            g.FillRectangle(BackColor, 15, Font.Height / 2-2, textbounds.Width, 3);

            g.Canvas.DrawText(this.Text, 15, Font.Height * 0.8f, paint);

        }

    }
}
