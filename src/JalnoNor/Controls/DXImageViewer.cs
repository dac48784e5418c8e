/*
 * Shows an image the user can pan by dragging, clipped to the control's bounds. Mouse down records
 * the pointer position. Each move shifts the image by the pointer delta on every axis where the
 * image is larger than the control, clamped so no gap opens at an edge. Mouse up resets the
 * position to NaN, which stops panning. The image is held in CurrentVisualState.Image and drawn
 * after the base paint with the state's opacity.
 */
using JalnoNor.Graphics;
using static JalnoNor.SharedResources;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace JalnoNor.Controls
{
    public class DXImageViewer : DXControl
    {
        public DXImageViewer(string name, SharedResources SharedResources, VisualState vs) :
            base(name, SharedResources, vs)
        {
            ClipDrawingOutsideBounds = true;
            OnMouseDown += InnerImage_OnMouseDown;
            OnMouseUp += InnerImage_OnMouseUp;
            OnMouseMove += InnerImage_OnMouseMove;
            Cursor = Cursors.SizeAll;
        }
        /// <summary>
        /// NaN means no drag is in progress. Only X is checked.
        /// </summary>
        PointF lastPosition = new PointF(float.NaN, float.NaN);

        /// <summary>
        /// Centres only an image narrower than the control. For a 300 px image in a 400 px control,
        /// Left becomes 50.
        /// </summary>
        public void CenterOrientImageOnX()
        {
            if(InnerImage.Width < this.Width)
                this.InnerImage.Left = this.Width / 2.0f - this.InnerImage.Width / 2;
        }
        public void SetImage(string image)
        {
            SetImage(this.SharedResources.GetDXImage(image));
        }

        private DXImage? InnerImage
        {
            get
            {
                return this.CurrentVisualState.Image;
            }
        }
        /// <summary>
        /// Resets the image offset so a new image starts at the top left. Passing null clears the
        /// image.
        /// </summary>
        public void SetImage(DXImage image)
        {
            this.CurrentVisualState.Image = image;
            if (image != null)
            {
                image.Left = 0;
                image.Top = 0;
            }
        }




        private void InnerImage_OnMouseMove(object? sender, MouseEventArgs e)
        {
            if(!float.IsNaN(lastPosition.X) && InnerImage != null)
            {
                if(InnerImage.Width > this.Width)
                {
                    // Clamped so Left stays between Width - image width and 0. For a 1000 px image
                    // in a 400 px control that is -600 to 0, so dragging right by 50 from Left 0
                    // snaps back to 0.
                    InnerImage.Left += MousePosition.X - lastPosition.X;
                    if (InnerImage.Left > 0)
                        InnerImage.Left = 0;
                    if (InnerImage.Right < this.Width)
                        InnerImage.Left = this.Width - InnerImage.Width;
                    this.NeedsToRedraw = true;
                }
            
                if (InnerImage.Height > this.Height)
                {
                    InnerImage.Top += MousePosition.Y - lastPosition.Y;
                    if (InnerImage.Top > 0)
                        InnerImage.Top = 0;
                    if (InnerImage.Bottom < this.Height)
                        InnerImage.Top = this.Height - InnerImage.Height;
                    this.NeedsToRedraw = true;
                }
            
                // Updated only during a drag, so each move measures from the previous one.
                lastPosition = MousePosition;
            }
        }

        private void InnerImage_OnMouseUp(object? sender, MouseEventArgs e)
        {
            lastPosition = new PointF(float.NaN, float.NaN);
            Cursor = Cursors.SizeAll;
        }

        private void InnerImage_OnMouseDown(object? sender, MouseEventArgs e)
        {
            lastPosition = MousePosition;
        }


        public override void OnPaint(HybridGraphics hyg, StringBuilder? debugS)
        {
            base.OnPaint(hyg, debugS);
            if(this.InnerImage != null)
                hyg.DrawImage(InnerImage, this.CurrentVisualState.Opacity, 0, 0);
        }
    }
}
