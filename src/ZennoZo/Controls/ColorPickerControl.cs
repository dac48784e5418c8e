/*
 * Draws a round popup of colour chips on top of an owner control and reports the chip a user
 * clicks. Show places the picker at the mouse, raises the owner's ZOrder, fades the picker in and
 * then starts a background thread that fades it out once the mouse has stayed away. Each paint
 * sets the outer radius, the index of the hovered chip and its colour; the hit test, the
 * mouse-move sound and the click handler read these values. A click raises OnColorChanged if a
 * chip was hovered, then fades out, removes the picker and restores the owner's ZOrder.
 */
using JalnoNor;
using JalnoNor.Graphics;
using SkiaSharp;
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZennoZo.Controls
{
    public class ColorPickerControl : JalnoNor.Graphics.DXControl
    {
        public delegate void ColorChangeEventHandler(object sender, ColorChangeEventArgs e);
        /// <summary>
        /// A public delegate field, invoked with a null check, so it may have no handlers.
        /// </summary>
        public ColorChangeEventHandler OnColorChanged;

        Thread autoHider;
        public System.Drawing.Color SelectedColor { get; private set; }
        Color lastHoverColor;

        /// <summary>
        /// The owner's ZOrder before Show raised it. The click and interrupt paths put it back.
        /// </summary>
        int ownerZBkp = 0;

        private ColorPickerControl(string name, SharedResources sharedResources, VisualState vs) : base(name, sharedResources, vs)
        {

            this.OnMouseMove += ColorPickerControl_OnMouseMove;
            this.OnClick += ColorPickerControl_OnClick;
            this.VisualStates.SetShadowSpread(10);
            this.VisualStates.SetShadowColor((ThemedColor)SharedResources.GetColor("shadows"));
            this.VisualStates.SetWidth(0 ,true);
            this.VisualStates.SetHeight(0, true);
        }

        private void ColorPickerControl_OnClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // currentInCircle is -1 unless the last paint found the mouse over a chip, in which
            // case lastHoverColor holds that chip's colour. A click elsewhere still closes the
            // picker.
            if (currentInCircle != -1)
                OnColorChanged?.Invoke(this, new ColorChangeEventArgs() { Color = lastHoverColor });
            FadeOut(300, () => {
                // Parent is the owner that Show added this control to, so this undoes Show's
                // ZOrder change.
                Parent.RemoveDXControl(this);
                Parent.ZOrder = ownerZBkp;
            });
        }

        public bool HasMouseHover() => TopParentBoundsContains(MousePosition);

        /// <summary>
        /// Starts at opacity 0. Paint derives size and rotation from opacity, so the fade-in also
        /// grows and untwists the rings.
        /// </summary>
        public static ColorPickerControl Show(DXControl owner)
        {
            var name = "color picker";
            var sharedResources = owner.SharedResources;
            var vs = new VisualState();
            // Left and top are the mouse position minus the owner's top-parent offset, stored
            // before the picker is added to the owner.
            vs.Left = owner.MousePosition.X - owner.BoundsOnTopParent.X;
            vs.Top = owner.MousePosition.Y - owner.BoundsOnTopParent.Y;
            vs.Opacity = 0;
            ColorPickerControl cp = new ColorPickerControl(name, sharedResources, vs);
            owner.AddDXControl(cp);
            cp.ownerZBkp = owner.ZOrder;
            // The owner is raised to the highest ZOrder among its parent's controls, or to 1000
            // when it has no parent.
            if(owner.Parent != null) owner.ZOrder = owner.Parent.DXControls.Max(dxc => dxc.ZOrder);
            else owner.ZOrder = 1000;

            cp.FadeIn(500, () =>
            {
                // Started only after the fade-in finishes. Example: the mouse leaves, the next 100
                // ms check notices, and after 3 s more with no hover the picker fades out and the
                // thread ends. A continue restarts the 100 ms polling.
                cp.autoHider = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            Thread.Sleep(100);
                            /* hide when collection removed or when mouse is gone from the control */
                            if (!owner.DXControls.Contains(cp)) return; /* control has been auto removed*/
                            if (cp.HasMouseHover()) continue; /* mouse is still at control */
                            Thread.Sleep(3000); /* wait for whether mouse didnt come back */
                            if (cp.HasMouseHover()) continue; /* mouse is back */
                            cp.FadeOut(300, () =>
                            {
                                cp.autoHider = null;
                                owner.RemoveDXControl(cp);
                            });
                        }
                        catch (ThreadInterruptedException)
                        {
                            /* Thread has been interrupted. remove this control */
                            owner.RemoveDXControl(cp);
                            // An interrupt during either sleep removes the picker at once, with no
                            // fade, and restores the owner's ZOrder.
                            owner.ZOrder = cp.ownerZBkp;
                            return;
                        }
                        return;
                    }
                });
                cp.autoHider.Start();
            });
            return cp;
        }

        
        /// <summary>
        /// Chip indices count across all rings in paint order, with -1 meaning no chip.
        /// currentInCircle is written by paint, and lastInCircle tracks it for the hover sound.
        /// </summary>
        int lastInCircle = -1;
        int currentInCircle = -1;
        float sizeFactor = 1;
        float rotationFactor = 1;
        /// <summary>
        /// The outer radius from the last paint, used by the hit test. It stays 0 until the first
        /// paint.
        /// </summary>
        double DrawnRadius = 0;

        public class ColorChangeEventArgs { 
            public System.Drawing.Color Color { get; set; } 
        }

        /// <summary>
        /// Plays the hover sound only when the chip index has changed since the last move and the
        /// new index is a chip. The index comes from the last paint, so it can lag the actual mouse
        /// position.
        /// </summary>
        private void ColorPickerControl_OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if(lastInCircle != currentInCircle)
            {
                if(currentInCircle != -1)
                    SharedResources.PlayAudioAsync(this, "mouse hover 1");
                lastInCircle = currentInCircle;
            }
        }

        /// <summary>
        /// Left and Top are treated as the circle's centre, not its corner. The point is inside
        /// when its distance from that centre is below DrawnRadius; at full size 100 px away is
        /// inside, since the radius is 140.
        /// </summary>
        public override bool TopParentBoundsContains(PointF point)
        {
            PointF parentOffset = new PointF();
            if (Parent != null) parentOffset = Parent.BoundsOnTopParent.Location;

            RectangleF boundsOnTopParent = new RectangleF(
                CurrentVisualState.Left + parentOffset.X - (float)DrawnRadius,
                CurrentVisualState.Top + parentOffset.Y - (float)DrawnRadius,
                (float)DrawnRadius * 2, (float)DrawnRadius * 2);


            float x = boundsOnTopParent.X + boundsOnTopParent.Width / 2;
            float y = boundsOnTopParent.Y + boundsOnTopParent.Height / 2;
            float xx = point.X - x;
            float yy = point.Y - y;

            return Math.Sqrt(yy * yy + xx * xx) < DrawnRadius;
        }

        public override void OnPaint(HybridGraphics hyg, StringBuilder debugS)
        {
            int inCircle = 0;
            int hoveredCircle = -1;
            
            // Opacity drives size and rotation. The outer radius is 5 × (4 + 20) = 120, scaled by
            // opacity, plus 20: 140 at full opacity and 20 at opacity 0.
            sizeFactor = CurrentVisualState.Opacity;
            rotationFactor = sizeFactor;

            float borderSize = 4;
            float cbSize = 10;
            // 0 at full opacity. It is multiplied by 1.3 here and again for each ring, so ring c
            // turns by (1 − opacity) × 1.3^(c + 2) radians.
            float startRotation = 1 - rotationFactor;
            float nCircles = 6;

            double radius = (nCircles - 1) * (borderSize + cbSize * 2);
            startRotation *= 1.3f;
            radius = radius * sizeFactor + cbSize * 2;

            DrawnRadius = radius;

            VisualState vs = CurrentVisualState;
            PointF shadowOffset = new PointF(
                vs.ShadowDistance * (float)Math.Cos((vs.ShadowAngle - vs.Rotation) * Math.PI / 180),
                vs.ShadowDistance * (float)Math.Sin((vs.ShadowAngle - vs.Rotation) * Math.PI / 180)
                );
            
            // The drop-shadow-only filter paints just the offset, blurred shadow of the circle.
            // The background circle is then drawn over it at the same radius.
            if(vs.ShadowColor.A > 0)
            {
                if(vs.ShadowSpread > 0)
                {
                    
                    var spread = vs.ShadowSpread;
                    var color = vs.ShadowColor;
                    SkiaSharp.SKPaint shadowPaint = new SKPaint()
                    {
                        Style = SKPaintStyle.Fill,
                        Color = new SKColor(color.R, color.G, color.B, color.A),
                        ImageFilter = SKImageFilter.CreateDropShadowOnly(shadowOffset.X, shadowOffset.Y, spread, spread, new SKColor(color.R, color.G, color.B, color.A)),
                        IsAntialias = true
                    };
                    hyg.ApplyCameraBlur(shadowPaint);
                    hyg.Canvas.DrawCircle(Width / 2, Height / 2, (float)radius, shadowPaint);
                }
            }
            System.Drawing.Color back = SharedResources.GetColor("background");
            SkiaSharp.SKPaint backgroundPaint = new SKPaint() { Color = new SKColor(back.R, back.G, back.B, back.A), IsStroke = false };
            hyg.ApplyCameraBlur(backgroundPaint);
            hyg.Canvas.DrawCircle(Width / 2, Height / 2, (float)radius, backgroundPaint);

            for (int c = 0; c < nCircles; c++)
            {
                // Ring c has radius c × 24, and its chip count is 2π × radius / 28, rounded down:
                // 0, 5, 10, 16, 21 and 26 chips for rings 0 to 5, so the centre is empty.
                double circumference = (c * (borderSize + cbSize * 2));
                int nChips = (int)(Math.PI * 2 * circumference / (cbSize * 2 + 2 * borderSize));
                startRotation *= 1.3f;
                circumference *= sizeFactor;
                for (int i = 0; i < nChips; i++)
                {
                    double theta = ((float)i / nChips) * 2 * Math.PI + startRotation;
                    double x = circumference * Math.Cos(theta) + Width / 2;
                    double y = circumference * Math.Sin(theta) + Height / 2;
                    // With f = i / nChips, hue rises from 0 to 360 over the first half of the ring
                    // and falls back over the second. Saturation is 20% per ring, up to 100% on
                    // ring 5. Value drops from 100 by up to 20 on the first half and by up to 50
                    // on the second.
                    var clr = ((float)i / nChips) < 0.5 ? SKColor.FromHsv(((float)i / nChips) * 720, (c / (nCircles - 1)) * 100, (float)Math.Pow(((100 - (c / (nCircles - 1)) * 20)) / 100, 1) * 100) :
                                SKColor.FromHsv((1 - ((float)i / nChips)) * 720, (c / (nCircles - 1)) * 100, (float)Math.Pow(((100 - (c / (nCircles - 1)) * 50)) / 100, 1) * 100);

                    var posOnControl = new
                    {
                        x = MousePosition.X - BoundsOnTopParent.X,
                        y = MousePosition.Y - BoundsOnTopParent.Y
                    };

                    // The mouse position relative to the control is compared with the chip centre.
                    // The chip counts as hovered within its 10-unit radius.
                    bool hasMouse = Math.Sqrt(Math.Pow(posOnControl.x - x, 2) + Math.Pow(posOnControl.y - y, 2)) <= cbSize;

                    if (hasMouse)
                    {
                        // FromArgb with three components gives full alpha. Where chips overlap,
                        // the last matching chip in paint order wins.
                        lastHoverColor = Color.FromArgb(clr.Red, clr.Green, clr.Blue);
                        hoveredCircle = inCircle;
                        SkiaSharp.SKPaint shadowPaint = new SKPaint()
                        {
                            Color = clr,
                            IsStroke = false,
                            IsAntialias = true,
                            ImageFilter = SKImageFilter.CreateDropShadowOnly(0, 0, cbSize, cbSize, clr)
                        };
                        hyg.ApplyCameraBlur(shadowPaint);
                        hyg.Canvas.DrawCircle(new SkiaSharp.SKPoint((float)x, (float)y), cbSize * 1.2f, shadowPaint);
                    }
                    SkiaSharp.SKPaint fillPaint = new SKPaint() { Color = clr, IsStroke = false, IsAntialias = true };
                    hyg.ApplyCameraBlur(fillPaint);
                    // A hovered chip is drawn at radius 12 over its glow, and every other chip at
                    // radius 10.
                    hyg.Canvas.DrawCircle(new SKPoint((float)x, (float)y), cbSize * (hasMouse ? 1.2f : 1f), fillPaint);
                    inCircle++;
                }
            }
            // Set once per paint, so the mouse and click threads never see a passing -1.
            currentInCircle = hoveredCircle;

            hyg.DrawRectangle(Pens.Red, 0, 0, Width, Height);
        }
    }
}
