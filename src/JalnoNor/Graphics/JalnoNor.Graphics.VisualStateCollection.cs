/*
 * Keeps the four VisualState snapshots of one control (normal, mouse hover, mouse down and
 * current) and keeps them consistent as the control is edited. The presets and SetupMouse* methods
 * build the hover and mouse-down states from clones of the normal state and turn on their
 * AllowAutoTransition. AnimateInto hands a target state to the control's SharedResources. The Set*
 * methods copy one attribute into all four states. Location and size changes shift every state by
 * the same delta, notify SharedResources first, and pass size deltas on to child controls
 * according to their Anchor. All four states must exist before Link is set or any of these methods
 * runs.
 */
using System;
using System.Drawing;
using JalnoNor.Widgets;
using System.Windows.Forms;

namespace JalnoNor.Graphics {
public class VisualStateCollection {
    DXControl _link = null;
    /// <summary>
    /// Sets the CurrentVisual, without animation.
    /// </summary>
    public virtual void InstantTransfer(VisualState state) {
        // Stores a clone, so later edits to the passed state do not change the current visual.
        CurrentVisualState = state.Clone();
    }

    public event EventHandler OnRefreshRequested;

    public virtual void AnimateInto(VisualState state, VisualState.MixType mt, int duration = 300) {
        // With no control, completion is raised at once so any continuation still runs.
        if (Link == null) {
            state.NotifyAniamtionComplete();
        } else {
            // The target is bound to this control before SharedResources animates this collection
            // into it.
            state.Link = Link;
            Link.SharedResources.AnimateInto(this, state, mt, duration);
        }
    }

    int currentID = 0;
    public DXControl Link {
        get { return _link; }
        // Setting Link also rebinds all four states, so each must already be assigned.
        set {
            _link = value;
            NormalVisualState.Link = value;
            MouseHoverState.Link = value;
            MouseDownState.Link = value;
            CurrentVisualState.Link = value;
        }
    }
    public VisualStateCollection(DXControl link) {
        // Only records the control; the four states stay null until the other constructor or a
        // caller assigns them.
        _link = link;
    }
    /// <summary>
    /// Each state gets its own clone, so later edits to one touch neither the others nor the
    /// caller's object.
    /// </summary>
    public VisualStateCollection(VisualState state, DXControl link) : this(link) {
        NormalVisualState = state.Clone();
        MouseHoverState = state.Clone();
        CurrentVisualState = state.Clone();
        MouseDownState = state.Clone();
    }

    /// <summary>
    /// Makes current control change slightly as the mouse is pressed on it.
    /// </summary>
    public VisualStateCollection SetupMouseClick(VisualPresets preset, SharedResources themedResources = null, string soundKey = null) {
        // Levitate gives the pressed state a 100-alpha black (NoLight) or white (WithLight)
        // shadow, or the theme's "shadows" color when resources are given, with ShadowSpread 3. A
        // fully transparent face is made opaque with the same RGB. Presets not listed leave the
        // collection unchanged.
        if (preset == VisualPresets.LevitateNoLight || preset == VisualPresets.LevitateWithLight) {

            var x = NormalVisualState.Clone();
            if (themedResources == null) x.ShadowColor = preset == VisualPresets.LevitateNoLight ? Color.FromArgb(100, 0, 0, 0) : Color.FromArgb(100, 255, 255, 255);
            else x.ShadowColor = new ThemedColor(themedResources, "shadows");
            x.ShadowSpread = 3;
            if (NormalVisualState.FaceColor.A == 0) x.FaceColor = Color.FromArgb(255, NormalVisualState.FaceColor);
            SetupMouseClick(x, soundKey);

        } else if (preset == VisualPresets.EnlargeWithBorder) {

            var x = NormalVisualState.Clone();
            x.BorderColor = Color.DarkGray;
            x.BorderThickness = 1;
            SetupMouseClick(x, soundKey);

        } else if (preset == VisualPresets.SetActive) {

            var x = NormalVisualState.Clone();
            x.BorderColor = Color.DeepSkyBlue;
            x.BorderThickness = 2;
            SetupMouseClick(x, soundKey);

        }
        return this;
    }

