/*
 * Extends the WinForms list item with a nested subitem type that can hold a Control;
 * CustomComponents.ListView registers that control when the item is added and lays it over the
 * subitem's bounds when painting in Details view.
 */
using System;


namespace CustomComponents
{
    public class ListViewItem : System.Windows.Forms.ListViewItem
    {
        public ListViewItem()
        {

        }

        public class ListViewSubItem : System.Windows.Forms.ListViewItem.ListViewSubItem
        {
            private System.Windows.Forms.Control m_control;

            private event EventHandler OnControlChanged;

            /// <summary>
            /// The owning list view reads this only when the item is added or removed, so a control
            /// assigned after the item was added is not placed.
            /// </summary>
            public System.Windows.Forms.Control Control
            {
                get
                {
                    return m_control;
                }
                set
                {
                    m_control = value;
                    if (OnControlChanged != null) OnControlChanged(this, null);
                }
            }
        }
    }

}
