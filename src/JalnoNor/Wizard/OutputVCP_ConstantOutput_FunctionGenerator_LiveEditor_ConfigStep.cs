/*
 * Previews and configures a generated output waveform (sine, sawtooth, triangle or square) for an
 * output channel. The step's Selected* properties all read and write one preview quantity, which
 * computes the waveform from a shared time quantity and clamps it to saturation limits. A
 * background thread advances that time and feeds the plot while the step is shown. Editing
 * amplitude or offset, and reloading the step, recompute the limits from the output type and
 * channel. ConfigureHardware_Core stops the preview thread, then builds hardware sliders and a
 * hardware generator quantity from the same settings and wires them to the channel, either
 * directly or through the PhysWatt manager.
 */
#nullable disable
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Widgets.Plotting;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace JalnoNor.Wizard;
/// <summary>
/// Computes the selected waveform at the current value of Time and clamps it between
/// SaturationMinimum and SaturationMaximum for the live preview.
/// </summary>
public class OutputVCP_FunctionPreview_F_SoftwareQuantity : SoftLoggerTerminalQuantity
{
    public OutputVPC_FunctionPreview_Time_SoftwareQuantity Time { get; private set; }
    public float Amplitude { get; set; } = 5;
    public float Offset { get; set; } = 0;
    public float Frequency { get; set; } = 1;
    public float DutyCycle { get; set; } = 50;

    public float SaturationMaximum { get; set; } = 10f;
    public float SaturationMinimum { get; set; } = -10f;

    public OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep.FunctionTypeEnum SelectedFunction { get; set; } = OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep.FunctionTypeEnum.Sinusoid;

    /// <summary>
    /// Start time of the current period for the sawtooth, square and triangular shapes. All three
    /// share it, so switching shape keeps the phase reached so far.
    /// </summary>
    private float to = 0;
    public OutputVCP_FunctionPreview_F_SoftwareQuantity(SharedResources themedResources, PhysLoggerHW HW, OutputVPC_FunctionPreview_Time_SoftwareQuantity time) : base(themedResources, HW)
    {
        Time = time;
        Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Voltage);
    }

    /// <summary>
    /// Clamping happens after the shape is computed. For example, a sine with Offset 0 and
    /// Amplitude 5 limited to 0..20 shows only its positive half, with the negative half flattened
    /// to 0.
    /// </summary>
    public override float getValue()
    {
        float time = Time.getValue();

        float value = F();

        return MathF.Min(MathF.Max(value, SaturationMinimum), SaturationMaximum);
    }

    /// <summary>
    /// Each branch reads Time itself. An enum value with no branch throws NotImplementedException.
    /// </summary>
    private float F()
    {
        // The sine needs no period tracking: it spans Offset - Amplitude to Offset + Amplitude
        // directly from absolute time.
        if (SelectedFunction == OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep.FunctionTypeEnum.Sinusoid)
            return Offset + Amplitude * (float)Math.Sin(2 * Math.PI * Frequency * Time.getValue() + 0);

        else if (SelectedFunction == OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep.FunctionTypeEnum.SawTooth)
        {
            float t_w = Time.getValue();
            // A frequency of zero or below falls back to a one-second period instead of dividing
            // by zero.
            float period = 1;
            float frequency = Frequency;
            if (frequency > 0)
                period = 1 / frequency;
            // `to` moves by exactly one period per call, so the ramp stays within 0..1 only while
            // time advances by less than a period between calls.
            if (t_w - to > period)
                to += period;

            // Ramp from Offset to Offset + Amplitude. For example, Frequency 2 gives period 0.5,
            // and t_w 0.7 with to 0.5 gives 0.2 / 0.5 = 0.4, so 0.4 * 5 + 0 = 2.
            return ((t_w - to) / period) * Amplitude + Offset;
        }

        else if (SelectedFunction == OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep.FunctionTypeEnum.Square)
        {
            float frequency = Frequency;
            // Frequency is held within (0, 10000] so the period stays finite: a zero or negative
            // setting becomes 1e-7 Hz.
            if (frequency <= 0) frequency = 0.0000001f;
            else if (frequency > 10000) frequency = 10000;
            float period = 1f / frequency;
            float t_w = Time.getValue();

            if (t_w - to > period)
                to += period;

            // DutyCycle is a percentage. Capping dutyTime at the period turns a setting above 100
            // into an output that stays high.
            float dutyTime = DutyCycle / 100 * period;
            if (dutyTime > period)
                dutyTime = period;

            // Output is high (Amplitude + Offset) during the first dutyTime of each period and
            // Offset otherwise. For example, 1 Hz at 50% gives dutyTime 0.5, so t_w - to of 0.3
            // yields 1 and 0.7 yields 0.
            int test = (t_w - to) > dutyTime ? 0 : 1;
            return test * Amplitude + Offset;
        }

        else if (SelectedFunction == OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep.FunctionTypeEnum.Triangular)
        {
            float t_w = Time.getValue();
            float period = 1;
            float frequency = Frequency;
            if (frequency > 0)
                period = 1 / frequency;
            if (t_w - to > period)
                to += period;

            // Rises from 0 at the period start to 1 at mid-period and falls back to 0, then
            // scales. For example, period 1 and t_w - to of 0.25 give 1 - |1 - 0.5| = 0.5, which
            // is 2.5 with Amplitude 5.
            return (1 - Math.Abs(1f - (2f * (t_w - to) / period))) * Amplitude + Offset;
        }

        throw new NotImplementedException();
    }
}

