/*
 * Image-backed 300x400 patch offering up to four input channels. Each channel is a pair of
 * clickable indicators, one on the USB side and one on the terminal side, placed from fixed
 * coordinate tables that are mirrored for right-to-left languages. Clicking either indicator of a
 * pair picks a quantity from the hardware's ADC inputs, sets a Selection caption and raises
 * OnSelectionChanged. It then restyles all indicators so that only the clicked pair looks
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Wizard
{
    public class AnalogInputChannelSelector : RectangularPatch
    {
        /// <summary>
        /// Raised after both Selection and SelectedQuantity have been updated.
        /// </summary>
        public event EventHandler OnSelectionChanged;
        /// <summary>
        /// Null until the first click.
        /// </summary>
        public string Selection { get; private set; }
        public LoggerTerminalQuantity SelectedQuantity { get; private set; }

        /// <summary>
        /// Multiplied by four when indexing adcChannels, so logger n covers entries 4n to 4n+3.
        /// </summary>
        int CurrentLogger = 0;
        public AnalogInputChannelSelector(SharedResources themedResources, float left, float top, PhysLoggerHW HW) : base("channel selector", themedResources, new VisualState
        {
            Top = top,
            Left = left,
            Width = 300,
            Height = 400,
            Image = themedResources.GetDXImage("input channel selector")
        })
        {
            // Keeps the non-null quantities whose ClassID is ADCInput, in their order in
            // HW.quantities.Qs.
            List<LoggerTerminalQuantity> adcChannels = HW.quantities.Qs.ToList().FindAll(q => q != null && q.ClassID == ClassIDs.Defined.ADCInput);
            // Any redraw request from the background image marks the whole selector for redraw.
            CurrentVisualState.Image.OnRedrawRequired += (s, e) => { NeedsToRedraw = true; };

            // One hover shadow color per indicator position, each with alpha 50.
            Color[] shadowColors = {
                Color.FromArgb(50, 200, 50, 0 ),
                Color.FromArgb(50, 50, 200, 50 ),
                Color.FromArgb(50, 50, 50, 200 ),
                Color.FromArgb(50, 100, 0, 150),
            };

            RectangleF[] USBIndicatorsVisuals = 
            {
                new RectangleF(0, 110, 91, 20),
                new RectangleF(0, 158, 91, 20),
                new RectangleF(0, 206, 91, 20),
                new RectangleF(0, 254, 91, 20)
            };
            RectangleF[] terminalIndicatorsVisuals =
            {
                new RectangleF(211.5f, 166, 81, 20),
                new RectangleF(211.5f, 186, 81, 20),
                new RectangleF(211.5f, 206, 81, 20),
                new RectangleF(211.5f, 226, 81, 20),
            };
            // For right-to-left languages the sides swap: USB indicators move to x = 207 (right
            // edge at 298 of 300) and terminals to x = 6.5. The Y positions stay the same.
            if (SharedResources.SelectedLanguage.IsRTL)
            {
                USBIndicatorsVisuals = new RectangleF[]
                {
                    new RectangleF(207, 110, 91, 20),
                    new RectangleF(207, 158, 91, 20),
                    new RectangleF(207, 206, 91, 20),
                    new RectangleF(207, 254, 91, 20),
                };
                terminalIndicatorsVisuals = new RectangleF[]
                {
                    new RectangleF(6.5f, 166, 81, 20),
                    new RectangleF(6.5f, 186, 81, 20),
                    new RectangleF(6.5f, 206, 81, 20),
                    new RectangleF(6.5f, 226, 81, 20),
                };
            }
            List<RectangularPatch> USBIndicators = new List<RectangularPatch>();
            List<RectangularPatch> terminalIndicators = new List<RectangularPatch>();
            // Indicator arrays hold four entries, so at most four indicators are built; channels of
            // further loggers are reached through CurrentLogger.
            for (int i = 0; i < Math.Min(adcChannels.Count, USBIndicatorsVisuals.Length); i++)
            {
                // A C# for loop shares one variable across iterations, so without this copy every
                // click handler would see the final value of i.
                int finalI = i;
                // i + 65 turns the position into a letter: 0 gives 'A' and 3 gives 'D'.
                RectangularPatch USBIndicator = new RectangularPatch("USB " + ((char)(i + 65)), SharedResources, new VisualState
                {
                    Left = USBIndicatorsVisuals[i].X,
                    Top = USBIndicatorsVisuals[i].Y,
                    Width = USBIndicatorsVisuals[i].Width,
                    Height = USBIndicatorsVisuals[i].Height,
                    Image = SharedResources.GetDXImage("usb dull"),
                    ShadowColor = Color.Transparent,
                    FaceColor = Color.Transparent,
                    Radius = 5,
                    Text = new DXString(SharedResources, "", 10)
                    {
                        Text = "Channel " + ((char)(i + 65)),
                        DXFont = SharedResources.GetSharedFont(15),
                        Color = Color.Gray,
                    }
                })
                { Cursor = Cursors.Hand };
                RectangularPatch terminalIndicator = new RectangularPatch("terminal " + ((char)(i + 65)), SharedResources, new VisualState
                {
                    Left = terminalIndicatorsVisuals[i].X,
                    Top = terminalIndicatorsVisuals[i].Y,
                    Width = terminalIndicatorsVisuals[i].Width,
                    Height = terminalIndicatorsVisuals[i].Height,
                    ShadowColor = Color.Transparent,
                    FaceColor = Color.Transparent,
                    Radius = 5
                })
                { Cursor = Cursors.Hand };
                // The hover state starts from a clone of the current state and adds a shadow with
                // spread 15 in this position's color.
                VisualState hoverVS = USBIndicator.CurrentVisualState.Clone();
                hoverVS.ShadowSpread = 15;
                hoverVS.ShadowColor = shadowColors[i];
                USBIndicator.VisualStates.SetupMouseHover(hoverVS);

                hoverVS = terminalIndicator.CurrentVisualState.Clone();
                hoverVS.ShadowSpread = 15;
                hoverVS.ShadowColor = shadowColors[i];
                // The terminal hover image is named with the lowercase letter: i = 1 gives
                // "bi_selected".
                hoverVS.Image = SharedResources.GetDXImage(((char)(i + 'a')) + "i_selected");
                terminalIndicator.VisualStates.SetupMouseHover(hoverVS);

                // Both indicators of a pair call the same local function, so clicking either one
                // selects the same channel.
                USBIndicator.OnClick += (s, e) => USBIndicatorTerminalIndicator_OnClick();
                terminalIndicator.OnClick += (s, e) => USBIndicatorTerminalIndicator_OnClick();
                
                void USBIndicatorTerminalIndicator_OnClick()
                {
                    // Example: finalI 2 with CurrentLogger 1 gives adcChannels[6]; this throws
                    // ArgumentOutOfRangeException if the list has fewer entries.
                    SelectedQuantity = adcChannels[finalI + CurrentLogger * 4];
                    // With at most four channels the caption is just "Channel C"; with more, the
                    // logger number is added on further lines.
                    if(adcChannels.Count <= 4) Selection = "Channel " + ((char)(finalI + 65));
                    else Selection = "Channel " + ((char)(finalI + 65)) + "\non\nPhysLogger " + CurrentLogger;
                    OnSelectionChanged?.Invoke(this, new EventArgs());
                    foreach (RectangularPatch indicator in USBIndicators)
                    {
                        // The clicked USB indicator gets the "usb selected" image and all others
                        // get "usb dull". Resetting to the normal state shows the change without
                        // waiting for the mouse to leave.
                        indicator.VisualStates.NormalVisualState.Image = (indicator == USBIndicator) ? SharedResources.GetDXImage("usb selected") : SharedResources.GetDXImage("usb dull");
                        indicator.VisualStates.CurrentVisualState = indicator.VisualStates.NormalVisualState;
                        NeedsToRedraw = true;
                    }
                    foreach (RectangularPatch tIndicator in terminalIndicators)
                    {
                        // The terminal at the clicked USB indicator's index keeps its hover image
                        // as its normal image; every other terminal has its image cleared.
                        tIndicator.VisualStates.NormalVisualState.Image = (tIndicator == terminalIndicators[USBIndicators.IndexOf(USBIndicator)]) ? terminalIndicator.VisualStates.MouseHoverState.Image : null;
                        tIndicator.VisualStates.CurrentVisualState = tIndicator.VisualStates.NormalVisualState;
                        NeedsToRedraw = true;
                    }
                }
                // The lists are filled after the handler is defined, but it reads them only when
                // clicked, by which time all pairs are present.
                USBIndicators.Add(USBIndicator);
                terminalIndicators.Add(terminalIndicator);
                AddDXControl(USBIndicator);
                AddDXControl(terminalIndicator);
            }
        }
    }
}
