/*
 * Holds a control's children, and whenever items are added it sets each new control's owner form
 * and parent to the ones stored in the collection.
 */
using System.Collections.Specialized; 
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Windows.Forms
{
    public class ControlsCollection : ObservableCollection<Control>
    {
        private Form Owner { get; }
        private Control Parent { get; }
        public ControlsCollection(Form owner, Control parent)
        {
            CollectionChanged += ControlsCollection_CollectionChanged;
            this.Owner = owner;
            this.Parent = parent;
        }

        /// <summary>
        /// Only Add notifications are handled, so removing or replacing a control leaves its Owner
        /// and Parent as they were. Setting Owner here also pushes it through that control's
        /// subtree.
        /// </summary>
        private void ControlsCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                e.NewItems.OfType<Control>().ToList().ForEach(
                    con => { con.Owner = Owner; con.Parent = Parent; });

            }
        }
    }
}
