using JalnoNor.Widgets;
using System.Collections.Generic;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// A step that configures an output and provides the widgets that control it.
    /// </summary>
    public interface IOutputConfigurationInfo
    {
        List<IPhysLoggerWidget> GetWidgets();
    }
}
