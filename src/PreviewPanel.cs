/*
 * A Windows Forms control that shows the images of one ImagePreviewable in a PictureBox that can
 * be zoomed and dragged, with a context menu for saving, paging and service-specific actions. Show
 * takes the images, sets Page to 0 and picks which menu items are visible. The Page setter loads
 * the image and calls ResetSize. Zoom and pan live in x, y and zoom, and SetPictureBoxSize applies
 * them after a resize, a wheel turn or a drag. Account must be set before Show, because Show reads
 * its Pixiv and Tumblr entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Twixplorer;
using Twixplorer.Utils;
using System.Net;
using System.Text.RegularExpressions;

namespace Twixplorer {
	public class PreviewPanel : UserControl {
		/// <summary>
		/// Show reads this to choose which service submenu is visible.
		/// </summary>
		public enum ServiceEnum {
			Default, Pixiv, Tumblr, Twitpic, Twipple, Photozou
		}

		/// <summary>
		/// Holds its values in settable properties and hands saving to ImagePreviewableExtention.
		/// </summary>
		public class Context : ImagePreviewable {
			public TweetWrapper Tweet { get; set; }
			public IList<string> ImageLocations { get; set; }
			public IList<string> FileNames { get; set; }
			public ServiceEnum Service { get; set; }
			public object Id { get; set; }
			public string ScreenName { get; set; }
			public string Caption { get; set; }
			public string Title { get; set; }
			public string Uri { get; set; }

			public void SaveImage(Account account, object balloonTarget, int page, bool autoSave) {
				ImagePreviewableExtention.SaveImage(this, account, balloonTarget, page, autoSave);
			}

			public void SaveAllImages(Account account, object balloonTarget, bool autoSave) {
				ImagePreviewableExtention.SaveAllImages(this, account, balloonTarget, autoSave);
			}

			/// <summary>
			/// Returning false makes Show disable the image-list menu item, so that item cannot
			/// reach the empty ShowImageList below.
			/// </summary>
			public bool HasShowImageList {
				get {
					return false;
				}
			}

			public void ShowImageList(Account account) {
				
			}
		}

		private IContainer components = null;
		private PictureBox pictureBox1;
		private ContextMenuStrip contextMenuStrip2;
		private ToolStripMenuItem saveImageToolStripMenuItem;
		private ToolStripSeparator PagingToolStripSeparator;
		private ToolStripMenuItem NextToolStripMenuItem;
		private ToolStripMenuItem PrevToolStripMenuItem;
		private ToolStripSeparator SpecialToolStripSeparator;
		private ToolStripMenuItem PixivToolStripMenuItem;
		private ToolStripMenuItem AddOpenBookmarkToolStripMenuItem;
		private ToolStripMenuItem AddCloseBookmarkToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripMenuItem PixivRatingToolStripMenuItem;
		private ToolStripMenuItem TumblrToolStripMenuItem;
		private ToolStripMenuItem TumblrLikeToolStripMenuItem;
		private ToolStripMenuItem SaveAllToolStripMenuItem;
		private ToolStripMenuItem ShowCaptionToolStripMenuItem;
		private ToolStripMenuItem AddFavoriteUserToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripMenuItem ShowUserIllustsToolStripMenuItem;
		private ToolStripMenuItem TwitpicToolStripMenuItem;
		private ToolStripMenuItem ShowUserTimelineToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator4;
		private ToolStripMenuItem ShowImageListToolStripMenuItem;
		private ToolStripSeparator toolStripSeparator3;

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new Container();
			this.pictureBox1 = new PictureBox();
			this.contextMenuStrip2 = new ContextMenuStrip(this.components);
			this.saveImageToolStripMenuItem = new ToolStripMenuItem();
			this.SaveAllToolStripMenuItem = new ToolStripMenuItem();
			this.PagingToolStripSeparator = new ToolStripSeparator();
			this.NextToolStripMenuItem = new ToolStripMenuItem();
			this.PrevToolStripMenuItem = new ToolStripMenuItem();
			this.SpecialToolStripSeparator = new ToolStripSeparator();
			this.PixivToolStripMenuItem = new ToolStripMenuItem();
			this.AddOpenBookmarkToolStripMenuItem = new ToolStripMenuItem();
			this.AddCloseBookmarkToolStripMenuItem = new ToolStripMenuItem();
			this.toolStripSeparator1 = new ToolStripSeparator();
			this.AddFavoriteUserToolStripMenuItem = new ToolStripMenuItem();
			this.ShowUserIllustsToolStripMenuItem = new ToolStripMenuItem();
			this.toolStripSeparator2 = new ToolStripSeparator();
			this.PixivRatingToolStripMenuItem = new ToolStripMenuItem();
			this.TumblrToolStripMenuItem = new ToolStripMenuItem();
			this.TumblrLikeToolStripMenuItem = new ToolStripMenuItem();
			this.TwitpicToolStripMenuItem = new ToolStripMenuItem();
			this.ShowUserTimelineToolStripMenuItem = new ToolStripMenuItem();
			this.toolStripSeparator4 = new ToolStripSeparator();
			this.ShowCaptionToolStripMenuItem = new ToolStripMenuItem();
			this.ShowImageListToolStripMenuItem = new ToolStripMenuItem();
			this.toolStripSeparator3 = new ToolStripSeparator();
			((ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.contextMenuStrip2.SuspendLayout();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = Color.White;
			this.pictureBox1.Location = new Point(0, 71);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(150, 79);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
			this.pictureBox1.TabIndex = 2;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Click += new EventHandler(this.pictureBox1_Click);
			this.pictureBox1.MouseDown += new MouseEventHandler(this.pictureBox1_MouseDown);
			this.pictureBox1.MouseMove += new MouseEventHandler(this.pictureBox1_MouseMove);
			this.pictureBox1.MouseUp += new MouseEventHandler(this.pictureBox1_MouseUp);
			this.pictureBox1.PreviewKeyDown += new PreviewKeyDownEventHandler(this.pictureBox1_PreviewKeyDown);
			// 
			// contextMenuStrip2
			// 
			this.contextMenuStrip2.Items.AddRange(new ToolStripItem[] {
				this.saveImageToolStripMenuItem,
				this.SaveAllToolStripMenuItem,
				this.PagingToolStripSeparator,
				this.NextToolStripMenuItem,
				this.PrevToolStripMenuItem,
				this.SpecialToolStripSeparator,
				this.PixivToolStripMenuItem,
				this.TumblrToolStripMenuItem,
				this.TwitpicToolStripMenuItem,
				this.toolStripSeparator4,
				this.ShowCaptionToolStripMenuItem,
				this.toolStripSeparator3,
				this.ShowImageListToolStripMenuItem});
			this.contextMenuStrip2.Name = "contextMenuStrip2";
			this.contextMenuStrip2.ShowImageMargin = false;
			this.contextMenuStrip2.Size = new Size(135, 234);
			// 
			// saveImageToolStripMenuItem
			// 
			this.saveImageToolStripMenuItem.Name = "saveImageToolStripMenuItem";
			this.saveImageToolStripMenuItem.Padding = new Padding(0);
			this.saveImageToolStripMenuItem.Size = new Size(134, 20);
			this.saveImageToolStripMenuItem.Text = "保存(&S)...";
			this.saveImageToolStripMenuItem.Click += new EventHandler(this.saveImageToolStripMenuItem_Click);
			// 
			// SaveAllToolStripMenuItem
			// 
			this.SaveAllToolStripMenuItem.Name = "SaveAllToolStripMenuItem";
			this.SaveAllToolStripMenuItem.Padding = new Padding(0);
			this.SaveAllToolStripMenuItem.Size = new Size(134, 20);
			this.SaveAllToolStripMenuItem.Text = "一括保存...";
			this.SaveAllToolStripMenuItem.Click += new EventHandler(this.SaveAllToolStripMenuItem_Click);
			// 
			// PagingToolStripSeparator
			// 
			this.PagingToolStripSeparator.Name = "PagingToolStripSeparator";
			this.PagingToolStripSeparator.Size = new Size(131, 6);
			// 
			// NextToolStripMenuItem
			// 
			this.NextToolStripMenuItem.Name = "NextToolStripMenuItem";
			this.NextToolStripMenuItem.Padding = new Padding(0);
			this.NextToolStripMenuItem.Size = new Size(134, 20);
			this.NextToolStripMenuItem.Text = "次の画像(&N)";
			this.NextToolStripMenuItem.Click += new EventHandler(this.NextToolStripMenuItem_Click);
			// 
			// PrevToolStripMenuItem
			// 
			this.PrevToolStripMenuItem.Name = "PrevToolStripMenuItem";
			this.PrevToolStripMenuItem.Padding = new Padding(0);
			this.PrevToolStripMenuItem.Size = new Size(134, 20);
			this.PrevToolStripMenuItem.Text = "前の画像(&P)";
			this.PrevToolStripMenuItem.Click += new EventHandler(this.PrevToolStripMenuItem_Click);
			// 
			// SpecialToolStripSeparator
			// 
			this.SpecialToolStripSeparator.Name = "SpecialToolStripSeparator";
			this.SpecialToolStripSeparator.Size = new Size(131, 6);
			// 
			// PixivToolStripMenuItem
			// 
			this.PixivToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.AddOpenBookmarkToolStripMenuItem,
				this.AddCloseBookmarkToolStripMenuItem,
				this.toolStripSeparator1,
				this.AddFavoriteUserToolStripMenuItem,
				this.ShowUserIllustsToolStripMenuItem,
				this.toolStripSeparator2,
				this.PixivRatingToolStripMenuItem});
			this.PixivToolStripMenuItem.Name = "PixivToolStripMenuItem";
			this.PixivToolStripMenuItem.Padding = new Padding(0);
			this.PixivToolStripMenuItem.Size = new Size(134, 20);
			this.PixivToolStripMenuItem.Text = "pixiv(&X)";
			// 
			// AddOpenBookmarkToolStripMenuItem
			// 
			this.AddOpenBookmarkToolStripMenuItem.Name = "AddOpenBookmarkToolStripMenuItem";
			this.AddOpenBookmarkToolStripMenuItem.Padding = new Padding(0);
			this.AddOpenBookmarkToolStripMenuItem.Size = new Size(206, 20);
			this.AddOpenBookmarkToolStripMenuItem.Text = "公開ブックマークに追加(&B)";
			this.AddOpenBookmarkToolStripMenuItem.Click += new EventHandler(this.AddOpenBookmarkToolStripMenuItem_Click);
			// 
			// AddCloseBookmarkToolStripMenuItem
			// 
			this.AddCloseBookmarkToolStripMenuItem.Name = "AddCloseBookmarkToolStripMenuItem";
			this.AddCloseBookmarkToolStripMenuItem.Padding = new Padding(0);
			this.AddCloseBookmarkToolStripMenuItem.Size = new Size(206, 20);
			this.AddCloseBookmarkToolStripMenuItem.Text = "非公開ブックマークに追加(&C)";
			this.AddCloseBookmarkToolStripMenuItem.Click += new EventHandler(this.AddCloseBookmarkToolStripMenuItem_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new Size(203, 6);
			// 
			// AddFavoriteUserToolStripMenuItem
			// 
			this.AddFavoriteUserToolStripMenuItem.Name = "AddFavoriteUserToolStripMenuItem";
			this.AddFavoriteUserToolStripMenuItem.Padding = new Padding(0);
			this.AddFavoriteUserToolStripMenuItem.Size = new Size(206, 20);
			this.AddFavoriteUserToolStripMenuItem.Text = "お気に入りユーザに追加(&F)";
			this.AddFavoriteUserToolStripMenuItem.Click += new EventHandler(this.AddFavoriteUserToolStripMenuItem_Click);
			// 
			// ShowUserIllustsToolStripMenuItem
			// 
			this.ShowUserIllustsToolStripMenuItem.Name = "ShowUserIllustsToolStripMenuItem";
			this.ShowUserIllustsToolStripMenuItem.Padding = new Padding(0);
			this.ShowUserIllustsToolStripMenuItem.Size = new Size(206, 20);
			this.ShowUserIllustsToolStripMenuItem.Text = "このユーザの作品一覧を開く";
			this.ShowUserIllustsToolStripMenuItem.Click += new EventHandler(this.ShowUserIllustsToolStripMenuItem_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new Size(203, 6);
			// 
			// PixivRatingToolStripMenuItem
			// 
			this.PixivRatingToolStripMenuItem.Name = "PixivRatingToolStripMenuItem";
			this.PixivRatingToolStripMenuItem.Padding = new Padding(0);
			this.PixivRatingToolStripMenuItem.Size = new Size(206, 20);
			this.PixivRatingToolStripMenuItem.Text = "評価(&R)";
			// 
			// TumblrToolStripMenuItem
			// 
			this.TumblrToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.TumblrLikeToolStripMenuItem});
			this.TumblrToolStripMenuItem.Name = "TumblrToolStripMenuItem";
			this.TumblrToolStripMenuItem.Padding = new Padding(0);
			this.TumblrToolStripMenuItem.Size = new Size(134, 20);
			this.TumblrToolStripMenuItem.Text = "Tumblr(&T)";
			// 
			// TumblrLikeToolStripMenuItem
			// 
			this.TumblrLikeToolStripMenuItem.Name = "TumblrLikeToolStripMenuItem";
			this.TumblrLikeToolStripMenuItem.Padding = new Padding(0);
			this.TumblrLikeToolStripMenuItem.Size = new Size(152, 20);
			this.TumblrLikeToolStripMenuItem.Text = "Like(&L)";
			this.TumblrLikeToolStripMenuItem.Click += new EventHandler(this.TumblrLikeToolStripMenuItem_Click);
			// 
			// TwitpicToolStripMenuItem
			// 
			this.TwitpicToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.ShowUserTimelineToolStripMenuItem});
			this.TwitpicToolStripMenuItem.Name = "TwitpicToolStripMenuItem";
			this.TwitpicToolStripMenuItem.Size = new Size(134, 22);
			this.TwitpicToolStripMenuItem.Text = "Twitpic(&W)";
			// 
			// ShowUserTimelineToolStripMenuItem
			// 
			this.ShowUserTimelineToolStripMenuItem.Name = "ShowUserTimelineToolStripMenuItem";
			this.ShowUserTimelineToolStripMenuItem.Size = new Size(208, 22);
			this.ShowUserTimelineToolStripMenuItem.Text = "このユーザのタイムラインを開く";
			this.ShowUserTimelineToolStripMenuItem.Click += new EventHandler(this.ShowUserTimelineToolStripMenuItem_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new Size(131, 6);
			// 
			// ShowCaptionToolStripMenuItem
			// 
			this.ShowCaptionToolStripMenuItem.Name = "ShowCaptionToolStripMenuItem";
			this.ShowCaptionToolStripMenuItem.Padding = new Padding(0);
			this.ShowCaptionToolStripMenuItem.Size = new Size(134, 20);
			this.ShowCaptionToolStripMenuItem.Text = "キャプションを表示";
			this.ShowCaptionToolStripMenuItem.Click += new EventHandler(this.ShowCaptionToolStripMenuItem_Click);
			// 
			// ShowImageListToolStripMenuItem
			// 
			this.ShowImageListToolStripMenuItem.Name = "ShowImageListToolStripMenuItem";
			this.ShowImageListToolStripMenuItem.Size = new Size(134, 22);
			this.ShowImageListToolStripMenuItem.Text = "画像一覧を開く(&L)";
			this.ShowImageListToolStripMenuItem.Click += new EventHandler(this.ShowImageListToolStripMenuItem_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new Size(131, 6);
			// 
			// PreviewPanel
			// 
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ContextMenuStrip = this.contextMenuStrip2;
			this.Controls.Add(this.pictureBox1);
			this.Name = "PreviewPanel";
			this.Resize += new EventHandler(this.PreviewPanel_Resize);
			((ISupportInitialize)(this.pictureBox1)).EndInit();
			this.contextMenuStrip2.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// The setter reloads the picture and resets zoom and pan, so every page opens unzoomed.
		/// With 3 images on page 2, Next is disabled and Prev is enabled.
		/// </summary>
		private int page = 0;
		private int Page {
			get { return this.page; }
			set {
				this.page = value;
				if (this.isComic) {
					NextToolStripMenuItem.Enabled = this.page < ImageLocations.Count - 1;
					PrevToolStripMenuItem.Enabled = 0 < this.page;
				}
				this.pictureBox1.ImageLocation = ImageLocation;
				ResetSize();
			}
		}


		public Account Account { get; set; }

		private ImagePreviewable image;
		public TweetWrapper Tweet { get { return this.image.Tweet; } }
		/// <summary>
		/// Falls back to the tweet author's screen name when the image gives none.
		/// </summary>
		public string ScreenName { get { return this.image.ScreenName ?? (this.image.Tweet != null ? this.image.Tweet.User.ScreenName : null); } }
		public object Id { get { return this.image.Id; } }
		public ServiceEnum Service { get { return this.image.Service; } }
		public IList<string> ImageLocations { get { return this.image.ImageLocations; } }
		public string ImageLocation { get { return ImageLocations[Page]; } }
		public IList<string> FileNames { get { return this.image.FileNames; } }
		public string FileName { get { return FileNames[Page]; } }

		private bool isComic;
		/// <summary>
		/// Pan offsets are kept in -1..1 by the drag handler, and zoom is kept in 0.1..32 by the
		/// wheel handler.
		/// </summary>
		public double x = 0;
		public double y = 0;
		public double zoom = 1;
		private bool moving = false;
		private int movingBaseX = 0, movingBaseY = 0;

		/// <summary>
		/// Builds ten rating items, highest first. For i = 3 the text is three ★ and seven ☆ with
		/// mnemonic &amp;3, and for 10 the text "1&amp;0" puts the mnemonic on 0. eventRate gives
		/// each lambda its own copy, because all iterations share the for-loop variable i.
		/// </summary>
		public PreviewPanel() {
			InitializeComponent();

			PixivToolStripMenuItem.SetDefaultDropDownStyle();
			for (int i = 10; i >= 1; i--) {
				string mnemonic = (i == 10) ? "1&0" : "&" + i.ToString();
				var item = PixivRatingToolStripMenuItem.DropDownItems.Add(string.Format("{0} ({1})", string.Empty.PadLeft(i, '★').PadRight(10, '☆'), mnemonic));
				int eventRate = i;
				item.Click += (sender, e) => this.PixivRating(eventRate);
			}
			PixivRatingToolStripMenuItem.SetDefaultDropDownStyle();
			TumblrToolStripMenuItem.SetDefaultDropDownStyle();
			TwitpicToolStripMenuItem.SetDefaultDropDownStyle();
			this.pictureBox1.MouseWheel += new MouseEventHandler(pictureBox1_MouseWheel);
		}

		/// <summary>
		/// isComic must be set before Page, because the Page setter reads it.
		/// </summary>
		public void Show(ImagePreviewable image) {
			this.pictureBox1.ImageLocation = null;
			this.image = image;
			this.isComic = image.ImageLocations.Count != 1;
			Page = 0;
			PagingToolStripSeparator.Visible = isComic;
			NextToolStripMenuItem.Visible = isComic;
			PrevToolStripMenuItem.Visible = isComic;
			SaveAllToolStripMenuItem.Visible = this.isComic;

			bool visible = false;
			// Uses |= rather than || so that all three assignments run. The separator shows only
			// if at least one service submenu is visible.
			visible |= PixivToolStripMenuItem.Visible = Account.Pixiv != null && Service == ServiceEnum.Pixiv;
			visible |= TumblrToolStripMenuItem.Visible = Account.Tumblr != null && Service == ServiceEnum.Tumblr;
			visible |= TwitpicToolStripMenuItem.Visible = Service == ServiceEnum.Twitpic;
			SpecialToolStripSeparator.Visible = visible;

			ShowImageListToolStripMenuItem.Enabled = image.HasShowImageList;
			ShowCaptionToolStripMenuItem.Enabled = !string.IsNullOrEmpty(image.Caption);
		}

		public void ResetSize() {
			this.x = 0;
			this.y = 0;
			this.zoom = 1;
			SetPictureBoxSize();
		}

		private void PreviewPanel_Resize(object sender, EventArgs e) {
			SetPictureBoxSize();
		}

		/// <summary>
		/// frameWidth / 2 is integer division. With a frame 200 wide, zoom 2 and x 0: Width is 400
		/// and Left is 100 - 200 = -100, which centres the box. With x = 1, Left is -300, which
		/// puts the box's right edge at the frame centre.
		/// </summary>
		private void SetPictureBoxSize() {
			var frameWidth = this.Width;
			var frameHeight = this.Height;
			this.pictureBox1.Width = (int)(frameWidth * zoom);
			this.pictureBox1.Height = (int)(frameHeight * zoom);
			this.pictureBox1.Left = (int)(frameWidth / 2 - this.pictureBox1.Width * (1 + x) / 2);
			this.pictureBox1.Top = (int)(frameHeight / 2 - this.pictureBox1.Height * (1 + y) / 2);
		}

		private void pictureBox1_Click(object sender, EventArgs e) {
			this.pictureBox1.Focus();
		}

		private void pictureBox1_MouseWheel(object sender, MouseEventArgs e) {
			// One wheel notch (Delta 120) changes zoom by 0.25.
			this.zoom += e.Delta / 120.0 / 4;
			this.zoom = Math.Min(Math.Max(0.1, this.zoom), 32);
			SetPictureBoxSize();
		}

		private void pictureBox1_MouseDown(object sender, MouseEventArgs e) {
			this.moving = true;
			// Uses screen coordinates, which stay fixed while the box itself moves under the
			// cursor.
			this.movingBaseX = Control.MousePosition.X;
			this.movingBaseY = Control.MousePosition.Y;
		}

		private void pictureBox1_MouseMove(object sender, MouseEventArgs e) {
			if (!this.moving) return;
			var current = Control.MousePosition;
			// A drag of dx pixels changes x by -2·dx/Width. With Width 400 and a 100-pixel drag to
			// the right, x falls by 0.5 and Left rises by 400·0.5/2 = 100, so the image follows
			// the cursor.
			this.x -= (double)(current.X - this.movingBaseX) / this.pictureBox1.Width * 2;
			this.y -= (double)(current.Y - this.movingBaseY) / this.pictureBox1.Height * 2;
			this.x = Math.Max(-1, Math.Min(this.x, 1));
			this.y = Math.Max(-1, Math.Min(this.y, 1));
			this.movingBaseX = current.X;
			this.movingBaseY = current.Y;
			SetPictureBoxSize();
		}

		private void pictureBox1_MouseUp(object sender, MouseEventArgs e) {
			this.moving = false;
		}

		private void NextPage() {
			if (this.page == ImageLocations.Count - 1) return;
			Page++;
		}

		private void PrevPage() {
			if (this.page == 0) return;
			Page--;
		}

		private void NextToolStripMenuItem_Click(object sender, EventArgs e) {
			NextPage();
		}

		private void PrevToolStripMenuItem_Click(object sender, EventArgs e) {
			PrevPage();
		}

		/// <summary>
		/// Right and Space go forward, while Left and Shift+Space go back. NextPage and PrevPage
		/// ignore the key at either end of the list.
		/// </summary>
		private void pictureBox1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
			switch (e.KeyCode) {
				case Keys.Right: NextPage(); e.IsInputKey = false; break;
				case Keys.Left: PrevPage(); e.IsInputKey = false; break;
				case Keys.Space:
					if (e.Shift) PrevPage(); else NextPage();
					e.IsInputKey = false;
					break;
			}
		}

		private void saveImageToolStripMenuItem_Click(object sender, EventArgs e) {
			// Ctrl alone sets autoSave. The test is equality, so Ctrl+Shift does not count.
			image.SaveImage(Account, this, this.Page, ModifierKeys == Keys.Control);
		}

		private void SaveAllToolStripMenuItem_Click(object sender, EventArgs e) {
			image.SaveAllImages(Account, this, ModifierKeys == Keys.Control);
		}

		/// <summary>
		/// For pixiv, Id is a string array: [0] is the illustration id and [1] is the user id. A
		/// closed (private) bookmark sends restrict=1.
		/// </summary>
		private bool AddBookmark(bool isClosed) {
			string uri = string.Format("http://iphone.pxv.jp/iphone/bookmark_add_illust.php?illust_id={0}&restrict={1}", ((string[])Id)[0], (isClosed ? "1" : "0"));
			return this.SendPixivClient(uri, "Added", "ブックマークに追加しました", "既にブックマークに追加されています", "ブックマークの追加に失敗しました");
		}

		private void AddOpenBookmarkToolStripMenuItem_Click(object sender, EventArgs e) {
			AddBookmark(false);
		}

		private void AddCloseBookmarkToolStripMenuItem_Click(object sender, EventArgs e) {
			AddBookmark(true);
		}

		private void AddFavoriteUserToolStripMenuItem_Click(object sender, EventArgs e) {
			string uri = string.Format("http://iphone.pxv.jp/iphone/bookmark_add_user.php?id={0}", ((string[])Id)[1]);
			this.SendPixivClient(uri, "Added", "お気に入りユーザに追加しました", "既にお気に入りユーザに追加されています", "お気に入りユーザの追加に失敗しました");
		}

		private void ShowUserIllustsToolStripMenuItem_Click(object sender, EventArgs e) {
			var userId = Convert.ToDecimal(((string[])Id)[1]);
			new TimelineForm(Account, new PixivTimeline(Account, userId)).Show();
		}

		private bool PixivRating(int rate) {
			string uri = string.Format("http://iphone.pxv.jp/iphone/rating.php?illust_id={0}&score={1}", ((string[])Id)[0], rate);
			return this.SendPixivClient(uri, "Evaluated", "評価しました", "既に評価しています（評価できるのは1日1回です）", "評価に失敗しました");
		}

		/// <summary>
		/// Needs Account.Pixiv, which Show ensures by hiding the pixiv menu otherwise. Any reply
		/// other than successResponse is reported with the duplicate message. The method returns
		/// true whenever a reply arrives, returns false only on a WebException, and lets other
		/// exceptions propagate.
		/// </summary>
		private bool SendPixivClient(string uri, string successResponse, string successMessage, string duplicateMessage, string errorMessage) {
			PixivWebClient client = new PixivWebClient(Account.Pixiv.UserId, Account.Pixiv.Password, 5000);
			try {
				string response = client.SendCommand(uri);
				bool success = response == successResponse;
				if (success) {
					MessageBalloon.ShowInfoBalloon(this, "pixiv", successMessage);
				}
				else {
					MessageBalloon.ShowInfoBalloon(this, "pixiv", duplicateMessage);
				}
				return true;
			}
			catch (WebException ex) {
				MessageBalloon.ShowErrorBalloon(this, "pixiv", errorMessage, ex);
				return false;
			}
		}

		private void TumblrLikeToolStripMenuItem_Click(object sender, EventArgs e) {
			// For Tumblr, Id holds [0] the post id and [1] the reblog key. Only the credentials
			// are escaped for the query string.
			var ids = (string[])Id;
			string uri = string.Format("https://www.tumblr.com/api/like?email={0}&password={1}&post-id={2}&reblog-key={3}", Uri.EscapeDataString(Account.Tumblr.UserId), Uri.EscapeDataString(Account.Tumblr.Password), ids[0], ids[1]);

			Network.SendRequest(this, "Tumblr", uri, "Like登録が完了しました", "Like登録に失敗しました", "Like登録に失敗しました");
		}

		private void ShowUserTimelineToolStripMenuItem_Click(object sender, EventArgs e) {
			TimelineForm.ShowUserTimeline(Account, ScreenName);
		}

		private void ShowImageListToolStripMenuItem_Click(object sender, EventArgs e) {
			image.ShowImageList(this.Account);
		}

		/// <summary>
		/// Turns each "&lt;br /&gt;" into CRLF, then replaces each paired tag with its inner text,
		/// so "&lt;b&gt;hi&lt;/b&gt;" becomes "hi". "&lt;br/&gt;" has no whitespace and stays as it
		/// is. The menu item is disabled for an empty caption.
		/// </summary>
		public void ShowCaption() {
			var brRegex = new Regex(@"<br\s+/>");
			var tagRegex = new Regex(@"<(\w*)[^>]*>(.*?)</\1>");
			var caption = this.image.Caption;
			caption = brRegex.Replace(caption, "\r\n");
			caption = tagRegex.Replace(caption, "$2");
			MessageBox.Show(TopLevelControl, caption, this.image.Title);
		}

		private void ShowCaptionToolStripMenuItem_Click(object sender, EventArgs e) {
			ShowCaption();
		}
	}
}
