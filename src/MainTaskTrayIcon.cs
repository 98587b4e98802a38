/*
 * Builds the tray icon and its menu. The menu has one submenu per account, whose items each open a
 * new timeline window, plus filter and exit commands. Initialize must run on the UI thread,
 * because it creates the hidden invoker control there. BeginInvoke later uses that control to move
 * work from any thread onto the UI thread. Each account's rate-limit changes are shown in the
 * icon's tooltip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Twitterizer;

namespace Twixplorer
{
    /// <summary>
    /// タスクトレイのアイコン。アプリケーションの起点で、メニューから各タイムラインを開く
    /// </summary>
    public class MainTaskTrayIcon
    {
        /// <summary>
        /// UIスレッドで作られる非表示のコントロール（他のスレッドからの処理をUIスレッドへ渡す）
        /// </summary>
        private Control invoker;

        public NotifyIcon NotifyIcon { get; private set; }

        public MainTaskTrayIcon()
        {
        }

        public void Initialize()
        {
            // Creating the handle here binds the invoker to the current thread, and BeginInvoke
            // needs a handle to post to.
            this.invoker = new Control();
            this.invoker.CreateControl();

            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (Account account in Program.UserSettings.Accounts)
            {
                ToolStripMenuItem accountItem = new ToolStripMenuItem(account.ScreenName);
                // Each lambda captures this iteration's account, so every submenu opens timelines
                // for its own account.
                AddTimelineItem(accountItem, account, "Mentions", () => new MentionsTimeline(account));
                AddTimelineItem(accountItem, account, "Retweets", () => new RetweetsTimeline(account));
                AddTimelineItem(accountItem, account, "Retweeted", () => new RetweetsOfMeTimeline(account));
                AddTimelineItem(accountItem, account, "Timeline", () => new UserTimeline(account, account.ScreenName));
                AddTimelineItem(accountItem, account, "Followers", () => new Followers(account, account.ScreenName));
                accountItem.DropDownItems.Add("Search...", null, (sender, e) => ShowSearchDialog(account));
                menu.Items.Add(accountItem);
                // The handler reads the sender to learn which account changed, so one handler
                // serves all accounts.
                account.RateLimitingUpdated += this.Account_RateLimitingUpdated;
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("フィルタを編集", null, (sender, e) => Program.OpenFilter());
            menu.Items.Add("フィルタを再読込", null, (sender, e) => Program.ReadFilter());
            menu.Items.Add(new ToolStripSeparator());
            // The icon is hidden and disposed before exiting so it does not stay in the tray.
            menu.Items.Add("終了", null, (sender, e) =>
            {
                this.NotifyIcon.Visible = false;
                this.NotifyIcon.Dispose();
                Application.Exit();
            });

            // Created last, so NotifyIcon is null until Initialize ends; MessageBalloon checks for
            // null before using it.
            this.NotifyIcon = new NotifyIcon()
            {
                Icon = SystemIcons.Application,
                Text = "Twixplorer",
                ContextMenuStrip = menu,
                Visible = true
            };
        }

        /// <summary>
        /// UIスレッドで非同期に実行する（どのスレッドから呼んでもよい）
        /// </summary>
        public void BeginInvoke(Action action)
        {
            // Before Initialize, or after the invoker is disposed, the action is dropped silently.
            if (this.invoker != null && !this.invoker.IsDisposed)
                this.invoker.BeginInvoke(action);
        }

        /// <summary>
        /// May run on a worker thread: the text is built here, and only the tooltip update goes to
        /// the UI thread.
        /// </summary>
        private void Account_RateLimitingUpdated(object sender, EventArgs e)
        {
            Account account = (Account)sender;
            RateLimiting rateLimiting = account.RateLimiting;
            String text = String.Format("Twixplorer {0} {1}/{2}", account.ScreenName, rateLimiting.Remaining, rateLimiting.Total);
            // Cut to 63 characters to stay within NotifyIcon.Text's length limit. For example,
            // "Twixplorer alice 148/150" (24 characters) is kept whole.
            this.BeginInvoke(() => this.NotifyIcon.Text = text.Substring(0, Math.Min(63, text.Length)));
        }

        /// <summary>
        /// createTimeline runs on each click, so every click makes a fresh timeline and window.
        /// </summary>
        private static void AddTimelineItem(ToolStripMenuItem parent, Account account, String text, Func<Timeline> createTimeline)
        {
            parent.DropDownItems.Add(text, null, (sender, e) => new TimelineForm(account, createTimeline()).Show());
        }

        private static void ShowSearchDialog(Account account)
        {
            using (Form form = new Form())
            {
                TextBox textBox = new TextBox() { Location = new Point(12, 12), Width = 296 };
                CheckBox retweetsCheckBox = new CheckBox() { Text = "RTを含む", Location = new Point(12, 42), AutoSize = true };
                CheckBox japaneseCheckBox = new CheckBox() { Text = "日本語のみ", Location = new Point(140, 42), AutoSize = true };
                Button okButton = new Button() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 76) };
                Button cancelButton = new Button() { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(233, 76) };

                form.Text = "検索 - " + account.ScreenName;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MaximizeBox = form.MinimizeBox = false;
                form.ClientSize = new Size(320, 111);
                form.Controls.AddRange(new Control[] { textBox, retweetsCheckBox, japaneseCheckBox, okButton, cancelButton });
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                // Cancel, or a query that is blank after trimming, opens nothing.
                if (form.ShowDialog() != DialogResult.OK || textBox.Text.Trim() == String.Empty)
                    return;

                SearchTimeline.Query query = new SearchTimeline.Query()
                {
                    Text = textBox.Text.Trim(),
                    IsIncludeRetweets = retweetsCheckBox.Checked,
                    IsOnlyJapanese = japaneseCheckBox.Checked
                };
                new TimelineForm(account, new SearchTimeline(account, query)).Show();
            }
        }
    }
}
