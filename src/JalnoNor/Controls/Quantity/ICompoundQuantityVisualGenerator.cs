using JalnoNor.Wizard;

namespace JalnoNor.Controls.Quantity
{
    /// <summary>
    /// A visual generator that links several quantities and saves those links with the session.
    /// </summary>
    public interface ICompoundQuantityVisualGenerator
    {
        void SaveState(DataSaver ds);
        void ResumeState(DataSaver ds);
    }
}
