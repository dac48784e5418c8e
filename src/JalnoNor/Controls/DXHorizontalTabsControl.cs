/*
 * Builds a tabbed panel with a row of tab buttons along a top strip that is commonButtonHeight
 * tall, and tab pages that fill the area below the strip. AddTab creates a page and a button and
 * records the pair in the base-class Tabs map and TabButtons list. It wires the button to
 * Tb_OnClick and adds both to the control. Tb_OnClick switches tabs: it restyles every button,
 * fades in the clicked button's page and fades out the others. GotoTab reaches it by button name,
 * and ShowDialog reaches it through the first button. When the panel is shown as a dialog, an
 * optional toggle button decides whether a non-forced CloseDialog really closes.
 */
using JalnoNor.Graphics;
using static JalnoNor.SharedResources;
using System.Drawing;
using System.Linq;

namespace JalnoNor.Controls
{
    public class DXHorizontalTabsControl : DXTabsControl
    {
        /// <summary>
        /// Height of the button strip. Pages start below it, and the base padding is set from it.
        /// </summary>
        private float commonButtonHeight = 50;
        public DXHorizontalTabsControl(string name, SharedResources SharedResources, float left, float top, float width, float height) :
            base(name, SharedResources, new VisualState() { Left = left, Top = top, Width = width, Height = height, FaceColor = Color.White })
        {
            // With the default strip height this sets the padding to 52.
            VerticalControlsPadding = commonButtonHeight + 2;
        }

        /// <summary>
        /// Passes the height straight to VisualStates without calling the base SetHeight.
        /// </summary>
        public override void SetHeight(float v)
        {
            VisualStates.SetHeight(v);
        }


        /// <summary>
        /// Returns the container callers should fill. This is the page itself, or a vertical
        /// scrolling container inside the page when verticalScroll is true.
        /// </summary>
        public override DXControl AddTab(DXString text, DXImage img, Color colorTheme, bool verticalScroll = false)
        {
            // SW is the start time. Each debug log below reports the milliseconds elapsed since
            // it, so they trace where AddTab spends its time.
            var SW = System.DateTime.Now;
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXHorizontalTabsControl", $"Add Tab: {(System.DateTime.Now - SW).TotalMilliseconds}");
            float defaultButtonPaddingX = 30;
            // The vertical padding serves as the page inset, the page border thickness and the
            // button corner radius.
            float defaultButtonPaddingY = 6;

            // For a 400x300 control the page gets Left 3, Top 53, Width 394 and Height 244.
            // Opacity 0 keeps it invisible until Tb_OnClick fades it in. The page and button names
            // both come from text.UniversalText.String1, and GotoTab relies on that.
            RectangularPatch newTab = new RectangularPatch("tab_" + text.UniversalText.String1, SharedResources, new VisualState()
            {
                Left = defaultButtonPaddingY / 2,
                Top = commonButtonHeight + defaultButtonPaddingY / 2,
                Width = Width - defaultButtonPaddingY,
                Height = Height - commonButtonHeight - defaultButtonPaddingY,
                BorderColor = colorTheme,
                BorderThickness = defaultButtonPaddingY,
                Radius = 15,
                Opacity = 0
            })
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
            };
            DXControl scrollCont = newTab;
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXHorizontalTabsControl", $"Add Tab A: {(System.DateTime.Now - SW).TotalMilliseconds}");
            if (verticalScroll == true)
            {
                // Sits 6 px below the page top and is 6 px narrower and 12 px shorter than the
                // page. For a 394x244 page that gives 388x232.
                scrollCont = new DXScrollingContainer("scrolling_tab", SharedResources, 0, defaultButtonPaddingY, newTab.Width - defaultButtonPaddingY, newTab.Height - 2 * defaultButtonPaddingY, System.Windows.Forms.Orientation.Vertical);
                newTab.AddDXControl(scrollCont);
            }
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXHorizontalTabsControl", $"Add Tab B: {(System.DateTime.Now - SW).TotalMilliseconds}");


