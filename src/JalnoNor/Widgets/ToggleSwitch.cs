/*
 * A two-state switch widget. Each click on the knob flips Value between 0 and 1 and animates the
 * knob to the top or bottom of a tall, narrow track, with a matching colour and a "0" or "1"
 * label. The new state is sent and NotifyStateChanged is raised only once the knob animation
 * finishes. SetOutputValue maps the 0/1 state onto the target quantity's {soft}min or {soft}max
 * before the base class sends it. The begin override keeps the output in step when the limit for
 * the current state changes. NotifyUserResized rebuilds the layout and appearance from Value
 * without animation, which is also how a resumed session shows its saved state.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System.Drawing;
using System.Windows.Forms;

namespace JalnoNor.Widgets;
public class ToggleSwitch : UserControlledQuantityDXControl
{
    public override WidgetClass ClassID => WidgetClass.ToggleSwitch;

    private ThemedColor OffColor = Color.FromArgb(210, 51, 0);
    private ThemedColor OnColor = Color.FromArgb(01, 201, 36);
    RectangularPatch knob, knobContainer;
    public ToggleSwitch(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : base(name, themedResources, hw, left, top, width, height, new VisualState(left, top, width, height, 1))
    {
        PhysLoggerAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);
        titleTB = new DXTextBoxWrapper("name", SharedResources, new PointF(), new SizeF(), Color.Transparent, new DXString(SharedResources, "Toggle Switch"), FoldableButton.FoldingStyle.None);
        titleTB.ImageAllignment = ContentAllignment.Fill_ImageOnLeft;
        SetupTitleUpdate();
        AddDXControl(titleTB);
        // The geometry given here is provisional and is replaced by the NotifyUserResized call at
        // the end of the constructor.
        knobContainer = new RectangularPatch("knob container", SharedResources, new VisualState() { Left = Width - (Height / 2), Top = 0, Width = Height / 2, Radius = -1, BorderThickness = 2, FaceColor = new(SharedResources, "background"), BorderColor = OffColor });
        knob = new RectangularPatch("knob", SharedResources, new VisualState() { Radius = -1, FaceColor = Color.FromArgb(210, 51, 4), Text = new DXString(SharedResources, "") { Text = "0", Color = Color.White, DXFont = SharedResources.GetSharedFont(10, "ARIAL") }
        })
        { Cursor = Cursors.Hand };
        knob.OnClick += (s, e) =>
        {
            // Value flips at once, before any animation. A second click during the animation
            // therefore flips it back and starts a new animation from the knob's current state.
            if (Value > 0.5) Value = 0; else Value = 1;
            VisualState v2 = knob.VisualStates.CurrentVisualState.Clone();
            // Off puts the knob 3 units from the top, and on puts it 3 units from the bottom. For
            // example, a container 80 high with a 34-high knob gives top 43 when on.
            v2.Top = Value < 0.5 ? 3 : knobContainer.Height - knob.Height - 3;
            v2.FaceColor = Value > 0.5 ? OnColor : OffColor;
            v2.Text.Text = Value > 0.5 ? "1" : "0";
            // Sending waits for the knob animation to finish. The handler reads Value at that
            // moment, so it sends whatever state the switch is in by then.
            v2.OnAnimationComplete += (s2, e2) =>
            {
                if (TargetQuantity != null) SetOutputValue(Value > 0.5 ? 1 : 0);
                NotifyStateChanged();
            };
            // The knob and the container border animate together over 300 ms with the same easing.
            knob.VisualStates.AnimateInto(v2, VisualState.MixType.EaseOut, 300);
            v2 = knobContainer.VisualStates.CurrentVisualState.Clone();
            v2.BorderColor = Value > 0.5 ? OnColor : OffColor;
            knobContainer.VisualStates.AnimateInto(v2, VisualState.MixType.EaseOut, 300);
            // The firmware save request is issued at click time, before the completion handler
            // above sends the new output.
            if (TargetQuantity != null) TargetQuantity.HW.RequestToSaveStateOnFirmware();
        };
        knobContainer.AddDXControl(knob);
        AddDXControl(knobContainer);
        NotifyUserResized();
    }

    public override void NotifyUserResized(bool autoLimit)
    {
        // The track is half the height wide and full height at the right edge. For example, Width
        // 200 and Height 80 give a 40-by-80 track at left 160, a 34-by-34 knob, and a title 152
        // wide.
        knobContainer.VisualStates.SetWidth(Height / 2);
        knobContainer.VisualStates.SetHeight(Height);
        knobContainer.VisualStates.SetLeft(Width - knobContainer.Width);
        knobContainer.VisualStates.SetRadius(Height / 2 / 2 - 2);

        knob.VisualStates.SetWidth(knobContainer.Width - 6);
        knob.VisualStates.SetHeight(knobContainer.Width - 6);
        // This uses Height, which equals the container height set above, so it gives the same
        // positions as the click animation.
        knob.VisualStates.SetTop(Value < 0.5 ? 3 : (Height - 3 - knob.Height));
        knob.VisualStates.SetLeft(3);
        knob.VisualStates.SetText(knobContainer.Width * 0.6f);
        knob.VisualStates.SetRadius(-1);

        titleTB.VisualStates.SetWidth(knobContainer.Left - (Height / 10));
        titleTB.VisualStates.SetLeft(0);
        titleTB.VisualStates.SetTop(0);
        titleTB.VisualStates.SetHeight(Height);
        titleTB.VisualStates.SetText(Height * 0.6f);
        // Colour, label and border are applied directly from Value with no animation, so a
        // restored or resized switch shows its state at once.
        knob.VisualStates.SetFaceColor(Value > 0.5 ? OnColor : OffColor);
        knob.VisualStates.SetText(Value > 0.5 ? "1" : "0");
        knob.VisualStates.SetRadius(-1);
        knobContainer.VisualStates.SetRadius(-1);

        knobContainer.VisualStates.SetBorderColor(Value > 0.5 ? OnColor : OffColor);
    }

    public override bool IsWidthValid(float v)
    {
        float minimumTextWidth = HybridGraphics.DummyGraphics().MeasureString(titleTB.VisualStates.CurrentVisualState.Text).Width;
        // The width must exceed the measured title text plus 10 plus the track width. For example,
        // a 90-wide title at Height 60 needs more than 130.
        return v >= 60 && v <= 600 && v > minimumTextWidth + 10 + (Height / 2);
    }
    public override bool IsHeightValid(float v)
    {
        return v >= 40 && v <= 200;
    }

    public override void AttachToExternalUI(UIExtension uiExtension)
    {
        base.AttachToExternalUI(uiExtension);
        UIExtension.SetWidgetProp(this, "label", titleTB.Text);
    }

    public override void SaveSession(DataSaver ds)
    {
        base.SaveSession(ds);
        ds.Args["value"] = Value.ToString();
    }
    public override void ResumeSession(DataSaver ds)
    {
        base.ResumeSession(ds);
        // Only the displayed state is restored here. Nothing in this method calls SetOutputValue.
        Value = SharedResources.ParseNumber(ds.Args["value"]);
        NotifyUserResized();
    }

    public override void SetOutputValue(float valueToApply)
    {
        // A request above 0.5 selects the stored max and anything else the stored min. With min
        // "-5", switching off sends -5.
        valueToApply = SharedResources.ParseNumber(valueToApply > 0.5f ? TargetQuantity.getPropertyValue("{soft}max") : TargetQuantity.getPropertyValue("{soft}min"));
        base.SetOutputValue(valueToApply);
    }

    Subscription minChangeSub, maxChangeSub;

    public override void begin(LoggerTerminalQuantity? qToWorkWith = null)
    {
        base.begin(qToWorkWith);
        if (qToWorkWith == null)
        {
            qToWorkWith = TargetQuantity;
        }
        minChangeSub = qToWorkWith.OnPropertyChanged.Subscribe(minChangeSub, "{soft}min", (PropertyChangeAction pe) =>
        {
            // A new minimum matters only while the switch is off, so only then is it sent.
            // Listeners are notified in either case.
            if (Value <= 0.5)
            {
                SetOutputValue(0);
            }
            NotifyStateChanged();
        });
        maxChangeSub = qToWorkWith.OnPropertyChanged.Subscribe(maxChangeSub, "{soft}max", (PropertyChangeAction pe) =>
        {
            // In the same way, a new maximum is sent only while the switch is on.
            if (Value > 0.5)
            {
                SetOutputValue(1);
            }
            NotifyStateChanged();
        });
    }
}
