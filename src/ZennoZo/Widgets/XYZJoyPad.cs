/*
 * Draws a jog pad for x, y and z and raises OnButtonPressed with an axis and a signed step when a
 * segment is pressed. The left square holds four concentric rings split into quadrants for plus
 * and minus x and y, with outer rings giving larger steps. The column to its right has six z bars
 * around a "z" label. Mouse moves only record the cursor; each OnPaint works out which segment
 * lies under it, and a press turns that stored hover state into the event.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using JalnoNor;
using JalnoNor.Hardware;
using JalnoNor.Graphics;
using SkiaSharp;

namespace ZennoZo.Widgets
{
    public class XYZJoyPad : DXControl
    {
        /// <summary>
        /// Cursor position from the last mouse move, in control coordinates; OnPaint hit-tests
        /// against it.
        /// </summary>
        private PointF lastMouseInControl;

        public event ButtonPressEventHandler OnButtonPressed;

        public XYZJoyPad(string name, SharedResources sharedResources, VisualState vs) : base(name, sharedResources, vs)
        {
            OnMouseMove += XYZJoyPad_OnMouseMove;
            OnMouseDown += XYZJoyPad_OnMouseDown;
            OnMouseUp += XYZJoyPad_OnMouseUp;
        }

        bool mouseIsDown = false;

        /// <summary>
        /// hoverSpeed is the ring index (0 is outermost) or the z-bar row. hoverAxis is the ring
        /// quadrant 0 to 3, 4 for the z bars, or -1 when the last paint found no ring or bar under
        /// the cursor.
        /// </summary>
        int hoverSpeed = -1;
        int hoverAxis = -1;

        /// <summary>
        /// The sign of axisSpeed gives the direction and its magnitude the step of 10^|s|/100: -3
        /// gives -10, and 1 gives 0.1.
        /// </summary>
        public void NotifyAxisClicked(int axis, int axisSpeed)
        {
            OnButtonPressed?.Invoke(this, new ButtonEventArgs() { Axis = axis, Intensity = Math.Pow(10, Math.Abs(axisSpeed)) / 100 * (axisSpeed < 0 ? -1 : 1) });
        }

        void XYZJoyPad_OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            mouseIsDown = false;
        }

        void XYZJoyPad_OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            mouseIsDown = true;

            if (hoverAxis >= 0)
            {
                // Quadrant j maps to axis (j+1)%2, so 0 and 2 are y and 1 and 3 are x; quadrants 0
                // and 1 are negative, 2 and 3 positive. Example: the outer ring in quadrant 3
                // sends (0, 4), which is +100 in x. For z, row 0 sends 3 (+10) and row 6 sends -3
                // (-10).
                if (hoverAxis < 4) NotifyAxisClicked((hoverAxis + 1) % 2, (4 - hoverSpeed) * (hoverAxis / 2 % 2 == 0 ? -1 : 1));
                else NotifyAxisClicked(2, 3 - hoverSpeed);
            }
        }

        void XYZJoyPad_OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            lastMouseInControl = e.Location;
        }

        public override void OnPaint(HybridGraphics g, StringBuilder debugS)
        {
            // Hover is reset and worked out again from lastMouseInControl on every paint;
            // hoverSpeed keeps its old value until something is hit.
            hoverAxis = -1;
            var start = Height / 2f;
            // Rings are centred in the left Height-by-Height square and each is 30 px thick, so
            // with Height 240 ring 0 covers radii 90 to 120 and ring 3 covers 0 to 30.
            var W = 30f;

            var p = new SKPaint() { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(Width, Width), new SKColor[] { SKColor.Parse("edede9"), SKColor.Parse("d6ccc2") }, new float[] { 0, 1 }, SKShaderTileMode.Repeat) };
            var shadowP = new SKPaint() { ImageFilter = SKImageFilter.CreateDropShadowOnly(0, 0, 15, 15, SKColor.Parse("50212529"), null) };
            var shadowPb = new SKPaint() { ImageFilter = SKImageFilter.CreateDropShadowOnly(0, 0, 5, 5, SKColor.Parse("50212529"), null) };
            var borderP = new SKPaint() { IsAntialias = true, IsStroke = true, StrokeWidth = 2, Color = SKColor.Parse("50d5bdaf") };

            var hoverP = (SKPath)null;

            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Quadrant j starts at 45+90j degrees, measured clockwise from +x because
                    // Skia's y points down: 0 is the bottom, 1 the left, 2 the top and 3 the
                    // right.
                    var drawP = DrawArc2(start - W * i, W, 45 + 90 * j, 90);
                    if (drawP.Contains(lastMouseInControl.X, lastMouseInControl.Y))
                    {
                        hoverP = drawP;
                        hoverSpeed = i;
                        hoverAxis = j;
                    }
                    else g.Canvas.DrawPath(DrawArc2(start - W * i, W, 45 + 90 * j, 90), shadowPb);
                }
                // Faces go in a second pass, after all of this ring's shadows, so neighbouring
                // shadows do not cover them. The hovered segment is skipped here and drawn on top
                // afterwards.
                for (int j = 0; j < 4; j++)
                {
                    if (j == hoverAxis && i == hoverSpeed && hoverP != null) continue;
                    var path_ = DrawArc2(start - W * i, W, 45 + 90 * j, 90); ;
                    g.Canvas.DrawPath(path_, p);
                    g.Canvas.DrawPath(path_, borderP);
                }
            }
            if (hoverP != null)
            {
                var i = hoverSpeed;
                var j = hoverAxis;
                // The hovered segment grows its outer radius by 1% of Height and its thickness to
                // 1.2 W. While pressed it shrinks by 1% and to 0.8 W.
                var path_ = DrawArc2(Height * 1.02f / 2 - W * i, W * 1.2f, 45 + 90 * j, 90);
                if (mouseIsDown) path_ = DrawArc2(Height * 0.98f / 2 - W * i, W * .8f, 45 + 90 * j, 90);
                var hoverP2 = new SKPaint() { ImageFilter = SKImageFilter.CreateDropShadowOnly(0, 0, 15, 15, SKColor.Parse("50212529"), null) };
                g.Canvas.DrawPath(path_, hoverP2);
                g.Canvas.DrawPath(path_, p);
                g.Canvas.DrawPath(path_, borderP);
            }

            // Labels sit at 20% and 80% of the square to match the quadrants: -x left, +x right,
            // +y top, -y bottom.
            DrawText("-x", 60, Color.FromArgb(100, 108, 88, 76), Height * .2f, Height * .5f, g);
            DrawText("+x", 60, Color.FromArgb(100, 108, 88, 76), Height * .8f, Height * .5f, g);
            DrawText("+y", 60, Color.FromArgb(100, 108, 88, 76), Height * .5f, Height * .2f, g);
            DrawText("-y", 60, Color.FromArgb(100, 108, 88, 76), Height * .5f, Height * .8f, g);


            p = new SKPaint() { IsAntialias = true, Shader = SKShader.CreateLinearGradient(new SKPoint(Height, 0), new SKPoint(Width, Height), new SKColor[] { SKColor.Parse("cce3de"), SKColor.Parse("a4c3b2") }, new float[] { 0, 1 }, SKShaderTileMode.Repeat) };
            shadowP = new SKPaint() { ImageFilter = SKImageFilter.CreateDropShadowOnly(0, 0, 15, 15, SKColor.Parse("50212529"), null) };
            shadowPb = new SKPaint() { ImageFilter = SKImageFilter.CreateDropShadowOnly(0, 0, 5, 5, SKColor.Parse("50212529"), null) };
            borderP = new SKPaint() { IsAntialias = true, IsStroke = true, StrokeWidth = 2, Color = SKColor.Parse("50d5bdaf") };

            // The z bars fill the area right of the square after a 10 px gap, in seven rows of
            // Height/7. Row 3 is left for the z label; rows 0 to 2 send positive steps and rows 4
            // to 6 negative ones.
            var H = 10f;
            for (int i = 0; i < 3; i++)
            {
                if (new RectangleF(Height + H, Height / 7f * i, Width - Height - H, Height / 7f).Contains(lastMouseInControl))
                {
                    hoverAxis = 4; hoverSpeed = i;
                }
                else
                {
                    g.Canvas.DrawRoundRect(Height + H, Height / 7f * i, Width - Height - H, Height / 7f, 5, 5, shadowPb);
                    g.Canvas.DrawRoundRect(Height + H, Height / 7f * i, Width - Height - H, Height / 7f, 5, 5, p);
                    g.Canvas.DrawRoundRect(Height + H, Height / 7f * i, Width - Height - H, Height / 7f, 5, 5, borderP);
                }
            }
            for (int i = 6; i >= 4; i--)
            {
                if (new RectangleF(Height + H, Height / 7f * i, Width - Height - H, Height / 7f).Contains(lastMouseInControl))
                {
                    hoverAxis = 4; hoverSpeed = i;
                }
                else
                {
                    g.Canvas.DrawRoundRect(Height + H, Height / 7f * i, Width - Height - H, Height / 7f, 5, 5, shadowPb);
                    g.Canvas.DrawRoundRect(Height + H, Height / 7f * i, Width - Height - H, Height / 7f, 5, 5, p);
                    g.Canvas.DrawRoundRect(Height + H, Height / 7f * i, Width - Height - H, Height / 7f, 5, 5, borderP);
                }
            }
            // The hovered bar is drawn last, grown by 3 px on every side, or inset by 2 px while
            // pressed.
            if (hoverAxis == 4)
            {
                var i = hoverSpeed;
                if (mouseIsDown)
                {
                    g.Canvas.DrawRoundRect(Height + H + 2, Height / 7f * i + 2, Width - Height - H - 4, Height / 7f - 4, 5, 5, shadowP);
                    g.Canvas.DrawRoundRect(Height + H + 2, Height / 7f * i + 2, Width - Height - H - 4, Height / 7f - 4, 5, 5, p);
                    g.Canvas.DrawRoundRect(Height + H + 2, Height / 7f * i + 2, Width - Height - H - 4, Height / 7f - 4, 5, 5, borderP);
                }
                else
                {
                    g.Canvas.DrawRoundRect(Height + H - 3, Height / 7f * i - 3, Width - Height - H + 6, Height / 7f + 6, 5, 5, shadowP);
                    g.Canvas.DrawRoundRect(Height + H - 3, Height / 7f * i - 3, Width - Height - H + 6, Height / 7f + 6, 5, 5, p);
                    g.Canvas.DrawRoundRect(Height + H - 3, Height / 7f * i - 3, Width - Height - H + 6, Height / 7f + 6, 5, 5, borderP);
                }
            }

            // Centres the label on row 3, midway between the square's edge and Width.
            DrawText("z", (int)(Height / 7f), Color.FromArgb(100, 53, 79, 82), Width - (Width - Height) / 2f, Height * .5f, g);

            // Uses the same mapping as the mouse-down handler, so the caption describes the step a
            // press would send.
            if (hoverAxis < 4) DrawMovementInfo((hoverAxis + 1) % 2, (4 - hoverSpeed) * (hoverAxis / 2 % 2 == 0 ? -1 : 1), g);
            else DrawMovementInfo(2, 3 - hoverSpeed, g);

        }

        /// <summary>
        /// Centres str on (x, y) by moving it back by half its measured size.
        /// </summary>
        void DrawText(string str, int height, Color c, float x, float y, HybridGraphics g)
        {
            var s = new DXString(SharedResources, str, height) { Color = c };
            var sz = g.MeasureString(s);
            g.DrawString(s, x - sz.Width / 2, y - sz.Height / 2, 0);
        }

        /// <summary>
        /// Builds a closed ring segment centred on (Height/2, Height/2). It runs along the outer
        /// arc of radius R from startAngle_ over sweep degrees, in to radius R - W at the end
        /// angle, back along the inner arc by -sweep, then out to the outer start point.
        /// </summary>
        SKPath DrawArc2(float R, float W, float startAngle_, float sweep)
        {
            var rect = new SKRect(Height / 2f - R, Height / 2f - R, Height / 2f + R, Height / 2f + R);
            var rect2 = new SKRect(Height / 2f - R + W, Height / 2f - R + W, Height / 2f + R - W, Height / 2f + R - W);
            var path = new SKPath();
            path.ArcTo(rect, startAngle_, sweep, false);
            var startH = new SKPoint((float)((R - W) * Math.Cos((startAngle_ + sweep) * Math.PI / 180) + Height / 2f), (float)((R - W) * Math.Sin((startAngle_ + sweep) * Math.PI / 180) + Height / 2f));
            var startH2 = new SKPoint((float)((R - 0) * Math.Cos((startAngle_) * Math.PI / 180) + Height / 2f), (float)((R - 0) * Math.Sin((startAngle_) * Math.PI / 180) + Height / 2f));
            path.LineTo(startH);
            path.ArcTo(rect2, startAngle_ + sweep, -sweep, true);
            path.LineTo(startH2);
            return path;
        }

        /// <summary>
        /// Caption under the pad: axis 1 with speed -2 reads "Decrement 1 mm in y direction".
        /// </summary>
        void DrawMovementInfo(int axis, int speed, HybridGraphics g)
        {
            DrawText((speed > 0 ? "Increment " : "Decrement ") + (Math.Pow(10, Math.Abs(speed)) / 100) + " mm in " + "xyz"[axis] + " direction",
                20, Color.FromArgb(100, 53, 79, 82), Width / 2f, Height + 15, g);
        }

        /// <summary>
        /// Axis is 0, 1 or 2 for x, y or z; Intensity is the signed step in mm, the same value the
        /// caption shows.
        /// </summary>
        public class ButtonEventArgs : EventArgs
        {
            public int Axis { get; set; }
            public double Intensity { get; set; }
        }

        public delegate void ButtonPressEventHandler(object sender, ButtonEventArgs e);
    }
}
