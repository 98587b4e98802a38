/*
 * Extends ListView to sort rows by the Tag values of the clicked column. It tints the sort column
 * in Details view and greys the configured columns in Tile view. A right-click on the header opens
 * a separate menu, and the built-in label editing is replaced by a LabelEditor textbox. The shared
 * Sorter holds the sort column and order, which ColumnClick, SortColumn, Add and the View setter
 * all read. TileColumns drives the tile colouring and the native tile layout set for each added
 * item.
 */
namespace Twixplorer
{
    #region Using Directives

    using System;
    using System.Collections;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;

    #endregion

    internal class SortableListView : ListView
    {
        /// <summary>
        /// Background for the sort column's subitems while in Details view.
        /// </summary>
        static readonly Color SortColumnBackColor = Color.FromArgb(247, 247, 247);
        /// <summary>
        /// Foreground for the TileColumns subitems while in Tile view.
        /// </summary>
        static readonly Color TileColumnForeColor = Color.FromArgb(128, 128, 128);

        #region Class Data Members

        private const int WM_CONTEXTMENU = 0x007B;
        private const int LVM_FIRST = 0x1000;
        /// <summary>
        /// ListView tile-info message, sent by SetTileViewColumns to choose which columns a tile
        /// shows.
        /// </summary>
        private const int LVM_SETTILEINFO = LVM_FIRST + 164;

        private Sorter sorter;

        /// <summary>
        /// Gets the handle of the specified window's dialog item.
        /// </summary>
        [DllImport("User32", EntryPoint = "GetDlgItem")]
        public static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

        /// <summary>
        /// The overload takes LVTILEINFO by reference so the struct is marshalled as a pointer in
        /// lParam.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint SendMessage(IntPtr window, int msg, IntPtr wParam, ref LVTILEINFO lParam);

        #endregion

        #region Class Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SortableListView"/> class.
        /// </summary>
        public SortableListView()
        {
            // One Sorter serves as the control's comparer and as the backing store for SortColumn
            // and Sorting. It starts at column -1, where every comparison returns 0.
            this.ListViewItemSorter = this.sorter = new Sorter();

            // Starts empty rather than null, so Add and SetTileViewColumns can always iterate and
            // copy it.
            this.TileColumns = new int[0];

            this.InitializeComponent();

            this.LabelEditor = new LabelEditorTextBox(this);
            this.LabelEditor.MaxLength = 140;
            // Losing focus is the only point where an edit is committed.
            this.LabelEditor.LostFocus += this.LabelEditor_LostFocus;
        }

        #endregion

        #region Class Properties

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:System.Windows.Forms.Control"/> has a double buffer.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if the Control is always double buffering; otherwise, <see langword="false" />. The default is <see langword="false" />.
        /// </value>
        protected override bool DoubleBuffered
        {
            // Always reports true, and the setter discards assignments, so double buffering cannot
            // be turned off.
            get { return true; }
            set { }
        }

        public int[] TileColumns { get; set; }

        public View View
        {
            get { return base.View; }
            set
            {
                var sortColumnIndexes = new int[0];
                var sortColumnColor = Color.Black;
                // Recolouring happens before base.View changes, because the checks compare the
                // current view with the new one. For example, going from Details to Tile resets
                // the sort column to BackColor and greys TileColumns.
                if (this.IsChangingTo(base.View, value, View.Details))
                {
                    sortColumnIndexes = new int[] { this.SortColumn };
                    sortColumnColor = SortColumnBackColor;
                }
                else if (this.IsChangingFrom(View, value, View.Details))
                {
                    sortColumnIndexes = new int[] { this.SortColumn };
                    sortColumnColor = this.BackColor;
                }
                // With no sort column yet (-1) there is no sort column to recolour.
                if (this.SortColumn == -1)
                    sortColumnIndexes = new int[0];

                var tileColumnIndexes = new int[0];
                var tileColumnColor = Color.Black;
                if (this.IsChangingTo(base.View, value, View.Tile))
                {
                    tileColumnIndexes = this.TileColumns;
                    tileColumnColor = TileColumnForeColor;
                }
                else if (this.IsChangingFrom(View, value, View.Tile))
                {
                    tileColumnIndexes = this.TileColumns;
                    tileColumnColor = this.ForeColor;
                }
                // Both colour changes are applied to every item in a single BeginUpdate/EndUpdate
                // pass.
                this.SetColumnColor(sortColumnIndexes, sortColumnColor, tileColumnIndexes, tileColumnColor);

                base.View = value;
            }
        }

        public LabelEditorTextBox LabelEditor { get; private set; }

        #endregion

        private bool IsChangingTo<T>(T current, T other, T to)
        {
            // True only on entry: for example, current Tile and new Details with target Details
            // gives true, while Details to Details gives false.
            return !current.Equals(to) && other.Equals(to);
        }

