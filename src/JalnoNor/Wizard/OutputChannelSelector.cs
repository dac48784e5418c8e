/*
 * Defines an output-channel picker that exposes the chosen quantity and a label for it, and a DAC
 * version drawn over a fixed image. The DAC selector finds the hardware's DAC output quantities
 * and places clickable terminal areas at fixed coordinates on that image, for at most two of them.
 * Clicking an area records its quantity and label, raises OnSelectionChanged, and keeps only the
 * clicked area highlighted.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using JalnoNor.Hardware;

namespace JalnoNor.Wizard
{
    public class OutputChannelSelector : RectangularPatch
    {
        /// <summary>
        /// Both values have protected setters, so only subclasses set them. In DACChannelSelector
        /// that happens when a terminal is clicked.
        /// </summary>
        public LoggerTerminalQuantity SelectedQuantity { get; protected set; }
        public string Selection { get; protected set; }

        protected OutputChannelSelector(string name, SharedResources themedResources, VisualState vs) : base(name, themedResources, vs)
        {
        }
    }

    public class DACChannelSelector : OutputChannelSelector
    {
        /// <summary>
        /// Multiplied by 4 when choosing a channel, so each logger takes four entries in the DAC
        /// list. It is never changed from 0 here, so the clicked terminal's index alone picks the
        /// channel.
        /// </summary>
        int CurrentLogger = 0;
        public event EventHandler OnSelectionChanged;
        public DACChannelSelector(SharedResources themedResources, PhysLoggerHW HW) : base("dac channel selector", themedResources,
            new VisualState()
            {
                Width = 300,
                Height = 400,
                Image = themedResources.GetDXImage("output channel selector")
            })
        {
            // Null entries are skipped, and a class id is kept only if it casts to DACOutput.
            List<LoggerTerminalQuantity> dacChannels = HW.quantities.Qs.ToList().FindAll(q => q != null && (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);

            // When the background image asks for a redraw, the whole selector is marked for
            // redraw.
            CurrentVisualState.Image.OnRedrawRequired += delegate (object s, EventArgs e)
            {
                NeedsToRedraw = true;
            };

            Color[] iLightingColors = { Color.FromArgb(50, 200, 50, 0), Color.FromArgb(50,50,200,50) };
            RectangleF[] boundsT = { new RectangleF(211.5f, 116, 81, 20), new RectangleF(211.5f, 136, 81, 20) };
            List<RectangularPatch> terminalIndicators = new List<RectangularPatch>();
            // Only as many terminals as both the DAC list and the two fixed rectangles allow are
            // created. Three DAC channels give two indicators, and one channel gives one.
            for (int i = 0; i < Math.Min(dacChannels.Count, boundsT.Length); i++)
            {
                RectangularPatch terminalIndicator = null;
                AddDXControl(terminalIndicator = new RectangularPatch("terminal " + (char)(i + 65), SharedResources, new VisualState() {
                    Left = boundsT[i].X,
                    Top = boundsT[i].Y,
                    Width = boundsT[i].Width,
                    Height = boundsT[i].Height,
                    ShadowColor = (ThemedColor)Color.Transparent,
                    FaceColor = (ThemedColor)Color.Transparent,
                    Radius = 5
                }));
                terminalIndicator.Cursor = Cursors.Hand;
                // The hover state copies the normal state and adds a coloured glow and the image
                // for that terminal. For i = 0 the image name is 'a' + "o_selected".
                VisualState indicatorHvS = terminalIndicator.CurrentVisualState.Clone();
                indicatorHvS.ShadowSpread = 15;
                indicatorHvS.ShadowColor = (ThemedColor)iLightingColors[i];
                indicatorHvS.Image = SharedResources.GetDXImage((char)(i + 97) + "o_selected");
                terminalIndicator.VisualStates.SetupMouseHover(indicatorHvS);
                // A copy of i is taken because the lambda would otherwise see the shared loop
                // variable's value after the loop ends.
                int finalI = i;
                terminalIndicator.OnClick += delegate (object s, MouseEventArgs e)
                {
                    SelectedQuantity = dacChannels[finalI + CurrentLogger * 4];
                    // The logger number appears in the label only when there are more than four
                    // DAC channels. Otherwise the label is "Channel A" or "Channel B".
                    if(dacChannels.Count > 4)
                        Selection = "Channel " + (char)(finalI + 65) + "\non\nPhysLogger " + CurrentLogger;
                    else Selection = "Channel " + (char)(finalI + 65);
                    OnSelectionChanged?.Invoke(this, new EventArgs());
                    foreach (var iIND in terminalIndicators)
                    {
                        // The clicked indicator keeps its hover image as its normal image and
                        // every other indicator loses its image, so only the current selection
                        // stays highlighted after the mouse leaves.
                        iIND.VisualStates.NormalVisualState.Image = (iIND == terminalIndicator) ? terminalIndicator.VisualStates.MouseHoverState.Image : null;
                        iIND.VisualStates.CurrentVisualState = iIND.VisualStates.NormalVisualState;
                        NeedsToRedraw = true;
                    }
                };
                terminalIndicators.Add(terminalIndicator);
            }
        }
    }
}
