/*
 * Drives a TimelineForm through its user menu, item menu, post box and F2 label editor. Each
 * outcome is checked in the XML store, through Store, AssertStore and the Has predicates, and then
 * in what the window shows: rows, menu entries and balloon texts. In every store check here, user
 * 1001 is the account's own author, and the status ids name statuses of the sample store. Balloon
 * texts build up across polls in one string, so a text taken during an earlier wait still counts
 * later in the same test.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Twixplorer.Tests
{
    /// <summary>The user menu, posting and the tweet commands of a TimelineForm.</summary>
    public class ItemCommandTests : WindowTestBase
    {
        /// <summary>
        /// Holds every TakeBalloons result of this test, so assertion messages can print all
        /// balloons seen and a text from an earlier poll is not lost.
        /// </summary>
        private string balloons = "";

        private bool Ballooned(string text)
        {
            // Each poll appends what TakeBalloons returns, so balloons grows on every attempt, not
            // only when the text is finally found.
            return TestEnvironment.WaitUntil(() => (balloons += TestEnvironment.TakeBalloons()).Contains(text));
        }

        private static Button PostButton(Form form)
        {
            // The post button is found by the "(&P)" mnemonic its caption ends with; this holds
            // for both its plain caption and its reply caption "返信(&P)".
            return AllControls(form).OfType<Button>().First(b => b.Text.EndsWith("(&P)"));
        }

        private static TextBox PostBox(Form form)
        {
            // The post box must be the only TextBox among the post button's siblings; Single
            // throws if there are none or two.
            return PostButton(form).Parent.Controls.OfType<TextBox>().Single();
        }

        private static bool MenuOffers(Form form, decimal id, string command)
        {
            // The entry text must match exactly, mnemonic included; the toggle tests use this to
            // see the opposite entry appear after a click.
            return ItemMenu(form, id).Cast<ToolStripItem>().Any(i => i.Text == command);
        }

        private static Func<XElement, bool> Has(string element, string attribute, string value)
        {
            // Builds a predicate over the store root. Example: Has("favorite", "status", "10003")
            // matches an element favorite with user="1001" and status="10003", the same element
            // FavouriteUnfavourite… adds itself with EditStore.
            return store => store.Elements(element).Any(e => (string)e.Attribute("user") == "1001" && (string)e.Attribute(attribute) == value);
        }

        /// <summary>The account's new status is in the store (as a reply to that id) and in its own timeline window.</summary>
        private static void AssertPosted(Form ownTimeline, string text, string replyTo)
        {
            // Text, author 1001 and reply_to must all match on one status; a missing attribute
            // casts to null, so for a plain post (replyTo null) the status must carry no reply_to
            // at all.
            AssertStore(store => store.Elements("status").Any(s => s.Value == text && (string)s.Attribute("user") == "1001"
                && (string)s.Attribute("reply_to") == replyTo), text);
            // The store alone is not enough: the own timeline window must also list the status,
            // and the wait allows for it arriving later.
            Assert.True(TestEnvironment.WaitUntil(() => Rows(ownTimeline).Any(r => r.Status.Text == text)), "not listed: " + text);
        }

        [Theory]
        [InlineData("ユーザタイムライン", "alice's Timeline", "10003")]
        [InlineData("お気に入り", "alice's Favorites", "10008")]
        [InlineData("リプライを検索", "Search \"@alice\"", "10002")]
        [InlineData("プロパティ", "alice のプロパティ", "Osaka")]
        public void UserMenuOpensWindow(string command, string title, string row)
        {
            // Status 10003 is by alice, so the "@alice(&U)" submenu of its row is opened before
            // the command.
            ClickItem(Open(new MentionsTimeline(Account)), 10003, "@alice(&U)", command);
            var list = List(WaitForWindow(title));
            // Timeline windows hold TwitterItem rows and are compared by status id; the property
            // window's rows are compared by their second column, which must read "Osaka".
            Assert.True(TestEnvironment.WaitUntil(() => list.Items.Cast<ListViewItem>().Any(i =>
                i is TwitterItem ? ((TwitterItem)i).Status.Id.ToString() == row : i.SubItems[1].Text == row)), "no row " + row);
        }

        [Theory]
        [InlineData("ブロック", "block")]
        [InlineData("スパム報告", "spam")]
        public void UserMenuBlockAndReportSpamAfterConfirming(string command, string element)
        {
            var form = Open(new MentionsTimeline(Account));
            // The handler is registered before the click that shows the confirmation box. This
            // first pass cancels, so no block or spam element for target 1002 (alice) may exist
            // yet.
            WhenShown(command, box => ClickButton(box, "Cancel"));
            ClickItem(form, 10003, "@alice(&U)", "その他のアクション", command);
            Assert.False(Has(element, "target", "1002")(Store()));

            // The second pass confirms, so the element must appear in the store, and a balloon
            // must name alice and the command.
            WhenShown(command, box => ClickButton(box, "OK"));
            ClickItem(form, 10003, "@alice(&U)", "その他のアクション", command);
            AssertStore(Has(element, "target", "1002"), element);
            Assert.True(Ballooned("aliceを" + command + "しました"), balloons);
        }

        [Fact]
        public void PostBoxPostsAndANewerVersionIsAnnouncedOnce()
        {
            // The store root's source attribute gets a client link ending in "#99.0"; the balloon
            // checked at the end quotes the same number.
            EditStore(root => root.SetAttributeValue("source", "<a href=\"http://example.invalid/twixplorer#99.0\" rel=\"nofollow\">Twixplorer</a>"));
            // Clears the private static versionChecked flag of Program, so the check can run again
            // even if an earlier test already ran it.
            typeof(Program).GetField("versionChecked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            var form = Open(new UserTimeline(Account, "twix_user"));
            WaitForWindow("twix_user's Timeline");
            // For two posts in a row, each must be stored without reply_to and listed, and the box
            // must be empty before the next text goes in.
            foreach (var text in new[] { "First post from the box", "Second post from the box" })
            {
                PostBox(form).Text = text;
                PostButton(form).PerformClick();
                AssertPosted(form, text, null);
                Assert.True(TestEnvironment.WaitUntil(() => PostBox(form).Text == ""));
            }
            balloons += TestEnvironment.TakeBalloons();
            // Across both posts, exactly one balloon line may announce the version.
            Assert.Single(balloons.Split('\n'), line => line.Contains("新しいバージョン(99.0)"));
        }

        [Theory]
        [InlineData("返信(&R)", "@alice Thanks")]
        [InlineData("全員に返信(&A)", "@alice @bob Thanks")]
        [InlineData("引用(&Q)", "Thanks RT @alice: bob A small Twitter client. twix_user is helping me test it.")]
        public void ReplyFromTheItemMenu(string command, string posted)
        {
            // The own timeline is opened first, so AssertPosted can find the reply listed there.
            var own = Open(new UserTimeline(Account, "twix_user"));
            var form = Open(new MentionsTimeline(Account));
            ClickItem(form, 10003, command);
            // Each command switches the button to its reply caption. "Thanks" then lands at the
            // cursor the command left: after the mentions for a reply, and before " RT @alice:"
            // for a quote.
            Assert.Equal("返信(&P)", PostButton(form).Text);
            PostBox(form).SelectedText = "Thanks";   // typed at the cursor
            PostButton(form).PerformClick();
            AssertPosted(own, posted, "10003");
        }

        [Fact]
        public void F2EditSendsAReply()
        {
            var own = Open(new UserTimeline(Account, "twix_user"));
            var form = Open(new MentionsTimeline(Account));
            var list = (SortableListView)List(form);
            var row = Row(form, 10012);
            var name = row.Text;
            ItemMenu(form, 10012);   // selects and focuses the row
            // The protected OnKeyDown and ProcessCmdKey are invoked by reflection in place of real
            // F2 and Enter key presses; F2 fills the editor with "@alice " for status 10012.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { new KeyEventArgs(Keys.F2) });
            Assert.Equal("@alice ", list.LabelEditor.Text);
            list.LabelEditor.SelectedText = "Via F2";
            typeof(LabelEditorTextBox).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(list.LabelEditor, new object[] { new Message(), Keys.Enter });
            // Enter in the editor posts the text as a reply to 10012; the row's own text must stay
            // as it was.
            AssertPosted(own, "@alice Via F2", "10012");
            Assert.Equal(name, row.Text);
        }

        [Fact]
        public void FavouriteUnfavouriteAndTheErrorOnASecondFavourite()
        {
            var form = Open(new MentionsTimeline(Account));
            ClickItem(form, 10003, "お気に入りに追加(&F)");
            AssertStore(Has("favorite", "status", "10003"), "favourite");
            // After each toggle, both the store and the menu's opposite entry must change.
            Assert.True(TestEnvironment.WaitUntil(() => MenuOffers(form, 10003, "お気に入りから削除(&F)")));

            ClickItem(form, 10003, "お気に入りから削除(&F)");
            AssertStore(store => !Has("favorite", "status", "10003")(store), "unfavourite");
            Assert.True(TestEnvironment.WaitUntil(() => MenuOffers(form, 10003, "お気に入りに追加(&F)")));

            // Favourited again elsewhere in the meantime: this favourite is the second.
            EditStore(root => root.Add(new XElement("favorite", new XAttribute("user", 1001), new XAttribute("status", 10003))));
            // The store already holds user 1001's favourite of 10003 while the menu still offers
            // to add it, so this click must fail with a balloon.
            ClickItem(form, 10003, "お気に入りに追加(&F)");
            Assert.True(Ballooned("既にお気に入りに追加しています"), balloons);
        }

        [Fact]
        public void RetweetAndCancel()
        {
            var form = Open(new MentionsTimeline(Account));
            ClickItem(form, 10003, "リツイート(&T)");
            // A retweet is a status of user 1001 with retweet_of 10003; cancelling it must remove
            // that status.
            AssertStore(Has("status", "retweet_of", "10003"), "retweet");
            Assert.True(TestEnvironment.WaitUntil(() => MenuOffers(form, 10003, "リツイートを取り消す(&T)")));

            ClickItem(form, 10003, "リツイートを取り消す(&T)");
            AssertStore(store => !Has("status", "retweet_of", "10003")(store), "cancel");
            Assert.True(TestEnvironment.WaitUntil(() => MenuOffers(form, 10003, "リツイート(&T)")));
        }

        [Fact]
        public void DeleteRemovesOwnTweet()
        {
            var form = Open(new UserTimeline(Account, "twix_user"));
            // 10013 is a status shown in twix_user's own timeline. Its removal from the rows is
            // checked at once, with no wait, and its removal from the store through AssertStore.
            ClickItem(form, 10013, "削除(&D)");
            Assert.DoesNotContain(Rows(form), r => r.Status.Id == 10013);
            AssertStore(store => store.Elements("status").All(s => (string)s.Attribute("id") != "10013"), "deleted");
        }
    }
}
