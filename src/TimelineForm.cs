/*
 * The program's main window: one window per timeline, listing its tweets like files in Explorer.
 * Received tweets become TwitterItem rows; the columns, sort, window size and view toggles come
 * from Program.UserSettings and are written back. A post box sends posts and replies, the item
 * menu holds the tweet commands, and a pane on the right shows image and text previews.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Twixplorer.Utils;

namespace Twixplorer
{
    /// <summary>
    /// The timeline starts when the window is first shown and is disposed when the window closes.
    /// Its events arrive on other threads and reach the controls only through InvokeIfAlive.
    /// </summary>
    public class TimelineForm : Form
    {
        // Same order as FolderItem's subitems and ApplicationConfig's column names.
        private static readonly string[] ColumnNames = { "Name", "Creator", "Owner", "Type", "CreatedDate", "UpdatedDate", "Size", "Page" };
        /// <summary>
        /// Indexed in step with ColumnNames: entry i labels column i.
        /// </summary>
        private static readonly string[] ColumnTexts = { "名前", "作成者", "所有者", "種類", "作成日時", "更新日時", "サイズ", "ページ" };

        private readonly Timeline timeline;
        /// <summary>
        /// Rows by status id, so a tweet received again updates its row instead of adding one.
        /// Tweets without an id are not kept here.
        /// </summary>
        private readonly Dictionary<decimal, TwitterItem> items = new Dictionary<decimal, TwitterItem>();
        /// <summary>
        /// Set by BeginReply and cleared when the post box is emptied. While it is set, Post sends
        /// a reply to these items.
        /// </summary>
        private TwitterItem replyMaster;
        private TwitterItem[] replySlaves;
        /// <summary>
        /// Rebuilt on each opening of the item menu, and disposed on the next opening or when the
        /// form closes.
        /// </summary>
        private UserContextMenuStrip userMenu;

        private SortableListView listView;
        private MenuStrip menuStrip;
        private ToolStripMenuItem fileMenu, reloadItem, browseItem, propertyItem, closeItem;
        private ToolStripMenuItem viewMenu, detailsItem, tileItem, largeIconItem, listItem, showUserIconItem, showFullTextItem, columnsItem, previewItem;
        private ContextMenuStrip itemMenu, headerMenu;
        private SplitContainer splitContainer;
        private PreviewPanel previewPanel;
        private QuotePreviewPanel quotePreviewPanel;
        private Panel postPanel;
        private TextBox postTextBox;
        private Button postButton;

        public Account Account { get; private set; }

        public TimelineForm(Account account, Timeline timeline)
        {
            this.Account = account;
            this.timeline = timeline;

            // The controls must exist before the settings below are applied to them.
            InitializeComponent();

            var settings = Program.UserSettings;
            this.Text = timeline.Title ?? "";
            this.Size = settings.WindowSize;
            if (settings.WindowFullScreen)
                this.WindowState = FormWindowState.Maximized;

            // Adds one header per entry of ColumnNames, in that order, so a column's index always
            // matches its name. The Size and Page columns, indexes 6 and 7, are right-aligned.
            for (int i = 0; i < ColumnNames.Length; i++)
            {
                var column = GetColumnSetting(i);
                listView.Columns.Add(new ColumnHeader
                {
                    Name = ColumnNames[i],
                    Text = ColumnTexts[i],
                    Width = column.Visible ? column.Width : 0,
                    TextAlign = i >= 6 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                });
            }
            // The stored display indexes may repeat: a stable sort makes them a permutation.
            var order = Enumerable.Range(0, ColumnNames.Length).OrderBy(i => GetColumnSetting(i).DisplayIndex).ToArray();
            // Example: stored display indexes 0, 2, 2, 1 for the first four columns give order 0,
            // 3, 1, 2. Column 3 is then shown second, and columns 1 and 2 keep their relative
            // order.
            for (int i = 0; i < order.Length; i++)
                listView.Columns[order[i]].DisplayIndex = i;

            listView.Sorting = settings.SortOrder;
            // A stored column outside 0 to 7 is clamped: 12 becomes 7, and -1 becomes 0.
            listView.SortColumn = Math.Max(0, Math.Min(settings.SortColumn, ColumnNames.Length - 1));
            SetView(View.Details);
            showUserIconItem.Checked = settings.ShowUserIcon;
            showFullTextItem.Checked = settings.ShowFullText;

            var oldTimeline = timeline as OldTimeline;
            // An OldTimeline decides for itself; any other timeline allows reloading only if it is
            // a ManualReloadableTimeline.
            reloadItem.Enabled = oldTimeline != null ? oldTimeline.AllowManualReload : timeline is ManualReloadableTimeline;
            browseItem.Enabled = !string.IsNullOrEmpty(timeline.BrowseUri);
            postTextBox.MaxLength = timeline.MaxPostLength;
            previewPanel.Account = account;
            quotePreviewPanel.Account = account;
            FillColumnMenu(columnsItem.DropDownItems);

            listView.ColumnWidthChanged += (sender, e) => SaveColumns();
            // ColumnReordered is raised before the new display indexes take effect, so saving
            // waits for a posted call.
            listView.ColumnReordered += (sender, e) => InvokeIfAlive(SaveColumns);
            // Subscribed last, once every control is ready; OnFormClosed removes both handlers.
            timeline.PropertyChanged += timeline_PropertyChanged;
            timeline.StatusReceived += timeline_StatusReceived;
        }

        /// <summary>
        /// Builds the controls and wires their events. Among docked controls, the last one added is
        /// laid out first: the menu takes the top, the post box the bottom, and the split fills the
        /// rest. Both preview panels fill the right pane, which starts collapsed.
        /// </summary>
        private void InitializeComponent()
        {
            this.listView = new SortableListView();
            this.menuStrip = new MenuStrip();
            this.itemMenu = new ContextMenuStrip();
            this.headerMenu = new ContextMenuStrip();
            this.splitContainer = new SplitContainer();
            this.previewPanel = new PreviewPanel();
            this.quotePreviewPanel = new QuotePreviewPanel();
            this.postPanel = new Panel();
            this.postTextBox = new TextBox();
            this.postButton = new Button();
            this.SuspendLayout();
            //
            // menuStrip
            //
            this.reloadItem = NewMenuItem("最新の情報に更新(&R)", (sender, e) => timeline.Reload());
            this.reloadItem.ShortcutKeys = Keys.F5;
            this.browseItem = NewMenuItem("ブラウザで開く(&B)", browseItem_Click);
            this.propertyItem = NewMenuItem("プロパティ(&R)", (sender, e) => timeline.ShowProperty());
            this.closeItem = NewMenuItem("閉じる(&C)", (sender, e) => Close());
            this.fileMenu = new ToolStripMenuItem("ファイル(&F)");
            this.fileMenu.DropDownItems.AddRange(new ToolStripItem[] { reloadItem, browseItem, new ToolStripSeparator(), propertyItem, new ToolStripSeparator(), closeItem });
            this.detailsItem = NewMenuItem("詳細(&D)", (sender, e) => SetView(View.Details));
            this.tileItem = NewMenuItem("並べて表示(&S)", (sender, e) => SetView(View.Tile));
            this.largeIconItem = NewMenuItem("大アイコン(&G)", (sender, e) => SetView(View.LargeIcon));
            this.listItem = NewMenuItem("一覧(&L)", (sender, e) => SetView(View.List));
            this.showUserIconItem = NewMenuItem("ユーザーアイコンを表示(&U)", showUserIconItem_Click);
            this.showFullTextItem = NewMenuItem("全文を表示(&T)", showFullTextItem_Click);
            this.columnsItem = new ToolStripMenuItem("列の選択(&C)");
            this.columnsItem.DropDownOpening += (sender, e) => FillColumnMenu(columnsItem.DropDownItems);
            this.previewItem = NewMenuItem("プレビュー ウィンドウ(&P)", (sender, e) => SetPreviewVisible(!previewItem.Checked));
            this.viewMenu = new ToolStripMenuItem("表示(&V)");
            this.viewMenu.DropDownItems.AddRange(new ToolStripItem[] { detailsItem, tileItem, largeIconItem, listItem, new ToolStripSeparator(), showUserIconItem, showFullTextItem, new ToolStripSeparator(), columnsItem, previewItem });
            this.menuStrip.Items.AddRange(new ToolStripItem[] { fileMenu, viewMenu });
            //
            // listView
            //
            this.listView.Dock = DockStyle.Fill;
            this.listView.FullRowSelect = true;
            this.listView.HideSelection = false;
            this.listView.AllowColumnReorder = true;
            this.listView.TileColumns = new[] { 1, 3 };
            this.listView.SmallImageList = IconCache.SmallIcons;
            this.listView.LargeImageList = IconCache.LargeIcons;
            this.listView.ContextMenuStrip = this.itemMenu;
            this.listView.HeaderContextMenuStrip = this.headerMenu;
            this.listView.ItemActivate += (sender, e) => OpenItems();
            this.listView.KeyDown += listView_KeyDown;
            this.listView.AfterLabelEdit += listView_AfterLabelEdit;
            this.itemMenu.Opening += itemMenu_Opening;
            this.headerMenu.Opening += (sender, e) => FillColumnMenu(headerMenu.Items);
            //
            // splitContainer: the list on the left, the preview pane on the right
            //
            this.splitContainer.Dock = DockStyle.Fill;
            this.splitContainer.Panel1.Controls.Add(this.listView);
            this.splitContainer.Panel2.Controls.Add(this.previewPanel);
            this.splitContainer.Panel2.Controls.Add(this.quotePreviewPanel);
            this.splitContainer.Panel2Collapsed = true;
            this.previewPanel.Dock = DockStyle.Fill;
            this.quotePreviewPanel.Dock = DockStyle.Fill;
            //
            // postPanel
            //
            this.postTextBox.Dock = DockStyle.Fill;
            this.postTextBox.Multiline = true;
            this.postTextBox.ScrollBars = ScrollBars.Vertical;
            this.postTextBox.KeyDown += postTextBox_KeyDown;
            this.postTextBox.TextChanged += postTextBox_TextChanged;
            this.postButton.Dock = DockStyle.Right;
            this.postButton.Text = "投稿(&P)";
            this.postButton.Click += (sender, e) => Post();
            this.postPanel.Dock = DockStyle.Bottom;
            this.postPanel.Height = 48;
            this.postPanel.Controls.Add(this.postTextBox);
            this.postPanel.Controls.Add(this.postButton);
            //
            // TimelineForm
            //
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.postPanel);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private static ToolStripMenuItem NewMenuItem(string text, EventHandler click)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += click;
            return item;
        }

        #region Opening and closing

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Started only here, once the window handle exists, because tweets reach the list
            // through BeginInvoke, which needs the handle.
            timeline.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            var settings = Program.UserSettings;
            SaveColumns();
            settings.SortColumn = listView.SortColumn;
            settings.SortOrder = listView.Sorting;
            settings.WindowFullScreen = WindowState == FormWindowState.Maximized;
            // A maximized or minimized window stores its normal size from RestoreBounds, so the
            // next window opens at that size.
            settings.WindowSize = WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size;
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Handlers are removed before Dispose, so the timeline cannot raise events into a
            // closed form.
            timeline.PropertyChanged -= timeline_PropertyChanged;
            timeline.StatusReceived -= timeline_StatusReceived;
            timeline.Dispose();
            if (userMenu != null)
                userMenu.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Posts action to the UI thread. It is dropped when the handle does not exist yet or the
        /// form is disposed, and it is checked again when it runs, because the form may close in
        /// between.
        /// </summary>
        private void InvokeIfAlive(MethodInvoker action)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) action(); });
            }
            catch (InvalidOperationException)
            {
                // The window closed in the meantime.
            }
        }

        private void timeline_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only title changes are shown; other properties are ignored here.
            if (e.PropertyName == "Title")
                InvokeIfAlive(() => this.Text = timeline.Title ?? "");
        }

        #endregion

        #region Tweets

        private void timeline_StatusReceived(object sender, TweetWrapperEventArgs e)
        {
            // The timeline clears the args right after raising: copy them now.
            var tweets = new List<TweetWrapper>(e.Tweets);
            // Runs on the timeline's thread; an empty batch posts nothing.
            if (tweets.Count > 0)
                InvokeIfAlive(() => AddTweets(tweets));
        }

        /// <summary>
        /// Runs on the UI thread. Filtered tweets are skipped, a tweet whose id is already listed
        /// refreshes that row, and the rest become new rows. The list is sorted once, after the
        /// whole batch.
        /// </summary>
        private void AddTweets(IList<TweetWrapper> tweets)
        {
            var settings = Program.UserSettings;
            listView.Updating(() =>
            {
                foreach (var tweet in tweets)
                {
                    if (Program.IsFiltering(tweet))
                        continue;
                    TwitterItem listed;
                    if (tweet.HasId && items.TryGetValue(tweet.Id, out listed))
                    {
                        listed.Update(tweet);
                        continue;
                    }
                    var item = new TwitterItem(tweet, settings.ShowUserIcon, settings.ShowFullText);
                    // Tweets without an id are always added as new rows, even when they repeat.
                    if (tweet.HasId)
                        items[tweet.Id] = item;
                    listView.Add(item);
                }
            });
            listView.Sort();
        }

        private TwitterItem[] GetSelectedItems()
        {
            return listView.SelectedItems.Cast<TwitterItem>().ToArray();
        }

        /// <summary>
        /// Returns the focused row if it is selected, else the first selected row, else null. With
        /// rows 2 and 5 selected and row 5 focused, row 5 is the master.
        /// </summary>
        private TwitterItem GetMasterItem(TwitterItem[] selected)
        {
            var focused = listView.FocusedItem as TwitterItem;
            return focused != null && focused.Selected ? focused : selected.FirstOrDefault();
        }

        private void OpenItems()
        {
            foreach (var item in GetSelectedItems())
                item.Action(this, Account);
        }

        // Favourite and retweet states change in callbacks on other threads: refresh a bit later.
        private void UpdateLater(TwitterItem[] targets)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 2000 };
            timer.Tick += (sender, e) =>
            {
                timer.Dispose();
                foreach (var item in targets.Where(item => item.ListView != null))
                    item.Update(item.Status);
            };
            timer.Start();
        }

        private void itemMenu_Opening(object sender, CancelEventArgs e)
        {
            // The menu is rebuilt on every opening, so the items and the user submenu from the
            // last opening are disposed first.
            foreach (var old in itemMenu.Items.Cast<ToolStripItem>().ToArray())
                old.Dispose();
            itemMenu.Items.Clear();
            if (userMenu != null)
                userMenu.Dispose();
            userMenu = null;

            // Where the header is not a native child (Mono), a click on it lands here.
            var point = listView.PointToClient(Cursor.Position);
            var top = listView.TopItem;
            // The header band runs from the top of the list to the first visible row. With no
            // rows, it is taken as the font height plus 6, for example 18 pixels for a 12-pixel
            // font.
            if (listView.View == View.Details && point.Y >= 0 && point.Y < (top != null ? top.Bounds.Top : Font.Height + 6))
            {
                e.Cancel = true;
                headerMenu.Show(Cursor.Position);
                return;
            }

            var selected = GetSelectedItems();
            var master = GetMasterItem(selected);
            // With no selected row, the menu does not open.
            if (master == null)
            {
                e.Cancel = true;
                return;
            }
            var status = master.Status;
            var screenName = Account.ScreenName;
            var menu = itemMenu.Items;

            var open = menu.Add("開く(&O)", null, (s, a) => OpenItems());
            open.Font = new Font(open.Font, FontStyle.Bold);
            menu.Add(new ToolStripSeparator());
            menu.Add("返信(&R)", null, (s, a) => BeginReply(master, selected, false, false));
            menu.Add("全員に返信(&A)", null, (s, a) => BeginReply(master, selected, false, true));
            menu.Add("引用(&Q)", null, (s, a) => BeginReply(master, selected, true, false));

            // The label follows the master row: when its favorite state is false or unknown, the
            // command adds. The click applies that same value to every selected row that can be
            // favorited, whatever each row's own state.
            if (status.IsFavoritable(screenName))
            {
                var value = status.IsFavorited != true;
                menu.Add(value ? "お気に入りに追加(&F)" : "お気に入りから削除(&F)", null, (s, a) =>
                {
                    var targets = selected.Where(item => item.Status.IsFavoritable(screenName)).ToArray();
                    foreach (var item in targets)
                        item.SetFavorite(Account, value);
                    UpdateLater(targets);
                });
            }
            if (status.IsRetweetable(screenName))
            {
                // As with favorites, the master's state picks retweet or undo for all retweetable
                // selected rows.
                var value = status.IsRetweeted != true;
                menu.Add(value ? "リツイート(&T)" : "リツイートを取り消す(&T)", null, (s, a) =>
                {
                    var targets = selected.Where(item => item.Status.IsRetweetable(screenName)).ToArray();
                    foreach (var item in targets)
                        item.Retweet(Account, value);
                    UpdateLater(targets);
                });
            }
            if (status.IsDeletable(screenName))
            {
                menu.Add("削除(&D)", null, (s, a) =>
                {
                    foreach (var item in selected.Where(item => item.Status.IsDeletable(screenName)))
                    {
                        // The row leaves the list and the id map right after Delete returns.
                        item.Status.Delete(Account);
                        items.Remove(item.Status.Id);
                        listView.Items.Remove(item);
                    }
                });
            }

            menu.Add(new ToolStripSeparator());
            // Kept in the field so the next opening, or OnFormClosed, can dispose it. Balloons
            // from it point at the master row.
            userMenu = new UserContextMenuStrip(Account, this) { User = status.User, BalloonTarget = master };
            menu.Add(new ToolStripMenuItem(string.Format("@{0}(&U)", status.User.ScreenName)) { DropDown = userMenu });

            // A tweet without include items is treated as having none.
            var includeItems = status.IncludeItems ?? new List<TweetWrapper.IncludeItem>().AsReadOnly();
            if (includeItems.Count > 0)
            {
                menu.Add(new ToolStripSeparator());
                foreach (var includeItem in includeItems)
                {
                    var target = includeItem;
                    menu.Add(Program.ConvertToSingleLineControlText(includeItem.Text), null,
                        (s, a) => target.Action(new TweetWrapper.IncludeItem.ActionContext(this, Account, master)));
                }
            }
            var uris = includeItems.OfType<TweetWrapper.IncludeItem.Uri>().ToArray();
            // Shown when any URI is from an image service; the click calls SaveAllImages on every
            // URI of the tweet.
            if (uris.Any(uri => uri.ServiceType is TweetWrapper.IncludeItem.Uri.Service.Image))
            {
                menu.Add(new ToolStripSeparator());
                menu.Add("すべての画像を保存(&S)", null, (s, a) =>
                {
                    foreach (var uri in uris)
                        uri.SaveAllImages(this, Account);
                });
            }
        }

        /// <summary>
        /// F2 opens the label editor over the focused row. The editor is filled with the reply
        /// mentions, and the caret is placed where GetReplyToText says.
        /// </summary>
        private void listView_KeyDown(object sender, KeyEventArgs e)
        {
            var item = listView.FocusedItem;
            if (e.KeyCode == Keys.F2 && item != null)
            {
                var text = item.Text;
                // Label editing is on only for this call: on Mono a click on a selected item would
                // start it too.
                listView.LabelEdit = true;
                item.BeginEdit();
                listView.LabelEdit = false;
                if (!listView.LabelEditor.Visible)
                {
                    // Mono focuses its own edit box first, which takes the focus back: show again.
                    item.Text = text;
                    listView.LabelEditor.Show(item, 0);
                    item.Text = " ";
                }
                // The editor starts with the reply's mentions, as the post box does.
                int cursor;
                var twitterItem = (TwitterItem)item;
                listView.LabelEditor.Text = timeline.GetReplyToText(twitterItem, new[] { twitterItem }, false, false, out cursor);
                listView.LabelEditor.Select(cursor, 0);
                e.Handled = true;
            }
        }

        // F2: the edited name is sent as a reply to the item, which keeps its name.
        private void listView_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            e.CancelEdit = true;
            var item = listView.Items[e.Item] as TwitterItem;
            var text = (e.Label ?? "").Trim();
            int cursor;
            // Nothing is sent for an empty text, an unchanged name, or just the prefilled
            // mentions.
            if (item == null || text.Length == 0 || text == item.Text
                || text == timeline.GetReplyToText(item, new[] { item }, false, false, out cursor).Trim())
                return;
            // Sent on a background thread so the UI does not wait; success is shown in a balloon
            // at the row.
            new Thread(() =>
            {
                if (timeline.Reply(text, item, new[] { item }))
                    MessageBalloon.ShowInfoBalloon(item, "リプライ", "ポストしました");
            }) { IsBackground = true }.Start();
        }

        #endregion

        #region Post box

        /// <summary>
        /// Fills the post box with the reply text and switches the box to reply mode. The caret is
        /// clamped to the text, so cursor 20 in a 15-character text goes to 15.
        /// </summary>
        private void BeginReply(TwitterItem master, TwitterItem[] slaves, bool isQuoted, bool replyToAll)
        {
            int cursor;
            var text = timeline.GetReplyToText(master, slaves, isQuoted, replyToAll, out cursor);
            postTextBox.Text = text;
            replyMaster = master;
            replySlaves = slaves;
            postButton.Text = "返信(&P)";
            postTextBox.Focus();
            postTextBox.Select(Math.Min(cursor, postTextBox.TextLength), 0);
        }

        private void postTextBox_TextChanged(object sender, EventArgs e)
        {
            // Emptying the box leaves reply mode, so the next post is a plain post.
            if (postTextBox.TextLength == 0 && replyMaster != null)
            {
                replyMaster = null;
                replySlaves = null;
                postButton.Text = "投稿(&P)";
            }
        }

        private void postTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && e.Control)
            {
                // Ctrl+Enter posts, and suppressing the key keeps the newline out of the box.
                e.SuppressKeyPress = true;
                Post();
            }
        }

        private void Post()
        {
            var text = postTextBox.Text;
            // ReadOnly doubles as the busy flag: while a post is in flight, further Post calls
            // return at once.
            if (text.Trim().Length == 0 || postTextBox.ReadOnly)
                return;
            // The reply targets are copied now, so the thread replies to the ones chosen at send
            // time.
            var master = replyMaster;
            var slaves = replySlaves;
            postTextBox.ReadOnly = true;
            postButton.Enabled = false;
            new Thread(() =>
            {
                var posted = master == null ? timeline.Post(text) : timeline.Reply(text, master, slaves);
                // The box unlocks on the UI thread. Its text is cleared only when the post
                // succeeded, so a failed text can be sent again.
                InvokeIfAlive(() =>
                {
                    postTextBox.ReadOnly = false;
                    postButton.Enabled = true;
                    if (posted)
                        postTextBox.Clear();
                });
            }) { IsBackground = true }.Start();
        }

        #endregion

        #region Menu

        private void SetView(View view)
        {
            // The check marks read the view back from the list rather than from the argument.
            listView.View = view;
            detailsItem.Checked = listView.View == View.Details;
            tileItem.Checked = listView.View == View.Tile;
            largeIconItem.Checked = listView.View == View.LargeIcon;
            listItem.Checked = listView.View == View.List;
        }

        private void showUserIconItem_Click(object sender, EventArgs e)
        {
            // Flips the menu check, stores it in the settings and applies it to every row; rows
            // added later read it from the settings in AddTweets.
            var value = Program.UserSettings.ShowUserIcon = showUserIconItem.Checked = !showUserIconItem.Checked;
            listView.Updating(() =>
            {
                foreach (TwitterItem item in listView.Items)
                    item.ShowUserIcon = value;
            });
        }

        private void showFullTextItem_Click(object sender, EventArgs e)
        {
            var value = Program.UserSettings.ShowFullText = showFullTextItem.Checked = !showFullTextItem.Checked;
            listView.Updating(() =>
            {
                foreach (TwitterItem item in listView.Items)
                    item.ShowFullText = value;
            });
        }

        private void browseItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the address with the system's default handler; any failure is reported in
                // a balloon on this window.
                Process.Start(timeline.BrowseUri);
            }
            catch (Exception ex)
            {
                MessageBalloon.ShowErrorBalloon(this, "ブラウザ", "ブラウザを開けませんでした。", ex);
            }
        }

        #endregion

        #region Columns

        private ApplicationConfig.WindowColumn GetColumnSetting(int index)
        {
            // A column missing from the settings is added there with width 96, a display index
            // equal to its position, and visible. Later calls then find the same object.
            var columns = Program.UserSettings.WindowColumns;
            var column = columns.FirstOrDefault(c => c.Name == ColumnNames[index]);
            if (column == null)
                columns.Add(column = new ApplicationConfig.WindowColumn(ColumnNames[index], 96, index, true));
            return column;
        }

        // A hidden column has width 0 on screen; its setting keeps the width to restore.
        private void SaveColumns()
        {
            for (int i = 0; i < ColumnNames.Length; i++)
            {
                // Visibility comes from the on-screen width, and the display index is read back
                // after any reordering.
                var setting = GetColumnSetting(i);
                var column = listView.Columns[i];
                setting.Visible = column.Width > 0;
                if (setting.Visible)
                    setting.Width = column.Width;
                setting.DisplayIndex = column.DisplayIndex;
            }
        }

        /// <summary>
        /// Rebuilt on every opening so the checks match the current widths. The Name column, index
        /// 0, cannot be hidden.
        /// </summary>
        private void FillColumnMenu(ToolStripItemCollection menu)
        {
            foreach (var old in menu.Cast<ToolStripItem>().ToArray())
                old.Dispose();
            menu.Clear();
            for (int i = 0; i < ColumnNames.Length; i++)
            {
                var index = i;
                var item = new ToolStripMenuItem(ColumnTexts[i]) { Checked = listView.Columns[i].Width > 0, Enabled = i != 0 };
                item.Click += (sender, e) => ToggleColumn(index);
                menu.Add(item);
            }
        }

        private void ToggleColumn(int index)
        {
            var column = listView.Columns[index];
            var setting = GetColumnSetting(index);
            // Hiding sets width 0. Showing restores the saved width, but at least 24 pixels, so a
            // saved 10 shows as 24. SaveColumns then records the change.
            column.Width = column.Width > 0 ? 0 : Math.Max(setting.Width, 24);
            SaveColumns();
        }

        #endregion

        #region Preview

        private void SetPreviewVisible(bool visible)
        {
            // The splitter is placed at 3/5 of the width only when the pane opens from collapsed,
            // for example 600 of 1000. Windows 200 pixels wide or narrower keep the current split.
            if (visible && splitContainer.Panel2Collapsed)
            {
                splitContainer.Panel2Collapsed = false;
                if (splitContainer.Width > 200)
                    splitContainer.SplitterDistance = splitContainer.Width * 3 / 5;
            }
            splitContainer.Panel2Collapsed = !visible;
            previewItem.Checked = visible;
        }

        private void ShowPreview(Control panel)
        {
            // Exactly one of the two panels stays visible in the shared pane.
            previewPanel.Visible = panel == previewPanel;
            quotePreviewPanel.Visible = panel == quotePreviewPanel;
            SetPreviewVisible(true);
        }

        public void OpenImagePreview(ImagePreviewable image)
        {
            ShowPreview(previewPanel);
            previewPanel.Show(image);
        }

        /// <summary>
        /// A single-image preview: the file name comes from the URI, and the screen name serves as
        /// the title.
        /// </summary>
        public void OpenImagePreview(string uri, string screenName)
        {
            OpenImagePreview(new PreviewPanel.Context
            {
                ImageLocations = new[] { uri },
                FileNames = new[] { Network.GetUriFileName(uri) },
                ScreenName = screenName,
                Title = screenName,
                Uri = uri,
            });
        }

        // A comic has several pages: the pane gets most of the window and the keys turn pages.
        public void OpenComicPreview(ImagePreviewable image)
        {
            OpenImagePreview(image);
            // The list keeps a third of the width, for example 300 of 900, and the focused pane
            // takes the keys.
            if (splitContainer.Width > 200)
                splitContainer.SplitterDistance = splitContainer.Width / 3;
            previewPanel.Focus();
        }

        public void OpenTextPreview(TweetWrapper tweet, string postId, string reblogKey, string title, string body)
        {
            // A text preview is a link preview without an address.
            quotePreviewPanel.Show(tweet, postId, reblogKey, null, title, body);
            ShowPreview(quotePreviewPanel);
        }

        public void OpenLinkPreview(TweetWrapper tweet, string postId, string reblogKey, string uri, string title, string body)
        {
            quotePreviewPanel.Show(tweet, postId, reblogKey, uri, title, body);
            ShowPreview(quotePreviewPanel);
        }

        public void OpenQuotePreview(TweetWrapper tweet, string postId, string reblogKey, string uri, string title, string body)
        {
            OpenLinkPreview(tweet, postId, reblogKey, uri, title, body);
        }

        #endregion

        #region Opening timelines

        /// <summary>
        /// Each helper opens a new window with a new timeline; no open window is reused.
        /// </summary>
        public static void ShowUserTimeline(Account account, string screenName)
        {
            new TimelineForm(account, new UserTimeline(account, screenName)).Show();
        }

        public static void ShowReplies(Account account, string screenName, decimal id)
        {
            new TimelineForm(account, new TreeTimeline(account, screenName, id)).Show();
        }

        public static void ShowSearchResults(Account account, string text)
        {
            new TimelineForm(account, new SearchTimeline(account, new SearchTimeline.Query { Text = text, IsIncludeRetweets = true })).Show();
        }

        public static void ShowFavorites(Account account, string screenName)
        {
            new TimelineForm(account, new FavoritesTimeline(account, screenName)).Show();
        }

        public static void ShowFavorited(Account account, string screenName)
        {
            new TimelineForm(account, new FavoritedTimeline(account, screenName)).Show();
        }

        public static void ShowList(Account account, string screenName, string listName)
        {
            new TimelineForm(account, new ListTimeline(account, screenName, listName)).Show();
        }

        public static void ShowPickup(Account account, decimal id)
        {
            new TimelineForm(account, new PickupTimeline(account, id)).Show();
        }

        public static void ShowTwitpicUserTimeline(Account account, string screenName)
        {
            new TimelineForm(account, new TwitpicUserTimeline(account, screenName)).Show();
        }

        #endregion
    }
}
