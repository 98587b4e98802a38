/*
 * An in-place text editor laid over a ListView cell. Show copies the cell's text and bounds, Enter
 * or Escape hands focus back to the list, and losing focus hides the box. Escape first restores
 * the text the edit started with.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Twixplorer
{
    /// <summary>
    /// ListViewの項目の上に重ねるラベル編集用テキストボックス。
    /// Enter/Escで編集を終えてフォーカスを所有者に戻す（フォーカスを失うと確定、所有者がLostFocusで処理する）
    /// </summary>
    public class LabelEditorTextBox : TextBox
    {
        private readonly ListView owner;
        private String originalText;

        public LabelEditorTextBox(ListView owner)
        {
            this.owner = owner;
            this.Visible = false;
            owner.Controls.Add(this);
        }

        public void Show(ListViewItem item, Int32 column)
        {
            // Column 0 uses the label bounds, because the first subitem's Bounds span the whole
            // row.
            Rectangle bounds = column == 0 ? item.GetBounds(ItemBoundsPortion.Label) : item.SubItems[column].Bounds;
            this.originalText = item.SubItems[column].Text;
            this.Text = this.originalText;
            // At least 80 pixels wide, so a narrow column still leaves room to type.
            this.SetBounds(bounds.X, bounds.Y, Math.Max(bounds.Width, 80), bounds.Height);
            this.Visible = true;
            this.BringToFront();
            this.Focus();
            this.SelectAll();
        }

        protected override Boolean ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData != Keys.Enter && keyData != Keys.Escape)
                return base.ProcessCmdKey(ref msg, keyData);

            if (keyData == Keys.Escape)
                this.Text = this.originalText;
            // Focusing the owner makes this box lose focus, and OnLostFocus then hides it.
            this.owner.Focus();
            return true;
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            this.Visible = false;
        }
    }
}
