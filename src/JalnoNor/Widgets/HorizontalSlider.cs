/*
 * Draws a horizontal slider: a knob dragged along a rounded track between editable minimum and
 * maximum boxes, with a title above. The constructor builds the title, track, limit boxes and
 * knob, wires the knob's typed-text and drag events, then lays everything out through
 * NotifyUserResized, which runs again whenever the size or the limits change. Dragging maps the
 * knob's left edge onto the min..max range, sends the value out on each move and stores it in
 * Value only on release. Limits and value are saved as text and restored limits-first, so the knob
 * is placed against the restored range.
 */
using JalnoNor;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Forms;
using JalnoNor.Wizard;
using RJCP.IO.Ports;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JalnoNor.PhysLoggerMath;
using Silk.NET.Core.Contexts;

namespace JalnoNor.Widgets;

public class HorizontalSlider : UserControlledSlider
{
    public override WidgetClass ClassID => WidgetClass.HorizontalSlider;

    /// <summary>
    /// Drag state: the pointer position and the knob's left edge are captured at mouse-down, so
    /// each move computes the knob position from the total offset since the press instead of adding
    /// up per-event deltas.
    /// </summary>
    bool mouseIsDown = false;
    PointF mouseDownAt;
    float knobAtMouseDown = 0;

    public HorizontalSlider(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : base(name, themedResources, hw, left, top, width, height, 
        new VisualState(left, top, width, height, 1) { FaceColor = new ThemedColor(themedResources, "background") })
    {
        PhysLoggerAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);

        // main container
        VisualStates.SetBorderColor(new ThemedColor(themedResources, "text"));

        // an container for the knob
        knobContainer = new RectangularPatch("knob container", SharedResources, new VisualState() { BorderColor = new ThemedColor(SharedResources, "text"), BorderThickness = 1, Radius = Height / 2 - 2 });

        // title
        titleTB = new Controls.DXTextBoxWrapper("titleTB", SharedResources, new PointF(0, 0), new SizeF(Width, 120), Color.Transparent, new DXString(SharedResources, "", 10) { Color = new ThemedColor(SharedResources, "text"), DXFont = SharedResources.GetSharedFont(10, "ARIAL"), Text = "" });

        // min textbox
        minTB = new Controls.DXTextBoxWrapper("minTB", SharedResources, new PointF(1, 0), new SizeF(100, knobContainer.Height), Color.Transparent, new DXString(SharedResources, "", 10) { Color = new ThemedColor(SharedResources, "text"), DXFont = SharedResources.GetSharedFont(10, "ARIAL"), Text = round(min) });
        minTB.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;
        minTB.ImageToTextPadding = (int)knobContainer.Height / 2;

        // max textbox
        maxTB = new Controls.DXTextBoxWrapper("maxTB", SharedResources, new PointF(knobContainer.Width - 100 - 1, 0), new SizeF(100, knobContainer.Height), Color.Transparent, new DXString(SharedResources, "", 10) { Color = new ThemedColor(SharedResources, "text"), DXFont = SharedResources.GetSharedFont(10, "ARIAL"), Text = round(max) });
        maxTB.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft;
        maxTB.ImageToTextPadding = (int)knobContainer.Height / 2;

        // Must run after minTB and maxTB are created, because it attaches handlers to both.
        SetupLimitTextChangedEvents();

        // knob
        knob = new Controls.DXTextBoxWrapper("knob", SharedResources, new PointF(), new SizeF(), Color.FromArgb(10, 136, 197), new DXString(SharedResources, "", 10) { Text = "0", Color = Color.White, DXFont = SharedResources.GetSharedFont(10, "ARIAL") }, Controls.FoldableButton.FoldingStyle.None, -1) { Cursor = Cursors.Hand };
        ((Controls.DXTextBoxWrapper)knob).OnTextChanged += (s, e) =>
        {
            // Typing into the knob sets the value directly; if the text fails to parse, the catch
            // re-applies the current Value, so the knob falls back to it.
            try
            {
                SetValue(SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text));
                TargetQuantity?.HW.RequestToSaveStateOnFirmware();
            }
            catch
            {
                SetValue(Value);
            }
        };

