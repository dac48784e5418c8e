namespace JalnoNor
{
    /// <summary>
    /// An element that writes its state into the diagnostics log, followed by its inner elements
    /// (see SharedResources.EventLogs.GenerateDiagnostics).
    /// </summary>
    public interface IDiagnosable
    {
        IDiagnosable[] GetInnerElements { get; }
        void WriteDiagnosticData(Wizard.DataSaver saver);
    }
}
