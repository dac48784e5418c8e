/*
 * Popup menu drawn as a rounded panel that stacks its items vertically as they are added and grows
 * to fit them. Show places it at a point relative to an owner and removes other menus already on
 * that owner. It then pulls the menu back inside the parent form and fades it in. After the fade,
 * a background thread removes the menu once the pointer has stayed off every item for about three
 * seconds. ForceHideCMS interrupts that thread, which then removes the menu at once.
 */
using JalnoNor.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Windows.Forms.ToolStripMenuItemCollection;

namespace System.Windows.Forms {
    public class ContextMenuStrip : RectangularPatch
    {
        /// <summary>
        /// Auto-hide thread; it is null before the fade-in ends and again after a timed removal or
        /// a forced hide.
        /// </summary>
        Threading.Thread autoHider;
        public ToolStripMenuItemCollection Items { get; private set; }
        public ContextMenuStrip(string name, JalnoNor.SharedResources sharedResources) : base(name, sharedResources, new JalnoNor.Graphics.VisualState(0, 0, 0, 0, 1) { 
            ShadowSpread = 10, ShadowColor = (JalnoNor.ThemedColor)sharedResources.GetColor("shadows"), FaceColor = (JalnoNor.ThemedColor)sharedResources.GetColor("background"),
            BorderColor = (JalnoNor.ThemedColor)sharedResources.GetColor("shadows"), BorderThickness = 1            
        }) {
            Items = new ToolStripMenuItemCollection(sharedResources);
            Items.OnItemAdded += Items_OnItemAdded;
        }

        private void Items_OnItemAdded(object sender, ToolStripMenuItemCollection.MenuStripItemEventArgs e)
        {
            // Change Item's location
            float radius = 6;
            e.Item.VisualStates.SetLeft(radius, true);
            if (DXControls.Count > 0)
                e.Item.VisualStates.SetTop(DXControls.Max(dxc => dxc.Bottom) + radius, true); // add below the last one        
            else
                e.Item.VisualStates.SetTop(radius, true); // this is the first one

            // Add the Item
            AddDXControl(e.Item);

            // Resize this menu
            
            VisualStates.SetWidth(DXControls.Max(dxc => dxc.Width) + radius*2, true);
            VisualStates.SetHeight(e.Item.Bottom + radius, true);
            // Corner radius is half the item height plus the inset, e.g. 20 / 2 + 6 = 16 for a
            // 20-high item.
            VisualStates.SetRadius(e.Item.Height / 2 + radius);

            if (e.Item.HideOnClick)
                e.Item.Click += (s, b) => ForceHideCMS();
        }

        public void ForceHideCMS()
        {
            autoHider?.Interrupt();
            autoHider = null;
        }
        public void Show(DXControl owner, Drawing.Point p)
        {
            Show(owner, new Drawing.PointF(p.X, p.Y));
        }
        public void Show(DXControl owner, Drawing.PointF p)
        {
            // Lifts the owner above its siblings so the menu attached to it draws on top;
            // owner.Parent must be set.
            owner.ZOrder = owner.Parent.DXControls.Max(dxc => dxc.ZOrder) + 1;
            // Showing a menu that is already attached to this owner changes only the z-order.
            if (owner.DXControls.Contains(this)) return;
            // hide other context menus
            List<DXControl> cmss = new List<DXControl>();
            foreach (ContextMenuStrip cms in owner.DXControls.OfType<ContextMenuStrip>())
            {
                cms.ForceHideCMS();
                cmss.Add(cms);
            }
            owner.RemoveDXControls(cmss.ToArray());
            
            // Show this at last click location
            VisualStates.SetLeft(p.X - owner.BoundsOnTopParent.X, true);
            VisualStates.SetTop(p.Y - owner.BoundsOnTopParent.Y, true);
            owner.AddDXControl(this);

            // Reposition so that the menu is inside the screen
            float suggX = p.X;
            float suggY = p.Y;
            // Each overflow check moves the menu back by the overflow plus a margin of 10; e.g. a
            // right edge at 830 in an 800-wide form moves Left by 40.
            if (BoundsOnTopParent.Right > ParentForm.Width)
                VisualStates.SetLeft(Left - (BoundsOnTopParent.Right - ParentForm.Width) - 10, true);
            if (BoundsOnTopParent.Bottom > ParentForm.Height)
                VisualStates.SetTop(Top - (BoundsOnTopParent.Bottom - ParentForm.Height) - 10, true);
            if (BoundsOnTopParent.Left < 0)
                VisualStates.SetLeft(Left - BoundsOnTopParent.Left + 10, true);
            if (BoundsOnTopParent.Top < 0)
                VisualStates.SetTop(Top - BoundsOnTopParent.Top + 10, true);

            // Opacity starts at 0 so the fade begins from invisible, and the auto-hide thread is
            // created only in the fade's completion callback.
            VisualStates.SetOpacity(0);
            FadeIn(500, () => {
                autoHider = new Threading.Thread(() => {
                    while (true)
                    {
                        try
                        {
                            // Polls every 100 ms. The thread ends once the menu is no longer
                            // attached to the owner, for example after Show or an item's
                            // mouse-enter removed it.
                            Threading.Thread.Sleep(100);
                            if (!owner.DXControls.Contains(this)) return;
                            if (HasMouseHover())
                                continue;// every time i must check if the menu can be selfdestructed or not.
                            // After the pointer leaves, the thread waits 3 seconds and checks
                            // again; the menu is removed only if the pointer is still off every
                            // item.
                            Threading.Thread.Sleep(3000);
                            if (HasMouseHover())
                                continue;
                            autoHider = null;
                            owner.RemoveDXControl(this);

                        }
                        catch (Threading.ThreadInterruptedException)
                        {
                            // An Interrupt from ForceHideCMS or RemoveAllCMS arrives during a
                            // Sleep and lands here, removing the menu immediately.
                            owner.RemoveDXControl(this);
                            return;
                        }
                        // Reached only after the timed removal; the continue paths skip it and
                        // keep polling.
                        break;
                    }
                });
                autoHider.IsBackground = true;
                autoHider.Start();
            });
        }


        /// <summary>
        /// Walks upward through parents. At a menu it moves to the parent; at a ToolStripItem it
        /// interrupts and removes every menu attached there and then continues upward. It stops at
        /// the first ancestor that is neither.
        /// </summary>
        private void RemoveAllCMS(DXControl owner)
        {
            if (owner is ContextMenuStrip)
                RemoveAllCMS(owner.Parent);
            else if (owner is ToolStripItem)
            {
                List<DXControl> cmss = new List<DXControl>();
                foreach (ContextMenuStrip cms in owner.DXControls.OfType<ContextMenuStrip>())
                {
                    cms.autoHider?.Interrupt();
                    cms.autoHider = null;
                    cmss.Add(cms);
                }
                owner.RemoveDXControls(cmss.ToArray());
                RemoveAllCMS(owner.Parent);
            }
        }

        /// <summary>
        /// True when the pointer is over any item or over one of an item's drop-down items, so
        /// using a submenu keeps its parent menu open.
        /// </summary>
        public bool HasMouseHover()
        {
            foreach (ToolStripMenuItem item in Items)
            {
                if (item.HasMouseHover()) return true;// there is mouse hovering somewhere! Don't self destruct!
            }
            return false;
        }

        internal void Show(DXControl owner, int x, int y)
        {
            Show(owner, new Drawing.Point(x, y));
        }
    }
}
