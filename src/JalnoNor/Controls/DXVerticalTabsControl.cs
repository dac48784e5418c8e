/*
 * Builds a vertical tab strip: buttons stacked in a left column whose width is the constructor's
 * division, with each tab's content panel to the right of that column. AddTab creates a bordered
 * panel (optionally holding a vertical scroller) and a button, records the pair in Tabs and
 * TabButtons, and wires the button to Tb_OnClick. Tb_OnClick gives the clicked button its
 * mouse-down face color and fades its panel in, while the other buttons revert to the control's
 * face color and their panels fade out. ShowDialog selects the first tab shortly after opening and
 * can add a toggle button that CloseDialog(false) reads to decide whether to stay open.
 */
using JalnoNor.Graphics;
using static JalnoNor.SharedResources;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using static JalnoNor.Graphics.RectangularPatch;

namespace JalnoNor.Controls
{
    public class DXVerticalTabsControl: DXTabsControl
    {
        /// <summary>
        /// Width of the button column and the left edge of every tab panel; the constructor
        /// replaces the 300 with its division argument.
        /// </summary>
        float commonButtonWidth = 300;
        /// <summary>
        /// Vertical step between stacked tab buttons and the height of each button.
        /// </summary>
        float commonButtonHeight = 50;

        public DXVerticalTabsControl(String name, SharedResources themedResources, float left, float top, float width, float height, float division) : base(name, themedResources, new VisualState
        {
            Left = left,
            Top = top,
            Width = width,
            Height = height,
            FaceColor = Color.White,
        })
        {
            this.commonButtonWidth = division;
        }

        public override void GotoTab(string name)
        {
            // Buttons are named "tab_button_" plus the tab text, so the name is matched the same
            // way; if no button matches, Find yields null and Tb_OnClick returns without changing
            // anything.
            Tb_OnClick(TabButtons.Find(tb => tb.Name == "tab_button_" + name), null);
        }

