/*
 * Builds a tree of controls drawn with SkiaSharp through HybridGraphics, and handles hit testing,
 * mouse routing and painting for it. Each control keeps its children in Controls, and adding a
 * child sets its Parent and Owner. The Process methods walk children from last to first, test the
 * pointer against bounds summed up the Parent chain, and raise the public events through the
 * Notify methods. A mouse down marks its target with wentDownInBounds, and a filter argument
 * limits later delivery to that captured control. OnPaint paints a control and then each child,
 * with the canvas origin moved to the child's Left and Top.
 */
using JalnoNor.Graphics;
using ZennoZo.DNCPort;
using static ZennoZo.DNCPort.GLFWTextEntryHandler;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace System.Windows.Forms
{
    public class Control
    {
        private Form _own;
        /// <summary>
        /// Setting Owner copies it to every child, and each child's setter does the same, so the
        /// whole subtree ends up with this Form. Children added afterwards to a non-Form control
        /// get the collection's stored owner instead, which the constructor passes as null.
        /// </summary>
        public Form Owner
        {
            get { return _own; }
            set { _own = value; Controls.ToList().ForEach(c => c.Owner = this._own); }
        }

        public event EventHandler Load;
        public event EventHandler Shown;
        public event EventHandler SizeChanged;

        public bool DoubleBuffered { get; set; }

        private bool _redraw = true;
        /// <summary>
        /// Reads true when this control or any descendant is flagged. Writing sets the flag on this
        /// control and every descendant, so clearing it on the root clears the whole tree.
        /// </summary>
        public virtual bool NeedsToRedraw
        {
            get 
            {
                if (this._redraw) return true;
                else return Controls.Any(c => c.NeedsToRedraw);
            }
            set 
            { 
                this._redraw = value;
                foreach (Control c in Controls) c.NeedsToRedraw = value;
            }
        }
        public Size Size
        {
            get { return new Size(Width,Height); }
            set { Width = value.Width; Height = value.Height; }
        }
        public Point Location
        {
            get { return new Point(Left, Top); }
            set { Left = value.X; Top = value.Y; }
        }
        public int TabIndex { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Only a real change raises an event: true to false calls NotifyLeave, false to true calls
        /// NotifyEnter, and assigning the current value raises nothing.
        /// </summary>
        public virtual bool HasFocus { 
            get
            {
                return this._hf;
            }
            set
            {
                bool old = this._hf;
                this._hf = value;
                if (this._hf == false && old == true) NotifyLeave();
                if(this._hf==true && old == false) NotifyEnter();
            } 
        }

        [Obsolete("Not Supported!")]
        public Padding Margin { get; set; }
        [Obsolete("Not Supported!")]
        public Padding Padding { get; set; }

        public event EventHandler Click;
        public event EventHandler Enter;
        public event EventHandler Leave;

        public bool TabStop { get; set; } = false;
        public virtual System.Windows.Forms.Cursor Cursor { get; set; } = new System.Windows.Forms.Cursor();
        public event MouseEventHandler OnMouseEnter;
        public event MouseEventHandler OnMouseLeave;
        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseClick;
        public event MouseEventHandler MouseDown;
        public event MouseEventHandler MouseWheel;
        public event MouseEventHandler MouseUp;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        public System.Drawing.Font Font { get; set; } = new System.Drawing.Font("ARIAL",10);
        public virtual string Text { get; set; } = "SkiaForm";

        /// <summary>
        /// Created in the constructor for ordinary controls and in Form's constructor for forms.
        /// The collection's change handler assigns Parent and Owner to each added child.
        /// </summary>
        public ControlsCollection Controls { get; protected set; }

        /// <summary>
        /// ProcessMouseDown reads it as the press point, and ProcessMouseClick reads it again to
        /// measure how far the pointer moved.
        /// </summary>
        public System.Drawing.Point MousePosition { get; set; }

        public bool Visible { get; set; } = true;
        public System.Drawing.Color BackColor { get; set; } = System.Drawing.Color.White;
        public System.Drawing.Color ForeColor { get; set; } = System.Drawing.Color.Black;
        public System.Drawing.ContentAlignment2 TextAlign { get; internal set; } = System.Drawing.ContentAlignment2.TopLeft;

        private bool _hf = false;
        /// <summary>
        /// The 800 by 600 default applies to every control, not only forms, until a size is
        /// assigned.
        /// </summary>
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;

        public bool UseVisualStyleBackColor { get; set; }

        /// <summary>
        /// Public field. Besides the collection's add handler, ProcessMouseMove reassigns each
        /// child's Parent to this control before recursing into it.
        /// </summary>
        public Control Parent = null;
        /// <summary>
        /// The child that last reported the pointer inside its bounds. It is used to send a leave
        /// to the previous sibling when the pointer crosses to another one, and it is cleared when
        /// a move reaches this control without any child taking it.
        /// </summary>
        private Control sisterControlUnderMouseMove = null;

        /// <summary>
        /// Forms skip this block, because a Form builds its own collection with itself as owner.
        /// The enter handler copies this control's Cursor to the owning form, showing Default
        /// instead of No. The leave handler restores the parent's cursor, or Default when the
        /// parent is the form. Both handlers write Owner.Cursor, so they need Owner to be set.
        /// </summary>
        public Control()
        {
            if(!(this is Form))
            {
                Controls = new ControlsCollection(null, this);
                OnMouseEnter += new MouseEventHandler((object s, MouseEventArgs e) => {
                    if (Cursor == Cursors.No) { Owner.Cursor = System.Windows.Forms.Cursors.Default; }
                    else { Owner.Cursor = this.Cursor; }
                });
                OnMouseLeave += new MouseEventHandler((object s, MouseEventArgs e) => {
                    if (Parent == null) return;
                    if (Parent is Form) Owner.Cursor = System.Windows.Forms.Cursors.Default;
                    else
                    {
                        if (Parent.Cursor == Cursors.No) { Owner.Cursor = System.Windows.Forms.Cursors.Default; }
                        else Owner.Cursor = this.Parent.Cursor;
                    } 
                    
                }); 
            }
            
        }


        public virtual void NotifyMouseMove(object sender, MouseEventArgs e)
        {
            MouseMove?.Invoke(sender, e);
        }
        /// <summary>
        /// Checks direct children first and then recurses into each non-null child, so it returns
        /// true for a descendant at any depth. ToArray and ToList take snapshots of the collection
        /// before iterating.
        /// </summary>
        private bool ContainsAChild(Control con)
        {
            foreach (Control c in Controls.ToArray()) if (c == con) return true;
            foreach (Control c in Controls.ToList().FindAll(c => c != null)) if (c.ContainsAChild(con)) return true;
            return false;
        }
        /// <summary>
        /// Gives the absolute rectangle in the top-level control's coordinates by adding each
        /// ancestor's Left and Top recursively. For example, a child at (10, 5) inside a panel at
        /// (100, 50) on a form at (0, 0) gives a rectangle starting at (110, 55) with the child's
        /// own size.
        /// </summary>
        private RectangleF BoundsOnTopParent
        {
            get
            {
                PointF parPos = new PointF(0f, 0f);
                if (Parent != null) parPos = Parent.BoundsOnTopParent.Location;
                return new RectangleF(this.Left + parPos.X, this.Top + parPos.Y, this.Width, this.Height);
            }
        }
        private bool TopParentBoundsContains(Point point)
        {
            return TopParentBoundsContains(new PointF(point.X, point.Y)); 
        }
        /// <summary>
        /// Converts the point to an angle and a distance from the rectangle's center, then rebuilds
        /// a point from them. Cosine and sine of the Atan2 angle, scaled by that distance, give
        /// back the same offset. So the test comes down to whether the point, up to float rounding,
        /// lies in BoundsOnTopParent. The point must be in the same top-level space.
        /// </summary>
        private bool TopParentBoundsContains(PointF point)
        {
            float CenterX = BoundsOnTopParent.X + (BoundsOnTopParent.Width / 2.0f);
            float CenterY = BoundsOnTopParent.Y + (BoundsOnTopParent.Height / 2.0f);
            float pointXRelativeToRecCenter = point.X - CenterX;
            float pointYRelativeToRecCenter = point.Y - CenterY;

            double pointAngleFromCenter = Math.Atan2(pointYRelativeToRecCenter, pointXRelativeToRecCenter);
            double pointDistanceFromCenter = Math.Sqrt(pointXRelativeToRecCenter * pointXRelativeToRecCenter + pointYRelativeToRecCenter * pointYRelativeToRecCenter);
            double rayEndX = CenterX + pointDistanceFromCenter * Math.Cos(pointAngleFromCenter);
            double rayEndY = CenterY + pointDistanceFromCenter * Math.Sin(pointAngleFromCenter);

            return BoundsOnTopParent.Contains((float)rayEndX, (float)rayEndY);
        }
        /// <summary>
        /// Returns true when this control or a descendant took the move, which keeps siblings
        /// further back from seeing it. e holds top-level coordinates, and handlers get a copy
        /// translated into this control's local space. filter is the control captured by the last
        /// mouse down, or null.
        /// </summary>
        public bool ProcessMouseMove(object sender, MouseEventArgs e, Control filter)
        {
            if (!Visible) return false;

            // Records this control as the parent's child under the pointer, first sending a leave
            // to whichever sibling held that slot.
            if (TopParentBoundsContains(e.Location)) {
                if (Parent != null)
                {
                    if (Parent.sisterControlUnderMouseMove != null && Parent.sisterControlUnderMouseMove != this)
                        Parent.sisterControlUnderMouseMove.NotifyMouseLeave(this, e);
                    Parent.sisterControlUnderMouseMove = this;
                }
            }

            // Children are visited last to first, so the one painted on top gets the first chance.
            // The walk is skipped when this control is the captured one or is being dragged
            // itself, so the drag target keeps the events.
            if (this != filter)
                if (!wentDownInBounds)
                    for (int i = Controls.Count - 1; i >= 0; i--)
                    {
                     
                        Controls[i].Parent = this;
                        if (Controls[i].ProcessMouseMove(sender, e, filter))
                        {
                            return true;
                        }
                    }

            // Reached only when no child took the move, so no child of this control is under the
            // pointer.
            sisterControlUnderMouseMove = null;


            // While a control is captured, every other control drops out here unless it is
            // mid-drag itself.
            if (filter != null && filter != this)
                if (!wentDownInBounds) return false;

            var mouse = new MouseEventArgs(e.Button, e.Clicks, (int)(e.X-BoundsOnTopParent.X), (int)(e.Y-BoundsOnTopParent.Y), e.Delta);
            // Inside the bounds, or anywhere during a drag, the control gets a move. The first
            // move after being outside is preceded by an enter. For example, when the pointer
            // moves from outside onto a button, lastwasOutside is true, so enter and then move
            // fire and the flag clears.
            if ( TopParentBoundsContains(e.Location) || wentDownInBounds)
            {
                if (lastwasOutside)
                {
                    lastwasOutside = false;
                    NotifyMouseEnter(this, mouse);
                }
                NotifyMouseMove(this, mouse);

                return true;
            } else
            {
                // On the first move outside after being inside, this sends one leave (skipped
                // while dragging) and one last move. Later moves outside send nothing and return
                // false.
                if(lastwasOutside == false)
                {
                    lastwasOutside = true;
                    if(wentDownInBounds==false)
                        NotifyMouseLeave(this, mouse); 
                    NotifyMouseMove(this, mouse);
                }
            }
           
            return false;
            
        }

        /// <summary>
        /// Children get the first chance, last to first. A control answers only if it is the
        /// filter, or no filter is given, and the press started on it. It then counts as handled
        /// even when no click is raised.
        /// </summary>
        public bool ProcessMouseClick(object sender, MouseEventArgs e, Control filter)
        {
            if (!Visible) return false;


            if (this != filter)
                for (int i = Controls.Count - 1; i >= 0; i--)
                    if (Controls[i].ProcessMouseClick(this, e, filter)) return true;

            if (filter == null || filter == this)
                if (this.wentDownInBounds)
                {
                    // A click fires only when the pointer moved less than 5 pixels since the
                    // press. For example, a press at (10, 10) and a release at (13, 14) give a
                    // distance of 5, which is not below 5, so no click is raised but true is still
                    // returned.
                    if (Math.Sqrt(Math.Pow((wentDownAt.X - MousePosition.X), 2) + Math.Pow((wentDownAt.Y - MousePosition.Y), 2)) < 5)
                        NotifyMouseClick(this, e);
                    return true;
                }


            return false;
        }
        private PointF wentDownAt;
        private bool wentDownInBounds = false;
        private bool lastwasOutside = true;
        private bool hasMouseDownFocus = false;
        /// <summary>
        /// Returns the deepest visible control whose bounds contain the press, trying children last
        /// to first before this control, or null if nothing was hit. Every ancestor on the path
        /// sets hasMouseDownFocus. The hit control stores the press point and sets
        /// wentDownInBounds, which the other Process methods read until the up clears it.
        /// </summary>
        public Control ProcessMouseDown(object sender, MouseEventArgs e)
        {
            if (!Visible) return null;

            for (int i = Controls.Count - 1; i >= 0; i--)
            {
                Control c = Controls[i].ProcessMouseDown(this, e);
                if (c != null) {
                    hasMouseDownFocus = true;
                    return c;
                } 
            }

            if (TopParentBoundsContains(e.Location))
            {
                NotifyMouseDown(sender, e);
                wentDownAt = (PointF)MousePosition;
                wentDownInBounds = true;
                hasMouseDownFocus = true;
                return this;
            }
            else return null;
        }

     

        /// <summary>
        /// Visits every child without stopping, so each visible control reached clears
        /// wentDownInBounds at the end. The captured control, or every control when filter is null,
        /// gets MouseUp if the release is inside it or it was being dragged. When this control is
        /// the filter, its children are not visited.
        /// </summary>
        public void ProcessMouseUp(object sender, MouseEventArgs e, Control filter)
        {
            if (!Visible) return;

            if (this != filter)
                for (int i = Controls.Count - 1; i >= 0; i--)
                {
                    Controls[i].ProcessMouseUp(this, e, filter);
                }

            if (this == filter || filter == null)
                if (TopParentBoundsContains(e.Location) || wentDownInBounds)
                    NotifyMouseUp(sender, e);
            
            wentDownInBounds = false;
        }


        /// <summary>
        /// Uses the same routing as ProcessMouseMove but without enter and leave tracking. Children
        /// are tried last to first unless this control is captured or dragged. Then a wheel event
        /// in local coordinates fires if the pointer is inside or a drag is in progress.
        /// </summary>
        public bool ProcessMouseWheel(object sender, MouseEventArgs e, Control filter)
        {
            if (!Visible) return false;



            if (this != filter)
                if (!wentDownInBounds)
                    for (int i = Controls.Count - 1; i >= 0; i--)
                    {
                        if (Controls[i].ProcessMouseWheel(sender, e, filter))
                        {
                            return true;
                        }
                    }

          


            if (filter != null && filter != this)
                if (!wentDownInBounds) return false;

         
            var mouse = new MouseEventArgs(e.Button, e.Clicks, (int)(e.X - BoundsOnTopParent.X), (int)(e.Y - BoundsOnTopParent.Y), e.Delta);
            if (TopParentBoundsContains(e.Location) || wentDownInBounds)
            {
        
                NotifyMouseWheel(this, mouse);

                return true;
            }

            return false;

        }


        /// <summary>
        /// Setting lastwasOutside makes the next move inside raise an enter again. This runs from
        /// the control's own routing and also when a sibling takes over the pointer.
        /// </summary>
        public void NotifyMouseLeave(object sender, MouseEventArgs e)
        {
            lastwasOutside = true;
            hasMouseDownFocus = false;
            OnMouseLeave?.Invoke(sender, e);
        }
        public void NotifyMouseEnter(object sender, MouseEventArgs e)
        {
          
            OnMouseEnter?.Invoke(sender, e);
            hasMouseDownFocus = true;
        }

        public void NotifyEnter()
        {
            Enter?.Invoke(this, EventArgs.Empty);
        }
        public void NotifyLeave()
        {
            Leave?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises MouseClick with the mouse data and then Click with empty arguments, so one click
        /// reaches both kinds of subscriber.
        /// </summary>
        public void NotifyMouseClick(object sender, MouseEventArgs e)
        {
            MouseClick?.Invoke(sender, e);
            Click?.Invoke(sender, EventArgs.Empty);
        }
        public void NotifyMouseDown(object sender, MouseEventArgs e)
        {

            MouseDown?.Invoke(sender, e);
        }
        public void NotifyMouseWheel(object sender, MouseEventArgs e)
        {

            MouseWheel?.Invoke(sender, e);
        }

        public void NotifyMouseUp(object sender, MouseEventArgs e)
        {
            MouseUp?.Invoke(sender, e);
        }

        public void NotifyLoaded(object sender, EventArgs e)
        {
            Load?.Invoke(sender, e);
        }

        public void NotifyShown(object sender, EventArgs e)
        {
            Shown?.Invoke(sender, e);
        }


        public void NotifySizeChanged(object sender, EventArgs e)
        {
            SizeChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// The protected OnKeyDown hook runs before the KeyDown subscribers, so a subclass can
        /// react without subscribing.
        /// </summary>
        public virtual void NotifyKeyDown(object sender, KeyEventArgs e)
        {
            OnKeyDown(e);
            KeyDown?.Invoke(sender, e);
        }
        public void NotifyKeyUp(object sender, KeyEventArgs e)
        {
            OnKeyUp(e);
            KeyUp?.Invoke(sender, e);
        }

        public event PaintEventHandler Paint;
        /// <summary>
        /// When Paint has subscribers they draw the control and the BackColor fill is skipped;
        /// otherwise the whole area is filled. Each child is then painted with the origin moved to
        /// its Left and Top and moved back afterwards, so nesting adds offsets. ToArray takes a
        /// snapshot, so handlers can change the collection during painting. Invisible controls and
        /// their subtrees are skipped.
        /// </summary>
        public virtual void OnPaint(HybridGraphics g)
        {
            if (!Visible) return;
            if (Paint != null) Paint?.Invoke(this, new PaintEventArgs { Graphics = g });

            if(Paint==null) g.FillRectangle(BackColor, 0, 0, Width, Height);
            foreach (Control control in Controls.ToArray())
            {
                int x = control.Left, y = control.Top;
                g.TranslateTransform(x, y);
                control.OnPaint(g);
                g.TranslateTransform(-x, -y);
            }
            g.Flush();
        }

        public void Invalidate()
        {
            
        }

        public void SuspendLayout()
        {
            
        }

        public void PerformLayout()
        {
           
        }

      

        public void ResumeLayout(bool unknown)
        {
            
        }


        public void Select()
        {
            
        }

        protected virtual void OnKeyDown(KeyEventArgs e)
        {
        
        }

        protected virtual void OnKeyUp(KeyEventArgs e)
        {
            
        }

       

       

        protected virtual void Dispose(bool disposing)
        {
         
        }



        /// <summary>
        /// Runs the delegate at once on the calling thread; nothing is queued.
        /// </summary>
        public void Invoke(MethodInvoker method)
        {
            method();
        }
        // A lambda or method group fits both overloads; it is taken as an Action.
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public void Invoke(Action action)
        {
            action();
        }
        /// <summary>
        /// Splits at each separator and keeps a non-whitespace separator on the word before it. For
        /// example, "a-b c" gives "a-", "b" and "c". Two separators in a row give an empty entry,
        /// and the text after the last separator is always added, even when it is empty.
        /// </summary>
        private static string[] Explode(string str, char[] splitChars)
        {
            List<string> parts = new List<string>();
            int startIndex = 0;
            while (true)
            {
                int index = str.IndexOfAny(splitChars, startIndex);

                if (index == -1)
                {
                    parts.Add(str.Substring(startIndex));
                    return parts.ToArray();
                }

                string word = str.Substring(startIndex, index - startIndex);
                char nextChar = str.Substring(index, 1)[0];
                // Dashes and the likes should stick to the word occuring before it. Whitespace doesn't have to.
                if (char.IsWhiteSpace(nextChar))
                {
                    parts.Add(word);
                }
                else
                {
                    parts.Add(word + nextChar);
                }

                startIndex = index + 1;
            }
        }
        /// <summary>
        /// Wraps greedily: each word joins the current line while the measured line fits in width,
        /// otherwise it starts a new line. A word wider than width still sits alone on a line,
        /// because an empty line always takes the next word. Lines are joined with "\n".
        /// </summary>
        private static string WordWrap(string str, Font font, float width, HybridGraphics g)
        {
            // Text with line breaks is wrapped one paragraph at a time. Each wrapped paragraph
            // goes through MultilingualText.DecodeUniversalText and its first element is kept.
            // Paragraphs are joined with "\r\n", and the last two characters are cut to drop the
            // trailing pair.
            if (str.Contains("\n"))
            {

                StringBuilder sb = new StringBuilder();
                StringBuilder sb2 = new StringBuilder();
                string[] ar = str.Split('\n');
                foreach (string s in ar)
                {
                    sb.Append(MultilingualText.DecodeUniversalText(WordWrap(s, font, width, g))[0] + "\r\n");
                    sb2.Append(MultilingualText.DecodeUniversalText(WordWrap(s, font, width, g))[1] + "\r\n");
                }
                return sb.ToString(0, sb.Length - 2);
            }

            char[] splitChars = new char[] { ' ', '-', '\t' };
            string[] words = Explode(str, splitChars);

            List<string> lines = new List<string>();
            lines.Add("");
            for (int i = 0; i < words.Length; i++)
            {
                // Trim removes the leading space added while the line is still empty, so the first
                // word is measured on its own.
                string next = (lines.Last() + " " + words[i]).Trim();
                float length = g.MeasureString(next, font.FontFamily.Name, font.Height).Width;
                if (length > width && lines.Last() != "")
                    lines.Add(words[i]);
                else
                    lines[lines.Count - 1] = next;
            }
            return string.Join("\n", lines);
        }
        /// <summary>
        /// Wraps str to wid, draws each line one f.Height below the last and returns f.Height times
        /// the line count. Text size is 0.9 of f.Height, and each baseline sits five sixths of
        /// f.Height below the top of its line. For example, three lines with f.Height 20 in a box
        /// 100 high start at y 40 when bottom aligned and y 20 when middle aligned, and the return
        /// is 60.
        /// </summary>
        protected static float DrawMultiLineText(HybridGraphics g, string str, Font f, SkiaSharp.SKColor color, float wid, float height, System.Drawing.ContentAlignment2 allign) 
        {

            SkiaSharp.SKTypeface p_ = SkiaSharp.SKTypeface.FromFamilyName(f.FontFamily.Name);
            var paint = new SkiaSharp.SKPaint() { Color = color, TextSize = f.Height * 0.9f, IsAntialias = true, Typeface = p_ };
            str = WordWrap(str, f, wid, g);
            var strs = str.Replace("\r", "").Split("\n", StringSplitOptions.None);
            int i = 0;
            float x = 0f, y = 0f;

            switch (allign)
            {
                case System.Drawing.ContentAlignment2.BottomLeft:
                case System.Drawing.ContentAlignment2.BottomCenter:
                case System.Drawing.ContentAlignment2.BottomRight: y = height - f.Height * strs.Length; break;

            }
            switch (allign)
            {
                case System.Drawing.ContentAlignment2.MiddleLeft:
                case System.Drawing.ContentAlignment2.MiddleCenter:
                case System.Drawing.ContentAlignment2.MiddleRight: y = height / 2f - f.Height * strs.Length / 2; break;

            }

            float ret = 0;
            foreach (string s in strs)
            {

                // Left alignments leave x at 0. Center and right alignments measure each line, so
                // lines of different widths are placed separately.
                switch (allign)
                {
                    case System.Drawing.ContentAlignment2.TopCenter:
                    case System.Drawing.ContentAlignment2.MiddleCenter:
                    case System.Drawing.ContentAlignment2.BottomCenter:
                        {
                            var r = g.MeasureString(s, f.FontFamily.Name, f.Height);
                            x = wid / 2f - r.Width / 2f;
                        }
                        break;
                }

                switch (allign)
                {
                    case System.Drawing.ContentAlignment2.TopRight:
                    case System.Drawing.ContentAlignment2.MiddleRight:
                    case System.Drawing.ContentAlignment2.BottomRight:
                        {
                            var r = g.MeasureString(s, f.FontFamily.Name, f.Height);
                            x = wid - r.Width;
                        }
                        break;
                }

                g.Canvas.DrawText(s, x, y + f.Height * i + (f.Height * 5 / 6), paint);
                ret = f.Height * i;
                i++;
            }

            

            return ret+f.Height;
        }
    }
}
