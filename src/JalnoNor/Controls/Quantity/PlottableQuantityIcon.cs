using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;

namespace JalnoNor.Controls.Quantity
{
	public class PlottableQuantityIcon : QuantityVisual
	{
		public DXString OverlaySymbol;
		public bool _isEnabled = false;

		public PlottableQuantityIcon(string name,SharedResources themedResources, LoggerTerminalQuantity quantity,VisualState state) : base(name,themedResources, quantity,state)
		{
			OverlaySymbol = new DXString(themedResources,"", 10, false);
		}

		public override void AfterPaint(HybridGraphics g, StringBuilder debugS)
		{
			base.AfterPaint(g,debugS);
			LoggerTerminalQuantity q = this.Quantity;
			// An alternate output quantity, when set, decides the bar colour instead of the icon's
			// own quantity. The icon's own quantity paints the enabled flag its "en" subscription
			// keeps; an alternate output quantity is asked for its own flag.
			if (AlternateOutputQuantity != null) q = AlternateOutputQuantity;

			if (q.IsOutput)
			{
				g.DrawLine(new Pen(new SolidBrush((q == Quantity ? _isEnabled : q.IsEnabled) ? Color.Green : Color.Red), 6), Width / 2f - 3, Height - 7, Width / 2f + 3, Height - 7);
			}
			else
			{
				g.DrawLine(new Pen(new SolidBrush(q.Color), q.LineThickness), Width / 2f - 16, Height - 8, Width / 2f + 16, Height - 8);
			}

			RectangleF symSize = g.MeasureString(OverlaySymbol);
			float x = Width / 2f - symSize.Width / 2;
			// Negative y places the symbol one text height above the icon's top edge.
			float y = -symSize.Height;

			g.TranslateTransform(x, y);

			if (g.RTL)
			{
				// Mirroring flips around x = 0, so shift by the symbol width first to keep the
				// flipped text inside the same box.
				g.TranslateTransform(symSize.Width, 0);
				g.ScaleTransform(-1, 1);
			}

			g.DrawString(OverlaySymbol, 0, 0, 0);

			// Undo the mirror in reverse order (unscale, then shift back) so the later translate
			// by (-x, -y) restores the original transform.
			if (g.RTL)
			{
				g.ScaleTransform(-1, 1);
				g.TranslateTransform(-symSize.Width, 0);
			}


			g.TranslateTransform(-x, -y);
		}
	}
}
