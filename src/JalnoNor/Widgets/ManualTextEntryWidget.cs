/*
 * A widget with a title box above an editable number box. Each accepted edit is stored in Value
 * and handed to the base class's SetOutputValue, and state-change listeners are then notified. The
 * title takes a fixed strip at the top, and the value box gets the rest of the height. The number
 * is saved and restored through the session's "value" argument. The begin override re-sends the
 * current number when the quantity's soft min or max changes.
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
public class ManualTextEntryWidget : UserControlledQuantityDXControl
{
    public override WidgetClass ClassID => WidgetClass.ManualQuantityValue;

    DXTextBoxWrapper ValueTB;
    /// <summary>
    /// Builds the title box, then the value box, and wires the value box's text handler. It ends
    /// with NotifyUserResized, which passes through the base class's re-entry guard to run the
    /// layout override below.
    /// </summary>
    public ManualTextEntryWidget(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : base(name, themedResources, hw, left, top, width, height, new VisualState(left, top, width, height, 1))
    {
        PhysLoggerAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);
        titleTB = new DXTextBoxWrapper("name", SharedResources, new PointF(), new SizeF(), Color.Transparent, new DXString(SharedResources, "manual quantity value"), FoldableButton.FoldingStyle.None);
        SetupTitleUpdate();
        AddDXControl(titleTB);
        ValueTB = new DXTextBoxWrapper("value", SharedResources, new PointF(), new SizeF(), Color.Transparent, new DXString(SharedResources, "0"), FoldableButton.FoldingStyle.None);
        // The handler below captures this variable, so it lasts as long as the widget and holds
        // the last number sent. It starts at 0 to match the box's initial "0" text.
        float lastValue = 0f;
        ValueTB.OnTextChanged += (s, e) =>
        {
            // Text that does not parse is replaced by the last accepted value, so the box always
            // holds a valid number. ParseNumber gives 0 for such text, so a 0 must also be a plain
            // number.
            try
            {
                if (SharedResources.ParseNumber(ValueTB.Text) == 0) float.Parse(ValueTB.Text);
            }
            catch
            {
                ValueTB.Text = SharedResources.FormatNumber(lastValue);
                return;
            }
            var newValue = SharedResources.ParseNumber(ValueTB.Text);
            // An equal number is not sent again. For example, typing "2.0" after "2" parses to 2
            // once more and stops here.
            if (newValue == lastValue) return;
            lastValue = newValue;
            // SetOutputValue runs first, so Value already holds the new number when state-change
            // listeners read it.
            SetOutputValue(newValue);
            NotifyStateChanged();
        };
        AddDXControl(ValueTB);
        NotifyUserResized();
    }

    public override void NotifyUserResized(bool autoLimit)
    {
        // The title takes a fixed 30-unit strip at the top and the value box fills the rest. For
        // example, Height 100 gives a 70-tall value box at top 30, whose SetText receives 42.
        titleTB.VisualStates.SetWidth(Width);
        titleTB.VisualStates.SetLeft(0);
        titleTB.VisualStates.SetTop(0);
        titleTB.VisualStates.SetHeight(30);
        titleTB.VisualStates.SetText(24);
        titleTB.NotifyTextBoundsExpired();
        ValueTB.VisualStates.SetWidth(Width);
        ValueTB.VisualStates.SetLeft(0);
        ValueTB.VisualStates.SetTop(30);
        ValueTB.VisualStates.SetHeight(Height - 30);
        ValueTB.VisualStates.SetText((Height - 30) * 0.6f);
        ValueTB.NotifyTextBoundsExpired();
    }

    public override bool IsWidthValid(float v)
    {
        float minimumTextWidth = HybridGraphics.DummyGraphics().MeasureString(titleTB.VisualStates.CurrentVisualState.Text).Width;
        // The width must also exceed the measured title text plus 10 plus half the height. For
        // example, an 80-wide title at Height 60 needs a width above 120.
        return v >= 60 && v <= 600 && v > minimumTextWidth + 10 + (Height / 2);
    }
    public override bool IsHeightValid(float v)
    {
        // The 60 minimum leaves at least 30 units for the value box below the 30-unit title strip.
        return v >= 60 && v <= 200;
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
        // Value is restored from the saved string, and the box is refilled from it in the shared
        // number format.
        Value = SharedResources.ParseNumber(ds.Args["value"]);
        ValueTB.Text = SharedResources.FormatNumber(Value);
        NotifyUserResized();
    }

    public override void SetOutputValue(float valueToApply)
    {
        // Value is updated even when the base class drops the request as a repeat of the last one.
        Value = valueToApply;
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
        // These handlers send the typed number again when a soft limit changes.
        minChangeSub = qToWorkWith.OnPropertyChanged.Subscribe(minChangeSub, "{soft}min", (PropertyChangeAction pe) =>
        {
            SetOutputValue(Value);
            NotifyStateChanged();
        });
        maxChangeSub = qToWorkWith.OnPropertyChanged.Subscribe(maxChangeSub, "{soft}max", (PropertyChangeAction pe) =>
        {
            SetOutputValue(Value);
            NotifyStateChanged();
        });
    }
}
