namespace JalnoNor.Wizard
{
    /// <summary>
    /// How a host places a step: Centered in the page, or right of the step's FillList.
    /// </summary>
    public enum WizardStyle
    {
        Centered,
        FillList
    }
}
