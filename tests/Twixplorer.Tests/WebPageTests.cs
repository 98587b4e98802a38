/*
 * Drives the app's link previews, service timelines, image saving, pixiv commands, unshortening
 * and icon caching against a stub web server whose pages each test writes into its own temporary
 * tree. The constructor points the save directory into that tree, starts the server and shows a
 * TimelineForm, and Dispose undoes those steps. It closes every form opened since setup, stops the
 * server, restores the setting and deletes the tree. A test writes its pages first, then opens a
 * link or clicks a user menu item, then polls with WaitUntil for the new form, preview panel or
 * balloon text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Twitterizer;
using WebStub;
using Xunit;
using Service = Twixplorer.TweetWrapper.IncludeItem.Uri.Service;

namespace Twixplorer.Tests
{
    /// <summary>Web previews and services on pages each test writes, opened from a shown TimelineForm.</summary>
    public class WebPageTests : IDisposable
    {
        /// <summary>
        /// Adds nothing to Timeline beyond a public constructor; the shown form only needs some
        /// timeline for the account, and rows under test appear in other forms.
        /// </summary>
        private class IdleTimeline : Timeline
        {
            public IdleTimeline(Account account) : base(account) { }
        }

        /// <summary>
        /// The GUID in "N" format gives every test instance its own root, so pages and saved files
        /// from one test are never seen by another.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "twix-web-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// saveDirectory sits under root so the recursive delete in Dispose also removes saved
        /// images; oldSaveDirectory holds the user's setting for restoring.
        /// </summary>
        private readonly string saveDirectory, oldSaveDirectory;
        private readonly Account account;
        private readonly TimelineForm form;
        /// <summary>
        /// Forms open before this test's form was built; Dispose closes only forms missing from
        /// this list, and NewForm uses it to tell the window a link opened.
        /// </summary>
        private readonly List<Form> before;
        private readonly WebStubServer web;
        /// <summary>
        /// Bumped by every Png call so each image's first pixel differs; red is shade*40, which
        /// stays within Color.FromArgb's 0..255 range for six calls per instance (the most any test
        /// makes).
        /// </summary>
        private int shade;

        /// <summary>
        /// The setting is swapped before the server starts and the form is built so any file they
        /// save lands under root. before is captured just ahead of the form, so the form itself
        /// counts as opened by the test and is closed in Dispose.
        /// </summary>
        public WebPageTests()
        {
            TestEnvironment.Initialize();
            Directory.CreateDirectory(saveDirectory = Path.Combine(root, "saved"));
            oldSaveDirectory = Program.UserSettings.FileSaveDirectory;
            Program.UserSettings.FileSaveDirectory = saveDirectory;
            web = TestEnvironment.StartWeb(root);
            account = TestEnvironment.NewAccount();
            before = Application.OpenForms.Cast<Form>().ToList();
            form = new TimelineForm(account, new IdleTimeline(account));
            form.Show();
            // Mono's asynchronous picture load would leave xunit waiting on its operation after the test.
            Find<PictureBox>(form).WaitOnLoad = true;
            // Drains balloons raised while the form opened so Balloons later sees only text the
            // test itself caused.
            TestEnvironment.TakeBalloons();
        }

        public void Dispose()
        {
            // ToList snapshots the forms first because closing one changes Application.OpenForms
            // during the loop.
            foreach (var opened in Application.OpenForms.Cast<Form>().Except(before).ToList())
            {
                opened.Close();
                opened.Dispose();
            }
            web.Dispose();
            Program.UserSettings.FileSaveDirectory = oldSaveDirectory;
            // Deletion is best effort: an IOException, for instance from a file still held open,
            // is swallowed instead of failing the test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        #region helpers

        /// <summary>
        /// Stores content that the stub server answers for the URL, at a path under root derived
        /// from that URL.
        /// </summary>
        private void Page(string url, string content) { TestEnvironment.WritePage(root, url, content); }

        private void Redirect(string url, string location) { Page(url + ".redirect", "301 " + location); }

        /// <summary>Serves a 3x2 PNG (a new colour each time) at the URL; returns its bytes.</summary>
        private byte[] Png(string url)
        {
            // Uses the same URL-to-file mapping as the server, so the returned bytes are exactly
            // the ones served.
            string path = WebStubServer.GetPagePath(root, new Uri(url));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(3, 2))
            {
                // First call makes pixel (0,0) red 40, the second 80, and so on, so tests
                // comparing saved files to returned bytes can tell pages apart.
                bitmap.SetPixel(0, 0, Color.FromArgb(255, ++shade * 40, 0, 0));
                bitmap.Save(path, ImageFormat.Png);
            }
            // Read back only after the using block has disposed the bitmap and the file is closed.
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Builds one 26-field row in the quoted form ConvertPixivCSV reads, setting only the
        /// fields the tests look at. Field 1 is the member id used by the member and favourite-user
        /// URLs. Field 19 is the page count: "3" gives three files in the multi-page test, "" a
        /// single image.
        /// </summary>
        private static string PixivCsv(string id, string screenName, string pages)
        {
            var f = Enumerable.Repeat("", 26).ToArray();
            f[0] = id; f[1] = "5555"; f[2] = "png"; f[3] = "Title " + id; f[5] = screenName; f[8] = "tag";
            f[6] = string.Format("http://i1.pixiv.net/img/{0}/mobile/{1}_128x128.jpg", screenName, id);
            f[12] = "2012-03-01 22:34:00"; f[18] = "caption"; f[19] = pages; f[24] = screenName;
            // Each field is wrapped in quotes with inner quotes doubled, e.g. PixivCsv("4242",
            // "hana", "") starts "\"4242\",\"5555\",\"png\",\"Title 4242\",...".
            return string.Join(",", f.Select(v => "\"" + v.Replace("\"", "\"\"") + "\"")) + "\n";
        }

        /// <summary>A tweet holding the link, as timelines make them; its resolved include item.</summary>
        private TweetWrapper.IncludeItem.Uri Link(string url)
        {
            // Single asserts that exactly one link item is found in the tweet text.
            var tweet = new PseudoTweet(1, "look " + url, new TwitterUser { ScreenName = "alice" }, "", DateTime.Now);
            var uri = tweet.IncludeItems.OfType<TweetWrapper.IncludeItem.Uri>().Single();
            // Either a chosen service or a failed unshortening ends resolution, so callers always
            // get the item in a settled state or the test fails here.
            Assert.True(TestEnvironment.WaitUntil(() => uri.ServiceType != null || uri.IsUnshortenFailed));
            return uri;
        }

        private void Action(TweetWrapper.IncludeItem item)
        {
            // Runs the item's action as a click inside the test's form with its account would.
            item.Action(new TweetWrapper.IncludeItem.ActionContext(form, account, null));
        }

        /// <summary>"menu:ItemName" clicks the user menu of carol, anything else opens the link.</summary>
        private void Open(string how)
        {
            // "menu:" is five characters long, which is why Substring(5) yields the item name.
            if (!how.StartsWith("menu:"))
            {
                Action(Link(how));
                return;
            }
            // carol's profile image URL is one of the PNGs the image preview test serves.
            var user = new TwitterUser { ScreenName = "carol", ProfileImageLocation = "http://images.example.com/p/carol_normal.png" };
            // The menu is disposed after the click; what the item opens belongs to the form passed
            // in.
            using (var menu = new UserContextMenuStrip(account, form) { User = user })
                menu.Items[how.Substring(5)].PerformClick();
        }

        /// <summary>
        /// Depth-first search in Controls order, testing each child before its descendants; returns
        /// null when nothing matches.
        /// </summary>
        private static T Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                var found = child as T ?? Find<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Cast throws if any ListView item is not a TwitterItem.
        /// </summary>
        private static List<TwitterItem> Rows(Form timelineForm)
        {
            return Find<ListView>(timelineForm).Items.Cast<TwitterItem>().ToList();
        }

        /// <summary>The window opened since the test began, once it has its title and that many rows (any when negative).</summary>
        private TimelineForm NewForm(string title, int rows)
        {
            TimelineForm found = null;
            // Assigning found inside the lambda keeps the last candidate, so after a timeout the
            // asserts below report the actual title and row count instead of a bare false.
            TestEnvironment.WaitUntil(() => (found = Application.OpenForms.OfType<TimelineForm>()
                .FirstOrDefault(f => f != form && !before.Contains(f))) != null && found.Text == title && (rows < 0 || Rows(found).Count == rows));
            Assert.NotNull(found);
            Assert.Equal(title, found.Text);
            // A negative count skips the check, as the Twitpic test does with -1 since the user
            // timeline's contents are not written.
            if (rows >= 0)
                Assert.Equal(rows, Rows(found).Count);
            return found;
        }

        private PreviewPanel ShownImage()
        {
            var panel = Find<PreviewPanel>(form);
            // The image panel and the quote panel show alternatively, so an image preview requires
            // the quote panel hidden.
            Assert.True(panel.Visible && !Find<QuotePreviewPanel>(form).Visible);
            return panel;
        }

        private string Balloons(string expected)
        {
            string said = "";
            // TakeBalloons drains what it returns, so text is accumulated across polls; the 5 is
            // passed on to WaitUntil unchanged.
            TestEnvironment.WaitUntil(() => (said += TestEnvironment.TakeBalloons()).Contains(expected), 5);
            Assert.Contains(expected, said);
            // Returns everything collected so callers can check more than the expected substring.
            return said;
        }

        private static ToolStripItem Item(ToolStrip strip, string name)
        {
            foreach (ToolStripItem item in strip.Items)
            {
                var menu = item as ToolStripMenuItem;
                // Recurses into drop-downs because some items, such as the rating choices, sit
                // inside submenus.
                var found = item.Name == name ? item : menu != null && menu.HasDropDownItems ? Item(menu.DropDown, name) : null;
                if (found != null)
                    return found;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Status 10001 is fetched through the account before the link opens, so the pickup must
        /// reuse that same instance. Status 99901 exists only on the page and is built from its
        /// HTML.
        /// </summary>
        [Fact]
        public void TogetterLinkOpensPickupWithThePageTitleAndReusesCachedTweets()
        {
            const string Entry = "<li class='list_item'>\n<div class='list_img_wrap'><a href=\"/id/{0}\"><img class='twttrimg' src='http://images.example.com/p/{0}.png' alt='{0}'/></a></div>\n"
                + "<div class='tweet'>{1}</div>\n<div class='status'>\n<a href='http://twitter.com/{0}/status/{2}'>{0}</a><br>\n<span>2012-03-01 18:00:00</span>\n</div>\n</li>\n";
            Page("http://togetter.com/li/4321", "<a class=\"info_title\" href=\"x\">Meetup notes</a>\n<ul>\n"
                + string.Format(Entry, "alice", "text on the page", 10001)
                + string.Format(Entry, "dave", "<a href=\"http://twitter.com/bob\" class=\"u\">@bob</a> tea &quot;time&quot;", 99901) + "</ul>");
            var cached = account.GetTwitterStatusWrapper(TwitterStatus.Show(account.OAuthTokens, 10001).ResponseObject, false);

            Open("http://togetter.com/li/4321");

            // The form title wraps the info_title anchor text in quotes, and both list entries
            // become rows.
            var rows = Rows(NewForm("Pickups \"Meetup notes\"", 2)).Select(row => row.Status).ToList();
            Assert.Same(cached, rows.Single(status => status.Id == 10001));
            var scraped = rows.Single(status => status.Id == 99901);
            // The scraped text has the @bob anchor reduced to its text and &quot; decoded.
            Assert.Equal("dave: @bob tea \"time\"", scraped.User.ScreenName + ": " + scraped.Text);
        }

        /// <summary>
        /// Every case writes all services' pages; only those the chosen service requests are read.
        /// </summary>
        [Theory]
        [InlineData("http://p.twipple.jp/user/carol", "carol's Twipple Timeline", "Tea time http://p.twipple.jp/Zz9")]
        [InlineData("http://twitpic.com/photos/carol", "carol's Twitpic Timeline", "My desk http://twitpic.com/9z")]
        [InlineData("menu:ShowUserTwitpicUserTimelineToolStripMenuItem", "carol's Twitpic Timeline", "My desk http://twitpic.com/9z")]
        [InlineData("http://photozou.jp/photo/top/777", "777's Photozou Timeline", "Old tree http://photozou.jp/photo/show/777/889")]
        [InlineData("http://www.pixiv.net/member_illust.php?id=5555", "5555's Pixiv Timeline", "Title 4242\r\ntag\r\nhttp://www.pixiv.net/member_illust.php?mode=medium&illust_id=4242")]
        public void ServiceLinksAndMenusOpenTheirTimelines(string open, string title, string row)
        {
            Page("http://p.twipple.jp/user/carol/1", "<li class=\"photoList\"><a href=\"http://p.twipple.jp/Zz9\"><img src=\"t.jpg\"></a>\n"
                + "<p class=\"tweet\">Tea time</p><p class=\"date\">\nMar 01, 2012 at 06:15 PM JST</p></li>\n<div id=\"nextFoot\"></div>");
            // The second Twipple page holds no photo entries, only the nextFoot marker.
            Page("http://p.twipple.jp/user/carol/2", "<div id=\"nextFoot\"></div>");
            Page("http://api.twitpic.com/2/users/show.xml?username=carol", "<user><images><image><short_id>9z</short_id>"
                + "<message>My desk</message><timestamp>2012-02-10 21:30:00</timestamp></image></images></user>");
            Page("http://api.photozou.jp/rest/photo_list_public?type=public&user_id=777", "<rsp><info><photo><photo_id>889</photo_id>"
                + "<photo_title>Old tree</photo_title><regist_time>2012-02-18T15:30:00+09:00</regist_time></photo></info></rsp>");
            Page("http://iphone.pxv.jp/iphone/login.php", "OK");
            // The extra trailing newline adds a blank line, which the CSV reader drops, as
            // WebRulesTests shows.
            Page("http://iphone.pxv.jp/iphone/member_illust.php?id=5555&p=0", PixivCsv("4242", "hana", "") + "\n");

            Open(open);

            // For pixiv, the row text joins the title, the tag and the medium page URL with CRLF.
            Assert.Equal(row, Rows(NewForm(title, 1))[0].Status.Text);
        }

        /// <summary>
        /// ImageLocation keeps the URL the service maps to, even when that URL only redirects to
        /// the served file, as for Twitpic and Twipple.
        /// </summary>
        [Theory]
        [InlineData("http://example.com/a/cat.png", "http://example.com/a/cat.png", "Direct-cat.png")]
        [InlineData("http://twitpic.com/1a2b3c", "http://twitpic.com/show/full/1a2b3c", "Twitpic-77370024.png")]
        [InlineData("http://p.twipple.jp/Qw3", "http://p.twipple.jp/show/orig/Qw3", "twipple-Qw3")]
        [InlineData("http://photozou.jp/photo/show/777/889", "http://art1.photozou.jp/pub/777/889/photo/889.png", "photozou-889.png")]
        [InlineData("http://movapic.com/pic/ab12", "http://image.movapic.com/pic/m_ab12.png", "Movapic-m_ab12.png")]
        [InlineData("menu:PreviewUserProfileImageToolStripMenuItem", "http://images.example.com/p/carol.png", "carol.png")]
        public void ImageLinksShowTheirImageInThePreview(string open, string location, string fileName)
        {
            foreach (var url in new[] { "http://example.com/a/cat.png", "http://images.example.com/tp/1a2b3c.png", "http://images.example.com/tw/Qw3.png",
                "http://art1.photozou.jp/pub/777/889/photo/889.png", "http://image.movapic.com/pic/m_ab12.png", "http://images.example.com/p/carol.png" })
                Png(url);
            Page("http://api.twitpic.com/2/media/show.xml?id=1a2b3c", "<image><short_id>1a2b3c</short_id><type>png</type><user><username>bob</username></user></image>");
            Redirect("http://twitpic.com/show/full/1a2b3c", "http://images.example.com/tp/1a2b3c.png");
            Redirect("http://p.twipple.jp/show/orig/Qw3", "http://images.example.com/tw/Qw3.png");
            Page("http://photozou.jp/photo/photo_only/777/889", "<div><a href=\"/photo/show/777/889\"><img src=\"http://art1.photozou.jp/pub/777/889/photo/889.png\" alt=\"t\" width=\"3\"></a></div>");
            Page("http://movapic.com/pic/ab12", "<div class=\"photo\"><img class=\"image\" src=\"http://image.movapic.com/pic/m_ab12.png\"/></div>");

            Open(open);

            var panel = ShownImage();
            Assert.Equal(location + " " + fileName, panel.ImageLocation + " " + panel.FileName);
            var picture = Find<PictureBox>(panel);
            // The 3x2 size proves the PNG served at the location was loaded into the picture box.
            Assert.True(TestEnvironment.WaitUntil(() => picture.Image != null && picture.Image.Size == new Size(3, 2)));
        }

        [Fact]
        public void PixivWorkOfSeveralPagesPagesSavesAndSendsItsCommands()
        {
            // Page images are served as _p0.._p2, while the expected file names use two digits, as
            // in p00.
            var pages = Enumerable.Range(0, 3).Select(page => Png("http://i1.pixiv.net/img/hana/4242_p" + page + ".png")).ToList();
            Page("http://iphone.pxv.jp/iphone/illust.php?illust_id=4242", PixivCsv("4242", "hana", "3"));
            Page("http://iphone.pxv.jp/iphone/login.php", "OK");
            Page("http://iphone.pxv.jp/iphone/bookmark_add_illust.php?illust_id=4242&restrict=0", "Added");
            Page("http://iphone.pxv.jp/iphone/bookmark_add_illust.php?illust_id=4242&restrict=1", "Already");
            Page("http://iphone.pxv.jp/iphone/bookmark_add_user.php?id=5555", "Added\n");
            Page("http://iphone.pxv.jp/iphone/rating.php?illust_id=4242&score=10", "Evaluated");
            var uri = Link("http://www.pixiv.net/member_illust.php?mode=medium&illust_id=4242");
            Action(uri);

            var panel = ShownImage();
            Assert.Equal(new[] { "pixiv-4242_p00.png", "pixiv-4242_p01.png", "pixiv-4242_p02.png" }, panel.FileNames);
            var menu = panel.ContextMenuStrip;
            var picture = Find<PictureBox>(panel);
            // OnPreviewKeyDown is protected, so reflection is the way to feed keys to the picture
            // box.
            MethodInfo keyDown = typeof(Control).GetMethod("OnPreviewKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            var steps = new Action[] {
                () => Item(menu, "NextToolStripMenuItem").PerformClick(),
                () => keyDown.Invoke(picture, new object[] { new PreviewKeyDownEventArgs(Keys.Right) }),
                () => keyDown.Invoke(picture, new object[] { new PreviewKeyDownEventArgs(Keys.Space) }),
                () => keyDown.Invoke(picture, new object[] { new PreviewKeyDownEventArgs(Keys.Space | Keys.Shift) }),
                () => Item(menu, "PrevToolStripMenuItem").PerformClick() };
            // Each step runs and then records the current index. From 0: Next gives 1, Right gives
            // 2, Space on the last page stays at 2, Shift+Space gives 1, Prev gives 0.
            var seen = steps.Select(step => { step(); return panel.ImageLocations.IndexOf(panel.ImageLocation); }).ToList();
            Assert.Equal(new[] { 1, 2, 2, 1, 0 }, seen);
            // At the first page Prev is disabled.
            Assert.False(Item(menu, "PrevToolStripMenuItem").Enabled);

            // Ctrl+Save (autoSave) and the item menu's "save all images" go straight to FileSaveDirectory.
            var image = (Service.Image)uri.ServiceType;
            // Index 1 with autoSave saves only the second page; waiting for the balloon comes
            // before listing the directory.
            image.SaveImage(account, panel, 1, true);
            Balloons("画像: 自動保存しました");
            Assert.Equal(new[] { "pixiv-4242_p01.png" }, Directory.GetFiles(saveDirectory).Select(Path.GetFileName));
            uri.SaveAllImages(form, account);
            // Every page file is compared, in order, with the bytes Png generated, so p01 was
            // rewritten with the same content.
            Assert.Equal(pages, panel.FileNames.Select(name => File.ReadAllBytes(Path.Combine(saveDirectory, name))));

            // Bookmarks, favourite user and rating: "Added"/"Evaluated" succeed, another answer is a duplicate, a failure an error.
            var rating = (ToolStripMenuItem)Item(menu, "PixivRatingToolStripMenuItem");
            // The login page answers OK first. restrict=1 answers "Already", giving the duplicate
            // message. The first rating item reaches the score=10 page. The second has no page
            // written, giving the failure message.
            var commands = new[] {
                Tuple.Create(Item(menu, "AddOpenBookmarkToolStripMenuItem"), "pixiv: ブックマークに追加しました"),
                Tuple.Create(Item(menu, "AddCloseBookmarkToolStripMenuItem"), "pixiv: 既にブックマークに追加されています"),
                Tuple.Create(Item(menu, "AddFavoriteUserToolStripMenuItem"), "pixiv: お気に入りユーザに追加しました"),
                Tuple.Create(rating.DropDownItems[0], "pixiv: 評価しました"),
                Tuple.Create(rating.DropDownItems[1], "pixiv: 評価に失敗しました") };
            foreach (var command in commands)
            {
                command.Item1.PerformClick();
                Assert.StartsWith(command.Item2, Balloons(command.Item2).Trim());
            }
        }

        [Fact]
        public void TwitpicPreviewSavesIntoTheSaveDirectoryAndOpensTheUsersTimeline()
        {
            var bytes = Png("http://images.example.com/tp/1a2b3c.png");
            // Unlike the image preview test, the API answer here carries no short_id, and the
            // saved name is still Twitpic-77370024.png.
            Page("http://api.twitpic.com/2/media/show.xml?id=1a2b3c", "<image><type>png</type><user><username>bob</username></user></image>");
            Redirect("http://twitpic.com/show/full/1a2b3c", "http://images.example.com/tp/1a2b3c.png");
            var uri = Link("http://twitpic.com/1a2b3c");
            Action(uri);
            var panel = ShownImage();

            ((Service.Image)uri.ServiceType).SaveImage(account, panel, 0, true);
            // The autosave balloon names the save directory.
            Balloons("画像: 自動保存しました 保存先：" + saveDirectory);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(saveDirectory, "Twitpic-77370024.png")));

            Item(panel.ContextMenuStrip, "ShowUserTimelineToolStripMenuItem").PerformClick();
            // The timeline user comes from the username in the API answer.
            NewForm("bob's Timeline", -1);
        }

        /// <summary>
        /// The photo post picks the 1280-wide URL although it is listed between the 500 and 75
        /// ones. The tmblr.co link redirects to the same post. Text posts show title, first link
        /// (or "-") and body. For bea, &lt;br /&gt; becomes CRLF, the raw newline in "two\nthree"
        /// is dropped, paragraphs are separated by a blank line and tags are stripped.
        /// </summary>
        [Theory]
        [InlineData("http://ann.tumblr.com/post/11", "http://images.example.com/t/big.png tumblr-big.png")]
        [InlineData("http://tmblr.co/Zq", "http://images.example.com/t/big.png tumblr-big.png")]
        [InlineData("http://bea.tumblr.com/post/12", "Trains - One\r\ntwothree\r\n\r\nFour")]
        [InlineData("http://cid.tumblr.com/post/13", "Worth it http://example.com/page bold text")]
        [InlineData("http://dan.tumblr.com/post/14", "Source http://example.com/q Cats\r\nrule")]
        public void TumblrPostsShowInTheirPreviewAndLikeFailsOverHttps(string link, string shown)
        {
            const string Post = "<tumblr><posts><post id=\"{0}\" type=\"{1}\" reblog-key=\"key{0}\">{2}</post></posts></tumblr>";
            Page("http://ann.tumblr.com/api/read?id=11", string.Format(Post, 11, "photo", "<photo-caption>&lt;p&gt;Cat&lt;/p&gt;</photo-caption>"
                + "<photo-link-url>http://example.com/cat</photo-link-url><photo-url max-width=\"500\">http://images.example.com/t/small.png</photo-url>"
                + "<photo-url max-width=\"1280\">http://images.example.com/t/big.png</photo-url><photo-url max-width=\"75\">http://images.example.com/t/tiny.png</photo-url>"));
            Page("http://bea.tumblr.com/api/read?id=12", string.Format(Post, 12, "regular", "<regular-title>Trains</regular-title>"
                + "<regular-body>&lt;p&gt;One&lt;br /&gt;two\nthree&lt;/p&gt;\n &lt;p class=\"x\"&gt;&lt;i&gt;Four&lt;/i&gt;&lt;/p&gt;</regular-body>"));
            Page("http://cid.tumblr.com/api/read?id=13", string.Format(Post, 13, "link", "<link-text>Worth it</link-text>"
                + "<link-url>http://example.com/page</link-url><link-description>&lt;b&gt;bold&lt;/b&gt; text</link-description>"));
            Page("http://dan.tumblr.com/api/read?id=14", string.Format(Post, 14, "quote", "<quote-text>&lt;p&gt;Cats&lt;br/&gt;rule&lt;/p&gt;</quote-text>"
                + "<quote-source>&lt;a href=\"http://example.com/q\"&gt;Source&lt;/a&gt;</quote-source>"));
            Page("http://ann.tumblr.com/post/11", "post");
            Png("http://images.example.com/t/big.png");
            Redirect("http://tmblr.co/Zq", "http://ann.tumblr.com/post/11");

            Action(Link(link));

            var image = Find<PreviewPanel>(form);
            var quote = Find<QuotePreviewPanel>(form);
            var label = Find<LinkLabel>(quote);
            Assert.True(image.Visible ^ quote.Visible);
            Assert.Equal(shown, image.Visible ? image.ImageLocation + " " + image.FileName
                : label.Text + " " + (label.Links.Count > 0 ? label.Links[0].LinkData : "-") + " " + Find<TextBox>(quote).Text);
            // No page is written for the like request, so every case expects the failure balloon.
            Item(image.Visible ? image.ContextMenuStrip : label.ContextMenuStrip, image.Visible ? "TumblrLikeToolStripMenuItem" : "LikeToolStripMenuItem").PerformClick();
            Balloons("Tumblr: Like登録に失敗しました");
        }

        /// <summary>
        /// Cases in order: no API page, an unsupported video post, a short link with no redirect, a
        /// movapic page never written, a photozou page without the image, and an empty pixiv CSV.
        /// </summary>
        [Theory]
        [InlineData("http://ann.tumblr.com/post/11", null, null, "Tumblr: APIへのアクセス中にエラーが発生しました")]
        [InlineData("http://ann.tumblr.com/post/11", "http://ann.tumblr.com/api/read?id=11",
            "<tumblr><posts><post id=\"11\" type=\"video\" reblog-key=\"k\"/></posts></tumblr>", "Tumblr: プレビューできないリブログ形式です")]
        [InlineData("http://tmblr.co/Zgone", null, null, "Tumblr: 短縮URLの展開中にエラーが発生しました")]
        [InlineData("http://movapic.com/pic/ab12", null, null, "画像: 画像が取得できませんでした")]
        [InlineData("http://photozou.jp/photo/show/777/889", "http://photozou.jp/photo/photo_only/777/889", "<p>no picture</p>", "画像: 画像が取得できませんでした")]
        [InlineData("http://www.pixiv.net/member_illust.php?mode=medium&illust_id=7", "http://iphone.pxv.jp/iphone/illust.php?illust_id=7", "", "pixiv: 画像データが取得できませんでした")]
        public void LinksThatCannotBePreviewedSayWhy(string link, string page, string content, string balloon)
        {
            if (page != null)
                Page(page, content);
            Action(Link(link));
            Balloons(balloon);
            // A failed preview leaves both panels hidden.
            Assert.False(Find<PreviewPanel>(form).Visible || Find<QuotePreviewPanel>(form).Visible);
        }

        [Fact]
        public void ShortLinkThatFailedIsRetriedWhenOpenedAndFollowed()
        {
            var uri = Link("http://bit.ly/Xy1");
            // With no page written, unshortening fails and the text gains a "(fail)" suffix.
            Assert.Equal("http://bit.ly/Xy1(fail)", uri.Text);

            Png("http://example.com/a/cat.png");
            Redirect("http://bit.ly/Xy1", "http://example.com/a/cat.png");
            // Acting on a failed link retries unshortening, which now follows the redirect and
            // picks the image service.
            Action(uri);
            Assert.True(TestEnvironment.WaitUntil(() => uri.ServiceType != null));
            Assert.Equal("http://example.com/a/cat.png http://example.com/a/cat.png", uri.Text + " " + uri.Value);
            Assert.IsType<Service.Image>(uri.ServiceType);
        }

        [Theory]
        [InlineData(0, "http://bit.ly/h0")]
        [InlineData(3, "http://example.com/end")]
        [InlineData(4, "http://bit.ly/h3")]
        public void UnshortenerFollowsAtMostThreeHops(int hops, string value)
        {
            if (hops == 0)
                Page("http://bit.ly/h0", "not a redirect");
            // With 3 hops, h0 goes to h1, h1 to h2 and h2 to the end, which is reached. With 4
            // hops, h0 through h3 redirect but only three are followed, so the value stops at h3.
            // With 0 hops, h0 is a plain page and stays the value.
            for (int i = 0; i < hops; i++)
                Redirect("http://bit.ly/h" + i, i + 1 < hops ? "http://bit.ly/h" + (i + 1) : "http://example.com/end");
            Assert.Equal(value, Link("http://bit.ly/h0").Value);
        }

        [Fact]
        public void ProfileIconIsDownloadedIntoCachesAndShownOnTheRow()
        {
            // A fresh URL each run keeps an earlier cached icon from satisfying the test.
            string url = "http://images.example.com/p/" + Guid.NewGuid().ToString("N") + ".png";
            Png(url);
            var user = new TwitterUser { ScreenName = "icon_user", ProfileImageLocation = url };

            var row = new TwitterItem(new PseudoTweet(5, "hello", user, "", DateTime.Now), true, false);

            // Asserted without waiting, so building the row has already stored the icon; the key
            // is the screen name, a slash and 64 lowercase hex digits.
            Assert.Matches("^icon_user/[0-9a-f]{64}$", row.ImageKey);
            Assert.True(File.Exists(Program.GetAbsolutePath("caches/" + row.ImageKey)));
            Assert.True(IconCache.SmallIcons.Images.ContainsKey(row.ImageKey) && IconCache.LargeIcons.Images.ContainsKey(row.ImageKey));
        }

        [Fact]
        public void ProfileIconThatCannotBeDownloadedKeepsItsKeyOutOfTheLists()
        {
            // No PNG is written at this URL, so the download fails; a key is still returned but
            // never added to the image lists.
            string key = IconCache.GetIconKey(new TwitterUser { ScreenName = "gone", ProfileImageLocation = "http://images.example.com/p/" + Guid.NewGuid().ToString("N") + ".png" });
            Assert.StartsWith("gone/", key);
            Assert.False(IconCache.SmallIcons.Images.ContainsKey(key));
            // A user without ProfileImageLocation gets a null key.
            Assert.Null(IconCache.GetIconKey(new TwitterUser { ScreenName = "none" }));
        }

        [Fact]
        public void FavoritedFromTheUserMenuListsTheUsersTweetsWithTheirCount()
        {
            const string Entry = "<div class=\"entry\" id=\"status_{0}\">\n<span class=\"status_text\">t</span>\n<span class=\"fav_count\">{1}</span> favs\n</div>\n";
            Page("http://favotter.net/user/carol", string.Format(Entry, 10001, 5) + string.Format(Entry, 99999, 4) + string.Format(Entry, 10003, 2));

            Open("menu:ShowUserFavoritedToolStripMenuItem");

            var rows = Rows(NewForm("carol's Favorited", 2)).OrderBy(row => row.Status.Id);
            // Only two of the three page entries become rows, 99999 being left out; each row's
            // Page holds that entry's fav count.
            Assert.Equal(new[] { "10001:5", "10003:2" }, rows.Select(row => row.Status.Id + ":" + row.Page));
        }

        [Fact]
        public void PixivClientLogsInBeforeItsFirstCommand()
        {
            const string Command = "http://iphone.pxv.jp/iphone/bookmark_add_user.php?id=1";
            Page(Command, " Added \r\n");
            // A client given credentials logs in first, and with no login page written that throws
            // WebException.
            Assert.Throws<WebException>(() => new PixivWebClient("user", "pass", 5000).SendCommand(Command));
            // The client built with only the number sends the command without logging in; the
            // answer is trimmed from " Added \r\n" to "Added".
            Assert.Equal("Added", new PixivWebClient(5000).SendCommand(Command));
            Page("http://iphone.pxv.jp/iphone/login.php", "OK");
            Assert.Equal("Added", new PixivWebClient("user", "pass", 5000).SendCommand(Command));
        }
    }
}
