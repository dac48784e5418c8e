using JalnoNor.Controls.Quantity;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using static JalnoNor.SharedResources;
using JalnoNor.Widgets;
using JalnoNor.Wizard;
using SkiaSharp;
using static System.Formats.Asn1.AsnWriter;

namespace JalnoNor.Forms
{
    public partial class MainForm : DXForm
    {
    }
}