    public VisualStateCollection SetupMouseClick(VisualState state, string soundKey = null) {      
        // Cloning keeps the caller's state independent of the stored one.
        MouseDownState = state.Clone();
        MouseDownState.AllowAutoTransition = true;
        return this;
    }

    /// <summary>
    /// Makes current control change slightly as the mouse moves over it.
    /// </summary>
    public VisualStateCollection SetupMouseHover(VisualPresets preset, SharedResources themedResources = null, string audioKey = null) {

        // The hover state grows by 4 in each dimension and moves up and left by 2, so it enlarges
        // by 2 on every side around the same center, with shadow spread 8.
        if (preset == VisualPresets.LevitateNoLight || preset == VisualPresets.LevitateWithLight) {
            var x = NormalVisualState.Clone();
            if (themedResources == null) x.ShadowColor = preset == VisualPresets.LevitateNoLight ? Color.FromArgb(100, 0, 0, 0) : Color.FromArgb(100, 255, 255, 255);
            else x.ShadowColor = new ThemedColor(themedResources, "shadows");
            if (x.FaceColor.A == 0) x.FaceColor = Color.White;
            x.ShadowSpread = 8;
            x.Width += 4;
            x.Height += 4;
            x.Left -= 2;
            x.Top -= 2;
            // The normal shadow gets alpha 0, so blending from normal to hover fades the shadow in
            // through the alpha channel.
            NormalVisualState.ShadowColor = Color.FromArgb(0, 255, 255, 255);
            SetupMouseHover(x, audioKey);

        } else if (preset == VisualPresets.EnlargeWithBorder) {

            // The same centered growth of 2 per side, plus a 1-pixel dark gray border.
            var x = NormalVisualState.Clone();
            x.Width += 4;
            x.Height += 4;
            x.Left -= 2;
            x.Top -= 2;
            x.BorderThickness = 1;
            x.BorderColor = Color.DarkGray;
            SetupMouseHover(x, audioKey);
        }
        return this;
    }


    internal void MarkImagesForDisposal() {
        NormalVisualState.Image?.MarkImagesForDisposal();
        MouseHoverState.Image?.MarkImagesForDisposal();
        MouseDownState.Image?.MarkImagesForDisposal();
        CurrentVisualState.Image?.MarkImagesForDisposal();
    }
    internal void DisposeImages() {
        NormalVisualState.Image?.Dispose();
        MouseHoverState.Image?.Dispose();
        MouseDownState.Image?.Dispose();
        CurrentVisualState.Image?.Dispose();
    }

    public VisualStateCollection SetupMouseHover(VisualState state, string audioKey = null) {
        // Each call subscribes another OnMouseEnter handler that plays the audio key through
        // SharedResources, so Link must be set; the normal state is also marked for auto
        // transition.
        if (audioKey == null) audioKey = "mouse hover 1";
        MouseHoverState = state.Clone();
        MouseHoverState.AllowAutoTransition = true;
        NormalVisualState.AllowAutoTransition = true;
        Link.OnMouseEnter += (s, e) => {
            Link.SharedResources.PlayAudioAsync(this, audioKey);
        };
        return this;
    }

    public void RemoveMouseHover() {
        // Turning off hover also turns off the mouse-down state, while RemoveMouseClick leaves
        // hover as it is.
        MouseHoverState.AllowAutoTransition = false;
        MouseDownState.AllowAutoTransition = false;
    }

    public void RemoveMouseClick() {
        MouseDownState.AllowAutoTransition = false;
    }

    /// <summary>
    /// The control these states belong to, for going on from a chain of calls to the control.
    /// </summary>
    public DXControl Core => Link;

    /// <summary>
    /// Shows the text in a tooltip while the pointer rests over the control.
    /// </summary>
    public VisualStateCollection SetToolTipText(string text) {
        Link.CreateTootlTip().SetMessage(text);
        return this;
    }

    /// <summary>
    /// Location and size changes are measured against this state. The hover and mouse-down states
    /// can be replaced only through the SetupMouse* methods and Clone.
    /// </summary>
    public VisualState NormalVisualState {
        get;
        set;
    }
    public VisualState MouseHoverState {
        get;
        private set;
    }
    public VisualState MouseDownState {
        get;
        private set;
    }
    public VisualState CurrentVisualState {
        get;
        set;
    }


