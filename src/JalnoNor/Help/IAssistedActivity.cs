using System;
using System.Collections.Generic;

namespace JalnoNor.Help
{
    /// <summary>
    /// Something a tutorial can walk through: TutorialID names its script, and TutorialActions
    /// holds the steps that the script calls by key.
    /// </summary>
    public interface IAssistedActivity
    {
        string TutorialID { get; }
        Dictionary<string, Action> TutorialActions { get; }
    }
}
