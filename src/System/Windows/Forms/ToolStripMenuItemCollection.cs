/*
 * List of menu items that raises OnItemAdded after every Add, which is how ContextMenuStrip lays
 * out and sizes each new item. Add(text) builds a styled item sized to its measured text, while
 * Add(item) stores an existing item. Remove and Clear change only the list and raise no event.
 * Count, Contains and enumeration all read InnerList directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Forms
{
    public class ToolStripMenuItemCollection : ICollection<ToolStripMenuItem>
    {
        public class MenuStripItemEventArgs : EventArgs
        {
            public ToolStripItem Item { get; set; }
        }
        public delegate void MenuStripItemEventHandler(object sender, MenuStripItemEventArgs e);
        public event MenuStripItemEventHandler OnItemAdded;
        public int Count => InnerList.Count;
        public bool IsReadOnly => false;

        private JalnoNor.SharedResources SharedResources { get; set; }
        public List<ToolStripMenuItem> InnerList { get; set; } = new List<ToolStripMenuItem>();
        public ToolStripMenuItemCollection(JalnoNor.SharedResources sharedResources)
        {
            SharedResources = sharedResources;
        }
        public ToolStripMenuItem Add(string text, bool hideOnClick = false)
        {
            // Text is measured at size 20 and padded by 24 across and 12 down; e.g. text measuring
            // 80 by 24 gives a 104 by 36 item.
            var str = new JalnoNor.Graphics.DXString(SharedResources, text, 20);
            var ms = SharedResources.Graphics.MeasureString(str);
            // The item's name is the text with "_Item" appended, so two items with the same text
            // share a name.
            ToolStripMenuItem item = new ToolStripMenuItem(text + "_Item", SharedResources, new JalnoNor.Graphics.VisualState()
            {
                Text = str,
                Width = ms.Width + 24,
                Height = ms.Height + 12,
                Radius = -1,
            });
            item.Cursor = Cursors.Hand;
            // Hover and click use the same preset, so pressing gives the same look as hovering.
            item.VisualStates.SetupMouseHover(JalnoNor.Graphics.VisualPresets.Levitate);
            item.VisualStates.SetupMouseClick(JalnoNor.Graphics.VisualPresets.Levitate);
            item.HideOnClick = hideOnClick;
            InnerList.Add(item);
            // The event fires only after the item is in InnerList, so a handler already sees it in
            // Count and enumeration.
            OnItemAdded?.Invoke(this, new MenuStripItemEventArgs() { Item = item });
            return item;
        }
        public void Add(ToolStripMenuItem item)
        {
            InnerList.Add(item);
            OnItemAdded?.Invoke(this, new MenuStripItemEventArgs() { Item = item });
        }
        public void Clear()
        {
            InnerList.Clear();
        }
        public bool Contains(ToolStripMenuItem item)
        {
            return InnerList.Contains(item);
        }
        public void CopyTo(ToolStripMenuItem[] array, int arrayIndex)
        {
            InnerList.CopyTo(array, arrayIndex);
        }
        public IEnumerator<ToolStripMenuItem> GetEnumerator()
        {
            return InnerList.GetEnumerator();
        }
        public bool Remove(ToolStripMenuItem item)
        {
            return InnerList.Remove(item);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return InnerList.GetEnumerator();
        }
    }
}
