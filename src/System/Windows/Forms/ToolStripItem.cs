/*
 * Menu entry drawn as a rectangular patch that raises Click when clicked and can hold
 * DropDownItems. When the pointer enters, it hides and removes every context menu hanging from any
 * sibling. Then, if it has drop-down items and no submenu is open, it builds a submenu of those
 * items and shows it at the pointer, attached to itself. The WinForms-style properties map onto
 * the normal visual state.
 */
using JalnoNor.Graphics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms
{
    public class ToolStripItem : RectangularPatch
    {
        public event EventHandler Click;
        public bool HideOnClick { get; internal set; }
        public ToolStripItem(string name, JalnoNor.SharedResources sharedResources, JalnoNor.Graphics.VisualState vs) : base (name, sharedResources, vs)
        {
            DropDownItems = new ToolStripMenuItemCollection(sharedResources);
            OnClick += (s, e) =>
            {
                // Forwards the base OnClick to the public Click event, so ContextMenuStrip's
                // hide-on-click handler sees the same clicks.
                Click?.Invoke(s, e);
            };
            OnMouseEnter += (s, e) =>
            {
                // Hide all other context menus
                foreach (var pw in Parent.DXControls)
                {
                    List<DXControl> cmss = new List<DXControl>();
                    foreach (ContextMenuStrip cms in pw.DXControls.OfType<ContextMenuStrip>())
                    {
                        cms.ForceHideCMS();
                        cmss.Add(cms);
                    }
                    pw.RemoveDXControls(cmss.ToArray());
                }

                // A child already attached means this item's submenu is open, so no second one is
                // built.
                if (DXControls.Count > 0) return; // context menu already open for sub item

                if (DropDownItems.Count > 0)
                {
                    // Sub menu
                    ContextMenuStrip sub = new ContextMenuStrip(Name + " > sub items ", sharedResources);
                    foreach (var i in DropDownItems)
                    {
                        sub.Items.Add(i);
                    }
                    sub.Show(this, MousePosition);
                }

            };

        }

        public bool HasMouseHover()
        {
            // Checks this item's bounds and each direct drop-down item's bounds, but no deeper
            // submenu levels.
            if (BoundsOnTopParent.Contains(MousePosition))
                return true;
            foreach (ToolStripMenuItem item in DropDownItems)
            {
                if (item.BoundsOnTopParent.Contains(MousePosition))
                    return true;
            }
            return false;
        }
        public bool Checked
        {
            get { return _checked; }
            set
            {
                _checked = value;
                // Checked is shown as a border of thickness 2; unchecking sets the border to 0.
                VisualStates.SetBorderThickness(value ? 2 : 0);
            }
        }

        bool _checked = false;
        public ToolStripMenuItemCollection DropDownItems { get; private set; }
        public System.Drawing.Font Font { 
            // The getter builds a new Font on every read from the normal state's text font, and
            // the setter passes on only the height.
            get { return new Font(this.VisualStates.NormalVisualState.Text.DXFont.FontFamily, this.VisualStates.NormalVisualState.Text.DXFont.Height); } 
            set { VisualStates.SetText(value.Height); } 
        }
        public System.Drawing.Color BackColor
        {
            get { return VisualStates.NormalVisualState.FaceColor; }
            set { VisualStates.SetFaceColor(value); }
        }
        public bool Enabled
        {
            // Enabled reads and writes the same flag that decides whether the item takes mouse
            // clicks.
            get { return CanReceiveMouseClick; }
            set { CanReceiveMouseClick = value; }
        }
        public string Text
        {
            get { return VisualStates.NormalVisualState.Text.Text; }
            set { VisualStates.SetText(value); }
        }
    }

}
