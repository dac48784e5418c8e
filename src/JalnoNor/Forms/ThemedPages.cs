namespace JalnoNor.Forms
{
    /// <summary>
    /// Where a widget made from the widgets menu is placed (MainForm.AddSelectedWidget).
    /// </summary>
    public static class ThemedPages
    {
        public enum DisplayStyles
        {
            /// <summary>On the current page of the workspace.</summary>
            MainView,
            /// <summary>On a tab of its own, named after the menu entry.</summary>
            AdditionalMainView,
            /// <summary>On the COMPILE tab.</summary>
            CompilationView
        }
    }
}
