/*
 * A numeric field set by vertical dragging, slower horizontal dragging, or typing after a click.
 * The Value setter rounds the number through Format, clamps it to Minimum and Maximum, rewrites
 * the label as Prefix + value + Suffix, and raises OnValueChanged. A drag runs from mouse down to
 * mouse up: down copies Value into valueForMove, and each move adds range-scaled deltas to it and
 * writes it back. The pointer wraps at window edges, and ScreenLoopOffset keeps coordinates
 * continuous across the jumps.
 */
using JalnoNor.Graphics;
using System.Windows.Forms;
using JalnoNor.Widgets.Plotting;
using static JalnoNor.SharedResources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
namespace JalnoNor.Controls
{
    public class DXNumericUpdown : RectangularPatch
    {
        public event EventHandler? OnValueChanged;
        /// <summary>
        /// Accumulates the whole window widths and heights the cursor has jumped while wrapping.
        /// Mouse up clears it.
        /// </summary>
        PointF ScreenLoopOffset = new PointF();
        PointF LastMouse = new PointF();
        /// <summary>
        /// ValueUpDown only between mouse down and mouse up. Moves outside a drag just track
        /// LastMouse.
        /// </summary>
        MoveOp CurrentMoveOp = MoveOp.None;
        PointF MouseDownAt= new PointF();
        float _min = 0;
        float _max= 10;
        float _val= 0;
        float valueAtDown = 0;
        string _format = "";
        string _suffix = "";
        string _prefix = "";
        bool fineMovement = false;

        public DXNumericUpdown(string name, SharedResources SharedResources, VisualState vs) : base(name, SharedResources, vs)
        {
            this.Cursor = Cursors.SizeNS;
            this.OnMouseDown += DXNumericUpdown_OnMouseDown;
            this.OnMouseUp += DXNumericUpdown_OnMouseUp;
            this.OnMouseMove += DXNumericUpdown_OnMouseMove;
            this.OnClick += DXNumericUpdown_OnClick;
            
            // At this point Format is empty, so 0 shows as "0". Setting Format to "F2" next
            // rewrites the label as "0.00".
            VisualStates.SetText(Prefix + Value.ToString(Format) + Suffix);
            this.Format = "F2";
        }
        private void DXNumericUpdown_OnClick(object? sender, MouseEventArgs e)
        {
            // Overlays a text box of the same size holding the current value in the current
            // Format.
            var tb = new DXTextBoxWrapper("editor", SharedResources,
                new PointF(0, 0), new SizeF(this.Width, this.Height),
                this.SharedResources.GetColor("background"),
                new DXString(SharedResources, "") { Text = Value.ToString(Format), DXFont = this.CurrentVisualState.Text.DXFont, Color = Color.Black });
            tb.ImageAllignment = ImageAllignment;
            tb.ImageToTextPadding = ImageToTextPadding;

            this.AddDXControl(tb);
            tb.Focus();
            // The edited text is committed when it changes and the editor is removed. Text that
            // is no number keeps the old value.
            tb.OnTextChanged += (s2, e2) =>
            {
                this.RemoveDXControl(tb);
                if (float.TryParse(tb.Text, out float typed)) Value = typed;
            };
        }

