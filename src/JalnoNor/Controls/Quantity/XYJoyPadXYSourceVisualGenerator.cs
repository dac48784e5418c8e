using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Controls.Quantity
{
    /// <summary>
    /// Visual generator of the X and Y linear stage quantities of an XY joypad. The class id is
    /// given by the caller so each axis gets its own icon; the editor is supplied by the joypad
    /// through OnRequestToGetEditor.
    /// </summary>
    public class XYJoyPadXYSourceVisualGenerator : QuantityVisualGenerator
    {
        public ClassIDs ClassID { get; private set; }
        public XYJoyPadXYSourceVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q, ClassIDs classID) : base(themedResources, q)
        {
            ClassID = classID;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return MakeMainIcon(ClassID);
        }
    }
}
