/*
 * A vertical scroll bar built from three child buttons: arrow buttons at the two ends and a seek
 * thumb between them. Arrow clicks, track clicks and thumb drags only move the thumb's Top. Each
 * paint lays the bar out against its parent, clamps the thumb into the track and converts its
 * position into SeekDistance. TotalDistance and AvailableDistance are set from outside and size
 * the thumb, so SeekDistance changes only when the bar is painted.
 */
using JalnoNor.Graphics;
using ZennoZo.DNCPort;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using static ZennoZo.DNCPort.GLFWTextEntryHandler;

namespace System.Windows.Forms
{
    class VerticalScrollBar : Control, ITextScrollBar
    {
        private Button TopB;

        private Button BottomB;

        private Button SeekB;

        private bool mouseIsDown = false;

        /// <summary>
        /// Last mouse position over the bar; a track click compares it with the thumb to decide
        /// which way to page.
        /// </summary>
        private PointF mouseMovingAt;

        /// <summary>
        /// Mouse Y and thumb Top captured when the thumb is pressed; a drag sets Top to the start
        /// value plus the mouse's offset since then.
        /// </summary>
        private float mouseYAtDown;

        private float seekYAtDown;

        public float SeekDistance { get; private set; } = 0;
        public float TotalDistance { get; set; } = 0;
        public float AvailableDistance { get; set; } = 0;
        public VerticalScrollBar()
        {
            Width = 20;
            TopB = new Button() { Text = "" };
            BottomB = new Button() { Text = "" };
            SeekB = new Button() { Text = "" };

            BackColor = Color.FromArgb(15, 0, 0, 0);

            Controls.Add(TopB);
            Controls.Add(BottomB);
            Controls.Add(SeekB);

            Paint += VerticalScrollBar_Paint;

            SeekB.MouseDown += SeekB_MouseDown;
            SeekB.MouseUp += SeekB_MouseUp;
            SeekB.MouseMove += SeekB_MouseMove;

            this.MouseMove += VerticalScrollBar_MouseMove;

            // Arrows step the thumb by one button height; the step is kept inside the track at the
            // next paint.
            TopB.MouseClick += delegate (object s, MouseEventArgs e) { SeekB.Top -= TopB.Height; };
            BottomB.MouseClick += delegate (object s, MouseEventArgs e) { SeekB.Top += BottomB.Height; };
            this.MouseClick += VerticalScrollBar_MouseClick;
        }

        private void VerticalScrollBar_MouseClick(object sender, MouseEventArgs e)
        {
            // Pages the thumb by its own height toward the click point; the range limits are
            // applied at the next paint.
            if (mouseMovingAt.Y < SeekB.Top) SeekB.Top -= SeekB.Height;
            else SeekB.Top += SeekB.Height;
        }

        private void VerticalScrollBar_MouseMove(object sender, MouseEventArgs e)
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

            mouseYAtDown = Owner.MousePosition.Y;
            seekYAtDown = SeekB.Top;
        }

        private void SeekB_MouseMove(object sender, MouseEventArgs e)
        {
            if(mouseIsDown)
            {
                var dmouse = Owner.MousePosition.Y - mouseYAtDown;
                SeekB.Top = (int)(seekYAtDown + dmouse);
            }
        }

        private void VerticalScrollBar_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.FillRectangle(BackColor, 0, 0, Width, Height);

            // Docks to the parent's right edge and stops short of the bottom by the height of a
            // visible HorizontalScrollBar sibling.
            Left = Parent.Width - Width;
            Control otherScroll = Parent.Controls.ToList().Find(c => c is HorizontalScrollBar);
            if (!otherScroll.Visible) otherScroll = null;

            Height = Parent.Height - ((otherScroll == null) ? 0 : otherScroll.Height);

            TopB.Width = TopB.Height = Width;
            BottomB.Height = BottomB.Width = Width;
            TopB.Left = 0;
            TopB.Top = 0;
            BottomB.Left = 0;
            BottomB.Top = Height - BottomB.Height;

            SeekB.Width = Width;
            SeekB.Left = 0;
            var area = Height - TopB.Height - BottomB.Height - 2;
            var start = (float)TopB.Height;
            // Thumb height is the visible fraction of the content times the track:
            // AvailableDistance 100, TotalDistance 400 and an area of 200 give 50 px.
            SeekB.Height = (int)(((AvailableDistance) / TotalDistance) * area);
            // Keeps the thumb between the two arrow buttons.
            if (SeekB.Top < start) SeekB.Top = (int)start;
            if (SeekB.Top + SeekB.Height > Height - start) SeekB.Top = (int)(Height - start - SeekB.Height);
            var total = TotalDistance - AvailableDistance;
            var area2 = Height - 2 * start - SeekB.Height;
            // Maps thumb travel to content offset. Example: Height 240, arrows 20 and a thumb of
            // 50 give area2 = 240 - 40 - 50 = 150. A Top of 95 then gives ratio (95 - 20) / 150 =
            // 0.5, and with 300 scrollable units SeekDistance is 150.
            var ratio = (SeekB.Top - start) / area2;
            SeekDistance = ratio * total;

            g.DrawRectangle(System.Drawing.Pens.Gray, 0, 0, Width, Height);
        }
    }
}
