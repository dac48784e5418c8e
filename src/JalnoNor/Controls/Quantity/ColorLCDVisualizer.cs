/*
 * Builds the editor and icons for a color LCD quantity that drives a group of output quantities.
 * The constructor fetches the grouped quantities once, sized by the quantity's "q count" property.
 * The editor adds a header text box that writes the "text" property. It then adds one row per
 * grouped quantity, each with a label box and a quantity selector, followed by a switch that
 * toggles the first grouped quantity's IsEnabled flag. The main icon has ghosting turned off, and
 * no draggable icon is produced.
 */
using JalnoNor.Graphics;
using System.Windows.Forms;
using System.Drawing;
using SkiaSharp;
using System.Drawing.Imaging;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;

namespace JalnoNor.Controls.Quantity
{
    public class ColorLCDVisualizer : QuantityVisualGenerator
    {
        private LoggerTerminalQuantity[] OutputQuantitites;
        public ColorLCDVisualizer(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
            // int.Parse throws if "q count" is missing or not an integer. The array is captured
            // here, so every editor built later uses this same grouping.
            OutputQuantitites = q.HW.GetGroupedQuantities(q.RemoteIndex, int.Parse(q.getPropertyValue("q count")));
        }
        public override QuantityVisual MakeMainIcon()
        {
            QuantityVisual v = base.MakeMainIcon();
            v.AllowGhost = false;
            return v;
        }
        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, Quantity);
            DXTextBoxWrapper titleTB = new DXTextBoxWrapper("editable header", SharedResources,
                new PointF(50, v.y + 30), new SizeF(v.Width - 100, 40), Color.White,
                new DXString(SharedResources, "", 23), FoldableButton.FoldingStyle.None, 0, null, new PointF());
            titleTB.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnLeft;
            v.AddDXControl(titleTB);
            // The header box sits at v.y + 30 and is 40 high, so its bottom is at v.y + 70.
            // Advancing by 90 leaves a 20 pixel gap before the first row.
            v.y += 90;
            // Every edit writes the whole box text into the "text" property.
            titleTB.OnTextChanged += (s,e) => { Quantity.setPropertyValue("text", titleTB.Text); };
            // Each row is 30 high, and v.y advances by 40 per row, leaving a 10 pixel gap between
            // rows.
            for (int i = 0; i < OutputQuantitites.Length; i++)
            {
                var qq = OutputQuantitites[i];
                DXTextBoxWrapper labelTB = new DXTextBoxWrapper($"editable quantity label", SharedResources,
                    new PointF(33, v.y), new SizeF(200, 30), Color.White,
                    new DXString(SharedResources, "", 17), FoldableButton.FoldingStyle.None, 0, null, new PointF());
                labelTB.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft;
                v.AddDXControl(labelTB);
                // The selector starts at x = 266 with width v.Width - 300, so its right edge sits
                // 34 pixels inside the editor, matching the 33 pixel left margin of the labels.
                QuantitySelector qSelector = new QuantitySelector("q selector", SharedResources, 266, v.y, v.Width - 300, qq);
                v.AddDXControl(qSelector);
                v.y += 40;
            }
            v.AddDXControl(new RectangularPatch("en label", SharedResources, new VisualState()
            {
                Text = new DXString(SharedResources, "Enable Update", 18),
                Width = 200,
                Height = 30,
                Left = 33,
                Top = v.y
            }) { ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft });
            RectangularPatch en = new RectangularPatch("en switch", SharedResources, new VisualState()
            {
                Left = 266,
                Top = v.y,
                Width = v.Width - 300,
                Height = 30,
                Radius = -1,
                ShadowColor = Color.FromArgb(100, 0, 0, 0),
                Text = new DXString(SharedResources, "0", 18)
                {
                    Color = Color.White
                }
            });
            en.Cursor = Cursors.Hand;
            // Indexing element 0 requires at least one grouped quantity; an empty group throws
            // here.
            LoggerTerminalQuantity lcdQ0 = OutputQuantitites[0];
            // The switch flips only the first grouped quantity, read fresh on each click so
            // repeated clicks alternate.
            en.OnClick += (s, e) =>
            {
                bool ie = lcdQ0.IsEnabled;
                lcdQ0.IsEnabled = !ie;
            };
            v.AddDXControl(en);
            en.VisualStates.AnimateInto(en.VisualStates.NormalVisualState, VisualState.MixType.EaseOut, 300);
            v.y += 30;
            v.Fit();
            return v;
        }
        public override QuantityVisual MakeDraggableIcon()
        {
            // Returning null means this quantity offers no draggable icon.
            return null;
        }
    }
}