        public override DXControl AddTab(DXString text, DXImage img, Color colorTheme, bool verticalScroll = false)
        {
            DateTime d1 = DateTime.Now;
            EventLogs.LogEvent(EventLogs.LogType.Debug, "DXHorizontalTabsControl", "Add Tab: " + (DateTime.Now - d1).TotalMilliseconds.ToString());
            float buttonHeight = 30;
            float bottomPad = 6;
            // Example with division 300 and a 1000 by 600 control: the panel sits at Left 300, Top
            // 33, Width 694, Height 534, which leaves a 6 pixel margin on the right and room below
            // for the bottom row.
            RectangularPatch tab = new RectangularPatch("tab_" + text.UniversalText.String1, SharedResources, new VisualState
            {
                Left = commonButtonWidth,
                Top = buttonHeight + bottomPad / 2f,
                Width = Width - commonButtonWidth - bottomPad,
                Height = Height - 2 * buttonHeight - bottomPad,
                BorderColor = colorTheme,
                BorderThickness = 5,
                Radius = 15,
                Opacity = 0f
            });

            DXControl tabContent = tab;
            EventLogs.LogEvent(EventLogs.LogType.Debug, "DXHorizontalTabsControl", "Add Tab A: " + (DateTime.Now - d1).TotalMilliseconds.ToString());
            if (verticalScroll)
            {
                // With vertical scrolling the scroller fills the panel inside a 6 pixel inset, and
                // it, rather than the panel, is what callers receive to add content into.
                tabContent = new DXScrollingContainer("scrolling_tab", SharedResources, 0, bottomPad, tab.Width - bottomPad, tab.Height - 2 * bottomPad, Orientation.Vertical, 20, 40);
                tab.AddDXControl(tabContent);
            }

            EventLogs.LogEvent(EventLogs.LogType.Debug, "DXHorizontalTabsControl", "Add Tab B: " + (DateTime.Now - d1).TotalMilliseconds.ToString());
            RectangularPatch tabButton = new RectangularPatch("tab_button_" + text.UniversalText.String1, SharedResources, new VisualState
            {
                Left = 10,
                Top = buttonHeight + commonButtonHeight * TabButtons.Count + 30,
                Width = commonButtonWidth - 12,
                Height = commonButtonHeight,
                FaceColor = colorTheme,
                Text = text,
                Image = img,
                Radius = bottomPad,
            })
            {
                Cursor = Cursors.Hand,
                ImageAllignment = ContentAllignment.Fill_ImageOnLeft,
                ImageToTextPadding = 10,
            };

            EventLogs.LogEvent(EventLogs.LogType.Debug, "DXHorizontalTabsControl", "Add Tab C: " + (DateTime.Now - d1).TotalMilliseconds.ToString());
            // Tb_OnClick looks up Tabs[item] for every entry in TabButtons, so each button must be
            // mapped to its panel before it is added to the list.
            Tabs[tabButton] = tab;
            TabButtons.Add(tabButton);

            EventLogs.LogEvent(EventLogs.LogType.Debug, "DXHorizontalTabsControl", "Add Tab D: " + (DateTime.Now - d1).TotalMilliseconds.ToString());
            VisualState normalStateHover = tabButton.VisualStates.NormalVisualState.Clone();
            // Hovering an idle button shows a half-and-half linear mix of the tab's theme color
            // and the control's own face color.
            normalStateHover.FaceColor = VisualState.Mix(colorTheme, base.VisualStates.NormalVisualState.FaceColor, 0.5f, VisualState.MixType.Linear);
            tabButton.VisualStates.SetupMouseHover(normalStateHover);
            tabButton.OnClick += Tb_OnClick;

            EventLogs.LogEvent(EventLogs.LogType.Debug, "DXHorizontalTabsControl", "Add Tab E: " + (DateTime.Now - d1).TotalMilliseconds.ToString());
            AddDXControl(tab);

            EventLogs.LogEvent(EventLogs.LogType.Debug, "DXHorizontalTabsControl", "Add Tab F: " + (DateTime.Now - d1).TotalMilliseconds.ToString());
            AddDXControl(tabButton);

            EventLogs.LogEvent(EventLogs.LogType.Debug, "DXHorizontalTabsControl", "Add Tab G: " + (DateTime.Now - d1).TotalMilliseconds.ToString());
            // Returns the control callers should fill: the scroller when verticalScroll is set,
            // otherwise the bordered panel itself.
            return tabContent;
        }

        public override void CloseDialog()
        {
            // The parameterless override always closes, ignoring the keep-open toggle.
            CloseDialog(true);
        }

        public void CloseDialog(bool forceClose)
        {
            if (dialogKeepOpenButton != null && !forceClose)
            {
                // The toggle's click handler switches its text to "Close this menu after
                // selection" when the dialog should stay open, so any hover text other than "Keep
                // this menu open" stops a non-forced close.
                if (dialogKeepOpenButton.VisualStates.MouseHoverState.Text.Text != "Keep this menu open")
                    return;
            }
            base.CloseDialog();
        }

