/*
 * Holds the range, parts and shared logic of the slider widgets. SetMin, SetMax and SetValue each
 * store the number, rewrite the matching text, rerun the subclass layout through
 * NotifyUserResized(autoLimit) and signal a state change. SetupLimitTextChangedEvents checks
 * limits typed by the user and keeps min strictly below max. Subclasses must create minTB, maxTB
 * and knob before any of these run.
 */
using JalnoNor;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Forms;
using JalnoNor.Wizard;
using RJCP.IO.Ports;
using JalnoNor.PhysLoggerMath;
using Silk.NET.Core.Contexts;

namespace JalnoNor.Widgets;

public abstract class UserControlledSlider : UserControlledQuantityDXControl
{
    protected Controls.DXTextBoxWrapper minTB;
    protected Controls.DXTextBoxWrapper maxTB;
    protected RectangularPatch knob;
    protected RectangularPatch knobContainer;

    /// <summary>
    /// The default range is -1 to 1; the layout divides by max - min, so the two must never be
    /// equal.
    /// </summary>
    public float min = -1;
    public float max = 1;

    /// <summary>
    /// Holds the value under the knob during a drag; it is copied into Value when the drag ends.
    /// </summary>
    public float valueToApply = 0;

    public UserControlledSlider(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height, VisualState visualState) : base(name, themedResources, hw, left, top, width, height, visualState)
    {
    }

    public void SetMin(float value, bool autoLimit = true)
    {
        min = value;
        minTB.Text = SharedResources.FormatNumber(value);
        NotifyUserResized(autoLimit);
        NotifyStateChanged();
    }

    public void SetMax(float value, bool autoLimit = true)
    {
        max = value;
        maxTB.Text = SharedResources.FormatNumber(value);
        NotifyUserResized(autoLimit);
        NotifyStateChanged();
    }

    public void SetValue(float value_, bool autoLimit = true)
    {
        Value = value_;
        // Keeping valueToApply in step means a press and release with no movement stores this
        // value, not an older one.
        valueToApply = value_;
        ((Controls.DXTextBoxWrapper)knob).Text = SharedResources.FormatNumber(value_);
        NotifyUserResized(autoLimit);
        SetOutputValue(value_);
        NotifyStateChanged();
    }

    protected void SetupLimitTextChangedEvents()
    {
        minTB.OnTextChanged += (s, e) =>
        {
            float v = 0;
            try
            {
                // If the entry fails to parse, the box is reset to the current limit and the
                // handler stops.
                v = SharedResources.ParseNumber(minTB.Text);
            }
            catch
            {
                minTB.Text = SharedResources.FormatNumber(min);
                return;
            }
            // An unchanged value is ignored, so rewriting the box with the current limit has no
            // effect.
            if (v == min) return;

            // Equal limits are rejected too, which keeps min strictly below max; an error
            // notification is shown and the box reverts.
            if (v >= max)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, true).SetTitle("Value not changed", false).SetMessage("The minimum value limit of the slider must be lesser than the maximum value limit", false).ShowNotification(600);
                minTB.Text = SharedResources.FormatNumber(min);
            }
            else
            {
                min = v;
                // The layout runs with autoLimit on, so a minimum typed above the knob's value is
                // pulled back to it: with the knob at 0 and range -1..1, typing 0.5 ends with min
                // 0.
                NotifyUserResized();
                UIExtension?.SetWidgetProp(this, "min", minTB.Text);
                NotifyStateChanged();
            }
        };
        maxTB.OnTextChanged += (s, e) =>
        {
            float v = 0;
            try
            {
                v = SharedResources.ParseNumber(maxTB.Text);
            }
            catch
            {
                maxTB.Text = SharedResources.FormatNumber(max);
                return;
            }
            if (v == max) return;

            if (v <= min)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, true).SetTitle("Value not changed", false).SetMessage("The maximum value limit of the slider must be greater than the minimum value limit", false).ShowNotification(600);
                maxTB.Text = SharedResources.FormatNumber(max);
            }
            else
            {
                max = v;
                // Same path as the minimum; the accepted text is then passed to the UI extension,
                // if one is attached.
                NotifyUserResized();
                UIExtension?.SetWidgetProp(this, "max", maxTB.Text);
                NotifyStateChanged();
            }
        };
    }
}
