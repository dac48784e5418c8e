/*
 * A momentary button widget: pressing the round knob requests output 1 and releasing it requests
 * 0. SetOutputValue maps that request onto the target quantity's {soft}max or {soft}min property
 * before the base class sends it. The knob sits in a circular container at the right edge, and the
 * title fills the space to its left. When begin creates a new quantity, it picks a random colour
 * from a fixed list and stores it as the {soft}button color property. UpdateButtonAppearance
 * paints the container border and the knob face from that property at that point and whenever the
 * property changes.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace JalnoNor.Widgets;
public class PushButton : UserControlledQuantityDXControl
{
    /// <summary>
    /// A single generator shared by all PushButton instances, used only to pick the initial button
    /// colour.
    /// </summary>
    private static Random rnd = new Random();
    public override WidgetClass ClassID => WidgetClass.PushButton;

    /// <summary>
    /// This is the container's starting border colour, used until UpdateButtonAppearance applies
    /// the quantity's button colour.
    /// </summary>
    private ThemedColor OffColor = Color.FromArgb(210, 51, 0);
    private ThemedColor OnColor = Color.FromArgb(01, 201, 36);
    RectangularPatch knob, knobContainer;
    public PushButton(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : base(name, themedResources, hw, left, top, width, height, new VisualState(left, top, width, height, 1))
    {
        PhysLoggerAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);
        titleTB = new DXTextBoxWrapper("name", SharedResources, new PointF(), new SizeF(), Color.Transparent, new DXString(SharedResources, "Push Button"), FoldableButton.FoldingStyle.None);
        titleTB.ImageAllignment = ContentAllignment.Fill_ImageOnLeft;
        SetupTitleUpdate();

        AddDXControl(titleTB);
        // The geometry given here is provisional; the NotifyUserResized call at the end of the
        // constructor overwrites it.
        knobContainer = new RectangularPatch("knob container", SharedResources, new VisualState() { Left = Width - (Height / 2), Top = 0, Width = Height / 2, Radius = (Height / 2 / 2) - 2, BorderThickness = 2, FaceColor = new(SharedResources, "background"), BorderColor = OffColor });
        knob = new RectangularPatch("knob", SharedResources, new VisualState() { Radius = -1, FaceColor = Color.FromArgb(210, 51, 4) })
        { Cursor = Cursors.Hand };
        knob.VisualStates.SetupMouseHover(VisualPresets.Levitate);
        knob.VisualStates.SetupMouseClick(VisualPresets.Levitate);
        // Down and up only request 1 and 0. The SetOutputValue override turns these into the
        // quantity's max and min.
        knob.OnMouseDown += (s, e) => SetOutputValue(1);
        knob.OnMouseUp += (s, e) => SetOutputValue(0);
        knobContainer.AddDXControl(knob);
        AddDXControl(knobContainer);
        NotifyUserResized();
        SetupTitleUpdate();
    }

    Subscription minChangeSub, maxChangeSub, buttonColorChangeSub;
    public override void begin(LoggerTerminalQuantity? qToWorkWith = null)
    {
        base.begin(qToWorkWith);
        // A colour is chosen only when begin creates its own quantity. A quantity passed in, as on
        // session resume, keeps whatever colour it already stores.
        if (qToWorkWith == null)
        {
            // These are eight-digit hex strings that UpdateButtonAppearance reads as ARGB.
            // rnd.Next excludes its upper bound, so the index is 0 to 5.
            string[] ar = new string[] { "ffe76f51", "fff4a261", "ff2a9d8f", "ff264653", "ff344e41", "fff77f00" };
            string col = ar[rnd.Next(0, ar.Length)];
            qToWorkWith = TargetQuantity;
            qToWorkWith.setPropertyValue("{soft}button color", col);
            UpdateButtonAppearance();
        }
        minChangeSub = qToWorkWith.OnPropertyChanged.Subscribe(minChangeSub, "{soft}min", (PropertyChangeAction pe) =>
        {
            // Re-sends the released output using the new minimum. If min goes from "0" to "2", the
            // request becomes 2, which differs from the last request, so the base class sends it.
            SetOutputValue(0);
            NotifyStateChanged();
        });
        maxChangeSub = qToWorkWith.OnPropertyChanged.Subscribe(maxChangeSub, "{soft}max", (PropertyChangeAction pe) =>
        {
        });
        buttonColorChangeSub = qToWorkWith.OnPropertyChanged.Subscribe(buttonColorChangeSub, "{soft}button color", (PropertyChangeAction pe) =>
        {
            UpdateButtonAppearance();
        });
    }

    public override void NotifyUserResized(bool autoLimit)
    {
        // The container is a Height-by-Height square at the right edge. For example, Width 200 and
        // Height 50 put it at left 150, with a 44-by-44 knob inset 3 on each side and a title 140
        // wide.
        knobContainer.VisualStates.SetHeight(Height);
        knobContainer.VisualStates.SetWidth(Height);
        knobContainer.VisualStates.SetLeft(Width - knobContainer.Width);
        knobContainer.VisualStates.SetRadius((Height / 2f) - 0.1f);

        knob.VisualStates.SetLeft(3);
        knob.VisualStates.SetTop(3);
        knob.VisualStates.SetWidth(knobContainer.Width - 6);
        knob.VisualStates.SetHeight(knobContainer.Width - 6);
        knob.VisualStates.SetRadius(-1);

        titleTB.VisualStates.SetWidth(Width - knobContainer.Width - 10);
        titleTB.VisualStates.SetHeight(Height);
        titleTB.VisualStates.SetLeft(0);
        titleTB.VisualStates.SetTop((Height / 2) - (titleTB.Height / 2));
        titleTB.VisualStates.SetText(titleTB.Height * 0.6f);
        knob.VisualStates.SetRadius(-1);
        knobContainer.VisualStates.SetRadius(-1);
    }

    public override bool IsWidthValid(float v)
    {
        return v >= 100 && v <= 600;
    }
    public override bool IsHeightValid(float v)
    {
        return v >= 40 && v <= 100;
    }

    public override void AttachToExternalUI(UIExtension uiExtension)
    {
        base.AttachToExternalUI(uiExtension);
        UIExtension?.SetWidgetProp(this, "label", "None");
    }
    public override void SetOutputValue(float valueToApply)
    {
        // Any request above 0.5 selects the stored max, and anything else selects the stored min.
        // Both are strings parsed here. With max "5", a press sends 5.
        valueToApply = SharedResources.ParseNumber(valueToApply > 0.5f ? TargetQuantity.getPropertyValue("{soft}max") : TargetQuantity.getPropertyValue("{soft}min"));
        base.SetOutputValue(valueToApply);
    }

    void UpdateButtonAppearance()
    {
        if (TargetQuantity == null) return;
        // The property is parsed as a hex integer, and Color.FromArgb(int) takes alpha from its
        // top byte. The same colour is used for the border and the knob face.
        knobContainer.VisualStates.SetBorderColor(Color.FromArgb(int.Parse(TargetQuantity.getPropertyValue("{soft}button color"), NumberStyles.HexNumber)));
        knobContainer.VisualStates.SetBorderThickness(2);
        knob.VisualStates.SetFaceColor(Color.FromArgb(int.Parse(TargetQuantity.getPropertyValue("{soft}button color"), NumberStyles.HexNumber)));
    }
    public override void ResumeSession(DataSaver ds)
    {
        base.ResumeSession(ds);
        // The base class's ResumeSession rebinds the saved quantity through begin with an
        // argument, which chooses no colour. The stored colour is therefore applied here.
        UpdateButtonAppearance();
    }
}
