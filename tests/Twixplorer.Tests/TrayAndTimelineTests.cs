/*
 * Drives the program's real windows (the tray menu, item menus, main menus and modal dialogs) and
 * checks which statuses each window lists, by status id. WindowTestBase gives every test a new
 * sample-store copy, a fresh account and drained balloons, and its Dispose closes every open form
 * and the tray icon. Timelines fill in asynchronously, so nearly every check goes through
 * TestEnvironment.WaitUntil, which keeps the message loop pumping until rows appear or time runs
 * out. Store, EditStore and AssertStore read and write the XML file named by TWITTERIZER_STORE,
 * the same file the Twitterizer calls in the tests post to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Twitterizer;
using Xunit;

namespace Twixplorer.Tests
{
    /// <summary>
    /// Drives the program's windows as a user would, on a fresh sample store; every window (and the
    /// tray icon) opened by a test is closed at its end.
    /// </summary>
    public abstract class WindowTestBase : IDisposable
    {
        /// <summary>
        /// A new copy of the sample account for each test, so items cached by one test's windows
        /// are never seen by another.
        /// </summary>
        protected readonly Account Account;
        /// <summary>
        /// Set only by StartTray. Tests that open windows directly leave it null, and Dispose then
        /// has no tray to tear down.
        /// </summary>
        private MainTaskTrayIcon tray;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets this setup. ResetStore
        /// runs here even though Initialize made a copy once, so no test sees another's writes. The
        /// final TakeBalloons drops earlier tests' balloons, so failure messages show only this
        /// test's.
        /// </summary>
        protected WindowTestBase()
        {
            TestEnvironment.Initialize();
            TestEnvironment.ResetStore();
            Account = TestEnvironment.NewAccount();
            TestEnvironment.TakeBalloons();
        }

        public void Dispose()
        {
            // ToArray takes a snapshot first, because closing a form removes it from
            // Application.OpenForms while the loop would still be walking it.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.Close();
                form.Dispose();
            }
            if (tray != null)
            {
                // Disposing the NotifyIcon removes the icon, and clearing MessageBalloon.TaskTray
                // undoes the registration StartTray made.
                tray.NotifyIcon.Dispose();
                MessageBalloon.TaskTray = null;
            }
        }

        protected static void SetSettings(ApplicationConfig config)
        {
            // Replaces Program.UserSettings through reflection, the same way
            // TestEnvironment.Initialize does, so later ApplicationConfig.Load results become the
            // live settings.
            typeof(Program).GetProperty("UserSettings").SetValue(null, config);
        }

        /// <summary>What Main does at start: load the settings and the filter, then the tray icon.</summary>
        protected MainTaskTrayIcon StartTray()
        {
            SetSettings(ApplicationConfig.Load());
            Program.ReadFilter();
            tray = new MainTaskTrayIcon();
            MessageBalloon.TaskTray = tray;
            tray.Initialize();
            // Fails the test at once if Initialize did not put the icon on show.
            Assert.True(tray.NotifyIcon.Visible);
            return tray;
        }

        /// <summary>
        /// Every name but the last must be a ToolStripMenuItem whose DropDownItems form the next
        /// level, and the last one is clicked. For example, ("twix_user", "Mentions") opens the
        /// account's submenu and clicks Mentions. The path needs at least one name.
        /// </summary>
        protected static void ClickTray(MainTaskTrayIcon tray, params string[] path)
        {
            var items = tray.NotifyIcon.ContextMenuStrip.Items;
            for (int i = 0; i < path.Length - 1; i++)
                items = ((ToolStripMenuItem)Find(items, path[i])).DropDownItems;
            Find(items, path[path.Length - 1]).PerformClick();
        }

        protected TimelineForm Open(Timeline timeline)
        {
            // The window is shown at once, but its rows arrive later, so callers wait through Row,
            // AssertRows or WaitForWindow.
            var form = new TimelineForm(Account, timeline);
            form.Show();
            return form;
        }

        protected static IEnumerable<Control> AllControls(Control control)
        {
            // Walks depth first, giving each control before its descendants, so List's First picks
            // the first ListView in that order.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
        }

        protected static ListView List(Form form)
        {
            return AllControls(form).OfType<ListView>().First();
        }

        protected static TwitterItem[] Rows(Form form)
        {
            // Only TwitterItem rows count. For user lists, such as followers, the tests count
            // List(form).Items instead.
            return List(form).Items.OfType<TwitterItem>().ToArray();
        }

        /// <summary>The window of that title, once it lists at least one row.</summary>
        protected static Form WaitForWindow(string title)
        {
            Form form = null;
            // The lambda reassigns form on every poll, so a window that only shows up later is
            // still found. Disposed windows of the same title are skipped. The message is built
            // after WaitUntil returns, so it shows the state when waiting ended, and its
            // TakeBalloons empties the captured text.
            Assert.True(TestEnvironment.WaitUntil(() => (form = Application.OpenForms.Cast<Form>()
                .FirstOrDefault(f => f.Text == title && !f.IsDisposed)) != null && List(form).Items.Count > 0),
                "no rows in: " + title + "; windows: " + string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.Text))
                + "; balloons: " + TestEnvironment.TakeBalloons());
            return form;
        }

        /// <summary>Waits until the window lists exactly these status ids.</summary>
        protected static void AssertRows(Form form, params int[] ids)
        {
            // Sorting both sides makes row order irrelevant. For example, ids 10008 and 10003 both
            // give "10003,10008". Duplicates are kept, so counts must match exactly.
            var expected = string.Join(",", ids.OrderBy(id => id));
            // A function rather than a value, so each poll rereads the rows as they arrive.
            Func<string> actual = () => string.Join(",", Rows(form).Select(r => r.Status.Id).OrderBy(id => id));
            Assert.True(TestEnvironment.WaitUntil(() => actual() == expected),
                "rows " + actual() + " expected " + expected + "; balloons: " + TestEnvironment.TakeBalloons());
        }

        protected static TwitterItem Row(Form form, decimal id)
        {
            TwitterItem row = null;
            // Waits until a row with that id exists rather than failing on the first look.
            Assert.True(TestEnvironment.WaitUntil(() => (row = Rows(form).FirstOrDefault(r => r.Status.Id == id)) != null), "no row " + id);
            return row;
        }

        protected static ToolStripItem Find(ToolStripItemCollection items, string text)
        {
            // Matches the whole Text, including any & mnemonic, so callers pass names such as
            // "開く(&O)" exactly as the menu spells them.
            var found = items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == text);
            Assert.True(found != null, "no menu item " + text + " in: " + string.Join(" | ", items.Cast<ToolStripItem>().Select(i => i.Text)));
            return found;
        }

        /// <summary>Raises a menu's Opening event, as showing it does.</summary>
        protected static ToolStripItemCollection Opening(ContextMenuStrip menu)
        {
            // OnOpening is protected, so it is invoked through reflection. Any Opening handler
            // then runs as it would when the menu shows, and nothing is displayed.
            typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(menu, new object[] { new CancelEventArgs() });
            return menu.Items;
        }

        /// <summary>Selects the row (focused) and opens its item menu as a right click does.</summary>
        protected static ToolStripItemCollection ItemMenu(Form form, decimal id)
        {
            var row = Row(form, id);
            var list = List(form);
            // Clearing first leaves only this row selected. It is marked both selected and focused
            // because the menu may act on either.
            list.SelectedItems.Clear();
            row.Selected = true;
            row.Focused = true;
            return Opening(list.ContextMenuStrip);
        }

        protected static void ClickItem(Form form, decimal id, params string[] path)
        {
            // Walks submenus the same way ClickTray does, starting from the row's item menu.
            var items = ItemMenu(form, id);
            for (int i = 0; i < path.Length - 1; i++)
                items = ((ToolStripMenuItem)Find(items, path[i])).DropDownItems;
            Find(items, path[path.Length - 1]).PerformClick();
        }

        protected static void ClickMainMenu(Form form, string menu, string item)
        {
            // Reaches exactly two levels: a top menu by its text, then one item in its drop-down.
            Find(((ToolStripMenuItem)Find(form.MainMenuStrip.Items, menu)).DropDownItems, item).PerformClick();
        }

        /// <summary>Acts on the (modal) window of that title from a timer tick once it shows.</summary>
        protected static void WhenShown(string title, Action<Form> action)
        {
            // The click that opens a modal dialog blocks inside its own message loop. This Windows
            // Forms timer, started before that click, ticks inside that loop. It is disposed
            // before the action runs, so the action runs only once, and only for a visible window
            // with that exact title.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
                if (form == null)
                    return;
                timer.Dispose();
                action(form);
            };
            timer.Start();
        }

        protected static void ClickButton(Form form, string text)
        {
            // First throws if no button has that text, which fails the test.
            AllControls(form).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        protected static XElement Store()
        {
            // Reloads the file on every call, so AssertStore sees writes the program made since
            // the last poll.
            return XDocument.Load(TestEnvironment.StorePath).Root;
        }

        protected static void EditStore(Action<XElement> edit)
        {
            // Loads, edits and saves the whole document in one go, so the program sees every
            // change at once.
            var document = XDocument.Load(TestEnvironment.StorePath);
            edit(document.Root);
            document.Save(TestEnvironment.StorePath);
        }

        protected static void AssertStore(Func<XElement, bool> condition, string what)
        {
            Assert.True(TestEnvironment.WaitUntil(() => condition(Store())), "store: " + what);
        }
    }

    /// <summary>The start, the timelines, opening items and the filter.</summary>
    public class TrayAndTimelineTests : WindowTestBase
    {
        /// <summary>
        /// Each case gives the item under the account's tray submenu, the title of the window it
        /// opens, and the status ids that window must list.
        /// </summary>
        [Theory]
        [InlineData("Mentions", "Mentions", new[] { 10003, 10008, 10012, 10030, 10031, 10035 })]
        [InlineData("Retweets", "Retweets", new[] { 10001 })]          // the account's RT of 10001 (10007)
        [InlineData("Retweeted", "Retweeted", new[] { 10004 })]
        [InlineData("Timeline", "twix_user's Timeline", new[] { 10001, 10004, 10013, 10039 })]
        public void TrayMenuOpensTimeline(string menuItem, string title, int[] ids)
        {
            var tray = StartTray();
            ClickTray(tray, "twix_user", menuItem);
            AssertRows(WaitForWindow(title), ids);
        }

        [Fact]
        public void OwnTimelineShowsAStatusAddedWhileOpen()
        {
            ClickTray(StartTray(), "twix_user", "Timeline");
            var form = WaitForWindow("twix_user's Timeline");
            // Posts to the store while the window is open. Row then waits until the window's own
            // updates pick up the new status.
            var added = TwitterStatus.Update(Account.OAuthTokens, "Added while the window is open").ResponseObject;
            Assert.Equal("Added while the window is open", Row(form, added.Id).Status.Text);
        }

        [Fact]
        public void UserWhoHasPostedNothingShowsTheirNextStatus()
        {
            var timeline = new UserTimeline(Account, "follower04");
            var form = Open(timeline);
            // Waits until the timeline's id field reaches 2004 before posting, so the status is
            // added after the window has started.
            Assert.True(TestEnvironment.WaitUntil(() => timeline.id == 2004), "balloons: " + TestEnvironment.TakeBalloons());
            System.Threading.Thread.Sleep(500);   // the stream's first look at the store
            // follower04's tokens, so the new status comes from the user whose empty timeline is
            // on show.
            var tokens = new OAuthTokens { AccessToken = "follower04-token", AccessTokenSecret = "follower04-secret" };
            var added = TwitterStatus.Update(tokens, "My first status").ResponseObject;
            Assert.Equal("My first status", Row(form, added.Id).Status.Text);
        }

        [Theory]
        [InlineData("list", "The specified list could not be found.")]        // thrown by the reload
        [InlineData("replies", "リプライ/RTツリーの取得中にエラーが発生しました")]   // a status that can't be shown
        public void TimelineThatCannotBeHadSaysSoInABalloon(string kind, string balloon)
        {
            if (kind == "list")
                TimelineForm.ShowList(Account, "alice", "nosuchlist");
            else
                TimelineForm.ShowReplies(Account, "", 99999);
            // Each TakeBalloons clears the buffer, so text is appended to said. A balloon captured
            // over two polls would otherwise never match.
            string said = "";
            Assert.True(TestEnvironment.WaitUntil(() => (said += TestEnvironment.TakeBalloons()).Contains(balloon)), "balloons: " + said);
        }

        [Fact]
        public void FollowersReloadBringsTheNextPage()
        {
            ClickTray(StartTray(), "twix_user", "Followers");
            var form = WaitForWindow("twix_user's Followers");
            // The first load lists 20 followers, and the reload item must bring the count to 26.
            Assert.True(TestEnvironment.WaitUntil(() => List(form).Items.Count == 20));
            ClickMainMenu(form, "ファイル(&F)", "最新の情報に更新(&R)");
            Assert.True(TestEnvironment.WaitUntil(() => List(form).Items.Count == 26), "rows: " + List(form).Items.Count);
        }

        [Theory]
        [InlineData(true, new[] { 10001, 10007, 10032 })]
        [InlineData(false, new[] { 10001 })]
        public void TraySearchWithAndWithoutRetweets(bool withRetweets, int[] ids)
        {
            var tray = StartTray();
            // Registered before the tray click, because that click blocks while the modal search
            // dialog is open.
            WhenShown("検索 - twix_user", dialog =>
            {
                // The first TextBox in control order is taken to be the query box.
                AllControls(dialog).OfType<TextBox>().First().Text = "Good morning";
                AllControls(dialog).OfType<CheckBox>().First(c => c.Text == "RTを含む").Checked = withRetweets;
                ClickButton(dialog, "OK");
            });
            ClickTray(tray, "twix_user", "Search...");
            AssertRows(WaitForWindow("Search \"Good morning\""), ids);
        }

        [Fact]
        public void HashtagOpensItsSearch()
        {
            var form = Open(new MentionsTimeline(Account));
            ClickItem(form, 10012, "#twixplorer");
            AssertRows(WaitForWindow("Search \"#twixplorer\""), 10004, 10006, 10012, 10031, 10037);
        }

        [Theory]
        [InlineData(10003, "alice's Replies", new[] { 10001, 10002, 10003 })]   // a reply: its tree
        [InlineData(10035, "follower05's Timeline", new[] { 10035 })]           // a tweet: its user
        public void OpenItem(int id, string title, int[] ids)
        {
            var form = Open(new MentionsTimeline(Account));
            ClickItem(form, id, "開く(&O)");
            AssertRows(WaitForWindow(title), ids);
        }

        [Theory]
        [InlineData(10008, "http://twitter.com/alice/status/10003", "alice's Replies", new[] { 10001, 10002, 10003 })]
        [InlineData(10009, "http://twitter.com/alice/favorites", "alice's Favorites", new[] { 10004, 10008, 10011 })]
        [InlineData(10010, "http://twitter.com/alice/friends", "@alice/friends", new[] { 10002, 10004, 10005, 10008, 10009,
            10011, 10018, 10019, 10020, 10021, 10022, 10023, 10024, 10026, 10027, 10029, 10030, 10031, 10032, 10040, 10041 })]
        public void TwitterLinkOpensItsWindow(int id, string link, string title, int[] ids)
        {
            // A search for links to alice's pages, with retweets included.
            var form = Open(new SearchTimeline(Account, new SearchTimeline.Query { Text = "twitter.com/alice", IsIncludeRetweets = true }));
            var uris = Row(form, id).Status.IncludeItems.OfType<TweetWrapper.IncludeItem.Uri>();
            // Waits until every link in the row has a ServiceType before the item menu is opened,
            // so the menu is built from recognized links.
            Assert.True(TestEnvironment.WaitUntil(() => uris.All(u => u.ServiceType != null)));
            ClickItem(form, id, link);
            AssertRows(WaitForWindow(title), ids);
        }

        [Fact]
        public void SortingByEachColumnKeepsTheRows()
        {
            var form = Open(new MentionsTimeline(Account));
            AssertRows(form, 10003, 10008, 10012, 10030, 10031, 10035);
            // OnColumnClick is protected, so it is invoked through reflection, which wraps any
            // exception in TargetInvocationException. Collecting each inner message lets every
            // column be tried before one assert reports them all.
            var columnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            var failed = new List<string>();
            for (int column = 0; column < List(form).Columns.Count; column++)
            {
                try
                {
                    columnClick.Invoke(List(form), new object[] { new ColumnClickEventArgs(column) });
                }
                catch (TargetInvocationException e)
                {
                    failed.Add(List(form).Columns[column].Text + ": " + e.InnerException.Message);
                }
            }
            Assert.Empty(failed);
            // After every column's sort, all six mentions must still be listed.
            Assert.Equal(6, Rows(form).Length);
        }

        [Fact]
        public void FilterHidesTweetsAndRereadingAppliesAnEdit()
        {
            // Filter.txt is shared by all tests. The finally block writes it back and rereads it,
            // so later tests run with the original filter.
            var path = Program.GetAbsolutePath("Setting/Filter.txt");
            var original = File.ReadAllText(path);
            try
            {
                // Hides follower05's status, 10035, so only five mentions remain.
                File.WriteAllText(path, "User=^follower05$\n");
                var tray = StartTray();
                ClickTray(tray, "twix_user", "Mentions");
                var first = WaitForWindow("Mentions");
                AssertRows(first, 10003, 10008, 10012, 10030, 10031);

                File.WriteAllText(path, "Text=^@twix_user Search\n");
                // The tray's reread item applies the edit. The old window is closed so that
                // WaitForWindow finds the new Mentions window, not the old one with the same
                // title.
                ClickTray(tray, "フィルタを再読込");
                first.Close();
                ClickTray(tray, "twix_user", "Mentions");
                AssertRows(WaitForWindow("Mentions"), 10003, 10008, 10030, 10031, 10035);
            }
            finally
            {
                File.WriteAllText(path, original);
                Program.ReadFilter();
            }
        }

        [Fact]
        public void ExitSavesSettingsThatARestartBringsBack()
        {
            var config = Program.GetAbsolutePath("Setting/Application.config");
            var accounts = Program.GetAbsolutePath("Setting/Accounts.xml");
            var accountsText = File.ReadAllText(accounts);
            var tray = StartTray();
            // The defaults' column objects are shared: put their values back afterwards.
            var columns = Program.UserSettings.WindowColumns.ToList();
            // Captured as text so the finally block can restore each shared column object through
            // Update.
            var columnValues = columns.Select(c => c.ToString()).ToList();
            try
            {
                var form = Open(new MentionsTimeline(Account));
                WaitForWindow("Mentions");
                // Turns user icons off and full text on. Hiding a column from the header menu
                // leaves column 3 at width 0, and two clicks on column 4 leave it sorted
                // descending, as the asserts after restart check.
                ClickMainMenu(form, "表示(&V)", "ユーザーアイコンを表示(&U)");
                ClickMainMenu(form, "表示(&V)", "全文を表示(&T)");
                Find(Opening(((SortableListView)List(form)).HeaderContextMenuStrip), "種類").PerformClick();
                var columnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);
                columnClick.Invoke(List(form), new object[] { new ColumnClickEventArgs(4) });
                columnClick.Invoke(List(form), new object[] { new ColumnClickEventArgs(4) });
                form.Size = new System.Drawing.Size(700, 400);
                // Deleting the accounts file means its reappearance below proves the exit path
                // saved it.
                File.Delete(accounts);
                ClickTray(tray, "終了");           // the window stays open: Mono's Application.Exit raises only FormClosing
                Program.UserSettings.Save();   // Main, after the Exit item ends Application.Run

                Assert.True(File.Exists(config));
                Assert.Equal("twix_user", AccountsConfig.Load().Single().ScreenName);
                // Reloading the settings and opening a new window stands in for a restart, so
                // every check below reads values restored from the saved config.
                SetSettings(ApplicationConfig.Load());
                var list = (SortableListView)List(Open(new MentionsTimeline(Account)));
                Assert.Equal(new[] { false, true }, new[] { Program.UserSettings.ShowUserIcon, Program.UserSettings.ShowFullText });
                Assert.Equal(0, list.Columns[3].Width);
                Assert.True(list.Columns[1].Width > 0);
                Assert.Equal(4, list.SortColumn);
                Assert.Equal(SortOrder.Descending, list.Sorting);
                Assert.Equal(new System.Drawing.Size(700, 400), list.FindForm().Size);
                Assert.True(Row(list.FindForm(), 10003).ShowFullText);
            }
            finally
            {
                // Removes the saved config, restores the accounts file and shared column values,
                // then reloads settings, so later tests start from the state this test found.
                File.Delete(config);
                File.WriteAllText(accounts, accountsText);
                for (int i = 0; i < columns.Count; i++)
                    columns[i].Update(columnValues[i]);
                SetSettings(ApplicationConfig.Load());
            }
        }
    }
}
