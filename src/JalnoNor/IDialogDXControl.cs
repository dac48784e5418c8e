namespace JalnoNor
{
    /// <summary>
    /// A control that can be shown on the form as a dialog.
    /// </summary>
    public interface IDialogDXControl
    {
        void ShowDialog(bool sticky);
        void CloseDialog();
    }
}
