/*
 * Draws a horizontal scroll bar made of two arrow buttons and a draggable thumb, and turns the
 * thumb's position into SeekDistance. Layout happens inside the Paint handler. It docks the bar to
 * the bottom of its Parent, sizes the thumb from AvailableDistance over TotalDistance and clamps
 * it between the arrows. Moves made by clicks and drags therefore take effect at the next paint.
 */
using JalnoNor.Graphics;
using ZennoZo.DNCPort;
using System.Drawing;

namespace System.Windows.Forms
{
    internal class HorizontalScrollBar : Control, ZennoZo.DNCPort.GLFWTextEntryHandler.ITextScrollBar
    {
        public float SeekDistance { get; private set; } = 0f;
        public float TotalDistance { get; set; } = 0f; 
        public float AvailableDistance { get; set; } = 0f;

        Button LeftB;
        Button RightB;
        Button SeekB;

        bool mouseIsDown = false;
        PointF mouseMovingAt;
        float mouseXAtDown;
        float seekXAtDown;
        public HorizontalScrollBar()
        {
            
            Height = 20;
            LeftB = new Button { Text = "<" };
            RightB = new Button { Text = ">" };
            SeekB = new Button { Text = "" };
            BackColor = System.Drawing.Color.FromArgb(15,0,0,0);

            Controls.Add(LeftB);
            Controls.Add(RightB);
            Controls.Add(SeekB);
            Paint += HorizontalScrollBar_Paint;

            SeekB.MouseDown += SeekB_MouseDown;
            SeekB.MouseUp += SeekB_MouseUp;
            SeekB.MouseMove += SeekB_MouseMove;
            MouseMove += HorizontalScrollBar_MouseMove;

            // Arrow clicks step the thumb by one button width, and the next paint clamps the
            // result.
            LeftB.MouseClick += (object s, MouseEventArgs e) => SeekB.Left -= LeftB.Width;
            RightB.MouseClick += (object s, MouseEventArgs e) => SeekB.Left += RightB.Width;
            MouseClick += HorizontalScrollBar_MouseClick;

        }

        /// <summary>
        /// A click on the track moves the thumb by its own width toward the pointer, using the last
        /// local x seen by the move handler.
        /// </summary>
        private void HorizontalScrollBar_MouseClick(object sender, MouseEventArgs e)
        {
            if(mouseMovingAt.X < SeekB.Left)
                SeekB.Left-= SeekB.Width;
            else 
                SeekB.Left += SeekB.Width;


        }

        private void HorizontalScrollBar_MouseMove(object sender, MouseEventArgs e)
        {
            mouseMovingAt = e.Location;
     
        }

        private void SeekB_MouseUp(object sender, MouseEventArgs e)
        {
            mouseIsDown = false;
        }

        private void SeekB_MouseDown(object sender, MouseEventArgs e)
        {
            mouseIsDown = true;
            // Drags are measured from the owner's MousePosition, so the thumb follows the pointer
            // by the same number of pixels it has moved since the press.
            mouseXAtDown = this.Owner.MousePosition.X;
            seekXAtDown = SeekB.Left;
        }

        private void SeekB_MouseMove(object sender, MouseEventArgs e)
        {
            if (mouseIsDown)
            {
                float diff = Owner.MousePosition.X - mouseXAtDown;
                SeekB.Left = (int)(seekXAtDown + diff);
            }
        }

        private void HorizontalScrollBar_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.FillRectangle(BackColor, 0, 0, Width, Height);

            // Needs Parent to be set, since on every paint the bar moves itself to the parent's
            // bottom edge and takes its full width.
            Top= Parent.Height - this.Height;
            Width = Parent.Width;

   

            LeftB.Width=LeftB.Height = RightB.Height=RightB.Width=this.Height; 
            LeftB.Left = 0; LeftB.Top = 0;
            RightB.Left = this.Width - RightB.Width; RightB.Top = 0;

            SeekB.Height = this.Height;
            SeekB.Top = 0;
            // For example, Width 220 and Height 20 give a track of 178 and a begin of 20. With
            // AvailableDistance 50 and TotalDistance 200 the thumb is (int)(0.25 × 178) = 44 wide
            // and can sit between 20 and 156. FreePixels is 136, so a thumb at 88 gives a fraction
            // of 0.5 and a SeekDistance of 0.5 × 150 = 75.
            float bounds = Width - LeftB.Width - RightB.Width - 2;
            float begin = LeftB.Width;
            SeekB.Width = TotalDistance > 0 ? (int)(AvailableDistance/TotalDistance*bounds) : (int)bounds;
            if (SeekB.Left < begin) SeekB.Left = (int)begin;
            if (SeekB.Left + SeekB.Width > Width - begin) SeekB.Left = (int)(Width - begin - SeekB.Width);

            var FreeDistance = TotalDistance - AvailableDistance;
            var FreePixels = (Width-2*begin-SeekB.Width);
            var fraction = (SeekB.Left-begin)/FreePixels;
            SeekDistance= fraction*FreeDistance;




            g.DrawRectangle(System.Drawing.Pens.Gray, 0, 0, Width, Height);
        }
    }

}
