/*
 * Carries one item to the OnAdded and OnRemoved handlers of
 * CustomComponents.ListViewItemCollection; the list view's handlers walk its subitems to register
 * or detach embedded controls.
 */
using System;
using System.Windows.Forms;

namespace CustomComponents
{
    public class ListViewItemAddEventArgs : EventArgs
    {
        private System.Windows.Forms.ListViewItem m_listViewItem;

        public System.Windows.Forms.ListViewItem ListViewItem
        {
            get
            {
                return m_listViewItem;
            }
            set
            {
                m_listViewItem = value;
            }
        }

        public ListViewItemAddEventArgs(System.Windows.Forms.ListViewItem listViewItem)
        {
            m_listViewItem = listViewItem;
        }
    }
}