    public void SetLeft(float newleft, bool relativeToNormal = true) {
        SetLocation(new PointF(newleft, NormalVisualState.Top), relativeToNormal);
    }
    public void SetTop(float newTop, bool relativeToNormal = true) {
        SetLocation(new PointF(NormalVisualState.Left, newTop), relativeToNormal);
    }

    public void SetTopInRotation(float newTop, bool relativeToNormal = true) {
        // Rotation is rounded to whole degrees, so 89.5 to 90.5 (or the negative range) counts as
        // a quarter turn. Top is then shifted by half the width–height difference: Width 100 and
        // Height 40 add 30.
        if (Math.Abs(Math.Round(NormalVisualState.Rotation, 0)) == 90) {
            newTop += NormalVisualState.Width / 2 - NormalVisualState.Height / 2;
        }
        SetTop(newTop, relativeToNormal);
    }

    public void SetLeftInRotation(float newLeft, bool relativeToNormal = true) {
        if (Math.Abs(Math.Round(NormalVisualState.Rotation, 0)) == 90) {
            // The mirror adjustment for left: Width 100 and Height 40 subtract 30.
            newLeft += -NormalVisualState.Width / 2 + NormalVisualState.Height / 2;
        }
        SetLeft(newLeft, relativeToNormal);
    }

    public void SetLocation(float x, float y, bool relativeToNormal = true) {
        SetLocation(new PointF(x, y), relativeToNormal);
    }
    public void SetLocation(PointF newDefaultLocation, bool relativeToNormal = true) {

        // SharedResources is told before any state changes, so it still sees the old normal
        // position.
        Link.SharedResources.UnderAnimationSetLocation(Link, newDefaultLocation, relativeToNormal);

        // Deltas are taken from the normal state; dv is the horizontal change and dh the vertical
        // one.
        float dv = newDefaultLocation.X - NormalVisualState.Left;
        float dh = newDefaultLocation.Y - NormalVisualState.Top;

        // Relative mode shifts every state by the same delta and keeps offsets such as the hover
        // state's −2. Example: normal (10,10), hover (8,8), moving to (20,10) puts hover at
        // (18,8). Absolute mode would put hover at (20,10).
        if (relativeToNormal) {
            NormalVisualState.Left = NormalVisualState.Left + dv;
            NormalVisualState.Top = NormalVisualState.Top + dh;
            MouseHoverState.Left = MouseHoverState.Left + dv;
            MouseHoverState.Top = MouseHoverState.Top + dh;
            MouseDownState.Left = MouseDownState.Left + dv; ;
            MouseDownState.Top = MouseDownState.Top + dh;
            CurrentVisualState.Left = CurrentVisualState.Left + dv;
            CurrentVisualState.Top = CurrentVisualState.Top + dh;
        } else {
            NormalVisualState.Left = newDefaultLocation.X;
            NormalVisualState.Top = newDefaultLocation.Y;
            MouseHoverState.Left = newDefaultLocation.X;
            MouseHoverState.Top = newDefaultLocation.Y;
            MouseDownState.Left = newDefaultLocation.X;
            MouseDownState.Top = newDefaultLocation.Y;
            CurrentVisualState.Left = newDefaultLocation.X;
            CurrentVisualState.Top = newDefaultLocation.Y;
        }

        // A RectangularPatch is told the delta in both modes.
        if (Link is RectangularPatch) {
            ((RectangularPatch)Link).NotifyLocationIncremented(dv, dh);
        }
    }

