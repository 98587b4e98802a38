/*
 * A right-click menu of actions on one Twitter user, acting through the account passed at
 * construction. The owner sets User before showing the menu, and each click handler takes
 * User.ScreenName and opens a timeline, search, image preview, browser page or property form, or
 * sends a block or a spam report. The image preview items call back into the owning form, so they
 * are hidden when no form is given.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Twitterizer;

namespace Twixplorer
{
    class UserContextMenuStrip : ContextMenuStrip
    {
        private Account account;
        private TimelineForm form;
        private ToolStripMenuItem ShowUserUserTimelineToolStripMenuItem;
        private ToolStripMenuItem ShowUserFavoritesToolStripMenuItem;
        private ToolStripMenuItem ShowUserFavoritedToolStripMenuItem;
        private ToolStripMenuItem ShowUserReplyToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem PreviewUserProfileImageToolStripMenuItem;
        private ToolStripMenuItem PreviewUserBackgroundImageToolStripMenuItem;
        private ToolStripSeparator PreviewUserImageToolStripSeparator;
        private ToolStripMenuItem ShowUserTwitpicUserTimelineToolStripMenuItem;
        private ToolStripMenuItem BrowseTwitpicToolStripMenuItem;
        private ToolStripMenuItem BrowseTwilogToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem ShowPropertyToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem OtherActionToolStripMenuItem;
        private ToolStripMenuItem BlockToolStripMenuItem;
        private ToolStripMenuItem ReportSpamToolStripMenuItem;
        /// <summary>
        /// Must be set before any item is clicked, since every handler reads it.
        /// </summary>
        public TwitterUser User { get; set; }
        public object BalloonTarget { get; set; }
        public bool EnablePreviewImage
        {
            // Reports only the profile icon item; the setter keeps both preview items in step.
            get { return PreviewUserProfileImageToolStripMenuItem.Enabled; }
            set
            {
                PreviewUserProfileImageToolStripMenuItem.Enabled = value;
                PreviewUserBackgroundImageToolStripMenuItem.Enabled = value;
            }
        }

        public UserContextMenuStrip(Account account, TimelineForm form)
        {
            this.account = account;
            this.form = form;

            InitializeComponent();
            // Runs after InitializeComponent because the submenu item is created there and would
            // still be null before it.
            this.OtherActionToolStripMenuItem.SetDefaultDropDownStyle();

            // Without a form the preview handlers would call OpenImagePreview on null, so their
            // items and separator are hidden.
            if(form == null)
            {
                PreviewUserProfileImageToolStripMenuItem.Visible = false;
                PreviewUserBackgroundImageToolStripMenuItem.Visible = false;
                PreviewUserImageToolStripSeparator.Visible = false;
            }
        }

        /// <summary>
        /// Builds the menu without a form, which leaves the image preview items hidden.
        /// </summary>
        public UserContextMenuStrip(Account account) : this(account, null)
        {
        }

        /// <summary>
        /// Creates every item, wires its Click handler, then adds the items to Items in display
        /// order; Block and ReportSpam are reachable only through the OtherAction submenu.
        /// </summary>
        private void InitializeComponent()
        {
            this.ShowUserUserTimelineToolStripMenuItem = new ToolStripMenuItem();
            this.ShowUserFavoritesToolStripMenuItem = new ToolStripMenuItem();
            this.ShowUserFavoritedToolStripMenuItem = new ToolStripMenuItem();
            this.ShowUserReplyToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.PreviewUserProfileImageToolStripMenuItem = new ToolStripMenuItem();
            this.PreviewUserBackgroundImageToolStripMenuItem = new ToolStripMenuItem();
            this.PreviewUserImageToolStripSeparator = new ToolStripSeparator();
            this.BrowseTwitpicToolStripMenuItem = new ToolStripMenuItem();
            this.BrowseTwilogToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.ShowPropertyToolStripMenuItem = new ToolStripMenuItem();
            this.ShowUserTwitpicUserTimelineToolStripMenuItem = new ToolStripMenuItem();
            this.OtherActionToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.BlockToolStripMenuItem = new ToolStripMenuItem();
            this.ReportSpamToolStripMenuItem = new ToolStripMenuItem();
            this.SuspendLayout();
            //
            // ShowUserUserTimelineToolStripMenuItem
            //
            this.ShowUserUserTimelineToolStripMenuItem.Name = "ShowUserUserTimelineToolStripMenuItem";
            this.ShowUserUserTimelineToolStripMenuItem.Padding = new Padding(0);
            this.ShowUserUserTimelineToolStripMenuItem.Size = new System.Drawing.Size(155, 20);
            this.ShowUserUserTimelineToolStripMenuItem.Text = "ユーザタイムライン";
            this.ShowUserUserTimelineToolStripMenuItem.Click += new System.EventHandler(this.ShowUserUserTimelineToolStripMenuItem_Click);
            //
            // ShowUserFavoritesToolStripMenuItem
            //
            this.ShowUserFavoritesToolStripMenuItem.Name = "ShowUserFavoritesToolStripMenuItem";
            this.ShowUserFavoritesToolStripMenuItem.Padding = new Padding(0);
            this.ShowUserFavoritesToolStripMenuItem.Size = new System.Drawing.Size(155, 20);
            this.ShowUserFavoritesToolStripMenuItem.Text = "お気に入り";
            this.ShowUserFavoritesToolStripMenuItem.Click += new System.EventHandler(this.ShowUserFavoritesToolStripMenuItem_Click);
            //
            // ShowUserFavoritedToolStripMenuItem
            //
            this.ShowUserFavoritedToolStripMenuItem.Name = "ShowUserFavoritedToolStripMenuItem";
            this.ShowUserFavoritedToolStripMenuItem.Padding = new Padding(0);
            this.ShowUserFavoritedToolStripMenuItem.Size = new System.Drawing.Size(155, 20);
            this.ShowUserFavoritedToolStripMenuItem.Text = "お気に入られ";
            this.ShowUserFavoritedToolStripMenuItem.Click += new System.EventHandler(this.ShowUserFavoritedToolStripMenuItem_Click);
            //
            // ShowUserReplyToolStripMenuItem
            //
            this.ShowUserReplyToolStripMenuItem.Name = "ShowUserReplyToolStripMenuItem";
            this.ShowUserReplyToolStripMenuItem.Padding = new Padding(0);
            this.ShowUserReplyToolStripMenuItem.Size = new System.Drawing.Size(155, 20);
            this.ShowUserReplyToolStripMenuItem.Text = "リプライを検索";
            this.ShowUserReplyToolStripMenuItem.Click += new System.EventHandler(this.ShowUserReplyToolStripMenuItem_Click);
            //
            // toolStripSeparator1
            //
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(152, 6);
            //
            // PreviewUserProfileImageToolStripMenuItem
            //
            this.PreviewUserProfileImageToolStripMenuItem.Name = "PreviewUserProfileImageToolStripMenuItem";
            this.PreviewUserProfileImageToolStripMenuItem.Padding = new Padding(0);
            this.PreviewUserProfileImageToolStripMenuItem.Size = new System.Drawing.Size(155, 20);
            this.PreviewUserProfileImageToolStripMenuItem.Text = "アイコンをプレビュー";
            this.PreviewUserProfileImageToolStripMenuItem.Click += new System.EventHandler(this.PreviewUserProfileImageToolStripMenuItem_Click);
            //
            // PreviewUserBackgroundImageToolStripMenuItem
            //
            this.PreviewUserBackgroundImageToolStripMenuItem.Name = "PreviewUserBackgroundImageToolStripMenuItem";
            this.PreviewUserBackgroundImageToolStripMenuItem.Padding = new Padding(0);
            this.PreviewUserBackgroundImageToolStripMenuItem.Size = new System.Drawing.Size(155, 20);
            this.PreviewUserBackgroundImageToolStripMenuItem.Text = "背景をプレビュー";
            this.PreviewUserBackgroundImageToolStripMenuItem.Click += new System.EventHandler(this.PreviewUserBackgroundImageToolStripMenuItem_Click);
            //
            // PreviewUserImageToolStripSeparator
            //
            this.PreviewUserImageToolStripSeparator.Name = "PreviewUserImageToolStripSeparator";
            this.PreviewUserImageToolStripSeparator.Size = new System.Drawing.Size(152, 6);
            //
            // BrowseTwitpicToolStripMenuItem
            //
            this.BrowseTwitpicToolStripMenuItem.Name = "BrowseTwitpicToolStripMenuItem";
            this.BrowseTwitpicToolStripMenuItem.Padding = new Padding(0);
            this.BrowseTwitpicToolStripMenuItem.Size = new System.Drawing.Size(155, 20);
            this.BrowseTwitpicToolStripMenuItem.Text = "Twitpicをブラウザで開く";
            this.BrowseTwitpicToolStripMenuItem.Click += new System.EventHandler(this.BrowseTwitpicToolStripMenuItem_Click);
            //
            // BrowseTwilogToolStripMenuItem
            //
            this.BrowseTwilogToolStripMenuItem.Name = "BrowseTwilogToolStripMenuItem";
            this.BrowseTwilogToolStripMenuItem.Padding = new Padding(0);
            this.BrowseTwilogToolStripMenuItem.Size = new System.Drawing.Size(155, 20);
            this.BrowseTwilogToolStripMenuItem.Text = "Twilogをブラウザで開く";
            this.BrowseTwilogToolStripMenuItem.Click += new System.EventHandler(this.BrowseTwilogToolStripMenuItem_Click);
            //
            // toolStripSeparator2
            //
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(152, 6);
            //
            // ShowPropertyToolStripMenuItem
            //
            this.ShowPropertyToolStripMenuItem.Name = "ShowPropertyToolStripMenuItem";
            this.ShowPropertyToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
            this.ShowPropertyToolStripMenuItem.Text = "プロパティ";
            this.ShowPropertyToolStripMenuItem.Click += new System.EventHandler(this.ShowPropertyToolStripMenuItem_Click);
            //
            // ShowUserTwitpicUserTimelineToolStripMenuItem
            //
            this.ShowUserTwitpicUserTimelineToolStripMenuItem.Name = "ShowUserTwitpicUserTimelineToolStripMenuItem";
            this.ShowUserTwitpicUserTimelineToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
            this.ShowUserTwitpicUserTimelineToolStripMenuItem.Text = "Twitpicタイムライン";
            this.ShowUserTwitpicUserTimelineToolStripMenuItem.Click += new System.EventHandler(this.ShowUserTwitpicUserTimelineToolStripMenuItem_Click);
            //
            // OtherActionToolStripMenuItem
            //
            this.OtherActionToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                this.BlockToolStripMenuItem,
                this.ReportSpamToolStripMenuItem});
            this.OtherActionToolStripMenuItem.Name = "OtherActionToolStripMenuItem";
            this.OtherActionToolStripMenuItem.Size = new System.Drawing.Size(155, 22);
            this.OtherActionToolStripMenuItem.Text = "その他のアクション";
            //
            // toolStripSeparator3
            //
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 6);
            //
            // BlockToolStripMenuItem
            //
            this.BlockToolStripMenuItem.Name = "BlockToolStripMenuItem";
            this.BlockToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            this.BlockToolStripMenuItem.Text = "ブロック";
            this.BlockToolStripMenuItem.Click += new System.EventHandler(this.BlockToolStripMenuItem_Click);
            //
            // ReportSpamToolStripMenuItem
            //
            this.ReportSpamToolStripMenuItem.Name = "ReportSpamToolStripMenuItem";
            this.ReportSpamToolStripMenuItem.Size = new System.Drawing.Size(103, 22);
            this.ReportSpamToolStripMenuItem.Text = "スパム報告";
            this.ReportSpamToolStripMenuItem.Click += new System.EventHandler(this.ReportSpamToolStripMenuItem_Click);
            //
            // UserContextMenuStrip
            //
            this.Items.AddRange(new ToolStripItem[] {
                this.ShowUserUserTimelineToolStripMenuItem,
                this.ShowUserFavoritesToolStripMenuItem,
                this.ShowUserFavoritedToolStripMenuItem,
                this.ShowUserReplyToolStripMenuItem,
                this.toolStripSeparator1,
                this.PreviewUserProfileImageToolStripMenuItem,
                this.PreviewUserBackgroundImageToolStripMenuItem,
                this.PreviewUserImageToolStripSeparator,
                this.ShowUserTwitpicUserTimelineToolStripMenuItem,
                this.BrowseTwitpicToolStripMenuItem,
                this.BrowseTwilogToolStripMenuItem,
                this.toolStripSeparator2,
                this.ShowPropertyToolStripMenuItem,
                this.toolStripSeparator3,
                this.OtherActionToolStripMenuItem});
            this.ShowImageMargin = false;
            this.Size = new System.Drawing.Size(156, 248);
            this.ResumeLayout(false);
        }

        private void ShowUserUserTimelineToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            TimelineForm.ShowUserTimeline(account, User.ScreenName);
        }

        private void ShowUserFavoritesToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            TimelineForm.ShowFavorites(account, User.ScreenName);
        }

        private void ShowUserFavoritedToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            TimelineForm.ShowFavorited(account, User.ScreenName);
        }

        private void ShowUserReplyToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // Searches for mentions by prefixing "@", e.g. the screen name "alice" becomes the
            // query "@alice".
            TimelineForm.ShowSearchResults(account, "@" + User.ScreenName);
        }

        private void PreviewUserProfileImageToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // Removes "_normal" from the icon location, e.g. ".../a_normal.png" becomes
            // ".../a.png"; Replace removes every occurrence in the string.
            this.form.OpenImagePreview(User.ProfileImageLocation.Replace("_normal", ""), User.ScreenName);
        }

        private void PreviewUserBackgroundImageToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            this.form.OpenImagePreview(User.ProfileBackgroundImageLocation, User.ScreenName);
        }

        private void ShowUserTwitpicUserTimelineToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            TimelineForm.ShowTwitpicUserTimeline(this.account, User.ScreenName);
        }

        private void BrowseTwitpicToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // Process.Start with a URL string hands it to the shell, which opens it in the default
            // handler.
            Process.Start(string.Format("http://twitpic.com/photos/{0}", User.ScreenName));
        }

        private void BrowseTwilogToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Process.Start(string.Format("http://twilog.org/{0}", User.ScreenName));
        }

        private void ShowPropertyToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            PropertyForm.ShowWithUserName(account, User.ScreenName);
        }

        private void BlockToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // Block and spam report both pass the selected user and the acting account to
            // extension helpers.
            TwitterizerExtentions.SendBlock(User, account);
        }

        private void ReportSpamToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            TwitterizerExtentions.ReportSpam(User, account);
        }
    }
}