            // This is an x position. The first button starts at x = 30, and each later one starts
            // at the largest Right of the existing buttons, so buttons abut with no gap.
            float yLocButtonTarget = defaultButtonPaddingX;
            if (TabButtons.Count > 0)
                yLocButtonTarget = TabButtons.Max(tb__ => tb__.Right);
            // Button width is the text width measured on a dummy graphics plus 30 px.
            RectangularPatch tb = new RectangularPatch("tab_button_" + text.UniversalText.String1, SharedResources, new VisualState()
            {
                Left = yLocButtonTarget,
                Top = 0,
                Width = HybridGraphics.DummyGraphics().MeasureString(text).Width + defaultButtonPaddingX,
                Height = commonButtonHeight,
                FaceColor = colorTheme,
                Text = text,
                Image = img,
                Radius = defaultButtonPaddingY
            })
            {
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXHorizontalTabsControl", $"Add Tab C: {(System.DateTime.Now - SW).TotalMilliseconds}");
            // Tb_OnClick looks up each button's page through Tabs[tb], so every button in
            // TabButtons needs an entry here. Two tabs with the same text get separate entries but
            // share a button name, and GotoTab finds the first one.
            Tabs[(DXControl)tb] = (DXControl)newTab;
            TabButtons.Add(tb);
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXHorizontalTabsControl", $"Add Tab D: {(System.DateTime.Now - SW).TotalMilliseconds}");

            // Hover colour is halfway between the theme colour and the control's face colour,
            // which is white by default. Tb_OnClick later overwrites this hover face colour.
            VisualState hoverState = tb.VisualStates.NormalVisualState.Clone();
            hoverState.FaceColor = VisualState.Mix(colorTheme, VisualStates.NormalVisualState.FaceColor, 0.5f, VisualState.MixType.Linear);
            tb.VisualStates.SetupMouseHover(hoverState);
            tb.OnClick += Tb_OnClick;

            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXHorizontalTabsControl", $"Add Tab E: {(System.DateTime.Now - SW).TotalMilliseconds}");
            AddDXControl(newTab);
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXHorizontalTabsControl", $"Add Tab F: {(System.DateTime.Now - SW).TotalMilliseconds}");
            AddDXControl(tb);
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXHorizontalTabsControl", $"Add Tab G: {(System.DateTime.Now - SW).TotalMilliseconds}");
            return scrollCont;
        }
        /// <summary>
        /// name is the tab text's String1. If no button matches, Find returns null and Tb_OnClick
        /// ignores it.
        /// </summary>
        public override void GotoTab(string name)
        {
            Tb_OnClick(TabButtons.Find(tb => tb.Name == "tab_button_" + name), null);
        }

        /// <summary>
        /// The parameterless close always forces the dialog shut.
        /// </summary>
        public override void CloseDialog()
        {
            CloseDialog(true);
        }
        /// <summary>
        /// A non-forced close goes through only when there is no keep-open button or its label
        /// reads "Keep this menu open". While the label reads "Close this menu after selection",
        /// the dialog stays open.
        /// </summary>
        public void CloseDialog(bool forceClose)
        {
            if (dialogKeepOpenButton != null && forceClose == false)
            {
                if (dialogKeepOpenButton.VisualStates.MouseHoverState.Text.Text != "Keep this menu open")
                    return;
            }

            base.CloseDialog();
        }
        /// <summary>
        /// The keep-open button is created on the first call that asks for it and reused on later
        /// calls.
        /// </summary>
        public void ShowDialog(bool addKeepOpenButton, bool sticky)
        {
            base.ShowDialog(sticky);

            if (TabButtons.Count > 0)
            {
                // Waits 100 ms on a new thread and then selects the first tab from that thread.
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(100);
                    Tb_OnClick(TabButtons[0], null);
                }).Start();
            }