    internal void SetText(Color col) {
        // Changes the normal text in place, then spreads clones of it to all four states.
        var text = NormalVisualState.Text;
        text.Color = col;
        SetText(text);
    }
    public VisualStateCollection SetText(float newHeight) {
        var text = NormalVisualState.Text;
        // The height is truncated to an int, and a shared font of the same family is fetched from
        // the text's resources.
        text.DXFont = text.SharedResources.GetSharedFont((int)newHeight, text.DXFont.FontFamily);
        SetText(text);
        return this;
    }
    public VisualStateCollection SetText(MultilingualText text) {
        var str = NormalVisualState.Text;
        // A StandardText is rebuilt from its key and other text by copying both strings, each
        // bound to the normal text's resources.
        if (text is StandardText) str.UniversalText = new StandardText(NormalVisualState.Text.SharedResources, ((StandardText)text).Key);
        else str.UniversalText = new MultilingualText(NormalVisualState.Text.SharedResources, text.String1, text.String2);
        SetText(str);
        return this;
    }
    public VisualStateCollection SetText(string string_) {
        if (string_ == null) string_ = "";
        var str = NormalVisualState.Text;
        if (Link != null) {
            // With a control the string is parsed into multilingual text; without one the raw
            // string is stored.
            str.UniversalText = MultilingualText.Parse(Link.SharedResources, string_);
        } else str.Text = string_;
        SetText(str);
        return this;
    }
    public VisualStateCollection SetText(DXString string_) {
        // Every other SetText overload ends here. Four separate clones let each state's text
        // change or blend on its own.
        NormalVisualState.Text = string_.Clone();
        MouseHoverState.Text = string_.Clone();
        MouseDownState.Text = string_.Clone();
        CurrentVisualState.Text = string_.Clone();
        return this;
    }
    public void SetFaceColor(Color fc) {
        // These broadcast setters overwrite per-state differences, such as a hover border set by a
        // preset.
        NormalVisualState.FaceColor = fc;
        MouseHoverState.FaceColor = fc;
        MouseDownState.FaceColor = fc;
        CurrentVisualState.FaceColor = fc;
    }
    internal void SetRadius(float r) {
        NormalVisualState.Radius = r;
        MouseHoverState.Radius = r;
        MouseDownState.Radius = r;
        CurrentVisualState.Radius = r;
    }
    internal void SetRotation(float r) {
        NormalVisualState.Rotation = r;
        MouseHoverState.Rotation = r;
        MouseDownState.Rotation = r;
        CurrentVisualState.Rotation = r;
    }
    internal void SetBorderThickness(float bt) {
        NormalVisualState.BorderThickness = bt;
        MouseHoverState.BorderThickness = bt;
        MouseDownState.BorderThickness = bt;
        CurrentVisualState.BorderThickness = bt;
    }
    internal void SetBorderColor(Color bc) {
        NormalVisualState.BorderColor = bc;
        MouseHoverState.BorderColor = bc;
        MouseDownState.BorderColor = bc;
        CurrentVisualState.BorderColor = bc;
    }
    internal void SetShadowColor(ThemedColor sc) {
        NormalVisualState.ShadowColor = sc;
        MouseHoverState.ShadowColor = sc;
        MouseDownState.ShadowColor = sc;
        CurrentVisualState.ShadowColor = sc;
    }
    internal void SetShadowSpread(float spread) {
        NormalVisualState.ShadowSpread = spread;
        MouseHoverState.ShadowSpread = spread;
        MouseDownState.ShadowSpread = spread;
        CurrentVisualState.ShadowSpread = spread;
    }
    internal void SetShadowDistance(float distance) {
        NormalVisualState.ShadowDistance = distance;
        MouseHoverState.ShadowDistance = distance;
        MouseDownState.ShadowDistance = distance;
        CurrentVisualState.ShadowDistance = distance;
    }
    public void SetImage(DXImage img) {
        // The same image instance goes to all four states, not copies.
        NormalVisualState.Image = img;
        MouseHoverState.Image = img;
        MouseDownState.Image = img;
        CurrentVisualState.Image = img;
    }
    public void IncrementLeft(float dv) {
        IncrementLocation(dv, 0);
    }
    public void IncrementTop(float dv) {
        IncrementLocation(0, dv);
    }
    public void IncrementLocation(float dx, float dy) {
        // Relative mode, so every state shifts together from the current normal position.
        SetLocation(new PointF(NormalVisualState.Left + dx, NormalVisualState.Top + dy));
    }
    public VisualStateCollection SetSize(float w, float h, bool relativeToNormal = true) {
        // Width and height go through two separate IncrementSize calls, each notifying
        // SharedResources and the children on its own.
        SetWidth(w, relativeToNormal);
        SetHeight(h, relativeToNormal);
        return this;
    }
    public void SetWidth(float w, bool relativeToNormal = true) {
        // The requested width becomes a delta from the normal width.
        float diff = w - NormalVisualState.Width;
        IncrementSize(diff, 0, relativeToNormal);
    }
    public void SetHeight(float h, bool relativeToNormal = true) {
        float diff = h - NormalVisualState.Height;
        IncrementSize(0, diff, relativeToNormal);
    }

