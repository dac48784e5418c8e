/*
 * Draws a vertical slider with the same parts and drag logic as the horizontal one, but the title,
 * limit boxes and knob are rotated by -90 degrees and positioned through the rotated-axis setters.
 * The title strip runs down the left side and the track fills the rest. The maximum sits at the
 * top and the minimum at the bottom, so the value grows as the knob moves up. Dragging turns the
 * vertical pointer offset into the knob's rotated top, sends the value out on each move and stores
 * it in Value on release; sessions are restored limits-first.
 */
using JalnoNor;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Forms;
using JalnoNor.Wizard;
using RJCP.IO.Ports;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JalnoNor.PhysLoggerMath;
using Silk.NET.Core.Contexts;

namespace JalnoNor.Widgets;

public class VerticalSlider : UserControlledSlider
{
    public override WidgetClass ClassID => WidgetClass.VerticalSlider;

    /// <summary>
    /// Drag state: the pointer position and the knob's rotated top at mouse-down, so each move uses
    /// the total offset since the press.
    /// </summary>
    bool mouseIsDown = false;
    PointF mouseDownAt;
    float knobAtMouseDown = 0;

    public VerticalSlider(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : base(name, themedResources, hw, left, top, width, height,
        new VisualState(left, top, width, height, 1) { FaceColor = new ThemedColor(themedResources, "background") })
    {
        PhysLoggerAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);

        // main container
        VisualStates.SetBorderColor(new ThemedColor(themedResources, "text"));

        // an container for the knob
        knobContainer = new RectangularPatch("knob container", SharedResources, new VisualState() { BorderColor = new ThemedColor(SharedResources, "text"), BorderThickness = 1, Radius = Height / 2 - 2 });

        // title
        titleTB = new Controls.DXTextBoxWrapper("titleTB", SharedResources, new PointF(0, 0), new SizeF(Width, 120), Color.Transparent, new DXString(SharedResources, "", 10) { Color = new ThemedColor(SharedResources, "text"), DXFont = SharedResources.GetSharedFont(10, "ARIAL"), Text = "" });
        // Once rotated, the title's width runs along the widget's height, and the layout sizes it
        // that way.
        titleTB.VisualStates.SetRotation(-90);
        SetupTitleUpdate();

        // min textbox
        minTB = new Controls.DXTextBoxWrapper("minTB", SharedResources, new PointF(1, 0), new SizeF(100, knobContainer.Height), Color.Transparent, new DXString(SharedResources, "", 10) { Color = new ThemedColor(SharedResources, "text"), DXFont = SharedResources.GetSharedFont(10, "ARIAL"), Text = round(min) });
        minTB.VisualStates.SetRotation(-90);

        // max textbox
        maxTB = new Controls.DXTextBoxWrapper("maxTB", SharedResources, new PointF(knobContainer.Width - 100 - 1, 0), new SizeF(100, knobContainer.Height), Color.Transparent, new DXString(SharedResources, "", 10) { Color = new ThemedColor(SharedResources, "text"), DXFont = SharedResources.GetSharedFont(10, "ARIAL"), Text = round(max) });
        // Must come after both limit boxes exist, because it attaches handlers to each.
        SetupLimitTextChangedEvents();
        maxTB.VisualStates.SetRotation(-90);

        // knob
        knob = new Controls.DXTextBoxWrapper("knob", SharedResources, new PointF(), new SizeF(), Color.FromArgb(10, 136, 197), new DXString(SharedResources, "", 10) { Text = "0", Color = Color.White, DXFont = SharedResources.GetSharedFont(10, "ARIAL") }, Controls.FoldableButton.FoldingStyle.None, -1) { Cursor = Cursors.Hand };
        knob.VisualStates.SetRotation(-90);

        knob.VisualStates.SetRadius(-1);
        knob.VisualStates.SetupMouseHover(VisualPresets.Levitate);
        knob.VisualStates.SetupMouseClick(VisualPresets.Levitate);

        knob.OnMouseDown += (s, e) =>
        {
            IgnoreStateChanges = true;
            mouseIsDown = true;
            mouseDownAt = MousePosition;
            // The drag origin is the knob's top in rotated coordinates, the same axis the move
            // handler writes back with SetTopInRotation.
            knobAtMouseDown = knob.TopInRotation;
        };

        knob.OnMouseMove += (s, e) =>
        {
            // ignore mouse events from outside
            if (!mouseIsDown) return;

            float dY = MousePosition.Y - mouseDownAt.Y;

            float targetY = knobAtMouseDown + dY;
            // Because the knob is rotated, its Width is its length along the track; a 250-high
            // track with a 70-long knob keeps the top between 1 and 178.
            if (targetY < 1)
                targetY = 1;
            else if (targetY > knobContainer.Height - 2 - knob.Width)
                targetY = knobContainer.Height - 2 - knob.Width;

            knob.VisualStates.SetTopInRotation(targetY, true);

            // Travel is 250-4-70 = 176, so a top of 90 gives (90-2)/176 = 0.5.
            float normalized = (knob.TopInRotation - 2) / (knobContainer.Height - 4 - knob.Width);
            if (normalized < 0)
                normalized = 0;
            else if (normalized > 1)
                normalized = 1;

            // 1 - normalized flips the axis so the top of the track is max: top 2 gives normalized
            // 0 and therefore the value max.
            valueToApply = min + (max - min) * (1 - normalized);

            SetOutputValue(valueToApply);
            ((Controls.DXTextBoxWrapper)knob).Text = round(valueToApply);
            NeedsToRedraw = true;
        };

        knob.OnMouseUp += (s, e) =>
        {
            // Release turns state changes back on, sends the final value, stores it in Value and
            // asks the hardware to save its state.
            IgnoreStateChanges = false;
            mouseIsDown = false;
            SetOutputValue(valueToApply);
            NotifyStateChanged();
            Value = valueToApply;
            TargetQuantity?.HW.RequestToSaveStateOnFirmware();
        };

        // control addition
        AddDXControl(titleTB);
        knobContainer.AddDXControl(minTB);
        knobContainer.AddDXControl(maxTB);
        knobContainer.AddDXControl(knob);
        AddDXControl(knobContainer);

        NotifyUserResized();
    }