        private bool IsChangingFrom<T>(T current, T other, T from)
        {
            return current.Equals(from) && !other.Equals(from);
        }

        /// <summary>
        /// Starts as an empty handler so the event can be raised without a null check.
        /// </summary>
        EventHandler ContextMenuOpeningEvent = (sender, e) => { };

        #region Class Methods

        /// <summary>
        /// Handles the ColumnClick event of the SortableListView control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="T:System.Windows.Forms.ColumnClickEventArgs"/> instance containing the event data.</param>
        private void SortableListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // A new column always starts ascending. Clicking the same column again toggles the
            // order, so two clicks on column 2 give ascending and then descending.
            if (e.Column != this.SortColumn)
            {
                this.Sorting = SortOrder.Ascending;
            }
            else
            {
                this.Sorting = this.Sorting == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            }

            // The order is set before the column, so a single Sort call uses both.
            this.SortColumn = e.Column;
            this.Sort();
        }

        public int SortColumn
        {
            get { return this.sorter.Column; }
            set
            {
                if (this.sorter.Column == value)
                {
                    return;
                }

                // Inside the lambda, this.SortColumn still returns the old column because
                // sorter.Column is assigned last. This lets each row's old column be cleared and
                // its new one tinted. The tint is applied whatever the current view is.
                this.Updating(() =>
                {
                    foreach (ListViewItem sub in this.Items)
                    {
                        if (this.SortColumn != -1)
                            sub.SubItems[this.SortColumn].BackColor = this.BackColor;
                        sub.SubItems[value].BackColor = SortColumnBackColor;
                    }
                    this.sorter.Column = value;
                });
            }
        }

        public SortOrder Sorting
        {
            get { return this.sorter.Order; }
            set { this.sorter.Order = value; }
        }

        public void Add(ListViewItem item)
        {
            switch (this.View)
            {
                case View.Details:
                    // In Details view this indexes SubItems by SortColumn; before any sort column
                    // is set (-1) nothing is tinted.
                    if (this.SortColumn != -1)
                        item.SubItems[this.SortColumn].BackColor = SortColumnBackColor;
                    break;
                case View.Tile:
                    foreach (var i in this.TileColumns) item.SubItems[i].ForeColor = TileColumnForeColor;
                    break;
            }

            // Subitem colours only take effect when the item's own style is not applied to its
            // subitems.
            item.UseItemStyleForSubItems = false;
            this.Items.Add(item);

            // Runs after Items.Add because it needs the item's index in the control.
            this.SetTileViewColumns(item);
        }

        [System.ComponentModel.Category("Behavior")]
        public ContextMenuStrip HeaderContextMenuStrip
        {
            get;
            set;
        }

        [System.ComponentModel.Category("Action")]
        public event EventHandler ContextMenuOpening
        {
            add { this.ContextMenuOpeningEvent += value; }
            remove { this.ContextMenuOpeningEvent -= value; }
        }

        /// <summary>
        /// The message is taken by value, so base.WndProc handles a local copy.
        /// </summary>
        private void WMContextMenu(Message m)
        {
            var contextMenuStrip = this.ContextMenuStrip;
            try
            {
                // WParam holds the window that was right-clicked. Matching the list's child with
                // ID 0 selects the header menu, and only clicks outside the header raise
                // ContextMenuOpening.
                if (m.WParam == GetDlgItem(this.Handle, 0))
                {
                    this.ContextMenuStrip = this.HeaderContextMenuStrip;
                }
                else
                {
                    this.ContextMenuOpeningEvent(this, EventArgs.Empty);
                }
                base.WndProc(ref m);
            }
            finally
            {
                // Restored in finally, so the header menu is swapped in only for this one message
                // even if handling throws.
                this.ContextMenuStrip = contextMenuStrip;
            }
        }

        /// <summary>
        /// Processes Windows messages.
        /// </summary>
        /// <param name="m">The message to process.</param>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            switch (m.Msg)
            {
                case WM_CONTEXTMENU:
                    this.WMContextMenu(m);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SortableListView
            // 
            this.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.SortableListView_ColumnClick);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Compares items by Tag: column 0 uses the item's own Tag, and other columns use the
        /// subitem's Tag. Every compared Tag must be a non-null IComparable of a mutually
        /// comparable type, or the cast or the CompareTo call throws.
        /// </summary>
        public class Sorter : IComparer
        {
            #region Class Properties

            /// <summary>
            /// Gets or sets the column.
            /// </summary>
            /// <value>The column.</value>
            public int Column { get; set; }

            /// <summary>
            /// Gets or sets the order.
            /// </summary>
            /// <value>The order.</value>
            public SortOrder Order { get; set; }

            #endregion

