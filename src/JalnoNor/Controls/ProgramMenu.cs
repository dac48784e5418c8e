/*
 * Draws a title bar across the top of a DXForm, with an Options button on the left and a Close
 * button on the right. Their clicks are raised again from this control as OnOptionsClick and
 * OnCloseClick. It subscribes to the form's SizeChanged, so the bar and this control keep the
 * form's width less titlePadX on each side. Its height comes from the title font, and both buttons
 * are 4 units shorter than the bar, with a 2-unit margin. The Title property reads and writes the
 * bar's normal-state text.
 */
using CSharpMath.SkiaSharp;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using System;
using System.Linq;
using System.Security.Policy;
using System.Text;
using System.Windows.Forms;
using static JalnoNor.Graphics.DXImage;
using System.Drawing;

namespace JalnoNor.Controls
{
    public class ProgramMenu : DXControl
    {
        int titlePadX = 20, titlePadY = 2, titleThicknessFolded = 22;

        DXForm dXForm;
        RectangularPatch TitleBar;
        FoldableButton OptionsButton;
        RectangularPatch CloseButton;

        public ProgramMenu(string name, SharedResources themedResources, DXForm dXForm, DXString title, Color theme, float radius = -1) : base(name, themedResources, new VisualState(0, 0, 0, 0, 1))
        {
            // The bar height is the title font height plus 10, for example a 24-high font gives
            // 34.
            titleThicknessFolded = title.DXFont.Height + 10;
            this.dXForm = dXForm;
            dXForm.SizeChanged += DXForm_SizeChanged;
            // This control's size is set and applied before the title bar is built, because the
            // bar takes its height from this control's bounds.
            VisualStates.NormalVisualState.Width = dXForm.Width - 2 * titlePadX;
            VisualStates.NormalVisualState.Height = titleThicknessFolded;
            VisualStates.InstantTransfer(VisualStates.NormalVisualState);
            TitleBar = new RectangularPatch("Titlebar", SharedResources, new VisualState()
            {
                Left = titlePadX,
                Top = titlePadY,
                Width = dXForm.Width - 2 * titlePadX,
                Height = BoundsOnTopParent.Height,
                Radius = radius,

                FaceColor = theme,

                ShadowDistance = 5,
                ShadowSpread = 10,
                ShadowIntensity = 0.2f,
                ShadowColor = Color.FromArgb(60,Color.Black),

                Text = title,

            });
            VisualStates.InstantTransfer(VisualStates.NormalVisualState);
            AddDXControl(TitleBar);

            // The button font is 90% of the title font, rounded, for example 24 gives 22. A
            // positive radius shrinks by 2, not below 0, to fit the 2-unit inset, for example 8
            // gives 6; otherwise -1 is passed.
            OptionsButton = new FoldableButton("Options button", SharedResources, new PointF(2, 2), new SizeF(120, TitleBar.Height - 4),
                Color.FromArgb(7, 135, 163),
                new DXString(SharedResources, "", 10 , false)
                {
                    Text = "Options",
                    Color = Color.White,
                    DXFont = SharedResources.GetSharedFont((int)Math.Round(title.DXFont.Height*0.9f), "ARIAL")
                },
                FoldableButton.FoldingStyle.FoldToLeft,
                (radius) > 0 ? MathF.Max(0, radius - 2) : -1);
            // The x position is the bar width less the button height less 2, for example 760 - 30
            // - 2 = 728 for a bar 34 high.
            CloseButton = new FoldableButton("Close button", SharedResources, new PointF(TitleBar.Width - (TitleBar.Height - 4) - 2, 2), new SizeF(120, TitleBar.Height - 4),
                Color.FromArgb(224, 91, 46),
                new DXString(SharedResources, "", 10 , false)
                {
                    Text = "Close",
                    Color = Color.White,
                    DXFont = SharedResources.GetSharedFont((int)Math.Round(title.DXFont.Height * 0.9f), "ARIAL")
                },
                FoldableButton.FoldingStyle.FoldToRight,
                (radius) > 0 ? MathF.Max(0, radius - 2) : -1);

            TitleBar.AddDXControl(OptionsButton);
            TitleBar.AddDXControl(CloseButton);

            CloseButton.OnClick += CloseButton_OnClick;
            OptionsButton.OnClick += OptionsButton_OnClick;
        }

        public event EventHandler OnCloseClick;
        public event EventHandler OnOptionsClick;

        private void OptionsButton_OnClick(object sender, MouseEventArgs e)
        {
            // With no subscribers the null-conditional call does nothing.
            OnOptionsClick?.Invoke(this, new EventArgs()); 
        }

        private void CloseButton_OnClick(object sender, MouseEventArgs e)
        {
            OnCloseClick?.Invoke(this, new EventArgs());
        }

        public DXString Title { get => TitleBar.VisualStates.NormalVisualState.Text; set => TitleBar.VisualStates.NormalVisualState.Text = value; }

        private void DXForm_SizeChanged(object sender, EventArgs e)
        {
            // Keeps the width at the form width less titlePadX on each side, for example a form
            // 800 wide gives 760.
            TitleBar.VisualStates.NormalVisualState.Width = dXForm.Width - 2 * titlePadX;
            VisualStates.NormalVisualState.Width = TitleBar.Width;
        }
        public override void OnPaint(HybridGraphics hyg, StringBuilder sb)
        {
            var s = ToString();
        }
    }
}
