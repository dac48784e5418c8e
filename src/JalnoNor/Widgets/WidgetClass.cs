namespace JalnoNor.Widgets
{
    /// <summary>
    /// Kind of a widget, as reported by IPhysLoggerWidget.ClassID and recorded with widget
    /// creation actions.
    /// </summary>
    public enum WidgetClass
    {
        Unknown,
        LivePlots,
        AnalogGauge,
        Extrema,
        XYJoyPad,
        ManualDataTable,
        ManualQuantityValue,
        PushButton,
        ToggleSwitch,
        HorizontalSlider,
        VerticalSlider,
        CloudSetupWidget,
    }
}