        bool _enabled = true;
        /// <summary>
        /// A disabled field takes no presses, so it can be neither dragged nor edited, and is
        /// drawn at half opacity.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                CanReceiveMouseClick = value;
                this.Cursor = value ? Cursors.SizeNS : Cursors.Default;
                VisualStates.SetOpacity(value ? 1 : 0.5f);
                this.NeedsToRedraw = true;
            }
        }

        /// <summary>
        /// Raising the minimum pulls Value and Maximum up with it. With range 0..10 and Value 2,
        /// Minimum = 12 first clamps Value to 10, then to 12, and then sets Maximum to 12. Maximum
        /// works the same way in the other direction.
        /// </summary>
        public float Minimum
        {
            get { return _min; }
            set
            {
                _min = value;
                if (Value < Minimum)
                    Value = Minimum;
                if (Maximum < Minimum)
                    Maximum = Minimum;
            }
        }
        public float Maximum
        {
            get { return _max; }
            set
            {
                _max = value;
                if (Value > Maximum)
                    Value = Maximum;
                if (Maximum < Minimum)
                    Minimum = Maximum;
            }
        }
        public float Value
        {
            get { return _val; }
            set
            {
                // Rounds before clamping: with "F2", 3.14159 is stored as 3.14. The event fires
                // when this rounded, unclamped input differs from the previous value.
                var before = float.Parse(value.ToString(Format));
                var valBkp = _val;
                _val = before;
               
                if (_val > Maximum)
                    _val = Maximum;
                if (_val < Minimum)
                    _val = Minimum;

                VisualStates.SetText(Prefix + _val.ToString(Format) + Suffix);
                if(before != valBkp)
                    OnValueChanged?.Invoke(this, new EventArgs());
            }
        }

        public string Suffix
        {
            get { return _suffix; }
            set
            {
                _suffix = value;
                VisualStates.SetText(Prefix + Value.ToString(Format) + Suffix);
            }
        }
        public string Prefix
        {
            get { return _prefix; }
            set
            {
                _prefix = value;
                VisualStates.SetText(Prefix + Value.ToString(Format) + Suffix);
            }
        }
        public string Format
        {
            get { return _format; }
            set
            {
                _format = value;
                VisualStates.SetText(Prefix + Value.ToString(value) + Suffix);
            }
        }

        /// <summary>
        /// Hold the last five move deltas, which are used to judge whether the drag is mostly
        /// horizontal.
        /// </summary>
        List<float> lastDy = new List<float>();
        List<float> lastDx = new List<float>();
        float valueForMove = 0;
        bool isFirstMove = false;

        public void DXNumericUpdown_OnMouseMove(object? sender, MouseEventArgs e)
        {
            var mp = new PointF(e.Location.X, e.Location.Y );
            // The offset is added here and in LastMouse, so a cursor wrap does not show up as a
            // huge delta.
            var realMp = new PointF(e.Location.X + ((int)ScreenLoopOffset.X), e.Location.Y + ((int)ScreenLoopOffset.Y));
            if (CurrentMoveOp == MoveOp.ValueUpDown)
            {
                float dx = (realMp.X - LastMouse.X);
                float dy = (realMp.Y - LastMouse.Y);
                lastDy.Add(dy);
                lastDx.Add(dx);

                // Once more than five samples exist, the oldest is dropped. If horizontal travel
                // over the remaining five is at least the vertical travel, fine mode turns on:
                // vertical delta is ignored and horizontal wrapping is enabled.
                if(lastDx.Count > 5)
                {
                    lastDx.RemoveAt(0);
                    lastDy.RemoveAt(0);
                    var xl = lastDx.ToList().Sum(_dx => Math.Abs(_dx));
                    var yl = lastDy.Sum(_dy => Math.Abs(_dy));
                    if (xl >= yl)
                    {
                        dy = 0;
                        fineMovement = true;
                    }
                    else
                    {
                        fineMovement = false;
                    }
                }
                isFirstMove = false;

                if(fineMovement)
                    dy = 0;
                if(Math.Abs(dx) > Math.Abs(dy))       
                    dy = 0;

                // For range 0..10, dragging up 10 px (dy = -10) adds 0.1, while 40 px to the right
                // adds only 0.001. Screen y grows downward, so dragging up increases the value.
                // valueForMove is not clamped, so after overshooting a limit the drag must come
                // back past it before the value changes.
                float roundValue = valueForMove - dy / 1000 * (Maximum - Minimum) + dx / 400000 * (Maximum - Minimum);
                valueForMove = roundValue;


                // Cursor.Position is in screen coordinates. Horizontal wrapping happens only in
                // fine mode and vertical wrapping only outside it. The cursor jumps to the
                // opposite edge and the offset grows by one window size.
                var x = Cursor.Position.X;
                if (x + 1>= SharedResources.WindowSize.Width && fineMovement)
                {
                    Cursor.Position = new Point(1, Cursor.Position.Y);
                    ScreenLoopOffset = new PointF(ScreenLoopOffset.X + SharedResources.WindowSize.Width, ScreenLoopOffset.Y);
                    mp.X = mp.X - SharedResources.WindowSize.Width;
                }
                else if(x == 0 && fineMovement)
                {
                    Cursor.Position = new Point(SharedResources.WindowSize.Width - 2, Cursor.Position.Y);
                    ScreenLoopOffset = new PointF(ScreenLoopOffset.X - SharedResources.WindowSize.Width, ScreenLoopOffset.Y);
                    mp.X = mp.X + SharedResources.WindowSize.Width;
                }
                var y = Cursor.Position.Y;
                if (y + 1 >= SharedResources.WindowSize.Height && !fineMovement)
                {
                    Cursor.Position = new Point(Cursor.Position.X, 1);
                    ScreenLoopOffset = new PointF(ScreenLoopOffset.X, ScreenLoopOffset.Y + SharedResources.WindowSize.Height);
                    mp.Y = mp.Y - SharedResources.WindowSize.Height;
                }
                else if(y == 0 && !fineMovement)
                {
                    Cursor.Position = new Point(Cursor.Position.X, SharedResources.WindowSize.Height - 2);
                    ScreenLoopOffset = new PointF(ScreenLoopOffset.X, ScreenLoopOffset.Y - SharedResources.WindowSize.Height);
                    mp.Y = mp.Y + SharedResources.WindowSize.Height;
                }

                // If the formatted value has not changed, the method returns early. LastMouse is
                // still moved on, as valueForMove already holds this delta; tiny moves add up there.
                if (Value == float.Parse(valueForMove.ToString(Format)))
                {
                    LastMouse = new PointF(mp.X + ((int)ScreenLoopOffset.X), mp.Y + ((int)ScreenLoopOffset.Y));
                    return;
                }
                // Value applies rounding and clamping, and raises OnValueChanged.
                Value = valueForMove;
                this.NeedsToRedraw = true;
            }
            LastMouse = new PointF(mp.X + ((int)ScreenLoopOffset.X), mp.Y + ((int)ScreenLoopOffset.Y));
            this.NeedsToRedraw = true;
        }

        /// <summary>
        /// Starts a drag from the current value with empty delta lists, so the direction test
        /// restarts for each drag.
        /// </summary>
        protected void DXNumericUpdown_OnMouseDown(object? sender, MouseEventArgs e2)
        {
            isFirstMove = true;
            valueForMove = Value;

            CurrentMoveOp = MoveOp.ValueUpDown;
            MouseDownAt = LastMouse;
            this.NeedsToRedraw = true;
            valueAtDown = this.Value;
            lastDx = new List<float>();
            lastDy = new List<float>();
        }
        /// <summary>
        /// Ends the drag and returns to coarse vertical mode with no wrap offset.
        /// </summary>
        protected void DXNumericUpdown_OnMouseUp(object? sender, MouseEventArgs e)
        {
            CurrentMoveOp = MoveOp.None;
            ScreenLoopOffset = new PointF();
            fineMovement = false;
        }
    }
}