        // Sizes the track and knob before the hover and click presets are set up; the layout runs
        // again at the end, once all parts are attached.
        NotifyUserResized();

        knob.VisualStates.SetRadius(-1);
        knob.VisualStates.SetupMouseHover(VisualPresets.Levitate);
        knob.VisualStates.SetupMouseClick(VisualPresets.Levitate);

        knob.OnMouseDown += (s, e) =>
        {
            // State-change handling is switched off for the whole drag, and the press point and
            // knob left edge become the drag origin.
            IgnoreStateChanges = true;
            mouseIsDown = true;
            mouseDownAt = MousePosition;
            knobAtMouseDown = knob.Left;
        };

        knob.OnMouseMove += (s, e) =>
        {
            // ignore mouse events from outside
            if (!mouseIsDown) return;

            float dX = MousePosition.X - mouseDownAt.X;

            float targetLeft = knobAtMouseDown + dX;
            // Keeps the knob inside the track, 1 pixel in from the left and 2 from the right; a
            // 300-wide track with a 106-wide knob allows left edges from 1 to 192.
            if (targetLeft < 1)
                targetLeft = 1;
            else if (targetLeft > knobContainer.Width - 2 - knob.Width)
                targetLeft = knobContainer.Width - 2 - knob.Width;

            knob.VisualStates.SetLeft(targetLeft, true);

            // Normalizes the left edge over the travel width: with those sizes, travel is
            // 300-4-106 = 190, so left 97 gives (97-2)/190 = 0.5, and left 1 gives a slightly
            // negative value that is clamped to 0.
            float normalized = (knob.Left - 2) / (knobContainer.Width - 4 - knob.Width);
            if (normalized < 0)
                normalized = 0;
            else if (normalized > 1)
                normalized = 1;

            // Linear map onto the range: min -1, max 1 and normalized 0.5 give 0.
            valueToApply = min + (max - min) * normalized;

            // The live value goes out on every move, but Value itself stays unchanged until
            // release.
            SetOutputValue(valueToApply);
            ((Controls.DXTextBoxWrapper)knob).Text = round(valueToApply);
            NeedsToRedraw = true;
        };

        knob.OnMouseUp += (s, e) =>
        {
            // Release turns state changes back on, sends the final dragged value once more, stores
            // it in Value and asks the hardware to save its state.
            IgnoreStateChanges = false;
            mouseIsDown = false;
            SetOutputValue(valueToApply);
            NotifyStateChanged();
            Value = valueToApply;
            TargetQuantity?.HW.RequestToSaveStateOnFirmware();
        };

        // control addition
        AddDXControl(titleTB);
        // The limit boxes and knob are children of the track, so their layout positions are
        // relative to it.
        knobContainer.AddDXControl(minTB);
        knobContainer.AddDXControl(maxTB);
        knobContainer.AddDXControl(knob);
        AddDXControl(knobContainer);