        public void ShowDialog(bool addKeepOpenButton, bool sticky)
        {
            base.ShowDialog(sticky);
            if (TabButtons.Count > 0)
            {
                // After a 100 ms delay on a new thread, the first tab is selected so a panel is
                // visible when the dialog appears.
                new Thread(() => { Thread.Sleep(100); Tb_OnClick(TabButtons[0], null); }).Start();
            }

            if (addKeepOpenButton)
            {
                // The toggle is created only once and then reused on later ShowDialog calls.
                if (dialogKeepOpenButton == null)
                {
                    dialogKeepOpenButton = new FoldableButton("Keep this menu open", SharedResources, new PointF(10, Height - 40), new SizeF(300, 30), VisualStates.NormalVisualState.FaceColor, new DXString(SharedResources, "Keep this menu open", 20, false), FoldableButton.FoldingStyle.FoldToLeft, 5);
                    dialogKeepOpenButton.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
                    // The border color and the face color of the "stay open" look both come from
                    // the control's face color adjusted by applyHueBrightness.
                    Color colorBkp = VisualState.applyHueBrightness(dialogKeepOpenButton.CurrentVisualState.FaceColor, 0.4f, 0.3f);
                    dialogKeepOpenButton.VisualStates.SetBorderThickness(3);
                    dialogKeepOpenButton.VisualStates.NormalVisualState.FaceColor = VisualStates.NormalVisualState.FaceColor;
                    dialogKeepOpenButton.VisualStates.CurrentVisualState.FaceColor = VisualStates.NormalVisualState.FaceColor;
                    dialogKeepOpenButton.VisualStates.SetBorderColor(colorBkp);
                    dialogKeepOpenButton.OnClick += (s2, e2) =>
                    {
                        if (dialogKeepOpenButton.CurrentVisualState.Text.Text == "Close this menu after selection")
                        {
                            dialogKeepOpenButton.VisualStates.SetText("Keep this menu open");
                            dialogKeepOpenButton.VisualStates.SetText(Color.Black);
                            dialogKeepOpenButton.VisualStates.SetFaceColor(Color.White);
                            // The folded normal state stays blank, so the new label shows only
                            // while the button is expanded by hover.
                            dialogKeepOpenButton.VisualStates.NormalVisualState.Text.Text = "";//no animation on text change
                        }
                        else {
                            dialogKeepOpenButton.VisualStates.SetText("Close this menu after selection");
                            dialogKeepOpenButton.VisualStates.SetText(Color.White);
                            dialogKeepOpenButton.VisualStates.SetFaceColor(colorBkp);
                            dialogKeepOpenButton.VisualStates.NormalVisualState.Text.Text = "";//no animation on text change
                        }
                    };
                    AddDXControl(dialogKeepOpenButton);
                }
            }
        }

        private void Tb_OnClick(object? sender, MouseEventArgs? e)
        {
            // A null sender comes from GotoTab when no button had the requested name.
            if (sender == null)
                return;
            RectangularPatch tb = (RectangularPatch)sender;
            foreach (DXControl item in TabButtons)
            {
                if (item == tb)
                {
                    item.VisualStates.MouseHoverState.FaceColor = item.VisualStates.MouseDownState.FaceColor;
                    item.VisualStates.NormalVisualState.FaceColor = item.VisualStates.MouseDownState.FaceColor;
                    item.VisualStates.AnimateInto(item.VisualStates.NormalVisualState, VisualState.MixType.Linear, 330);
                    // The selected button's text takes the control's face color, so it reads as a
                    // cut-out against the darker selected face.
                    item.VisualStates.NormalVisualState.Text.Color = VisualStates.NormalVisualState.FaceColor;
                    item.FadeIn(500, null);
                    Tabs[item].FadeIn(500, null);
                    SharedResources.PlayAudioAsync(tb, "message box normal");
                }
                else
                {
                    // Idle buttons get a hover color halfway between the control's face color and
                    // their selected color, their text takes the selected color, and their panels
                    // fade out faster (300 ms) than the chosen panel fades in (500 ms).
                    item.VisualStates.MouseHoverState.FaceColor = VisualState.Mix(VisualStates.NormalVisualState.FaceColor, item.VisualStates.MouseDownState.FaceColor, 0.5f, VisualState.MixType.Linear);
                    item.VisualStates.NormalVisualState.FaceColor = VisualStates.NormalVisualState.FaceColor;
                    item.VisualStates.NormalVisualState.Text.Color = item.VisualStates.MouseDownState.FaceColor;
                    item.VisualStates.AnimateInto(item.VisualStates.NormalVisualState, VisualState.MixType.Linear, 330);
                    item.FadeIn(500, null);
                    Tabs[item].FadeOut(300, null);
                }
            }
        }
    }
}
