/*
 * Paints a rounded, optionally rotated rectangle with a shadow, a face, a border, text and an
 * image, and lets the same patch act as an animated dialog. OnPaint works on a copy of the current
 * visual state. It rotates about the patch centre, paints the layers in order, places the text and
 * the image by the ImageAllignment bits, and then undoes the rotation. ShowDialog adds the patch
 * to ParentForm.Dialogs and animates it in. CloseDialog animates it out and removes it once the
 * animation completes. CalculateToFitContent only sets a flag, and the next paint uses it to
 * resize the width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using FolderDialog.Bll;
using JalnoNor;
using JalnoNor.Controls;
using Cursor = System.Windows.Forms.Cursor;

namespace JalnoNor.Graphics
{
    /// <summary>
    /// A patch that paints itself from its visual states and can be shown and closed as a dialog;
    /// its Notify methods are the only places in this class that raise its events.
    /// </summary>
    public class RectangularPatch : DXControl, IDialogDXControl
    {
        /// <summary>
        /// Bit flags, so several corners can be combined in SuppresCornerRadius. LeftTop and
        /// LeftBottom hold the same values as TopLeft and BottomLeft, so HasFlag treats them alike.
        /// </summary>
        public enum Corners {
            None = 0,
            TopLeft = 1 << 0,
            TopRight = 1 << 1,
            BottomLeft = 1 << 2,
            BottomRight = 1 << 3,
            LeftTop = TopLeft,
            LeftBottom = BottomLeft
        }

        /// <summary>
        /// Both events carry the increments as DX and DY, and are raised only through
        /// NotifySizeIncremented and NotifyLocationIncremented.
        /// </summary>
        public event _2DDimensionChangeHandler       OnSizeIncremented;
        public event _2DDimensionChangeHandler OnLocationIncremented;
        public event EventHandler OnDialogCancelled;

        public void NotifySizeIncremented(float dx,float dy)
        {
            OnSizeIncremented?.Invoke(this, new _2dDimensionChangeEventArgs() { DX = dx, DY = dy });
        }

        public void NotifyLocationIncremented(float dx, float dy)
        {
            OnLocationIncremented?.Invoke(this, new _2dDimensionChangeEventArgs() { DX = dx, DY = dy });
        }

        public void NotifyDialogCancelled()
        {
            OnDialogCancelled?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Each base placement is its own bit. OnPaint tests the bits with HasFlag in a fixed
        /// order, and a later match overwrites the position an earlier one set. Combined names
        /// therefore take their horizontal position from one bit and their vertical position from
        /// another.
        /// </summary>
        public enum ContentAllignment
        {
            HorizontalCenter_Overlap = 0x0001,
            Fill_ImageOnLeft = 0x0002,
            Fill_ImageOnRight = 0x0004,
            Center_ImageOnLeft = 0x0008,
            Center_ImageOnRight = 0x0010,
            Left_ImageOnLeft = 0x0020,
            Center_ImageOnBottom = 0x0040,
            Center_ImageOnTop = 0x0080,
            Fill_ImageOnTop = 0x0100,
            Fill_ImageOnBottom = 0x0200,
            Top_Overlap = 0x0400,
            // Names that other parts of the program use, each made of the placements above.
            Center = HorizontalCenter_Overlap,
            MiddleCenter = HorizontalCenter_Overlap,
            HorizontalCenter_Overlap_VerticalCenter = HorizontalCenter_Overlap,
            MiddleLeft = Left_ImageOnLeft,
            /// <summary>
            /// For TopLeft, Left_ImageOnLeft sets the horizontal position of the text and image,
            /// and Top_Overlap then pins both to top 0.
            /// </summary>
            TopLeft = Left_ImageOnLeft | Top_Overlap,
            BottomLeft = Left_ImageOnLeft | Fill_ImageOnTop,
            Top_Left_TextOnRight = Left_ImageOnLeft | Top_Overlap,
            Fill_NoImage_TopJust = Left_ImageOnLeft | Top_Overlap,
            TopCenter = Top_Overlap,
            BottomCenter = Fill_ImageOnBottom,
            Top_Center_Bottom = Center_ImageOnBottom
        }

        /// <summary>
        /// Any corner flagged here makes getRadius return 0 in place of the state's radius.
        /// </summary>
        public RectangularPatch.Corners SuppresCornerRadius { get; set; } = RectangularPatch.Corners.None;

        /// <summary>
        /// Debug label that is drawn only when g.ShowBoundaries is on; it shows the name and bounds
        /// while the mouse is over the patch.
        /// </summary>
        private DXString boundaryS;
        /// <summary>
        /// Set by CalculateToFitContent and cleared by the first OnPaint that runs the fit, so each
        /// call resizes once.
        /// </summary>
        private bool _CalculateToFitContentFlag = false;
        private ContentAllignment _ia = ContentAllignment.HorizontalCenter_Overlap;
        private int _cp = 0;

        /// <summary>
        /// When true, an empty text still produces a TextBounds that is as tall as the font and
        /// zero wide.
        /// </summary>
        public bool EnableDrawnTextMeasurement { get; set; } = false;

        /// <summary>
        /// When false, OnPaint skips its own text and image placement so that a subclass can draw
        /// them. TextBounds then keeps its last value unless Text is null.
        /// </summary>
        protected bool HandleTextDrawing { get; set; } = true;

        protected int primitivesCount = 0;
        protected Vertex[] allTriangleVerticesArray = null;
        protected PointF[] allboundaryPoints = null;
        /// <summary>
        /// Combined with CurrentVisualState.isDXReady by the isDXReady getter.
        /// </summary>
        private bool _isDXReady = false;

        protected RectangularPatch():base() { }

        public RectangularPatch(string name, SharedResources themedResources, VisualState state) : base(name, themedResources, state)
        {
            // Links the visual states to this control before any state is used.
            VisualStates.Link = this;
            boundaryS = new DXString(base.SharedResources, "", 16, false);

        }
        /// <summary>
        /// Wraps the given bounds in a new VisualState, passing 1f as its last argument.
        /// </summary>
        public RectangularPatch(string name, SharedResources themedResources, float left, float top, float width, float height): this(name, themedResources, new VisualState(left, top, width, height, 1f)) { }
        /// <summary>
        /// A 100 by 40 patch with empty text, given the looks of the preset.
        /// </summary>
        public RectangularPatch(string name, SharedResources themedResources, VisualPresets preset) : this(name, themedResources, new VisualState(0, 0, 100, 40) { Text = new DXString(themedResources, "", 18) })
        {
            // Runs after the base state exists, so the preset can overwrite its looks.
            preset.Setup(this, true);
        }

        /// <summary>
        /// The resize is deferred to the next OnPaint, because it needs the graphics object to
        /// measure the text.
        /// </summary>
        public void CalculateToFitContent() { _CalculateToFitContentFlag = true; }

        /// <summary>
        /// Changing the alignment or the padding sets NeedsToRedraw, so the next paint lays the
        /// content out again.
        /// </summary>
        public virtual ContentAllignment ImageAllignment
        {
            get { return _ia; }
            set { _ia = value; NeedsToRedraw = true; }
        }
        public virtual int ImageToTextPadding
        {
            get { return _cp; }
            set { _cp = value; NeedsToRedraw = true; }
        }

        /// <summary>
        /// Where the text was placed on the last paint, in patch coordinates before rotation. Its
        /// height is the font height, not the measured height.
        /// </summary>
        protected RectangleF TextBounds { get; set; }

        /// <summary>
        /// Ready only when both this flag and the current state's flag are set. Any assignment,
        /// true or false, clears both flags.
        /// </summary>
        public override bool    isDXReady {
            get
            {
                if (!_isDXReady) return false;
                if (!CurrentVisualState.isDXReady) return false;
                return true;
            }
            protected set { _isDXReady = false; CurrentVisualState.isDXReady = false; }
        }

        /// <summary>
        /// Starts as Cancel until a caller sets another result.
        /// </summary>
        public DialogResult DialogResult { get; set;  } = DialogResult.Cancel;

        float getRadius(VisualState vs, RectangularPatch.Corners corner)
        {
            return getRadius(vs.Radius, corner);
        }
        /// <summary>
        /// Returns 0 for a corner flagged in SuppresCornerRadius, and the given radius otherwise.
        /// </summary>
        float getRadius(float radius,RectangularPatch.Corners corner)
        {
            return SuppresCornerRadius.HasFlag(corner) ? 0 : radius;
        }

        /// <summary>
        /// Hook for subclasses. It runs after all the patch's own drawing, while the rotation is
        /// still applied.
        /// </summary>
        public virtual void OnPostPaintRectangularPatchChild(HybridGraphics g, StringBuilder debugS)
        {
        }
        /// <summary>
        /// Hook for subclasses. It runs after the rotation is set up and before the shadow is
        /// drawn.
        /// </summary>
        public virtual void OnPrePaintRectangularPatchChild(HybridGraphics g, StringBuilder debugS)
        {
        }

        /// <summary>
        /// Dialog lifecycle events. OnDialogAdded fires when the ShowDialog animation ends,
        /// OnDialogClosing fires when CloseDialog starts, and OnDialogClosed fires when the close
        /// animation ends.
        /// </summary>
        public event EventHandler OnDialogAdded;
        public void NotifyOnDialogAdded()
        {
            OnDialogAdded?.Invoke(this, new EventArgs());
        }
        public event EventHandler OnDialogClosing;
        public void NotifyOnDialogClosing()
        {
            OnDialogClosing?.Invoke(this, new EventArgs());
        }
        public event EventHandler OnDialogClosed;
        public void NotifyOnDialogClosed()
        {
            OnDialogClosed?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Shapes are drawn at origin 0,0 because OnPaint has already translated to the patch. The
        /// radius is an int because OnPaint truncates the float radius before passing it.
        /// </summary>
        public virtual void DrawRoundedBoundary(HybridGraphics g,Pen pen, float width, float height, int radius)
        {
            g.DrawRoundedRectangle(pen, new RectangleF(0, 0, width, height), radius);
        }
        public virtual void FillRoundedShadow(HybridGraphics g, ThemedColor shadowColor, float width, float height, int radius, float shadowOffsetX, float shadowOffsetY, float spread)
        {
            g.FillRoundedRectangleShadow(shadowColor, new RectangleF(0, 0, width, height), radius, shadowOffsetX, shadowOffsetY, spread);
        }
        public virtual void FillRoundedFace(HybridGraphics g, ThemedColor faceColor, float width, float height, int radius)
        {
            g.FillRoundedRectangle(faceColor, new RectangleF(0, 0, width, height), radius);
        }
        public override void OnPaint(HybridGraphics g, StringBuilder debugS)
        {
            // Everything below reads this copy, so the rotation, sizes and colours stay consistent
            // for the whole paint.
            VisualState vs = CurrentVisualState.CloneWithOpacity();
            // A patch at or below 0.01 opacity paints nothing but the debug overlay. ShowDialog
            // starts at exactly 0.01, so the first frame of the show animation is blank.
            if(vs.Opacity<=0.01)
            {
                if (g.ShowBoundaries)
                {
                    // Rotates about the centre: translate to the centre, rotate, translate back.
                    // The three steps are undone in reverse order before returning, so siblings
                    // are not drawn rotated.
                    g.TranslateTransform(vs.Width/2f, vs.Height/2f);
                    g.RotateTransform(vs.Rotation);
                    g.TranslateTransform(-vs.Width / 2f, -vs.Height / 2f);
                    if (BoundsOnTopParent.Contains(MousePosition))
                        boundaryS.Text = Name + "\n" + BoundsOnTopParent.ToString();
                    else boundaryS.Text = "";
                    var boundarySsize = g.MeasureString(boundaryS);
                    float w = boundarySsize.Width;
                    float h = boundarySsize.Height;
                    g.TranslateTransform(w, h);
                    // In right-to-left mode the label is mirrored about its own width so that it
                    // still reads forwards. The mirror is undone in reverse order straight after
                    // drawing.
                    if (g.RTL)
                    {
                        g.TranslateTransform(boundarySsize.Width, 0);
                        g.ScaleTransform(-1, 1);
                    }
                    g.DrawString(boundaryS, 0, 0, 0);
                    if (g.RTL)
                    {
                        g.ScaleTransform(-1, 1);
                        g.TranslateTransform(-boundarySsize.Width, 0);
                    }
                    g.TranslateTransform(-w, -h);
                    g.DrawRectangle(Pens.Yellow, 0, 0, Width, Height);
                    g.TranslateTransform(vs.Width / 2f, vs.Height / 2f);
                    g.RotateTransform(-vs.Rotation);
                    g.TranslateTransform(-vs.Width / 2f, -vs.Height / 2f);
                }
                return; 
            }
            g.TranslateTransform(vs.Width / 2f, vs.Height / 2f);
            g.RotateTransform(vs.Rotation);
            g.TranslateTransform(-vs.Width / 2f, -vs.Height / 2f);
            OnPrePaintRectangularPatchChild(g, debugS);
            // The shadow angle is measured against the rotation, so the shadow keeps the same
            // screen direction as the patch turns. For example, with distance 10 and angle 90,
            // rotation 0 gives (0,10) and rotation 90 gives (10,0) in the rotated frame.
            var sd = new PointF(vs.ShadowDistance * (float)Math.Cos((vs.ShadowAngle - vs.Rotation) * Math.PI / 180), vs.ShadowDistance * (float)Math.Sin((vs.ShadowAngle - vs.Rotation) * Math.PI / 180));

            // A shadow needs both a visible colour and a positive spread; the spread is doubled
            // before it is passed on.
            if (vs.ShadowColor.A > 0)
            {
                if(vs.ShadowSpread>0)
                    FillRoundedShadow(g, vs.ShadowColor, vs.Width, vs.Height, (int)vs.Radius, sd.X, sd.Y, vs.ShadowSpread * 2);
            }
            if (vs.FaceColor.A > 0)
            {
                FillRoundedFace(g, vs.FaceColor, vs.Width, vs.Height, (int)vs.Radius);
            }
            // A border is drawn only when it is thicker than half a pixel and visible, with a new
            // pen built from the state.
            if (vs.BorderThickness > .5f && vs.BorderColor.A > 0)
            {
                DrawRoundedBoundary(g, new Pen( vs.BorderColor, vs.BorderThickness), vs.Width, vs.Height, (int)vs.Radius);

            }
            // New width = padding × (2, or 3 when both text and image exist) + text width + image
            // width plus padding, plus twice the radius. With padding 5, text 60, image 16 and
            // radius 10: 15 + 60 + 21 + 10 × 2 = 116, so the width grows by 116 minus the current
            // width.
            if (_CalculateToFitContentFlag)
            {
                RectangleF _text = g.MeasureString(vs.Text);
                float _textWidth = _text.Width;
                int _imageWidth = vs.Image==null ? 0 : vs.Image.Width + ImageToTextPadding;
                _CalculateToFitContentFlag = false;
                float _right = (ImageToTextPadding * ( 2 + (_textWidth>0 && _imageWidth>0 ? 1 : 0)) + _textWidth + _imageWidth);
                if (VisualStates.NormalVisualState.Radius > 0)
                    _right += (float)VisualStates.NormalVisualState.Radius * 2;
                VisualStates.IncrementSize(_right - VisualStates.NormalVisualState.Width, 0, true);
                isDXReady = false;

            }
            // A null text resets TextBounds to empty, even when HandleTextDrawing is false.
            if (vs.Text == null)
            {
                TextBounds = new RectangleF();
            }
            else if ((vs.Text.Text != "" || EnableDrawnTextMeasurement) && vs.Text.Text != null && HandleTextDrawing)
            {

                // The text colour is faded by the opacity only for this draw; the line that
                // restores it must stay after all text drawing.
                ThemedColor _oTextColor = vs.Text.Color;
                vs.Text.Color = VisualState.applyOpacity(vs.Text.Color, vs.Opacity);
                var sss2 = g.MeasureString(vs.Text);

                float _textWidth = sss2.Width;
                float _textHeight = sss2.Height;

                // Empty text is measured as font-tall and zero wide, so TextBounds still gives a
                // caret-sized area.
                if (vs.Text.Text == "" && EnableDrawnTextMeasurement)
                {
                    _textHeight = vs.Text.DXFont.Height;
                    _textWidth = 0;
                }

                // Both image sizes include the padding, so text placed beside the image leaves a
                // gap.
                int _imageWidth = vs.Image == null ? 0 : vs.Image.Width + ImageToTextPadding;
                int _imageHeight = vs.Image == null ? 0 : vs.Image.Height + ImageToTextPadding;

                // Default placement centres the text; the flag checks below can override it.
                float _left         = BoundsOnTopParent.Width  / 2 - _textWidth / 2;
                float _top          = BoundsOnTopParent.Height / 2 - _textHeight / 2;
                
                if (ImageAllignment.HasFlag(ContentAllignment.HorizontalCenter_Overlap))
                    _left           = BoundsOnTopParent.Width  / 2 - _textWidth / 2;
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnLeft))
                    _left           = BoundsOnTopParent.Width - _textWidth - ImageToTextPadding;               
                if (ImageAllignment.HasFlag(ContentAllignment.Center_ImageOnLeft))
                    _left           = _imageWidth + ((BoundsOnTopParent.Width - (_textWidth + _imageWidth)) / 2); 
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnLeft))
                    _left           = BoundsOnTopParent.Width - ImageToTextPadding - _textWidth;                    
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnRight))
                    _left           = ImageToTextPadding;               
                if (ImageAllignment.HasFlag(ContentAllignment.Center_ImageOnRight))
                    _left           = (BoundsOnTopParent.Width - (_textWidth + _imageWidth)) / 2;
                // The offset is padding + (image width + padding) + padding + radius. With padding
                // 5, an image of 16 and radius 10, the text starts at 5 + 21 + 5 + 10 = 41.
                if (ImageAllignment.HasFlag(ContentAllignment.Left_ImageOnLeft))
                    _left = ImageToTextPadding + _imageWidth + ImageToTextPadding + (CurrentVisualState.Radius>0? CurrentVisualState.Radius : 0);
                // Centres the text-over-image stack vertically, with the text on top.
                if (ImageAllignment.HasFlag(ContentAllignment.Center_ImageOnBottom))
                    _top            = BoundsOnTopParent.Height / 2 - (_textHeight + _imageHeight) / 2;               
                if (ImageAllignment.HasFlag(ContentAllignment.Center_ImageOnTop))
                    _top            = BoundsOnTopParent.Height / 2 - (_textHeight + _imageHeight) / 2 + _imageHeight;
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnTop))
                    _top            = BoundsOnTopParent.Height - _textHeight;                                
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnBottom))
                    _top = 0;
                // Top_Overlap is checked last, so it wins over any earlier vertical placement.
                if (ImageAllignment.HasFlag(ContentAllignment.Top_Overlap))
                    _top = 0;
                TextBounds = new RectangleF(_left, _top, _textWidth, vs.Text.DXFont.Height);
                // Empty text still sets TextBounds above but draws nothing.
                if (vs.Text.Text != "")
                {
                    g.TranslateTransform(_left, _top);
                    if (g.RTL)
                    {
                        g.TranslateTransform(sss2.Width, 0);
                        g.ScaleTransform(-1, 1);
                    }
                    if (g.ShowBoundaries) g.DrawRectangle(Pens.Green, 0, 0, _textWidth, _textHeight);
                    g.DrawString(vs.Text, 0, 0,0);
                    if (g.RTL)
                    {
                        g.ScaleTransform(-1, 1);
                        g.TranslateTransform(-sss2.Width, 0);
                    }
                    g.TranslateTransform(-_left, -_top);
                }
                vs.Text.Color = _oTextColor; // restore text color to avoid modifying the texts in draw-time
            }
            // The image layout mirrors the text layout, but it uses the measured text size plus
            // padding, or 0 when there is no text.
            if (vs.Image != null && HandleTextDrawing)
            {
                string txt = "";
                if (vs.Text != null)
                    txt = vs.Text.Text;
                float txtw1 = (txt!="" ? g.MeasureString(vs.Text).Width + ImageToTextPadding : 0);
                float txth1 = (txt != "" ? g.MeasureString(vs.Text).Height + ImageToTextPadding : 0);
                int _imageWidth1 = vs.Image.Width;
                int _imageHeight1 = vs.Image.Height;
                if (_imageWidth1 <= 0) _imageWidth1 = vs.Image.Width;
                if (_imageHeight1 <= 0) _imageHeight1 = vs.Image.Height;
                // By default the image is centred: horizontally on the parent-relative width and
                // vertically on the state height.
                float image_left = BoundsOnTopParent.Width / 2 - _imageWidth1 / 2;
                float image_top = vs.Height / 2 - _imageHeight1 / 2;

                if (ImageAllignment.HasFlag(ContentAllignment.HorizontalCenter_Overlap))
                    image_left = BoundsOnTopParent.Width / 2 - _imageWidth1 / 2;
                // Puts the image at the left of a centred group. With width 200, text 60 (65 with
                // padding 5) and image 16, the image starts at 100 − 81/2 = 59.5. The text with
                // the same flag starts at 21 + (200 − 81)/2 = 80.5, leaving a gap of 5.
                if (ImageAllignment.HasFlag(ContentAllignment.Center_ImageOnLeft))
                    image_left = BoundsOnTopParent.Width / 2 - (txtw1 + _imageWidth1) / 2;
                if (ImageAllignment.HasFlag(ContentAllignment.Center_ImageOnRight))
                    image_left = txtw1 + (BoundsOnTopParent.Width / 2 - (txtw1 + _imageWidth1) / 2);
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnRight))
                    image_left = BoundsOnTopParent.Width - ImageToTextPadding - _imageWidth1;
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnLeft))
                    image_left = ImageToTextPadding;
                if (ImageAllignment.HasFlag(ContentAllignment.Left_ImageOnLeft))
                    image_left = ImageToTextPadding + (CurrentVisualState.Radius>0? CurrentVisualState.Radius : 0);
                if (ImageAllignment.HasFlag(ContentAllignment.Center_ImageOnBottom))
                    image_top = BoundsOnTopParent.Height / 2 - (txth1 + _imageHeight1) / 2 + txth1;
                if (ImageAllignment.HasFlag(ContentAllignment.Center_ImageOnTop))
                    image_top = BoundsOnTopParent.Height / 2 - (txth1 + _imageHeight1) / 2;
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnTop))
                    image_top = 0;
                if (ImageAllignment.HasFlag(ContentAllignment.Fill_ImageOnBottom))
                    image_top = BoundsOnTopParent.Height - _imageHeight1;
                if (ImageAllignment.HasFlag(ContentAllignment.Top_Overlap))
                    image_top =0;
                // The image is drawn with the state's opacity, so it fades together with the rest
                // of the patch.
                g.DrawImage(vs.Image,vs.Opacity, image_left, image_top);
                if (g.ShowBoundaries) g.DrawRectangle(Pens.Black, image_left, image_top, _imageWidth1,_imageHeight1);

            }

            // The debug overlay is drawn inside the rotated frame: the label at the patch origin
            // and a red box of the control's size.
            if (g.ShowBoundaries)
            {
                if (BoundsOnTopParent.Contains(MousePosition))
                    boundaryS.Text = Name + "\n" + BoundsOnTopParent.ToString();
                else boundaryS.Text = "";
                var boundarySsize = g.MeasureString(boundaryS);
                if (g.RTL)
                {
                    g.TranslateTransform(Width, 0);
                    g.ScaleTransform(-1, 1);
                }
                g.DrawString(boundaryS, 0, 0, 0);
                if (g.RTL)
                {
                    g.ScaleTransform(-1, 1);
                    g.TranslateTransform(-Width, 0);
                }
                g.DrawRectangle(Pens.Red, 0, 0, Width, Height);
            }
            // The post-paint hook runs before the rotation is undone, so subclass drawing shares
            // the patch's frame.
            OnPostPaintRectangularPatchChild(g, debugS);
            g.TranslateTransform(vs.Width / 2f, vs.Height / 2f);
            g.RotateTransform(-vs.Rotation);
            g.TranslateTransform(-vs.Width / 2f, -vs.Height / 2f);

        }

        /// <summary>
        /// Does nothing if the patch is already fully transparent. Otherwise it animates a copy of
        /// the normal state to opacity 0, inset 5 on each side, and the removal waits for the
        /// animation to finish.
        /// </summary>
        public virtual void CloseDialog()
        {
            if (CurrentVisualState.Opacity == 0)
                return;
            NotifyOnDialogClosing();
            var vs = VisualStates.NormalVisualState.Clone();
            vs.Opacity = 0;
            vs.Left += 5;
            vs.Top += 5;
            vs.Width -= 10;
            vs.Height -= 10;
            vs.OnAnimationComplete += NormalVisualState_OnAnimationComplete;
            VisualStates.AnimateInto(vs, VisualState.MixType.EaseIn, 500);
        }

        /// <summary>
        /// Runs when the close animation ends. It raises OnDialogClosed before removing the patch
        /// from ParentForm.Dialogs and marking its images for disposal.
        /// </summary>
        private void NormalVisualState_OnAnimationComplete(object sender, EventArgs e)
        {
            VisualStates.NormalVisualState.OnAnimationComplete -= NormalVisualState_OnAnimationComplete;
            NotifyOnDialogClosed();
            ParentForm?.Dialogs.Remove(this);
            MarkImagesForDisposal();
        }

        public bool IsFullScreenMessageBox { get; internal set; } = false;

        public DXControl AsDXControl()
        {
            return this;
        }

        /// <summary>
        /// A sticky dialog sets CantCloseDialog. A dialog already in ParentForm.Dialogs is not
        /// added twice, but the sticky flag is still updated.
        /// </summary>
        public virtual void ShowDialog(bool sticky)
        {
            CantCloseDialog = sticky;
            if (ParentForm.Dialogs.Contains(this))
                return;
            VisualStates.NormalVisualState.FaceColor = Color.White;
            VisualStates.NormalVisualState.ShadowColor = Color.FromArgb(100, 0, 0, 0);
            VisualStates.NormalVisualState.ShadowSpread = 30;

            VisualStates.NormalVisualState.Radius = 10;
            VisualStates.NormalVisualState.Opacity = 1;
            // Centres the dialog on the form. For an 800×600 form and a 300×200 patch, the result
            // is Left 250 and Top 200.
            VisualStates.NormalVisualState.Left = ParentForm.Width / 2 - VisualStates.NormalVisualState.Width / 2;
            VisualStates.NormalVisualState.Top = ParentForm.Height / 2 - VisualStates.NormalVisualState.Height / 2;
            // The current state starts almost invisible and 5 inset on each side, so for that
            // example it starts at 255,205 with size 290×190. It then grows into the normal state.
            VisualStates.CurrentVisualState = VisualStates.NormalVisualState.Clone();
            VisualStates.CurrentVisualState.Opacity = 0.01f;
            VisualStates.CurrentVisualState.ShadowSpread = 10;
            VisualStates.CurrentVisualState.Width -= 10;
            VisualStates.CurrentVisualState.Height -= 10;
            VisualStates.CurrentVisualState.Left += 5;
            VisualStates.CurrentVisualState.Top += 5;
            // Detaches the patch from any parent and resets the cursors, then calls forceMouseUp
            // on the form before the patch joins the dialog list.
            Parent = null;
            Cursor = Cursors.Default;
            ParentForm.Cursor = Cursors.Default;
            ParentForm.forceMouseUp();
            ParentForm.Dialogs.Add(this);
            var newVisualState = VisualStates.NormalVisualState.Clone();
            newVisualState.OnAnimationComplete += (object s, EventArgs e) =>
            {
                NotifyOnDialogAdded();
            };
            // OnDialogAdded fires only when this show animation completes, not when the patch is
            // added to the list.
            VisualStates.AnimateInto(newVisualState, VisualState.MixType.EaseOut, 500);
        }
        

        /// <summary>
        /// The copy gets a name ending in _ghost, a clone of the normal state, the same parent, the
        /// same alignment and the same padding. Other settings, such as SuppresCornerRadius,
        /// HandleTextDrawing and event handlers, are not copied.
        /// </summary>
        public override DXControl Clone()
        {
            RectangularPatch newPatch = new RectangularPatch(Name+"_ghost", base.SharedResources, VisualStates.NormalVisualState.Clone());
            newPatch.Parent = Parent;
            newPatch.ImageAllignment = ImageAllignment;
            newPatch.ImageToTextPadding = ImageToTextPadding;
            return newPatch;
        }
    }
}
