/*
 * A list-view row that shows a file-like entry in eight columns: the item text, then seven
 * sub-items created empty in a fixed order by the constructor. Each property reads back from its
 * sub-item or from a backing field. Each protected setter writes the display text and also stores
 * a value in the cell's Tag. Date and page cells keep the raw value in Tag, while the name,
 * creator, owner, type and size cells keep their text. Subclasses fill the row through these
 * setters.
 */
using System;
using System.Windows.Forms;

namespace Twixplorer
{
    public class FolderItem : ListViewItem
    {
        private ListViewSubItem creatorSubItem;
        private ListViewSubItem ownerSubItem;
        private ListViewSubItem typeSubItem;
        private ListViewSubItem createdDateSubItem;
        private DateTime createdDate;
        private ListViewSubItem updatedDateSubItem;
        private DateTime updatedDate;
        private ListViewSubItem sizeSubItem;
        private int size;
        private ListViewSubItem pageSubItem;
        private int page;
        public bool Visible { get; set; }

        // ②サブアイテムを作成/追加しています。
        public FolderItem() : base()
        {
            // The order of these Add calls fixes the column order: the item text is column 0, then
            // creator, owner, type, created, updated, size and page are 1 to 7. Every cell starts
            // as "", so a getter returns an empty string until its setter runs.
            creatorSubItem = SubItems.Add("");
            ownerSubItem = SubItems.Add("");
            typeSubItem = SubItems.Add("");
            createdDateSubItem = SubItems.Add("");
            updatedDateSubItem = SubItems.Add("");
            sizeSubItem = SubItems.Add("");
            pageSubItem = SubItems.Add("");

            // Rows start visible. Nothing in this class reads or changes the flag afterwards.
            Visible = true;
        }


        public string FileName
        {
            get { return Text; }
            protected set
            {
                this.Text = value;
                this.Tag = value;
            }
        }

        public string Creator
        {
            get { return creatorSubItem.Text; }
            protected set
            {
                creatorSubItem.Text = value;
                creatorSubItem.Tag = value;
            }
        }

        public string Owner
        {
            get { return ownerSubItem.Text; }
            protected set
            {
                ownerSubItem.Text = value;
                ownerSubItem.Tag = value;
            }
        }

        public string TypeText
        {
            get { return typeSubItem.Text; }
            protected set
            {
                typeSubItem.Text = value;
                typeSubItem.Tag = value;
            }
        }

        public DateTime CreatedDate
        {
            get { return createdDate; }
            protected set
            {
                this.createdDate = value;
                // ToLocalTime treats a value whose Kind is Unspecified as UTC before converting.
                // In this custom format the "/" is the current culture's date separator, so the
                // text can vary by culture.
                this.createdDateSubItem.Text = value.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
                this.createdDateSubItem.Tag = value;
            }
        }

        public DateTime UpdatedDate
        {
            get { return updatedDate; }
            protected set
            {
                this.updatedDate = value;
                this.updatedDateSubItem.Text = value.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
                this.updatedDateSubItem.Tag = value;
            }
        }

        public int Size
        {
            get { return size; }
            protected set
            {
                this.size = value;
                // The number is shown as given, with no unit conversion. For example, 1234 becomes
                // "1,234 KB" under a culture whose group separator is a comma.
                this.sizeSubItem.Text = string.Format("{0:#,0} KB", value);
                this.sizeSubItem.Tag = sizeSubItem.Text;
            }
        }

        public int Page
        {
            get { return page; }
            protected set
            {
                this.page = value;
                // A page of 0 shows a blank cell, while Tag still holds 0.
                this.pageSubItem.Text = value == 0 ? "" : string.Format("{0}", value);
                this.pageSubItem.Tag = value;
            }
        }
    }
}