            #region Class Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="Sorter"/> class.
            /// </summary>
            public Sorter()
            {
                this.Column = -1;
                this.Order = SortOrder.None;
            }

            #endregion

            #region IComparer Members

            /// <summary>
            /// Compares the specified x.
            /// </summary>
            /// <param name="x">The x.</param>
            /// <param name="y">The y.</param>
            /// <returns></returns>
            public int Compare(object x, object y)
            {
                // With no column or no order set, all items compare equal.
                if (this.Column == -1)
                {
                    return 0;
                }

                if (this.Order == SortOrder.None)
                {
                    return 0;
                }

                ListViewItem itemX = (ListViewItem)x;
                ListViewItem itemY = (ListViewItem)y;

                IComparable compX = (IComparable)(this.Column == 0 ? itemX.Tag : itemX.SubItems[this.Column].Tag);
                IComparable compY = (IComparable)(this.Column == 0 ? itemY.Tag : itemY.SubItems[this.Column].Tag);

                int order = compX.CompareTo(compY);
                // Descending negates the result: Tags 3 and 5 give a negative value ascending and
                // a positive value descending.
                if (this.Order == SortOrder.Descending)
                {
                    return -order;
                }
                else
                {
                    return order;
                }
            }

            #endregion
        }

        /// <summary>
        /// Sequential layout so the fields marshal in the order the native tile-info structure
        /// expects. puColumns carries the column array address as a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LVTILEINFO
        {
            internal int cbSize;
            internal int iItem;
            internal int cColumns;
            internal IntPtr puColumns;
        }

        private void SetTileViewColumns(ListViewItem item)
        {
            // Copies TileColumns into unmanaged memory, because the message takes a pointer to an
            // int array. The buffer is freed once SendMessage returns.
            var ptr = Marshal.AllocHGlobal(sizeof(int) * this.TileColumns.Length);
            try
            {
                Marshal.Copy(this.TileColumns, 0, ptr, this.TileColumns.Length);

                LVTILEINFO info = new LVTILEINFO();
                info.cbSize = Marshal.SizeOf(typeof(LVTILEINFO));
                info.cColumns = this.TileColumns.Length;
                info.puColumns = ptr;
                info.iItem = item.Index;

                SendMessage(this.Handle, LVM_SETTILEINFO, IntPtr.Zero, ref info);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Applies background colours to the backIndexes subitems and foreground colours to the
        /// foreIndexes subitems of every item, in one update pass.
        /// </summary>
        private void SetColumnColor(int[] backIndexes, Color backColor
            , int[] foreIndexes, Color foreColor)
        {
            this.Updating(() =>
            {
                foreach (ListViewItem item in this.Items)
                {
                    foreach (var index in backIndexes)
                    {
                        item.SubItems[index].BackColor = backColor;
                    }
                    foreach (var index in foreIndexes)
                    {
                        item.SubItems[index].ForeColor = foreColor;
                    }
                }
            });
        }

        /// <summary>
        /// Updatings the specified action.
        /// </summary>
        /// <param name="action">The action.</param>
        public void Updating(Action action)
        {
            // EndUpdate sits in finally so painting resumes even when the action throws.
            this.BeginUpdate();
            try { action(); }
            finally { this.EndUpdate(); }
        }

        #endregion

        #region LabelEdit Methods

        /// <summary>
        /// Holds the item's original text while the editor covers it, so LabelEditor_LostFocus can
        /// put it back.
        /// </summary>
        string editLabelText;

        protected override void OnBeforeLabelEdit(LabelEditEventArgs e)
        {
            base.OnBeforeLabelEdit(e);

            // Handlers that already cancelled the edit keep it cancelled, and no custom editor
            // opens.
            if (e.CancelEdit)
            {
                return;
            }

            // Cancels the native edit so only LabelEditor is shown. The item text is blanked to a
            // space so it doesn't show through under the editor.
            e.CancelEdit = true;

            this.editLabelText = this.FocusedItem.Text;
            this.LabelEditor.Show(this.FocusedItem, 0);
            this.FocusedItem.Text = " ";
        }

        private void LabelEditor_LostFocus(object sender, EventArgs e)
        {
            LabelEditEventArgs ev = new LabelEditEventArgs(this.FocusedItem.Index, this.LabelEditor.Text);
            // Restores the original text before raising AfterLabelEdit, so handlers see the
            // unchanged item plus the proposed text in the event args.
            this.FocusedItem.Text = this.editLabelText;
            this.OnAfterLabelEdit(ev);

            // A cancelled edit or an empty editor leaves the original text. For example, clearing
            // the box and leaving it changes nothing.
            if (ev.CancelEdit || string.IsNullOrEmpty(this.LabelEditor.Text))
            {
                return;
            }

            this.FocusedItem.Text = this.LabelEditor.Text;
        }

        #endregion
    }
}