    public void IncrementWidth(float dv, bool relativeToNormal = true) {
        IncrementSize(dv, 0, relativeToNormal);
    }
    public void IncrementHeight(float dv, bool relativeToNormal = true) {
        IncrementSize(0, dv, relativeToNormal);
    }

    public void IncrementSize(float dx, float dy, bool relativeToNormal = true) {
        // A zero delta returns before any notification or child adjustment.
        if (dx == 0 && dy == 0) return;
        Link.SharedResources.UnderAnimationSetSize(Link, new SizeF(NormalVisualState.Width + dx, NormalVisualState.Height + dy), relativeToNormal);

        // The normal state always grows by the delta.
        NormalVisualState.Width = NormalVisualState.Width + dx;
        NormalVisualState.Height = NormalVisualState.Height + dy;

        // Relative mode grows the other states by the same delta and keeps the hover state's extra
        // 4; absolute mode copies the normal size into them.
        if (relativeToNormal) {
            MouseHoverState.Width = MouseHoverState.Width + dx;
            MouseHoverState.Height = MouseHoverState.Height + dy;
            MouseDownState.Width = MouseDownState.Width + dx;
            MouseDownState.Height = MouseDownState.Height + dy;
            CurrentVisualState.Width = CurrentVisualState.Width + dx;
            CurrentVisualState.Height = CurrentVisualState.Height + dy;
        } else {
            MouseHoverState.Width = NormalVisualState.Width;
            MouseHoverState.Height = NormalVisualState.Height;
            MouseDownState.Width = NormalVisualState.Width;
            MouseDownState.Height = NormalVisualState.Height;
            CurrentVisualState.Width = NormalVisualState.Width;
            CurrentVisualState.Height = NormalVisualState.Height;
        }

       
        // Child controls are moved and resized from the same delta. This recurses through their
        // own collections.
        IncrementAnchorPositions(dx, dy);

        if (Link is RectangularPatch) {
            ((RectangularPatch)Link).NotifySizeIncremented(dx, dy);
        }
    }

    public void IncrementAnchorPositions(float dx, float dy) {
        // Horizontally, a child anchored to neither side moves dx/2, so it stays centered. One
        // anchored only right moves dx, one anchored left stays put, and one anchored both sides
        // widens by dx. Vertical works the same with top and bottom; dx 20 moves an unanchored
        // child by 10.
        for (int i = 0; i < Link.DXControls.Count; i++) {
            DXControl ctrl = Link.DXControls[i];
            bool isAnchoredRight = ctrl.Anchor.HasFlag(AnchorStyles.Right);
            bool isAnchorLeft = ctrl.Anchor.HasFlag(AnchorStyles.Left);
            bool isAnchorTop = ctrl.Anchor.HasFlag(AnchorStyles.Top);
            bool isAnchorBottom = ctrl.Anchor.HasFlag(AnchorStyles.Bottom);

            //Relocate:
            ctrl.VisualStates.IncrementLocation(
                    (!isAnchorLeft && !isAnchoredRight) ? dx / 2 : (!isAnchorLeft && isAnchoredRight) ? dx : 0,
                    (!isAnchorTop && !isAnchorBottom) ? dy / 2 : (!isAnchorTop && isAnchorBottom) ? dy : 0
                );
            //Reshape
            ctrl.VisualStates.IncrementSize((isAnchorLeft && isAnchoredRight) ? dx : 0, (isAnchorTop && isAnchorBottom) ? dy : 0);

        }
    }


    internal VisualStateCollection Clone() {
        // The link-only constructor keeps the Link setter from running; each cloned state keeps
        // its own Link reference.
        VisualStateCollection clone = new VisualStateCollection(Link);
        clone.CurrentVisualState = CurrentVisualState.Clone();
        clone.NormalVisualState = NormalVisualState.Clone();
        clone.MouseHoverState = MouseHoverState.Clone();
        clone.MouseDownState = MouseDownState.Clone();
        return clone;
    }

    internal void SetOpacity(float v) {
        // Each state clamps the value into 0–1 on its own.
        NormalVisualState.Opacity = v;
        MouseHoverState.Opacity = v;
        MouseDownState.Opacity = v;
        CurrentVisualState.Opacity = v;
    }
}

}