/// <summary>
/// The user picks a shape and its parameters against a preview plot, and the step then turns them
/// into a hardware waveform generator that feeds the output channel chosen in the previous step.
/// </summary>
public class OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep : Output_FunctionGenerator_ConfigStep
{
    /// <summary>
    /// The channel comes from the previous step, which must be an
    /// Output_FunctionGenerator_ConfigStep or the cast throws.
    /// </summary>
    public override LoggerTerminalQuantity SelectedOutputChannel => ((Output_FunctionGenerator_ConfigStep)DefaultPreviousStep).SelectedOutputChannel;

    /// <summary>
    /// These forward to FunctionQuantity, so the preview and the later hardware configuration read
    /// the same settings. FunctionQuantity must exist before any of them is used, and the
    /// constructor creates it.
    /// </summary>
    public float SelectedAmplitude { get { return FunctionQuantity.Amplitude; } set { FunctionQuantity.Amplitude = value; } }
    public float SelectedOffset { get { return FunctionQuantity.Offset; } set { FunctionQuantity.Offset = value; } }
    public float SelectedFrequency { get { return FunctionQuantity.Frequency; } set { FunctionQuantity.Frequency = value; } }
    public float SelectedDutyCycle { get { return FunctionQuantity.DutyCycle; } set { FunctionQuantity.DutyCycle = value; } }
    public FunctionTypeEnum SelectedFunction { get { return FunctionQuantity.SelectedFunction; } set { FunctionQuantity.SelectedFunction = value; } }

    public override List<UserControlledQuantityDXControl> Sliders { get; set; } = new List<UserControlledQuantityDXControl>();

    public override bool UserSetupComplete { get; set; } = false;

    private JalnoNor.Widgets.Plotting.XYPlot Plot;

    private Thread FeederThread;
    /// <summary>
    /// StepUnloaded sets this to false to pause feeding the plot, and StepReloaded sets it back to
    /// true.
    /// </summary>
    private bool previewShown = true;

    private OutputVCP_FunctionPreview_F_SoftwareQuantity FunctionQuantity;
    private OutputVPC_FunctionPreview_Time_SoftwareQuantity time;


