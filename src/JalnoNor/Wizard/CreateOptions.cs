namespace JalnoNor.Wizard
{
    /// <summary>
    /// The tiles of the Create menu. The names are shown (through codeStringToString) and pick the
    /// "WizardMenuIcon_" image.
    /// </summary>
    public enum CreateOptions
    {
        UserInterface,
        PIDController,
        TransferFunction
    }
}
