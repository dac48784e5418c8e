/*
 * Shows a vertical list of selectable text and image items, with single or multiple selection. It
 * can scroll through a scroll bar added once the list itself is added to a parent. Items holds the
 * item objects in the same order as the child controls from controlsIndexOffset onward; RemoveItem
 * and the scroll loop rely on that match. The bar only sets Scroll. A background thread every 10
 * ms moves the item controls a share of the way toward Scroll and fades items that cross the top
 * or bottom edge. Clicks toggle an item's selection border and raise OnItemSelected only when an
 * item becomes selected.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using JalnoNor.Graphics;

namespace JalnoNor.Controls
{
    public class DXSelectionListBox : DXControl
    {
        public class ListEventArgs : EventArgs
        {
            public DXListBoxItem SelectedItem { get; set; }
        }
        public delegate EventHandler ListEventHandler(object sender, ListEventArgs e);
        public event ListEventHandler OnItemSelected;

        public List<DXListBoxItem> Items { get; private set; } = new List<DXListBoxItem>();
        /// <summary>
        /// Every item gets the same size: the width minus sidePad on each side, and a height 1.2
        /// times the font height. E.g. width 400 gives items 320 wide.
        /// </summary>
        float commonHeight = 0, commonWidth = 0;
        float sidePad = 40;
        float itemPad = 10;
        /// <summary>
        /// Index of the first item control in DXControls; children before it are skipped when items
        /// are moved, faded or cleared.
        /// </summary>
        int controlsIndexOffset = 0;
        /// <summary>
        /// Scroll is the target vertical offset and appliedScroll the offset already applied. The
        /// scroll loop closes the gap between them.
        /// </summary>
        float appliedScroll = 0;
        public float Scroll { get; set; } = 0;
        public bool Multiselect { get; set; } = false;
        bool canScroll = true;
        DXScrollBar sb;
        public DXFont Font { get; set; }
        public DXSelectionListBox(string name, SharedResources themedResources, float left, float top, float width, float height, int fontH = 24, bool canScroll = true) :
            base(name, themedResources, new VisualState(left, top, width, height))
        {
            commonWidth = width - sidePad * 2;
            Font = SharedResources.GetSharedFont(fontH, "ARIAL");
            commonHeight = Font.Height * 1.2f;
            this.canScroll = canScroll;
            controlsIndexOffset = DXControls.Count;
            if (canScroll)
            {
                new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(10);
                        scrollLoop();
                    }
                }) { IsBackground = true }.Start();
            }
            OnAdded += DXListBox_OnAdded;
        }

        /// <summary>
        /// The bar is created only once, even if the list is added again.
        /// </summary>
        private void DXListBox_OnAdded(object sender, EventArgs ee)
        {
            // When scrolling is enabled, after it is added, index 0 is taken by the scroll bar
            // inserted below, so item controls start at index 1.
            if (canScroll) controlsIndexOffset = 1;
            if (sb == null && canScroll)
            {
                sb = DXScrollBar.Create(SharedResources, this, Orientation.Vertical);
                AddDXControl(sb, 0);
                sb.OnScrollFactorChanged += (s, e) =>
                {
                    if (DXControls.Count <= controlsIndexOffset) return;
                    // amountToScroll is the span from the first item's top to the last child's
                    // bottom. d adds the larger of the first and last children's heights and
                    // subtracts the view height.
                    float amountToScroll = DXControls.Last().Top + DXControls.Last().Height - DXControls[controlsIndexOffset].Top;
                    float d = amountToScroll - Height + Math.Max(DXControls.First().Height, DXControls.Last().Height);
                    // Scroll changes only when the items overflow the view. Otherwise the list
                    // keeps its current offset.
                    if (d > 0)
                    {
                        Scroll = -sb.ScrollFactor * (d);
                    }
                };
            }
        }
        /// <summary>
        /// Without a token the text serves as the token.
        /// </summary>
        public DXListBoxItem AddItem(string text, DXImage dXImage, bool selected, object uniquetoken = null, RectangularPatch.ContentAllignment allignment = RectangularPatch.ContentAllignment.Center_ImageOnLeft, int imageToTextPadding = 15)
        {
            if (uniquetoken == null) uniquetoken = text;
            // Items are stacked by count: with itemPad 10 and item height 36 the third item starts
            // at 2 * 46 = 92.
            DXListBoxItem c = new DXListBoxItem(text, SharedResources, uniquetoken, new VisualState
            {
                Left = sidePad,
                Top = Items.Count * (itemPad + commonHeight),
                Width = commonWidth,
                Height = commonHeight,
                FaceColor = Color.White,
                BorderColor = Color.Black,
                BorderThickness = 0,
                Text = new DXString(SharedResources)
                {
                    Color = Color.Black,
                    DXFont = this.Font,
                    Text = text
                },
                Image = dXImage,
                Radius = -1
            });
            c.ImageAllignment = allignment;
            c.ImageToTextPadding = imageToTextPadding;
            c.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            c.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            AddDXControl(c);
            c.OnClick += C_OnClick;
            // Selecting runs the click path before the item joins Items. OnItemSelected therefore
            // fires during AddItem, and in single-select mode the other items are cleared.
            if (selected) C_OnClick(c, null);
            Items.Add(c);
            return c;
        }
        /// <summary>
        /// Removes child controls from the end down to controlsIndexOffset, so the scroll bar
        /// stays. Scroll is left unchanged.
        /// </summary>
        public void ClearItems()
        {
            for (int i = DXControls.Count - 1; i >= controlsIndexOffset; i--)
                RemoveDXControl(DXControls[i]);
            Items.Clear();
        }
        public void RemoveItem(DXListBoxItem item)
        {
            if (!Items.Contains(item)) return;
            // Counts finished animations: the fade of the removed item plus one move per item
            // below it.
            int completed = 0;
            VisualState collapsed = item.AsDXControl().VisualStates.CurrentVisualState.Clone();
            collapsed.Opacity = 0;
            item.AsDXControl().VisualStates.AnimateInto(collapsed, VisualState.MixType.Linear, 300);
            collapsed.OnAnimationComplete += (s, e) =>
            {
                completed++;
                // The item is removed only after all of its own and later items' animations end.
                // E.g. removing index 1 of 5 needs 4 completions, since 4 + 1 >= 5, and removing
                // the last item needs just its fade.
                if (completed + Items.IndexOf(item) >= Items.Count)
                {
                    RemoveDXControlAt(Items.IndexOf(item) + controlsIndexOffset);
                    Items.Remove(item);
                }
            };
            for (int i = Items.IndexOf(item) + 1; i < Items.Count; i++)
            {
                if (i >= Items.Count) return;
                // Moves the resting position up one slot, then pushes the drawn position back
                // down, so the item animates from its old place to its new one.
                Items[i].AsDXControl().VisualStates.IncrementLocation(0, -commonHeight - itemPad);
                Items[i].AsDXControl().VisualStates.CurrentVisualState.Top += commonHeight + itemPad;
                VisualState goUp = Items[i].AsDXControl().VisualStates.NormalVisualState.Clone();
                goUp.OnAnimationComplete += (s, e) =>
                {
                    completed++;
                    if (completed + Items.IndexOf(item) >= Items.Count)
                    {
                        RemoveDXControlAt(Items.IndexOf(item) + controlsIndexOffset);
                        Items.Remove(item);
                    }
                };
                Items[i].AsDXControl().VisualStates.AnimateInto(goUp, VisualState.MixType.EaseInEaseOut, 300);
            }
        }
        /// <summary>
        /// Matches on the item's displayed text. A missing or already selected item is left alone,
        /// so this only ever selects.
        /// </summary>
        public void SelectAnItem(string ItemString, bool raiseEvent = true)
        {
            int indx = Items.FindIndex(x => x.CurrentVisualState.Text.ToString() == ItemString);
            if (indx < 0 || Items[indx].Selected) return;
            // With raiseEvent the item goes through the click path, which notifies the item and
            // raises OnItemSelected. Otherwise only the selection border is toggled.
            if (raiseEvent)
                C_OnClick(Items[indx], null);
            else
                DrawSelectionBorder(Items[indx]);
        }
        /// <summary>
        /// Toggles the item's selection: a border of 1 when selected and 0 when not, set in both
        /// the resting and drawn states. In single-select mode, selecting clears every other item
        /// and animates it back to its resting state over 300 ms.
        /// </summary>
        void DrawSelectionBorder(object sender)
        {
            RectangularPatch c = (RectangularPatch)sender;
            ((DXListBoxItem)sender).Selected = !((DXListBoxItem)sender).Selected;
            float borderThickness = ((DXListBoxItem)sender).Selected ? 1f : 0;
            c.VisualStates.NormalVisualState.BorderThickness = borderThickness;
            c.VisualStates.CurrentVisualState.BorderThickness = borderThickness;
            if (((DXListBoxItem)sender).Selected == true)
            {
                if (!Multiselect)
                {
                    foreach (DXListBoxItem rp in Items)
                    {
                        if (rp == sender) continue;
                        rp.Selected = false;
                        rp.VisualStates.NormalVisualState.BorderThickness = 0;
                        rp.VisualStates.AnimateInto(rp.VisualStates.NormalVisualState, VisualState.MixType.EaseInEaseOut, 300);
                    }
                }
            }
        }
        /// <summary>
        /// Clicking a selected item deselects it, and OnItemSelected is raised only when the item
        /// ends up selected.
        /// </summary>
        private void C_OnClick(object sender, MouseEventArgs e)
        {
            DrawSelectionBorder(sender);
           ((DXListBoxItem)sender).NotifySelectedChanged();  
           if (((DXListBoxItem)sender).Selected==true) 
                OnItemSelected?.Invoke(this, new ListEventArgs { SelectedItem = (DXListBoxItem)sender });
        }
        void scrollLoop()
        {
            // Each 10 ms tick closes 10% of the gap between Scroll and the applied offset.
            float scrollby = Scroll - appliedScroll;
            scrollby *= 0.1f;
            // This runs on its own thread while items are added and removed, so it walks a copy
            // taken under the list's lock.
            var controls = CopyLocked(DXControls);
            for (int i = 0; i < controls.Count; i++)
            {
                DXControl c = controls[i];
                // Children before the offset, such as the scroll bar, are neither faded nor moved.
                if (controls.IndexOf(c) < controlsIndexOffset) continue;
                if (c.Top < 0)
                {
                    // Fades an item crossing the top edge. E.g. Top -9 with height 36 gives 27/36
                    // = 0.75, and Top -36 or less gives 0.
                    float f = (commonHeight + c.Top) / commonHeight;
                    if (f < 0) f = 0;
                    c.VisualStates.NormalVisualState.Opacity = f;
                    c.VisualStates.CurrentVisualState.Opacity = f;
                }
                else if (c.Top > Height - c.Height)
                {
                    // Fades an item crossing the bottom edge. E.g. view height 300 and Top 282
                    // give 18/36 = 0.5.
                    float f = (Height - c.Top) / commonHeight;
                    if (f < 0) f = 0;
                    c.VisualStates.NormalVisualState.Opacity = f;
                    c.VisualStates.CurrentVisualState.Opacity = f;
                }
                else
                {
                    c.VisualStates.NormalVisualState.Opacity = 1;
                    c.VisualStates.CurrentVisualState.Opacity = 1;
                }
            }
            if (Math.Abs(scrollby) >= 0.5)
            {

                appliedScroll += scrollby;
                foreach (DXControl c in controls)
                {
                if (controls.IndexOf(c) < controlsIndexOffset) continue;
                // Moving the resting position moves items without an animation; the half-pixel
                // threshold stops the loop once the gap is nearly closed.
                c.VisualStates.IncrementLocation(0, scrollby);
                
                }
                NeedsToRedraw = true;
            }
        }
    }
}
