/*
 * Paints the panel's background image when one is set: it fills BackColor, then draws the image
 * centred for the Center and Zoom layouts and at the top-left for any other layout. With a null
 * BackgroundImage nothing is painted.
 */
using JalnoNor.Graphics;

namespace System.Windows.Forms
{
    public class Panel : Control
    {
        public System.Drawing.Image2 BackgroundImage { get; set; }
        public ImageLayout BackgroundImageLayout { get; set; }

        public override void OnPaint(HybridGraphics g)
        {
            if (BackgroundImage != null)
            {
                // The image is converted and cached, and converted again when a new BackgroundImage
                // is assigned.
                if (dxi == null || dxiSource != BackgroundImage) { dxi = JalnoNor.Graphics.DXImage.FromImage(BackgroundImage); dxiSource = BackgroundImage; }
                g.FillRectangle(BackColor, 0, 0, Width, Height);
                // Centring example: a Width of 200 and an image 50 wide give x = 100 - 25 = 75.
                // Integer division drops the half pixel for odd sizes.
                if(BackgroundImageLayout == ImageLayout.Center) g.DrawImage(dxi, 1, Width / 2 - dxi.Width / 2, Height / 2 - dxi.Height / 2);
                else if (BackgroundImageLayout == ImageLayout.Zoom) g.DrawImage(dxi, 1, Width / 2 - dxi.Width / 2, Height / 2 - dxi.Height / 2);
                else g.DrawImage(dxi, 1, 0, 0);
            }
        }

        /// <summary>
        /// Converted image kept between paints; dxiSource records which BackgroundImage it was made
        /// from.
        /// </summary>
        JalnoNor.Graphics.DXImage dxi;
        System.Drawing.Image2 dxiSource;
    }
}