    public OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu, LoggerTerminalQuantity PhysWattManager, WizardQuantityConfigurationStep.QuantityOptions PhysWattOutputType) : base(themedResources, "Live Editor", HW, sender, measureMenu, PhysWattManager, PhysWattOutputType)
    {
        DefaultNextStep = measureMenu;

        // time is created first because the function quantity takes it and reads it on every
        // evaluation.
        time = new OutputVPC_FunctionPreview_Time_SoftwareQuantity(this.SharedResources, HW);

        FunctionQuantity = new OutputVCP_FunctionPreview_F_SoftwareQuantity(this.SharedResources, HW, time);
    }

    protected override void StepLoaded()
    {
        BeginControls();
    }

    private void BeginControls()
    {
        // Frequency entry is limited to 1..999 Hz, and every change is written straight into the
        // preview quantity.
        DXNumericUpdownWithUnit frequecyDxc = new DXNumericUpdownWithUnit("frequency", this.SharedResources, 0, 0, 100, 50, 50, this.SharedResources.GetSharedFont(25, "ARIAL"), UnitCollection.Create(UnitCollection.UnitTypesEnum.Frequency))
        { Minimum = 1, Maximum = 999, Value = SelectedFrequency, Prefix = "Frequency = ", Format = "F1" };
        frequecyDxc.OnValueChanged += (s, e) => { SelectedFrequency = frequecyDxc.Value; };
        DXNumericUpdown amplitudeDxc = new DXNumericUpdown("amplitude", this.SharedResources, new VisualState(0, 0, 150, 50)
        { Text = new DXString(this.SharedResources, "", 10) { DXFont = this.SharedResources.GetSharedFont(25, "ARIAL"), Color = Color.Black, Text = SelectedAmplitude.ToString("F2") } })
        { Minimum = 0.1f, Maximum = 20, Value = SelectedAmplitude, Prefix = "A = ", Suffix = " V", Format = "F1" };

        // The amplitude suffix follows the PhysWatt output type; voltage keeps " V".
        if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Current)
            amplitudeDxc.Suffix = " A";
        else if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Power)
            amplitudeDxc.Suffix = " W";
        // Amplitude and offset change the range the waveform covers, so the saturation limits are
        // recomputed after each edit.
        amplitudeDxc.OnValueChanged += (s, e) => { SelectedAmplitude = amplitudeDxc.Value; ResetSaturation(); };

        // The offset entry is built after the suffix choice above, so it copies the A or W unit as
        // well.
        DXNumericUpdown offsetDxc = new DXNumericUpdown("offsetDxc", this.SharedResources, new VisualState(0, 0, 150, 50)
        { Text = new DXString(this.SharedResources, "", 10) { DXFont = this.SharedResources.GetSharedFont(25, "ARIAL"), Color = Color.Black, Text = SelectedOffset.ToString("F2") } })
        { Minimum = -10, Maximum = 10, Value = SelectedOffset, Prefix = "Ao = ", Suffix = amplitudeDxc.Suffix, Format = "F1" };
        offsetDxc.OnValueChanged += (s, e) => { SelectedOffset = offsetDxc.Value; ResetSaturation(); };

        DXNumericUpdown dutyDxc = new DXNumericUpdown("dutyDxc", this.SharedResources, new VisualState(0, 0, 250, 50, 0)
        { Text = new DXString(this.SharedResources, "", 10) { DXFont = this.SharedResources.GetSharedFont(25, "ARIAL"), Color = Color.Black, Text = SelectedDutyCycle.ToString("F2") } })
        { Minimum = 0.1f, Maximum = 100, Value = SelectedDutyCycle, Prefix = "Duty Cycle = ", Suffix = "%", Format = "F1" };
        dutyDxc.OnValueChanged += (s, e) => { SelectedDutyCycle = dutyDxc.Value; };

        DXControl Controls = new DXControl("nud group", this.SharedResources, new VisualState(0, 0, 250, Height));
        Plot = new JalnoNor.Widgets.Plotting.XYPlot("preview plot", this.SharedResources, 0, 0, 600, 400);

        Plot.Font = this.SharedResources.GetSharedFont(18, "ARIAL");

        FunctionQuantity.Color = Color.DarkBlue;

        Plot.SetXAxis(new DrawableHorizontalAxis(this.SharedResources), true);
        Plot.SetYAxis(new DrawableVerticalAxisRight(this.SharedResources));

        Plot.SetXSource((LoggerTerminalQuantity)time);
        Plot.AddYSource(FunctionQuantity);

        Plot.ResetAxisBounds();

        // Background feeder that advances the preview time by 1 ms per elapsed wall-clock
        // millisecond and pushes one plot sample per step while the step is shown. It stops only
        // when interrupted in ConfigureHardware_Core.
        FeederThread = new Thread(() =>
        {
            // index is the sample number passed to FeedData, and value is the preview time in
            // seconds, stepped by 1 ms.
            uint index = 0;

            DateTime before_DT = DateTime.Now;
            float value = 0f;

            try
            {
                while (true)
                {
                    int elapsedDT = (int)Math.Round((DateTime.Now - before_DT).TotalMilliseconds);
                    // Elapsed wall-clock milliseconds are replayed as that many 1 ms samples, for
                    // example about 30 samples after a 30 ms sleep. While previewShown is false no
                    // samples are fed, yet before_DT is still reset, so time spent hidden is
                    // skipped rather than replayed on return.
                    for (int i = 0; previewShown && i < elapsedDT; i++)
                    {
                        time.setValue(value);
                        Plot.FeedData(index);
                        index++;
                        value += 1e-3f;
                    }
                    before_DT = DateTime.Now;

                    // Interrupt from ConfigureHardware_Core raises ThreadInterruptedException when
                    // the thread blocks in Sleep. The catch below then ends the loop.
                    Thread.Sleep(30);
                }
            }
            catch (ThreadInterruptedException) { }
        });
        FeederThread.Start();

        AddDXControl(Plot);

        //Function type icons

        DXControl funcIconsGroup = new DXControl("group", this.SharedResources, new VisualState(0, 0, 40 * 4, 50, 1));

        // Each patch is named with FunctionTypeEnum.ToString(), and the click handler parses that
        // name back into the selected shape, so the names must match the enum members.
        funcIconsGroup.AddDXControl(new RectangularPatch(FunctionTypeEnum.Sinusoid.ToString(), this.SharedResources, new VisualState(0, 0, 50, 50, 1)
        {
            Radius = 4,
            Image = this.SharedResources.GetDXImage("q_icon_SineGenerator")
        }));
        funcIconsGroup.AddDXControl(new RectangularPatch(FunctionTypeEnum.SawTooth.ToString(), this.SharedResources, new VisualState(60, 0, 50, 50, 1)
        {
            Radius = 4,
            Image = this.SharedResources.GetDXImage("q_icon_SawToothGenerator")
        }));
        funcIconsGroup.AddDXControl(new RectangularPatch(FunctionTypeEnum.Triangular.ToString(), this.SharedResources, new VisualState(120, 0, 50, 50, 1)
        {
            Radius = 4,
            Image = this.SharedResources.GetDXImage("q_icon_TriangularWaveGenerator")
        }));
        funcIconsGroup.AddDXControl(new RectangularPatch(FunctionTypeEnum.Square.ToString(), this.SharedResources, new VisualState(180, 0, 50, 50, 1)
        {
            Radius = 4,
            Image = this.SharedResources.GetDXImage("q_icon_SquarePulseGenerator")
        }));

        // Square is added last, so Last() returns its patch. The duty cycle entry is shown only
        // while that patch is selected.
        DXControl squareDxc = funcIconsGroup.DXControls.Last();

        foreach (var dxc in funcIconsGroup.DXControls)
        {
            dxc.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            dxc.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            dxc.Cursor = System.Windows.Forms.Cursors.Hand;
            DXControl finaldxc = dxc;
            // A click gives the clicked patch a black border of thickness 3, clears the border on
            // the others and switches the preview shape. It also sets the duty cycle entry's
            // opacity to 1 for Square and to 0 for every other shape.
            dxc.OnClick += (s, e) =>
            {
                foreach (var d2 in funcIconsGroup.DXControls)
                {
                    d2.VisualStates.SetBorderColor(finaldxc == d2 ? Color.Black : Color.Transparent);
                    d2.VisualStates.SetBorderThickness(finaldxc == d2 ? 3 : 0);
                }
                FunctionQuantity.SelectedFunction = (FunctionTypeEnum)Enum.Parse(typeof(FunctionTypeEnum), finaldxc.Name);
                dutyDxc.VisualStates.CurrentVisualState.Opacity = (finaldxc == squareDxc) ? 1 : 0;
            };
        }
        // A simulated click on the first patch selects Sinusoid at start and hides the duty cycle
        // entry.
        funcIconsGroup.DXControls[0].NotifyClick();
        Controls.AddDXControl(funcIconsGroup);
        Controls.AddDXControl(frequecyDxc);
        Controls.AddDXControl(amplitudeDxc);
        Controls.AddDXControl(offsetDxc);
        Controls.AddDXControl(dutyDxc);

        Controls.DistributeVertically(funcIconsGroup, frequecyDxc, amplitudeDxc, offsetDxc, dutyDxc);
        Controls.CenterAllignCentersVertically(funcIconsGroup, frequecyDxc, amplitudeDxc, offsetDxc, dutyDxc);

        AddDXControl(Controls);

        CenterAllignCentersHorizontally(Plot, Controls);
        DistributeHorizontally(Plot, Controls);
    }

    /// <summary>
    /// Sets the preview's clamp limits and unit from the output type and channel. Without a
    /// PhysWatt manager nothing changes, and the constructor's limits of -10..10 stay in place.
    /// </summary>
    private void ResetSaturation()
    {
        if (PhysWattManager != null)
        {
            float A_0 = 0, A_f = 0;
            // A_0 is the lowest level the shape reaches: Offset - Amplitude for a sine, and Offset
            // for the shapes that rise from Offset.
            if (SelectedFunction == FunctionTypeEnum.Sinusoid)
            {
                A_0 = SelectedOffset - SelectedAmplitude;
                A_f = SelectedOffset + SelectedAmplitude;
            }
            else if (SelectedFunction == FunctionTypeEnum.SawTooth)
            {
                A_0 = SelectedOffset;
                A_f = SelectedOffset + SelectedAmplitude;
            }
            else if (SelectedFunction == FunctionTypeEnum.Triangular)
            {
                A_0 = SelectedOffset;
                A_f = SelectedOffset + SelectedAmplitude;
            }
            else if (SelectedFunction == FunctionTypeEnum.Square)
            {
                A_0 = SelectedOffset;
                A_f = SelectedOffset + SelectedAmplitude;
            }

            // These are the defaults for each output type, before the channel overrides below.
            // Current has no override, so it stays at 0..3.5.
            if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Voltage)
            {
                FunctionQuantity.SaturationMinimum = -10;
                FunctionQuantity.SaturationMaximum = 20;
                FunctionQuantity.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Voltage);
            }
            else if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Current)
            {
                FunctionQuantity.SaturationMinimum = 0;
                FunctionQuantity.SaturationMaximum = 3.5f;
                FunctionQuantity.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Current);
            }
            else if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Power)
            {
                FunctionQuantity.SaturationMinimum = 0;
                FunctionQuantity.SaturationMaximum = 3.5f * 20;
                FunctionQuantity.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Power);
            }

            // On the first managed channel, if any usage's first line is "PhysWatt B", voltage is
            // limited to 0..10 and power to 35. Otherwise voltage follows A_0: a sine with Offset
            // -2 and Amplitude 5 gives A_0 -7 and a range of -10..10, while a sawtooth with Offset
            // 1 gives A_0 1 and a range of 0..20.
            if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[0])
            {
                if (PhysWattManager.Usages.Find(u => u.Split('\n')[0] == "PhysWatt B") != null)
                {
                    if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Voltage)
                    {
                        FunctionQuantity.SaturationMinimum = 0;
                        FunctionQuantity.SaturationMaximum = 10;
                    }
                    else if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Power)
                    {
                        FunctionQuantity.SaturationMaximum = 3.5f * 10;
                    }
                }
                else
                {
                    if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Voltage)
                    {
                        if (A_0 >= 0)
                        {
                            FunctionQuantity.SaturationMinimum = 0;
                            FunctionQuantity.SaturationMaximum = 20;
                        }
                        else
                        {
                            FunctionQuantity.SaturationMinimum = -10;
                            FunctionQuantity.SaturationMaximum = 10;
                        }
                    }
                }
            }
            // The fourth managed channel gets voltage 0..10 and a power maximum of 30. These
            // checks run after the first-channel ones, so they win if both indices hold the same
            // quantity.
            if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[3])
            {
                if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Voltage)
                {
                    FunctionQuantity.SaturationMinimum = 0;
                    FunctionQuantity.SaturationMaximum = 10;
                }
                else if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Power)
                    FunctionQuantity.SaturationMaximum = 30;
            }
        }
    }

    public override void StepReloaded()
    {
        // Reloading resumes the feeder's sampling and recomputes the limits for the current
        // settings.
        previewShown = true;
        ResetSaturation();
    }

    public override void StepUnloaded()
    {
        previewShown = false;
    }

    public override WizardStep GetNextStep()
    {
        // Leaving for the next step marks this step's setup as complete.
        UserSetupComplete = true;
        return DefaultNextStep;
    }

    public override void NotifyStepRemoved()
    {
        DefaultNextStep.NotifyOnRemoved();
    }

    public override LoggerTerminalQuantity ConfigureHardware_Core()
    {
        // Stops the preview feeder before the hardware is set up. StepReloaded only sets
        // previewShown and does not start a new thread.
        FeederThread?.Interrupt();
        FeederThread = null;

        LoggerTerminalQuantity quantity_F = null;

        // Without a PhysWatt manager, A_0 and A_f keep the default span of -10 to 10, so the
        // amplitude and offset sliders run from 0 to 20.
        float A_0 = -10, A_f = 10;
        if (PhysWattManager != null)
        {
            if (SelectedFunction == FunctionTypeEnum.Sinusoid)
            {
                A_0 = SelectedOffset - SelectedAmplitude;
                A_f = SelectedOffset + SelectedAmplitude;
            }
            else if (SelectedFunction == FunctionTypeEnum.SawTooth)
            {
                A_0 = SelectedOffset;
                A_f = SelectedOffset + SelectedAmplitude;
            }
            else if (SelectedFunction == FunctionTypeEnum.Triangular)
            {
                A_0 = SelectedOffset;
                A_f = SelectedOffset + SelectedAmplitude;
            }
            else if (SelectedFunction == FunctionTypeEnum.Square)
            {
                A_0 = SelectedOffset;
                A_f = SelectedOffset + SelectedAmplitude;
            }
        }

        // The frequency slider spans a tenth to ten times the chosen frequency, so 50 Hz gives
        // 5..500 Hz, and it starts at the chosen value.
        HorizontalSlider frequencySlider = new HorizontalSlider($"{SelectedOutputChannel.Title} controller", this.SharedResources, HW, 0, 0, 400, 100);
        frequencySlider.begin(null);
        frequencySlider.SetValue(SelectedFrequency);
        frequencySlider.SetMin(SelectedFrequency * 0.1f);
        frequencySlider.SetMax(SelectedFrequency * 10f);
        frequencySlider.TargetQuantity.Title = MultilingualText.Parse(this.SharedResources, "Frequency");
        frequencySlider.TargetQuantity.Visual = QuantityVisualGenerator.Null;
        frequencySlider.SetOutputValue(SelectedFrequency);

        HorizontalSlider AmplitudeSlider = new HorizontalSlider($"{SelectedOutputChannel.Title} controller", this.SharedResources, HW, 0, 0, 400, 100);
        AmplitudeSlider.begin(null);
        // The amplitude and offset sliders both run from 0 to A_f - A_0. For example, a sine with
        // Offset 1 and Amplitude 3 gives A_0 -2 and A_f 4, so a maximum of 6.
        AmplitudeSlider.SetValue(SelectedAmplitude); AmplitudeSlider.SetMin(0); AmplitudeSlider.SetMax(A_f - A_0);
        AmplitudeSlider.TargetQuantity.Title = MultilingualText.Parse(this.SharedResources, "Amplitude");
        AmplitudeSlider.TargetQuantity.Visual = QuantityVisualGenerator.Null;
        AmplitudeSlider.SetOutputValue(SelectedAmplitude);

        HorizontalSlider OffsetSlider = new HorizontalSlider($"{SelectedOutputChannel.Title} controller", this.SharedResources, HW, 0, 0, 400, 100);
        OffsetSlider.begin(null);
        OffsetSlider.SetValue(SelectedOffset); OffsetSlider.SetMin(0); OffsetSlider.SetMax(A_f - A_0);
        OffsetSlider.TargetQuantity.Title = MultilingualText.Parse(this.SharedResources, "Offset");
        OffsetSlider.TargetQuantity.Visual = QuantityVisualGenerator.Null;
        OffsetSlider.SetOutputValue(SelectedOffset);

        // Each branch adds the sliders to Sliders, in the generator's dependency order.
        if (SelectedFunction == FunctionTypeEnum.Sinusoid)
        {
            quantity_F = HW.MakeNewQuantity(ClassIDs.Defined.SineGenerator);
            Sliders.Add(frequencySlider);
            Sliders.Add(AmplitudeSlider);
            Sliders.Add(OffsetSlider);
        }
        else if (SelectedFunction == FunctionTypeEnum.SawTooth)
        {
            quantity_F = HW.MakeNewQuantity(ClassIDs.Defined.SawToothWaveGenerator);
            Sliders.Add(frequencySlider);
            Sliders.Add(AmplitudeSlider);
            Sliders.Add(OffsetSlider);
        }
        else if (SelectedFunction == FunctionTypeEnum.Triangular)
        {
            quantity_F = HW.MakeNewQuantity(ClassIDs.Defined.TriangularWaveGenerator);

            Sliders.Add(frequencySlider);
            Sliders.Add(AmplitudeSlider);
            Sliders.Add(OffsetSlider);
        }
        else if (SelectedFunction == FunctionTypeEnum.Square)
        {
            quantity_F = HW.MakeNewQuantity(ClassIDs.Defined.SquareWaveGenerator);

            // Only Square gets a duty cycle slider, ranging 0..100 % and feeding dependency slot
            // 3.
            HorizontalSlider dutyCycleSlider = new HorizontalSlider($"{SelectedOutputChannel.Title} controller", this.SharedResources, HW, 0, 0, 400, 100);
            dutyCycleSlider.begin(null);
            dutyCycleSlider.SetValue(SelectedDutyCycle);
            dutyCycleSlider.SetMin(0);
            dutyCycleSlider.SetMax(100);
            dutyCycleSlider.TargetQuantity.Title = MultilingualText.Parse(this.SharedResources, "% Duty Cycle");
            dutyCycleSlider.TargetQuantity.Visual = QuantityVisualGenerator.Null;
            dutyCycleSlider.SetOutputValue(SelectedDutyCycle);
            Sliders.Add(frequencySlider);
            Sliders.Add(AmplitudeSlider);
            Sliders.Add(OffsetSlider);
            Sliders.Add(dutyCycleSlider);
            quantity_F.setDependency(3, dutyCycleSlider.TargetQuantity);
        }
        // For each of the four shapes, slots 0 to 2 take frequency, amplitude and offset.
        quantity_F.setDependency(0, frequencySlider.TargetQuantity);
        quantity_F.setDependency(1, AmplitudeSlider.TargetQuantity);
        quantity_F.setDependency(2, OffsetSlider.TargetQuantity);

        // Without a PhysWatt manager, the generator drives the channel directly and the configured
        // name is recorded as a usage. Otherwise ConfigurePhysWatt receives A_0 and A_f together
        // with the channel and the generator.
        if (PhysWattManager == null)
        {
            SelectedOutputChannel.setDependency(0, quantity_F);
            SelectedOutputChannel.Usages.Add(GetCompleteConfiguredName());
            SelectedOutputChannel.IsEnabled = true;
        }
        else
        {
            OutputVCPConfigurationStep.ConfigurePhysWatt(PhysWattManager, PhysWattOutputType, SelectedOutputChannel, quantity_F, A_0, A_f, GetCompleteConfiguredName());
        }

        return quantity_F;
    }

    /// <summary>
    /// Builds a multi-line description such as "Sinusoid\nFrequency: 1 Hz\nAmplitude: 5 V". The
    /// offset line appears only when the offset is nonzero, the duty cycle line only for Square,
    /// and the unit text is V for every output type.
    /// </summary>
    public override string GetConfiguredNamePart()
    {
        string name = SelectedFunction.ToString() +
            $"\nFrequency: {SelectedFrequency} Hz\n" +
            $"Amplitude: {SelectedAmplitude} V";
        if (SelectedOffset != 0)
            name += $"\nOffset: {SelectedOffset} V";
        if (SelectedFunction == FunctionTypeEnum.Square)
            name += $"\nDuty cycle: {SelectedDutyCycle} %";
        return name;
    }
}
