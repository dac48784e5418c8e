/*
 * Draws a moving marquee bar: a 200-wide block slides right in proportion to the time elapsed
 * between paints and wraps back to 0 at Width. A second copy sits one Width to the left so the
 * block re-enters at the left edge.
 */
using JalnoNor.Graphics;
using System;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    public class ProgressBar : Control
    {
        float xScroll = 0;
        DateTime incAt = DateTime.Now;
        public override void OnPaint(HybridGraphics g)
        {
            g.FillRectangle(BackColor, 0, 0, Width, Height);
            g.SetClippingRegion(0, 0, Width, Height);
            g.FillRectangle(System.Drawing.Color.CadetBlue, xScroll, 0, 200, Height);
            g.FillRectangle(System.Drawing.Color.CadetBlue, xScroll - Width, 0, 200, Height);
            // Example: 30 ms since the last paint moves the block 10 px, so its speed follows the
            // clock rather than the paint rate.
            xScroll += (float)(DateTime.Now - incAt).TotalMilliseconds / 3;
            incAt = DateTime.Now;
            if (xScroll >= Width) xScroll = 0;
            g.DrawRectangle(System.Drawing.Pens.Gray, 0, 0, Width, Height);
            g.ResetClippingRegion();
        }
    }
}
