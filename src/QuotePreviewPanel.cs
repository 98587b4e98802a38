/*
 * A panel that previews a quoted item: a title link over a read-only text box. Show fills it and
 * stores the tweet, post id and reblog key. A click on the link saves the URL for later with
 * Shift, copies it with Ctrl, or opens it through the tweet's URI action otherwise. The context
 * menu sends a like request for the stored post and key. The Account property must be set before
 * Show, because Show reads its Tumblr setting.
 */
using System.Windows.Forms;
using Twixplorer.Modules;
using Twixplorer.Utils;

namespace Twixplorer {
  public partial class QuotePreviewPanel : UserControl {
    public Account Account { get; set; }
    public TweetWrapper Tweet { get; private set; }
    public string PostId { get; set; }
    public string ReblogKey { get; set; }

    public QuotePreviewPanel() {
      InitializeComponent();
    }

    public void Show(TweetWrapper tweet, string postId, string reblogKey, string uri, string title, string text) {
      Tweet = tweet;
      PostId = postId;
      ReblogKey = reblogKey;

      linkLabel1.Text = title;
      linkLabel1.Links.Clear();
      if (uri != null) {
        // The link covers the whole title. With a null uri no link is added, so clicking the title
        // does nothing.
        linkLabel1.Links.Add(0, title.Length, uri);
      }

      textBox1.Text = text;

      var service = Account.Tumblr;
      // The Like item is visible only when the account has a Tumblr setting.
      LikeToolStripMenuItem.Visible = service != null;
    }

    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
      string uri = (string)e.Link.LinkData;
      var form = (TimelineForm)ParentForm;

      // Shift is checked first, so Shift+Ctrl saves for later instead of copying.
      if ((ModifierKeys & Keys.Shift) == Keys.Shift) {
        var text = linkLabel1.Text;
        // When the title is just the URL, the body text is used as the saved item's text if there
        // is any.
        if (text == uri && textBox1.Text != string.Empty) {
          text = textBox1.Text;
        }
        linkLabel1.AddReadItLater(Account, uri, text);
      }
      else if ((ModifierKeys & Keys.Control) == Keys.Control) {
        Clipboard.SetText(uri);
        MessageBalloon.ShowInfoBalloon(linkLabel1, "プレビュー", "アドレスをコピーしました");
      }
      else {
        TweetWrapper.IncludeItem.Uri.Factory(null, uri).Action(form, form.Account);
      }
    }

    private void LikeToolStripMenuItem_Click(object sender, System.EventArgs e) {
      // Every query value is escaped, and a null value becomes an empty string. The success and
      // failure messages are shown by SendRequest.
      string request = string.Format("https://www.tumblr.com/api/like?email={0}&password={1}&post-id={2}&reblog-key={3}",
        EncodeQueryValue(Account.Tumblr.UserId),
        EncodeQueryValue(Account.Tumblr.Password),
        EncodeQueryValue(PostId),
        EncodeQueryValue(ReblogKey));

      linkLabel1.SendRequest("Tumblr", request, "Like登録が完了しました", "Like登録に失敗しました", "Like登録に失敗しました");
    }

    private static string EncodeQueryValue(object value) {
      // For example, a value containing a space or "&" is percent-encoded so it stays inside its
      // own parameter.
      return value == null ? string.Empty : System.Uri.EscapeDataString(value.ToString());
    }
  }
}
