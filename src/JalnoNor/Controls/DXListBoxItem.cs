/*
 * A list-box entry drawn as a RectangularPatch. Its text and image come from the current visual
 * state, and it carries a Selected flag plus an optional UniqueToken. UniqueToken is set only by
 * the constructor that takes a full VisualState. Changing Selected raises OnSelectedChanged and
 * then either OnSelected or OnUnselected.
 */
using JalnoNor.Graphics;
using static JalnoNor.SharedResources;
using System;

namespace JalnoNor.Controls
{
    public class DXListBoxItem : RectangularPatch
    {
        public object? UniqueToken { get; private set; } = null;
        bool _sel = false;
        public DXListBoxItem(string name, SharedResources SharedResources, string text, System.Drawing.Image2 img, bool selected) :
            base(name, SharedResources, new VisualState() { Text = new DXString(SharedResources, text) })
        {
            this.Selected = selected;
        }
        public DXListBoxItem(string name, SharedResources SharedResources, object uniqueToken, VisualState state) :
            base(name, SharedResources, state)
        {
            this.UniqueToken = uniqueToken;
        }
        public virtual string ListText
        {
            get { return CurrentVisualState.Text.Text; }
            // Writes through VisualStates.SetText rather than the current state alone.
            set { VisualStates.SetText(value); }
        }
        public virtual DXImage? ListImage
        {
            get { return CurrentVisualState.Image; }
        }
        public bool Selected
        {
            get { return _sel; }
            set
            {
                // Assigning the current value raises no events. An item built with selected false
                // therefore raises nothing at construction.
                if (value == _sel)
                    return;
                _sel = value;
                NotifySelectedChanged();
            }
        }

        public event EventHandler? OnSelectedChanged;
        public event EventHandler? OnSelected;
        public event EventHandler? OnUnselected;
        /// <summary>
        /// Public so callers can re-raise the events without changing Selected.
        /// </summary>
        public void NotifySelectedChanged()
        {
            OnSelectedChanged?.Invoke(this, new EventArgs());
            if (Selected == true)
                OnSelected?.Invoke(this, new EventArgs());
            else
                OnUnselected?.Invoke(this, new EventArgs());
        }
    }
}