        NotifyUserResized();
    }

    public override void NotifyUserResized(bool autoLimit)
    {
        // With autoLimit, a knob value outside the displayed limits stretches the nearer limit to
        // meet it. SetMin and SetMax call back into this method, and on that second pass the value
        // equals the new limit, so no further change is made.
        if (autoLimit)
        {
            if (SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text) > SharedResources.ParseNumber(maxTB.Text))
                SetMax(SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text));
            else if (SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text) < SharedResources.ParseNumber(minTB.Text))
                SetMin(SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text));
        }
        // title
        titleTB.VisualStates.SetWidth(Width, true);
        // The title takes the top 40% of the height and the track the 60% below it; text sizes are
        // 30% of the height.
        titleTB.VisualStates.SetHeight(Height * 0.4f, true);
        titleTB.VisualStates.SetText(Height * 0.3f);

        // knobContainer
        knobContainer.VisualStates.SetLeft(0, true);
        knobContainer.VisualStates.SetTop(Height * 0.4f, true);
        knobContainer.VisualStates.SetWidth(Width, true);
        knobContainer.VisualStates.SetHeight(Height * 0.6f, true);

        knob.VisualStates.SetTop(1, true);
        // The knob is three track-heights wide, less 2 pixels; a height of 60 gives a 36-high
        // track and a 106-wide knob.
        knob.VisualStates.SetWidth(knobContainer.Height * 3 - 2, true);
        knob.VisualStates.SetHeight(knobContainer.Height - 2, true);

        // Reverses the drag mapping to place the knob from Value: Value 0 in -1..1 on a 300-wide
        // track gives 0.5 * 190 + 2 = 97. This divides by max - min, so the limits must differ.
        knob.VisualStates.SetLeft((Value - min) / (max - min) * (knobContainer.Width - 4 - knob.Width) + 2, true);

        knob.VisualStates.SetText(Height * 0.3f);

        minTB.VisualStates.SetText(Height * 0.3f);
        maxTB.VisualStates.SetText(Height * 0.3f);

        minTB.VisualStates.SetTop(1, true);
        maxTB.VisualStates.SetTop(1, true);
        minTB.VisualStates.SetWidth(knobContainer.Height * 3, true);
        maxTB.VisualStates.SetWidth(knobContainer.Height * 3, true);
        minTB.VisualStates.SetHeight(knobContainer.Height - 2, true);
        maxTB.VisualStates.SetHeight(knobContainer.Height - 2, true);
        minTB.VisualStates.SetLeft(1, true);
        // The max box is right-aligned inside the track with a 1-pixel inset, mirroring the min
        // box at left 1.
        maxTB.VisualStates.SetLeft(knobContainer.Width - maxTB.Width - 1, true);

        minTB.VisualStates.SetRadius(-1);
        maxTB.VisualStates.SetRadius(-1);
        knob.VisualStates.SetRadius(-1);
        knobContainer.VisualStates.SetRadius(-1);
    }

    /// <summary>
    /// Allowed sizes: width from 250 to 1500 and height from 60 to 200, both inclusive.
    /// </summary>
    public override bool IsWidthValid(float v) => v >= 250 && v <= 1500;

    public override bool IsHeightValid(float v) => v >= 60 && v <= 200;

    public override void AttachToExternalUI(UIExtension uiExtension)
    {
        base.AttachToExternalUI(uiExtension);
        // An empty title, or one that contains the numbering-exclusion marker, is replaced by the
        // default text Slider.
        if ((string)TargetQuantity.Title == "" || TargetQuantity.Title.ToString().Contains("{numbering exclusion}")) TargetQuantity.Title = MultilingualText.Parse(SharedResources, "Slider");
        UIExtension?.SetWidgetProp(this, "label", "None");
    }

    public override void SaveSession(DataSaver ds)
    {
        base.SaveSession(ds);
        // Limits and value are stored as their displayed strings and pass through ParseNumber
        // again on resume.
        ds.Args["title"] = titleTB.Text;
        ds.Args["min"] = minTB.Text;
        ds.Args["max"] = maxTB.Text;
        ds.Args["value"] = knob.CurrentVisualState.Text.Text;
    }

    public override void ResumeSession(DataSaver ds)
    {
        titleTB.Text = ds.Args["title"];
        // Limits are restored with autoLimit off; with it on, restoring min 2 while the knob still
        // shows 0 would pull min back down to 0. The value is set last, so its knob position uses
        // the restored range.
        SetMin(SharedResources.ParseNumber(ds.Args["min"]), false);
        SetMax(SharedResources.ParseNumber(ds.Args["max"]), false);
        base.ResumeSession(ds);
        SetValue(SharedResources.ParseNumber(ds.Args["value"]), false);
    }
}