            //Add a control to keep the dialog open after a click
            if (addKeepOpenButton == true)
            {
                if (dialogKeepOpenButton == null)
                {
                    // Placed 10 px from the left and 40 px above the bottom, 300 by 30 px.
                    dialogKeepOpenButton = new FoldableButton("Keep this menu open", SharedResources, new PointF(10, this.Height - (20+20)), new SizeF(300, 20+10), VisualStates.NormalVisualState.FaceColor, new DXString(SharedResources, "Keep this menu open", 20));
                    dialogKeepOpenButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
                    // Derived from the button's initial face colour before lines that follow
                    // overwrite that colour. It serves as the border colour and as the face colour
                    // while keep-open is active.
                    Color colorBkp = VisualState.applyHueBrightness(dialogKeepOpenButton.CurrentVisualState.FaceColor, 0.4f, 0.3f);
                    dialogKeepOpenButton.VisualStates.SetBorderThickness(3);
                    dialogKeepOpenButton.VisualStates.NormalVisualState.FaceColor = VisualStates.NormalVisualState.FaceColor;
                    dialogKeepOpenButton.VisualStates.CurrentVisualState.FaceColor = VisualStates.NormalVisualState.FaceColor;
                    dialogKeepOpenButton.VisualStates.SetBorderColor(colorBkp);
                    
                    // Toggles the label between the two texts. The label names what the next click
                    // will do.
                    dialogKeepOpenButton.OnClick += (c2, e2) =>
                    {
                        if (dialogKeepOpenButton.CurrentVisualState.Text.Text == "Close this menu after selection")
                        {
                            dialogKeepOpenButton.VisualStates.SetText("Keep this menu open");
                            dialogKeepOpenButton.VisualStates.SetText(Color.Black);
                            dialogKeepOpenButton.VisualStates.SetFaceColor(Color.White);
                            // CloseDialog(false) reads the label from the hover state, not from
                            // this normal-state text that is emptied here.
                            dialogKeepOpenButton.VisualStates.NormalVisualState.Text.Text = "";
                        }
                        else
                        {
                            dialogKeepOpenButton.VisualStates.SetText("Close this menu after selection");
                            dialogKeepOpenButton.VisualStates.SetText(Color.White);
                            dialogKeepOpenButton.VisualStates.SetFaceColor(colorBkp);
                            dialogKeepOpenButton.VisualStates.NormalVisualState.Text.Text = "";
                        }
                    };

                    AddDXControl(dialogKeepOpenButton);
                }
            }
        }

        /// <summary>
        /// A null sender, as GotoTab passes for an unknown name, is ignored. Any other sender must
        /// be a RectangularPatch, or the cast throws.
        /// </summary>
        private void Tb_OnClick(object? sender, System.Windows.Forms.MouseEventArgs? e)
        {
            if (sender == null)
                return;
            RectangularPatch? ssender = (RectangularPatch)sender;

            foreach (var tb in TabButtons)
            {
                if(tb == ssender)
                {
                    // The selected button takes its pressed colour for normal and hover. Its text
                    // gets the control's face colour, so it looks inverted. Its page fades in over
                    // 500 ms and a sound plays.
                    tb.VisualStates.MouseHoverState.FaceColor = tb.VisualStates.MouseDownState.FaceColor;
                    tb.VisualStates.NormalVisualState.FaceColor = tb.VisualStates.MouseDownState.FaceColor;

                    tb.VisualStates.AnimateInto(tb.VisualStates.NormalVisualState, VisualState.MixType.Linear, 330);
                    tb.VisualStates.NormalVisualState.Text.Color = VisualStates.NormalVisualState.FaceColor;

                    tb.FadeIn(500);
                    Tabs[tb].FadeIn(500);

                    SharedResources.PlayAudioAsync(ssender, "message box normal");

                }
                else
                {
                    // Every other button gets the control's face colour and pressed-colour text.
                    // Its hover colour is halfway between those two colours, and its page fades
                    // out over 300 ms.
                    tb.VisualStates.MouseHoverState.FaceColor = VisualState.Mix(VisualStates.NormalVisualState.FaceColor, tb.VisualStates.MouseDownState.FaceColor, 0.5f, VisualState.MixType.Linear);
                    tb.VisualStates.NormalVisualState.FaceColor = VisualStates.NormalVisualState.FaceColor;
                    tb.VisualStates.NormalVisualState.Text.Color = tb.VisualStates.MouseDownState.FaceColor;
                    
                    tb.VisualStates.AnimateInto(tb.VisualStates.NormalVisualState, VisualState.MixType.Linear, 330);
                    
                    tb.FadeIn(500);
                    Tabs[tb].FadeOut(300);
                }
            }
        }
    }
}
