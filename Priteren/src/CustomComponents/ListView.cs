/*
 * Extends the WinForms list view with shortcuts for select-all, copy, paste and delete, optional
 * proportional column resizing, item reordering, and child controls laid over subitems. The Items
 * property hands out a collection that raises events before adds, removes and clears. The handlers
 * here use those events to keep a map from each embedded control to its subitem and to keep those
 * controls in this view's Controls. On each paint in Details view, WndProc moves every mapped
 * control onto its subitem's current bounds. Copy and paste use tab-separated columns and
 * line-separated rows, and run only when AllowCopyPaste is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace CustomComponents
{
    public class ListView : System.Windows.Forms.ListView
    {
        /// <summary>
        /// Message code checked in WndProc to reposition embedded controls before each paint.
        /// </summary>
        private const int WM_PAINT = 15;


        /// <summary>
        /// Backs ColumnsAutoResize; ColumnsResize returns at once while it is false.
        /// </summary>
        protected bool m_columnsAutoResize = false;
        /// <summary>
        /// Backs AllowCopyPaste; copy and paste return at once while it is false, but select-all
        /// and delete do not check it.
        /// </summary>
        protected bool m_allowCopyAndPaste = false;

        /// <summary>
        /// Created lazily by Items, which subscribes this view's three item handlers when it
        /// creates it.
        /// </summary>
        private CustomComponents.ListViewItemCollection m_items;

        /// <summary>
        /// Never assigned in this class, so Dispose skips it and only base disposal runs.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Maps each control embedded in a subitem to that subitem; filled and emptied by the
        /// item-collection handlers and read by WndProc to place the controls.
        /// </summary>
        private Dictionary<System.Windows.Forms.Control, ListViewItem.ListViewSubItem> m_list = new Dictionary<Control, ListViewItem.ListViewSubItem>();

        /// <summary>
        /// Hides the base Items with 'new', so code that reaches the items through a
        /// System.Windows.Forms.ListView reference gets the base collection, whose adds and removes
        /// raise none of these events. The first call creates the wrapper and wires its events to
        /// the handlers below.
        /// </summary>
        new public CustomComponents.ListViewItemCollection Items
        {
            get
            {
                if (m_items == null)
                {
                    m_items = new CustomComponents.ListViewItemCollection(this);
                    m_items.OnAdded += new EventHandler(this.ProcessOnItemsAdded);
                    m_items.OnClear += new EventHandler(this.ProcessOnItemsClear);
                    m_items.OnRemoved += new EventHandler(this.ProcessOnItemsOnRemoved);
                }
                return m_items;
            }
        }

        [Category("Behavior"),
        Description("Sets columns to auto resize"),
        Browsable(true),
        DefaultValue(false)]
        public bool ColumnsAutoResize
        {
            get
            {
                return m_columnsAutoResize;
            }
            set
            {
                m_columnsAutoResize = value;
                // Enabling hooks only ColumnWidthChanged; SizeChanged is attached by ColumnsResize
                // itself when it first runs, so resizing the view redistributes columns only after
                // one column change. Disabling detaches both.
                if (m_columnsAutoResize)
                    this.ColumnWidthChanged += ProcessOnColumnWidthChanged;
                else
                {
                    this.SizeChanged -= ColumnsResize;
                    this.ColumnWidthChanged -= ProcessOnColumnWidthChanged;
                }
            }
        }

        [Category("Behavior"),
        Description("Allows to copy and paste to clip board"),
        Browsable(true),
        DefaultValue(false)]
        public bool AllowCopyPaste
        {
            get
            {
                return m_allowCopyAndPaste;
            }
            set
            {
                m_allowCopyAndPaste = value;
            }
        }


        public ListView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Handles Ctrl+A, Ctrl+C, Ctrl+V and Delete for the two message codes tested while this
        /// control has focus, then passes the key on to the base in every case, so the shortcuts do
        /// not consume it.
        /// </summary>
        protected override bool ProcessCmdKey(ref  System.Windows.Forms.Message msg, Keys keyData)
        {
            if ((msg.Msg == 0x100 || msg.Msg == 0x104) && this.Focused)
            {
                switch (keyData)
                {
                    case Keys.A | Keys.Control:
                        this.ItemsSelectAll();
                        break;
                    case Keys.C | Keys.Control:
                        this.ItemsCopySelectedToClipboard();
                        break;
                    case Keys.V | Keys.Control:
                        this.ItemsPasteFromClipboard();
                        break;
                    case Keys.Delete:
                        this.ItemsDeleteSelected();
                        break;
                    default:
                        //nothing to do
                        break;
                }

            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Shared by ColumnWidthChanged and SizeChanged: scales every column except the one the
        /// user just changed so that all columns together fill the client width minus one pixel; on
        /// a size change no column is excluded. Both handlers are detached while widths are set,
        /// because each Width assignment raises ColumnWidthChanged and would re-enter this method,
        /// and they are attached again before each return.
        /// </summary>
        private void ColumnsResize(object sender, EventArgs e)
        {
            if (!this.ColumnsAutoResize) return;

            lock(this)
            { 
                ListView lw = (ListView)sender;

                lw.SizeChanged -= ColumnsResize;
                lw.ColumnWidthChanged -= ProcessOnColumnWidthChanged;

                int index = -1;
                int totalWidth = 0;
                int resizeWidth = 0;
                int viewWidth = lw.ClientSize.Width - 1;

                // Only a column change supplies a column index; for a size change index stays -1
                // and all columns are scaled.
                if (e is ColumnWidthChangedEventArgs)
                {
                    index = ((ColumnWidthChangedEventArgs)e).ColumnIndex;
                }

                // A client width of one pixel or less leaves nothing to distribute, so the
                // handlers are restored and the widths are left as they are.
                if (viewWidth <= 0) // ListView will not be happy to recalculate columns
                {
                    lw.SizeChanged += ColumnsResize;
                    lw.ColumnWidthChanged += ProcessOnColumnWidthChanged;
                    return;
                }

                // View width, sum all column widths
                for (int i = 0; i < lw.Columns.Count; i++)
                {
                    totalWidth += lw.Columns[i].Width;
                }

                // Sum the widths of columns excluding the changed one
                if (index >= 0)
                {
                    // Example: a client width of 401 gives viewWidth 400; with columns 150, 100
                    // and 200 after column 0 was changed, viewWidth becomes 250 and totalWidth
                    // becomes 300.
                    viewWidth -= lw.Columns[index].Width;
                    totalWidth -= lw.Columns[index].Width;
                }

                // Redistribute the remaining space between all columns
                for (int i = 0; i < lw.Columns.Count; i++)
                {
                    // Each other column keeps its share of totalWidth: continuing the example,
                    // column 1 gets (int)(250 * 100/300) = 83 and column 2 gets 166, so truncation
                    // can leave a pixel or two unused.
                    if (i != index)
                    {
                        float ratio = (float)lw.Columns[i].Width / totalWidth;
                        lw.Columns[i].Width = (int)(viewWidth * ratio);
                        resizeWidth += lw.Columns[i].Width;
                    }
                }

                lw.SizeChanged += ColumnsResize;
                lw.ColumnWidthChanged += ProcessOnColumnWidthChanged;
            }
        }

        /// <summary>
        /// Adapts ColumnWidthChanged to ColumnsResize's EventArgs parameter while keeping the
        /// column index in the args.
        /// </summary>
        private void ProcessOnColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            this.ColumnsResize(sender, e);
        }


        /// <summary>
        /// Runs before the base removal, because the collection raises OnRemoved first. It detaches
        /// the controls of the item's custom subitems from both the map and this view. Any
        /// exception, including a failed cast of the event args, is swallowed.
        /// </summary>
        private void ProcessOnItemsOnRemoved(object sender, EventArgs e)
        {
            try
            {
                foreach (System.Windows.Forms.ListViewItem.ListViewSubItem subitem in ((ListViewItemAddEventArgs)e).ListViewItem.SubItems)
                {
                    // Only subitems of the CustomComponents subitem type carry a control; plain
                    // subitems are skipped.
                    if (subitem is ListViewItem.ListViewSubItem)
                    {
                        Control control = ((ListViewItem.ListViewSubItem)subitem).Control;
                        m_list.Remove(control);
                        this.Controls.Remove(control);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes every child control of this view, not just those in the map, before the base
        /// collection empties.
        /// </summary>
        private void ProcessOnItemsClear(object sender, EventArgs e)
        {
            m_list.Clear();
            this.Controls.Clear();
        }

        /// <summary>
        /// Runs before the item joins the base collection. A subitem whose Control is null, or
        /// whose control is already in the map, makes Dictionary.Add throw; the catch then ends the
        /// loop quietly, so later subitems of that item are not registered.
        /// </summary>
        private void ProcessOnItemsAdded(object sender, EventArgs e)
        {
            try
            {
                foreach (System.Windows.Forms.ListViewItem.ListViewSubItem subitem in ((ListViewItemAddEventArgs)e).ListViewItem.SubItems)
                {
                    if (subitem is ListViewItem.ListViewSubItem)
                    {
                        Control control = ((ListViewItem.ListViewSubItem)subitem).Control;
                        m_list.Add(control, (ListViewItem.ListViewSubItem)subitem);
                        // Adding the control to this view's Controls makes it a child drawn over
                        // the list; WndProc then sets its bounds.
                        this.Controls.Add(control);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Selects every item; not gated by AllowCopyPaste.
        /// </summary>
        public void ItemsSelectAll()
        {
            foreach (System.Windows.Forms.ListViewItem item in this.Items)
            {
                item.Selected = true;
            }
        }

        /// <summary>
        /// Each non-empty clipboard line becomes a new item, split on tabs into the item text and
        /// its subitems.
        /// </summary>
        public void ItemsPasteFromClipboard()
        {
            if (!this.AllowCopyPaste) return;

            string text = Clipboard.GetText();
            if (text.Length > 0)
            {
                // Turning CR into LF makes a CR LF pair into two separators with an empty line
                // between them, which the length check skips. Example: a<tab>b<CR><LF>c gives the
                // lines a<tab>b, an empty line and c, so the result is an item a with subitem b,
                // then an item c.
                text = text.Replace('\r', '\n'); // On the Clipboard, lines are separated by carriage return only
                foreach (string line in text.Split('\n'))
                {
                    if (line.Length > 0)
                    {
                        string[] subitems = line.Split ('\t');
                        this.Items.Add (subitems[0]);
                        for (int i = 1; i < subitems.Length; i ++)
                        {
                            // Subitems are appended to whichever item is last in the collection
                            // after the Add.
                            this.Items[Items.Count - 1].SubItems.Add(subitems[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rows are joined with LF and columns with tabs; SubItems holds the item's own text as its
        /// first entry. Example: two selected items with columns (a, b) and (c) give
        /// a&lt;tab&gt;b&lt;LF&gt;c. With nothing selected, the text stays empty and the clipboard
        /// is left untouched.
        /// </summary>
        public void ItemsCopySelectedToClipboard()
        {
            if (!this.AllowCopyPaste) return;

            StringBuilder text = new StringBuilder();
            SelectedListViewItemCollection SelectedItems = this.SelectedItems;

            try
            {
                foreach (System.Windows.Forms.ListViewItem currentItem in SelectedItems)
                {
                    // Use '\n' and not '\r\n' because Clipboard.SetText is not working right
                    if (text.Length > 0) text.Append("\n");

                    bool first = true;
                    foreach (System.Windows.Forms.ListViewItem.ListViewSubItem subitem in currentItem.SubItems)
                    {
                        if (first) first = false;
                        else text.Append('\t');

                        text.Append(subitem.Text);
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // One can get this exception if text.Length gets too large, so just swallow it (ie don't copy to clipboard)
            }

            if (text.Length > 0)
            {
                Clipboard.SetText(text.ToString());
            }
        }

        /// <summary>
        /// Removes through Items.Remove so that OnRemoved fires and each item's embedded controls
        /// leave the map and this view.
        /// </summary>
        public void ItemsDeleteSelected()
        {
            foreach (System.Windows.Forms.ListViewItem item in this.SelectedItems)
            {
                this.Items.Remove(item);
            }
        }

        /// <summary>
        /// Moves each selected item one place up by swapping it with the item above.
        /// </summary>
        public void ItemsMoveUp()
        {
            SelectedIndexCollection indices = this.SelectedIndices;

            // See if the indices include 0 (the top item)
            // If so, then it cant be moved because its already at the top
            foreach (int itemIndex in indices)
            {
                // An item moves only if it is not already first and the item above it is not also
                // selected. Example: with items 0 and 3 selected, item 0 stays and item 3 swaps
                // with item 2.
                if (itemIndex > 0 && !indices.Contains(itemIndex -1))
                {
                    ListViewItem upperItem = (ListViewItem) this.Items[itemIndex];
                    ListViewItem lowerItem = (ListViewItem) this.Items[itemIndex - 1];

                    // The placeholder takes upperItem out of its slot before it is stored one
                    // place up, so it is not held at two indices; lowerItem then replaces the
                    // placeholder.
                    this.Items[itemIndex] = new ListViewItem();
                    this.Items[itemIndex - 1] = upperItem;
                    this.Items[itemIndex] = lowerItem;
                }
            }
        }

        public void ItemsMoveDown()
        {
            SelectedIndexCollection indices = this.SelectedIndices;

            // We need to start our moving process at the end of the collection
            // because moving one item down will then make it possible to move the next item down.
            for (int i = indices.Count - 1; i >= 0; i--)
            {
                // An item moves only if it is not last and the item below it is not selected; the
                // swap uses the same three steps as ItemsMoveUp.
                int itemIndex = indices[i];
                if (itemIndex < this.Items.Count - 1 && !indices.Contains(itemIndex + 1))
                {
                    ListViewItem upperItem = (ListViewItem) this.Items[itemIndex];
                    ListViewItem lowerItem = (ListViewItem) this.Items[itemIndex + 1];

                    this.Items[itemIndex] = new ListViewItem();
                    this.Items[itemIndex + 1] = upperItem;
                    this.Items[itemIndex] = lowerItem;
                }
            }
        }

        /// <summary>
        /// Returns the first selected item, or null when nothing is selected.
        /// </summary>
        public System.Windows.Forms.ListViewItem ItemSelected
        {
            get
            {
                System.Windows.Forms.ListViewItem item = null;
                SelectedListViewItemCollection selectedCollection = this.SelectedItems;
                if (selectedCollection.Count > 0)
                {
                    if (selectedCollection[0] is ListViewItem)
                        item = (ListViewItem)selectedCollection[0];
                    else
                        item = selectedCollection[0];
                }
                return item;
            }
        }

        /// <summary>
        /// Kinds of change carried by ItemChangedArgs.
        /// </summary>
        public enum ItemChange
        {
            Added = 0,
            Deleted = 1,
            Changed = 2
        }

        /// <summary>
        /// Pairs an ItemChange with the item it concerns; both can be changed after construction.
        /// </summary>
        public class ItemChangedArgs
        {
            private ListViewItem m_item;
            private ItemChange m_change;

            public ItemChange Change
            {
                get
                {
                    return m_change;
                }
                set
                {
                    m_change = value;
                }
            }

            public ListViewItem Item
            {
                get
                {
                    return m_item;
                }
                set
                {
                    m_item = value;
                }
            }

            public ItemChangedArgs(ItemChange change, ListViewItem item)
            {
                m_change = change;
                m_item = item;
            }
        }

        private delegate void ItemChangedDelegate(object sender);

        /// <summary>
        /// Before each paint in Details view, moves every mapped control onto its subitem's current
        /// bounds, so the controls follow the subitems as their positions change; in other views
        /// the controls keep their last position. The base WndProc still handles every message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            int msg = m.Msg;
            if (msg == WM_PAINT)
            {
                if (this.View == View.Details)
                {
                    foreach (KeyValuePair<Control, ListViewItem.ListViewSubItem> ctrl in m_list)
                    {
                        Rectangle controlBounds = ctrl.Value.Bounds;
                        ctrl.Key.Bounds = controlBounds;
                    }
                }
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only suspends and resumes layout; it creates no components.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ResumeLayout(false);
        }
    }
}
