/*
 * Replaces the list view's item collection so that adding, removing and clearing first raise
 * OnAdded, OnRemoved or OnClear, with the owning CustomComponents.ListView as sender, and only
 * then run the base operation. Handlers therefore see the collection still in its old state.
 * OnAdded and OnRemoved carry the item in ListViewItemAddEventArgs; OnClear passes null arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CustomComponents
{
    public class ListViewItemCollection : ListView.ListViewItemCollection
    {
        private CustomComponents.ListView m_listView;

        public event EventHandler OnAdded;
        public event EventHandler OnRemoved;
        public event EventHandler OnClear;

        public ListViewItemCollection(CustomComponents.ListView owner)
            : base(owner)
        {
            m_listView = owner;
            // Mono's collection made here keeps a list of its own that the list view never draws;
            // share the owner's list instead (.NET wraps the owner and has no such field).
            System.Reflection.FieldInfo list = typeof(System.Windows.Forms.ListView.ListViewItemCollection).GetField("list", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // When the field is absent, GetField returns null and the collection keeps the state
            // the base constructor gave it.
            if (list != null) list.SetValue(this, list.GetValue(((System.Windows.Forms.ListView)owner).Items));
        }

        public override System.Windows.Forms.ListViewItem Add(System.Windows.Forms.ListViewItem value)
        {
            if (OnAdded != null) OnAdded(m_listView, new ListViewItemAddEventArgs(value));
            return base.Add(value);
        }

        public override void Clear()
        {
            if (OnClear != null) OnClear(m_listView, null);
            base.Clear();
        }
        public override void RemoveAt(int index)
        {
            // The item is read through the indexer before removal, so an out-of-range index throws
            // there before the handlers run.
            if (OnRemoved != null) OnRemoved(m_listView, new ListViewItemAddEventArgs(this[index]));
            base.RemoveAt(index);
        }
        public override void Remove(System.Windows.Forms.ListViewItem item)
        {
            if (OnRemoved != null) OnRemoved(m_listView, new ListViewItemAddEventArgs(item));
            base.Remove(item);
        }

    }
}
