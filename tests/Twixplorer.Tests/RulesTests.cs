/*
 * Tests parts of the program without clicking windows: Filter rules, Timeline.GetReplyToText,
 * TreeTimeline's search for the original of a manual retweet, ApplicationConfig's files,
 * SortableListView's sorting and Account's status wrapper cache. Most tests fetch sample-store
 * statuses with TwitterStatus.Show for a fresh account from TestEnvironment.NewAccount. Tests that
 * write the store or the setting files put them back in finally blocks, so the tests that follow
 * see the sample data and settings again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Twitterizer;
using Xunit;

namespace Twixplorer.Tests
{
    /// <summary>Filter.txt rules (mode=pattern) against wrappers of the sample store's statuses.</summary>
    public class FilterRulesTests
    {
        /// <summary>
        /// The patterns act as regular expressions, as the anchors and the escaped dot show. A rule
        /// with an unknown mode fails on 10001 because its pattern is then the whole text
        /// "Bogus=Coffee first", which 10001 does not contain.
        /// </summary>
        [Theory]
        [InlineData("User=^alice$", 10001, true)]
        [InlineData("User=^alice$", 10002, false)]
        [InlineData("user=^alice$", 10001, true)]         // the mode is case-insensitive
        [InlineData("Text=Coffee first", 10001, true)]
        [InlineData("Coffee first", 10001, true)]         // no "=": Text
        [InlineData("Bogus=Coffee first", 10001, false)]  // unknown mode: the whole rule is the Text pattern
        [InlineData("Source=OtherClient", 10002, true)]
        [InlineData("Source=OtherClient", 10001, false)]
        [InlineData("Link=example\\.com/page", 10005, true)]
        [InlineData("Link=Worth", 10005, false)]          // only links are looked at, not the text
        [InlineData("Link=illust_id=9999", 10023, true)]  // only the first "=" splits
        public void RuleMatchesByMode(string rule, int statusId, bool expected)
        {
            var account = TestEnvironment.NewAccount();
            // Passing true updates an already cached wrapper with the fetched status, as
            // StatusWrapperCacheTests shows.
            var tweet = account.GetTwitterStatusWrapper(TwitterStatus.Show(account.OAuthTokens, statusId).ResponseObject, true);
            Assert.Equal(expected, new Filter(rule).IsMatch(tweet));
        }
    }

    /// <summary>Timeline.GetReplyToText: the text Reply, Reply to all and Quote put into the post box.</summary>
    public class ReplyToTextTests
    {
        [Theory]
        [InlineData(false, false, new[] { 10002, 10003, 10001 }, "@bob @alice ", 12)]
        [InlineData(false, true, new[] { 10003, 10002 }, "@alice @bob ", 12)]   // mentions gathered, own name skipped
        [InlineData(true, false, new[] { 10003 }, " RT @alice: bob A small Twitter client. twix_user is helping me test it.", 0)]
        public void ReplyText(bool quote, bool toAll, int[] ids, string expected, int expectedCursor)
        {
            var account = TestEnvironment.NewAccount();
            var items = ids.Select(id => new TwitterItem(account.GetTwitterStatusWrapper(
                TwitterStatus.Show(account.OAuthTokens, id).ResponseObject, true), false, false)).ToList();
            int cursor;
            Assert.Equal(expected, new MentionsTimeline(account).GetReplyToText(items[0], items, quote, toAll, out cursor));
            Assert.Equal(expectedCursor, cursor);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TextIsCutAt140(bool quote)
        {
            var account = TestEnvironment.NewAccount();
            // Ten 200-character statuses by "longscreenname0" to "longscreenname9". A reply needs
            // 17 characters per mention, 170 in all, so it is cut to 140 with the cursor at the
            // end; a quote of a 200-character text is also cut to 140, with the cursor at 0.
            var items = Enumerable.Range(0, 10).Select(i => new TwitterItem(new PseudoTweet(1 + i, new string('x', 200),
                new TwitterUser { Id = 1 + i, ScreenName = "longscreenname" + i }, "web", DateTime.Now), false, false)).ToList();
            int cursor;
            string text = new MentionsTimeline(account).GetReplyToText(items[0], items, quote, false, out cursor);
            Assert.Equal(140, text.Length);
            Assert.StartsWith(quote ? " RT @longscreenname0: xxx" : "@longscreenname0 @longscreenname1 ", text);
            Assert.Equal(quote ? 0 : 140, cursor);
        }
    }

    /// <summary>TreeTimeline following a manual "RT @user: text" to the original tweet.</summary>
    public class TreeTimelineRTTests
    {
        private static List<decimal> OpenTree(string screenName, decimal id)
        {
            // Collects the ids of every StatusReceived event until the first event has arrived;
            // the handler and the wait both lock got. If nothing arrives, the failed wait ends the
            // test, and the finally still disposes the timeline.
            var got = new List<decimal>();
            var received = false;
            var timeline = new TreeTimeline(TestEnvironment.NewAccount(), screenName, id);
            timeline.StatusReceived += (s, e) => { lock (got) { got.AddRange(e.Tweets.Select(t => t.Id)); received = true; } };
            try
            {
                timeline.Start();
                Assert.True(TestEnvironment.WaitUntil(() => { lock (got) return received; }));
            }
            finally
            {
                timeline.Dispose();
            }
            return got;
        }

        [Fact]
        public void ManualRetweetOpensTheOriginal()
        {
            TestEnvironment.ResetStore();
            // bob's 10032 is a manual "RT @user: text" of 10001; the tree lists the retweet first,
            // then the original.
            Assert.Equal(new decimal[] { 10032, 10001 }, OpenTree("bob", 10032));
        }

        [Theory]
        [InlineData("Slides are up http://example.com/slides/2012/march", "Slides are up http://example.com/t2", 10101)] // 99: links differ
        [InlineData("Great read! RT @carol: Worth reading: http://example.com/page", "Great read!! Worth reading", 10101, 10005)] // 90: original's own RT cut
        [InlineData("@carol Thanks for the tip about the cats", "Thanks for the tip about the cats", 10101)]        // 85: leading @name dropped
        [InlineData("Good evening everyone, time for tea.", "Good evening everyone!!", 10101)]                      // 80: first 16 characters
        [InlineData("Good evening everyone", "Good evening!!")]                                             // under 16 characters differ
        [InlineData("Good evening everyone", "Completely different words")]
        public void RetweetTextMatching(string original, string rtComment, params int[] found)
        {
            TestEnvironment.Initialize();   // its first call resets the store
            // ResetStore gives the store's path; the document is extended, saved back, and reset
            // again in the finally block.
            var store = TestEnvironment.ResetStore();
            try
            {
                var doc = XDocument.Load(store);
                doc.Root.Add(new XElement("status", new XAttribute("id", 10101), new XAttribute("user", 1002),
                        new XAttribute("created", "2012-03-03T09:00:00Z"), new XAttribute("source", "web"), original),
                    new XElement("status", new XAttribute("id", 10102), new XAttribute("user", 1003),
                        new XAttribute("created", "2012-03-03T10:00:00Z"), new XAttribute("source", "web"), "RT @alice: " + rtComment));
                doc.Save(store);
                // Balloons from earlier steps are discarded, so only this tree's not-found balloon
                // can be seen.
                TestEnvironment.TakeBalloons();

                var ids = string.Join(",", OpenTree("bob", 10102));
                var notFound = TestEnvironment.TakeBalloons().Contains("ツイートが見つかりませんでした");
                // Ids and the balloon are folded into one string on each side, such as
                // "10102,10101" or "10102 not found", so a failure shows both.
                Assert.Equal(string.Join(",", new[] { 10102 }.Concat(found)) + (found.Length == 0 ? " not found" : ""), ids + (notFound ? " not found" : ""));
            }
            finally
            {
                TestEnvironment.ResetStore();
            }
        }
    }

    /// <summary>Setting/Application.config save/load, the old Setting/Application.txt, and new default columns.</summary>
    public class ApplicationConfigTests
    {
        /// <summary>
        /// Only the first two files are deleted before a test. All three are backed up and then
        /// written back, or deleted if they did not exist, so Accounts.xml keeps the account that
        /// Save and Load use.
        /// </summary>
        private static readonly string[] Files = { "Setting/Application.config", "Setting/Application.txt", "Setting/Accounts.xml" };

        private static void WithSettingFiles(Action test)
        {
            TestEnvironment.Initialize();
            var paths = Files.Select(Program.GetAbsolutePath).ToArray();
            var saved = paths.Select(p => File.Exists(p) ? File.ReadAllBytes(p) : null).ToArray();
            foreach (var p in paths.Take(2))
                File.Delete(p);
            // With no files, Load returns the shared default column objects; LoadOld updates them in place.
            var defaults = ApplicationConfig.Load().WindowColumns.Select(c => new { c, s = c.ToString() }).ToList();
            try
            {
                test();
            }
            finally
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    if (saved[i] == null)
                        File.Delete(paths[i]);
                    else
                        File.WriteAllBytes(paths[i], saved[i]);
                }
                // Puts back the shared default column objects from their saved ToString forms,
                // undoing any change Load or LoadOld made to them in place.
                defaults.ForEach(d => d.c.Update(d.s));
            }
        }

        [Fact]
        public void SaveThenLoadKeepsEverySetting()
        {
            WithSettingFiles(() =>
            {
                var config = ApplicationConfig.Load();
                config.ShowUserIcon = false;
                config.ShowFullText = true;
                // Each column gets distinct values (50 + i, 7 - i, and a flag that alternates), so
                // a swapped or dropped column would show in the comparison.
                config.WindowColumns = config.WindowColumns.Select((c, i) => new ApplicationConfig.WindowColumn(c.Name, 50 + i, 7 - i, i % 2 == 0)).ToList();
                config.SortColumn = 3;
                config.SortOrder = SortOrder.Descending;
                config.WindowSize = new System.Drawing.Size(640, 480);
                config.WindowFullScreen = true;
                config.BalloonAutoCloseDelay = 1234;
                config.Save();

                var loaded = ApplicationConfig.Load();
                Assert.Equal(new object[] { false, true, 3, SortOrder.Descending, new System.Drawing.Size(640, 480), true, 1234 },
                    new object[] { loaded.ShowUserIcon, loaded.ShowFullText, loaded.SortColumn, loaded.SortOrder, loaded.WindowSize, loaded.WindowFullScreen, loaded.BalloonAutoCloseDelay });
                // Columns are compared as "Name:" followed by ToString, for example
                // "Size:33,0,False".
                Assert.Equal(config.WindowColumns.Select(c => c.Name + ":" + c), loaded.WindowColumns.Select(c => c.Name + ":" + c));
                Assert.Equal("twix_user", loaded.Accounts.Single().ScreenName);
            });
        }

        [Fact]
        public void LoadAddsDefaultColumnsMissingFromTheFile()
        {
            WithSettingFiles(() =>
            {
                var config = ApplicationConfig.Load();
                var defaults = config.WindowColumns.Select(c => c.Name + ":" + c).ToList();
                // Only Size is saved, with values unlike its default. Load must keep the file's
                // values for Size and add every other default column; the assertion ignores order.
                config.WindowColumns = new List<ApplicationConfig.WindowColumn> { new ApplicationConfig.WindowColumn("Size", 33, 0, false) };
                config.Save();

                var columns = ApplicationConfig.Load().WindowColumns.Select(c => c.Name + ":" + c).ToList();
                Assert.Equal(defaults.Where(c => !c.StartsWith("Size:")).Concat(new[] { "Size:33,0,False" }).OrderBy(c => c), columns.OrderBy(c => c));
            });
        }

        [Fact]
        public void LoadReadsTheOldApplicationTxt()
        {
            WithSettingFiles(() =>
            {
                // Application.config was deleted, so Load reads the old key=value lines.
                // ColumnSettings holds '/'-separated column entries applied in column order, so
                // "111,2,False" lands on Name and "222,3,True" on Creator. The unknown key must
                // not stop Load.
                File.WriteAllLines(Program.GetAbsolutePath("Setting/Application.txt"), new[]
                {
                    "ShowUserIcon=False", "ShowFullText=True", "ColumnSettings=111,2,False/222,3,True/",
                    "SortColumn=4", "SortOrder=Descending", "WindowSize=700,500", "WindowFullScreen=True", "Unknown=1"
                });
                var config = ApplicationConfig.Load();
                Assert.Equal(new object[] { false, true, 4, SortOrder.Descending, new System.Drawing.Size(700, 500), true },
                    new object[] { config.ShowUserIcon, config.ShowFullText, config.SortColumn, config.SortOrder, config.WindowSize, config.WindowFullScreen });
                Assert.Equal(new[] { "Name:111,2,False", "Creator:222,3,True" },
                    config.WindowColumns.Take(2).Select(c => c.Name + ":" + c));
            });
        }
    }

    /// <summary>SortableListView's comparer and the column-click toggling of its sort column and order.</summary>
    public class SortableListViewTests
    {
        private static ListViewItem Item(string text, object tag, object sub0Tag, object sub1Tag)
        {
            // The item's own Tag and its subitem Tags are kept different, so the result shows
            // which Tag the sorter compares; SubItems[0] is the item's first column.
            var item = new ListViewItem(new[] { text, "" }) { Tag = tag };
            item.SubItems[0].Tag = sub0Tag;
            item.SubItems[1].Tag = sub1Tag;
            return item;
        }

        [Theory]
        [InlineData(-1, SortOrder.Ascending, 0)]
        [InlineData(1, SortOrder.None, 0)]
        [InlineData(0, SortOrder.Ascending, -1)]   // item Tag 3 < 5 (subitem 0 Tags say otherwise)
        [InlineData(1, SortOrder.Ascending, 1)]    // subitem Tag 9 > 2
        [InlineData(1, SortOrder.Descending, -1)]
        public void SorterComparesTags(int column, SortOrder order, int expectedSign)
        {
            var sorter = new SortableListView.Sorter { Column = column, Order = order };
            // x has Tag 3 and subitem Tags 9 and 9; y has Tag 5 and subitem Tags 1 and 2. Column
            // -1 or order None gives 0. Column 0 compares the item Tags (3 < 5, giving -1), column
            // 1 compares 9 with 2, and Descending flips the sign.
            Assert.Equal(expectedSign, Math.Sign(sorter.Compare(Item("x", 3, 9, 9), Item("y", 5, 1, 2))));
        }

        private class ClickableListView : SortableListView
        {
            /// <summary>
            /// Exposes the protected OnColumnClick so the test can raise a header click without
            /// showing the list.
            /// </summary>
            public void ClickColumn(int column) { OnColumnClick(new ColumnClickEventArgs(column)); }
        }

        [Fact]
        public void ColumnClickTogglesOrderAndNewColumnStartsAscending()
        {
            using (var list = new ClickableListView { View = View.Details })
            {
                list.Columns.Add("Name");
                list.Columns.Add("Size");
                // No sort column yet (-1): adding, switching the view and the first click work.
                list.Add(Item("a", "a", null, 2));
                list.Add(Item("b", "b", null, 3));
                list.Add(Item("c", "c", null, 1));
                list.View = View.Tile;
                list.View = View.Details;
                Func<string> order = () => string.Concat(list.Items.Cast<ListViewItem>().Select(i => i.Text));

                // With Size Tags 2, 3 and 1 for a, b and c, a click on column 1 gives "cab", a
                // second click reverses it to "bac", and column 0 starts ascending by Tag, giving
                // "abc".
                list.ClickColumn(1);
                Assert.Equal(Tuple.Create(1, SortOrder.Ascending, "cab"), Tuple.Create(list.SortColumn, list.Sorting, order()));
                list.ClickColumn(1);
                Assert.Equal(Tuple.Create(1, SortOrder.Descending, "bac"), Tuple.Create(list.SortColumn, list.Sorting, order()));
                list.ClickColumn(0);
                Assert.Equal(Tuple.Create(0, SortOrder.Ascending, "abc"), Tuple.Create(list.SortColumn, list.Sorting, order()));
            }
        }
    }

    /// <summary>Account.GetTwitterStatusWrapper: one wrapper per status id, shared by the timelines.</summary>
    public class StatusWrapperCacheTests
    {
        [Theory]
        [InlineData(true, "edited")]
        [InlineData(false, "Testing the timeline window with a few tweets.")]
        public void OneWrapperPerIdUpdatedOnRequest(bool update, string expectedText)
        {
            var account = TestEnvironment.NewAccount();
            var first = account.GetTwitterStatusWrapper(TwitterStatus.Show(account.OAuthTokens, 10013).ResponseObject, true);
            var again = TwitterStatus.Show(account.OAuthTokens, 10013).ResponseObject;
            again.Text = "edited";
            // For id 10013 the same wrapper comes back either way; only update true copies
            // "edited" into it.
            Assert.Same(first, account.GetTwitterStatusWrapper(again, update));
            Assert.Equal(expectedText, first.Text);
        }

        [Fact]
        public void RetweetSharesTheCachedOriginal()
        {
            var account = TestEnvironment.NewAccount();
            // 10007 is twix_user's retweet of alice's 10001. Wrapping it caches 10001 too, so
            // wrapping the plain 10001 returns that cached object, and updating it changes the
            // text the retweet wrapper shows.
            var retweet = account.GetTwitterStatusWrapper(TwitterStatus.Show(account.OAuthTokens, 10007).ResponseObject, true);
            var original = TwitterStatus.Show(account.OAuthTokens, 10001).ResponseObject;
            Assert.Same(account.Caches[10001], account.GetTwitterStatusWrapper(original, false));
            original.Text = "edited";
            account.GetTwitterStatusWrapper(original, true);
            Assert.Equal(Tuple.Create(true, "edited", "alice", "twix_user"),
                Tuple.Create(retweet.IsRetweet, retweet.Text, retweet.User.ScreenName, retweet.UpdateUser.ScreenName));
        }
    }
}