    public override void NotifyUserResized(bool autoLimit)
    {
        if(autoLimit)
        {
            if (SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text) > SharedResources.ParseNumber(maxTB.Text))
                SetMax(SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text));
            else if (SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text) < SharedResources.ParseNumber(minTB.Text))
                SetMin(SharedResources.ParseNumber(((Controls.DXTextBoxWrapper)knob).Text));
        }
        // title
        titleTB.VisualStates.SetWidth(Height, true);
        // The title takes the left 40% of the width; its width is set from Height because it is
        // rotated.
        titleTB.VisualStates.SetHeight(Width * 0.4f, true);

        titleTB.VisualStates.SetLeftInRotation(0, true);
        titleTB.VisualStates.SetTopInRotation(0, true);
        titleTB.VisualStates.SetText(Width * 0.3f);

        // knobContainer
        knobContainer.VisualStates.SetLeft(Width * 0.4f, true);
        knobContainer.VisualStates.SetTop(0, true);
        knobContainer.VisualStates.SetWidth(Width * 0.6f, true);
        knobContainer.VisualStates.SetHeight(Height, true);

        // The knob's long side is twice the track width, less 2: a width of 60 gives a 36-wide
        // track and a knob 70 long and 34 thick.
        knob.VisualStates.SetWidth(knobContainer.Width * 2 - 2, true);
        knob.VisualStates.SetHeight(knobContainer.Width - 2, true);

        knob.VisualStates.SetLeftInRotation(1, true);

        // Reverses the flipped drag mapping: Value 0 in -1..1 on a 250-high track gives (1 - 0.5)
        // * 176 + 2 = 90. This divides by max - min, so the limits must differ.
        knob.VisualStates.SetTopInRotation((1 - (Value - min) / (max - min)) * (knobContainer.Height - 4 - knob.Width) + 2, true);

        knob.VisualStates.SetText(Width * 0.3f);

        minTB.VisualStates.SetWidth(knobContainer.Width * 2, true);
        maxTB.VisualStates.SetWidth(knobContainer.Width * 2, true);
        minTB.VisualStates.SetHeight(knobContainer.Width - 2, true);
        maxTB.VisualStates.SetHeight(knobContainer.Width - 2, true);

        minTB.VisualStates.SetText(Width * 0.3f);
        maxTB.VisualStates.SetText(Width * 0.3f);

        minTB.VisualStates.SetLeftInRotation(1, true);
        maxTB.VisualStates.SetLeftInRotation(1, true);
        // The min box sits at the bottom end of the track and the max box at the top, matching the
        // flipped value axis.
        minTB.VisualStates.SetTopInRotation(knobContainer.Height - minTB.Width - 1, true);
        maxTB.VisualStates.SetTopInRotation(1, true);

        knob.VisualStates.SetRadius(-1);
        knobContainer.VisualStates.SetRadius(-1);
    }

    /// <summary>
    /// Allowed sizes: width from 60 to 300 and height from 250 to 1500, both inclusive.
    /// </summary>
    public override bool IsWidthValid(float v) => v >= 60 && v <= 300;

    public override bool IsHeightValid(float v) => v >= 250 && v <= 1500;

    public override void AttachToExternalUI(UIExtension uiExtension)
    {
        base.AttachToExternalUI(uiExtension);
        // The current title text is passed on as the widget's label.
        UIExtension.SetWidgetProp(this, "label", titleTB.Text);
    }

    public override void SaveSession(DataSaver ds)
    {
        base.SaveSession(ds);
        ds.Args["title"] = titleTB.Text;
        ds.Args["min"] = minTB.Text;
        ds.Args["max"] = maxTB.Text;
        ds.Args["value"] = knob.CurrentVisualState.Text.Text;
    }

    public override void ResumeSession(DataSaver ds)
    {
        titleTB.Text = ds.Args["title"];
        // Limits are restored with autoLimit off, so the knob's current text cannot stretch them.
        // The value is set last, so its position uses the restored range.
        SetMin(SharedResources.ParseNumber(ds.Args["min"]), false);
        SetMax(SharedResources.ParseNumber(ds.Args["max"]), false);
        base.ResumeSession(ds);
        SetValue(SharedResources.ParseNumber(ds.Args["value"]), false);
    }
}
