/*
 * Shows one tweet as a file-like list item: the tweet's content decides a type, and the type sets
 * the icon, type text, file extension and owner column. Update copies the tweet's fields and runs
 * UpdateType, which runs GuessType and then rebuilds the icon and file name; each display flag
 * reruns only its own part. When the tweet's include items change, the handler reruns UpdateType
 * on the UI thread. Action opens a user timeline, a reply view or the item's link, depending on
 * the type.
 */
using System;
using System.Windows.Forms;
using Twitterizer;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;

namespace Twixplorer
{
    public class TwitterItem : FolderItem
    {
        /// <summary>
        /// Type drives the icon, extension and Action; Reply and PictReply are shown as folders.
        /// </summary>
        public enum TypeEnum
        {
            Tweet,
            Reply,
            Pict,
            PictReply,
            Link,
            Reblog,
        }

        public TweetWrapper Status { get; private set; }
        public String StatusText { get; private set; }
        public TypeEnum Type { get; protected set; }

        private Boolean showUserIcon;

        /// <summary>
        /// The setter rebuilds ImageKey with the new value before storing it, as ShowFullText does
        /// for the file name.
        /// </summary>
        public Boolean ShowUserIcon
        {
            get { return this.showUserIcon; }
            set
            {
                this.UpdateIcon(value);
                this.showUserIcon = value;
            }
        }
        private Boolean showFullText;

        public Boolean ShowFullText
        {
            get { return this.showFullText; }
            set
            {
                this.UpdateFileName(value);
                this.showFullText = value;
            }
        }

        /// <summary>
        /// Set by GuessType and appended to the file name, e.g. ".url" for links.
        /// </summary>
        private String extension;
        /// <summary>
        /// The include item GuessType picked for Pict, Reblog or Link, to which Action hands the
        /// click.
        /// </summary>
        private TweetWrapper.IncludeItem actionTargetIncludeItem;

        /// <summary>
        /// Detaches from the tweet's event so it no longer calls back into this item.
        /// </summary>
        ~TwitterItem()
        {
            Status.UpdatedIncludeItems -= new EventHandler(status_UpdatedIncludeItems);
        }

        /// <summary>
        /// Backing fields are set directly because the property setters would rebuild the icon and
        /// file name before Update has set StatusText and Type; the handler is attached only after
        /// the first Update.
        /// </summary>
        public TwitterItem(TweetWrapper status, Boolean showUserIcon, Boolean showFullText)
        {
            this.Status = status;
            this.showUserIcon = showUserIcon;
            this.showFullText = showFullText;

            this.Update(status);
            status.UpdatedIncludeItems += new EventHandler(this.status_UpdatedIncludeItems);
        }

        /// <summary>
        /// Size uses the raw text length, before &amp;lt; and &amp;gt; are unescaped into
        /// StatusText; Page takes Favorited, or 0 when it is null.
        /// </summary>
        public void Update(TweetWrapper status)
        {
            this.StatusText = status.Text;

            this.StatusText = this.StatusText.Replace("&lt;", "<");
            this.StatusText = this.StatusText.Replace("&gt;", ">");

            this.Creator = status.User.ScreenName;

            this.UpdateType(status);

            this.CreatedDate = status.CreatedDate;
            this.UpdatedDate = status.UpdateDate;
            this.Size = status.Text.Length;
            this.Page = status.Favorited ?? 0;

            // 規制された場合には不可視にする
            this.Visible = !status.IsFiltered;
        }

        /// <summary>
        /// Polls once a second until the item has been added to a ListView, blocking the raising
        /// thread meanwhile, then runs UpdateType on the UI thread through the list's parent.
        /// </summary>
        private void status_UpdatedIncludeItems(object sender, EventArgs e)
        {
            while (this.ListView == null)
                Thread.Sleep(TimeSpan.FromSeconds(1));

            this.ListView.Parent.Invoke((MethodInvoker)delegate { this.UpdateType(this.Status); });
        }

        private void UpdateFileName(Boolean showFullText)
        {
            if (showFullText)
                this.FileName = this.StatusText + extension;
            else
                this.FileName = GetCleanUpFileName(this.StatusText) + extension;
        }

        private String GetCleanUpFileName(String filename)
        {
            String refinedString = filename.Trim();

            if (refinedString == String.Empty)
                refinedString = "名称未設定";
            else
            {
                refinedString = removeRT.Replace(refinedString, "");
                refinedString = removeReply.Replace(refinedString, "");
                refinedString = removeHashTag.Replace(refinedString, "");
                refinedString = Constants.UriPattern.Replace(refinedString, "");
                refinedString = refinedString.Trim();
                if (refinedString == String.Empty)
                    refinedString = filename;
            }

            return refinedString.Substring(0, Math.Min(8, refinedString.Length)).Trim();
        }

        private void UpdateIcon(Boolean showUserIcon)
        {
            if (showUserIcon)
                this.ImageKey = this.GetIconKey();
            else
                this.ImageKey = this.GetTypeIconKey();
        }

        public String GetIconKey()
        {
            return IconCache.GetIconKey(this.Status.User);
        }

        /// <summary>
        /// Picks the icon from Type, using the shortcut variant for retweets.
        /// </summary>
        public String GetTypeIconKey()
        {
            switch (this.Type)
            {
                case TypeEnum.Pict:
                    return (this.Status.IsRetweet == false) ? IconCache.PictIcon : IconCache.PictShortcutIcon;
                case TypeEnum.Link:
                    return (this.Status.IsRetweet == false) ? IconCache.InternetIcon : IconCache.InternetShortcutIcon;
                case TypeEnum.Reblog:
                    return (this.Status.IsRetweet == false) ? IconCache.ReblogIcon : IconCache.ReblogShortcutIcon;
                case TypeEnum.Reply:
                    return (this.Status.IsRetweet == false) ? IconCache.FolderIcon : IconCache.FolderShortcutIcon;
                case TypeEnum.PictReply:
                    return (this.Status.IsRetweet == false) ? IconCache.PictFolderIcon : IconCache.PictFolderShortcutIcon;
                default:
                    return (this.Status.IsRetweet == false) ? IconCache.TextIcon : IconCache.TextShortcutIcon;
            }
        }

        private void UpdateType(TweetWrapper status)
        {
            this.GuessType(status);
            this.UpdateIcon(this.showUserIcon);
            this.UpdateFileName(this.showFullText);
        }

        /// <summary>
        /// Tweet opens the author's timeline, Reply and PictReply open the reply view for this
        /// status, and Pict, Link and Reblog pass the click to the include item chosen by
        /// GuessType.
        /// </summary>
        public void Action(TimelineForm form, Account account)
        {
            switch (this.Type)
            {
                case TypeEnum.Tweet:
                    TimelineForm.ShowUserTimeline(account, this.Status.User.ScreenName);
                    break;
                case TypeEnum.Reply:
                case TypeEnum.PictReply:
                    TimelineForm.ShowReplies(account, this.Status.User.ScreenName, this.Status.Id);
                    break;
                case TypeEnum.Pict:
                case TypeEnum.Link:
                case TypeEnum.Reblog:
                    this.actionTargetIncludeItem.Action(new TweetWrapper.IncludeItem.ActionContext(form, account, this));
                    break;
            }
        }

        /// <summary>
        /// Checks in priority order: a reply or informal retweet becomes a folder (PictReply if it
        /// has an image link) owned by the reply target or the informal retweet target; otherwise
        /// the first image link, then the first reblog link, then any URI decides the type; plain
        /// text is a Tweet.
        /// </summary>
        private void GuessType(TweetWrapper status)
        {
            if (status.IsReply || status.IsInformalityRetweet)
            {
                this.Type = status.IncludeItems.Any(this.IsUri<TweetWrapper.IncludeItem.Uri.Service.Image>) ? TypeEnum.PictReply : TypeEnum.Reply;
                this.TypeText = "ファイル フォルダ";
                this.extension = "";
                this.Owner = status.IsReply ? status.InReplyToScreenName : this.Status.InformalityRetweetTo.ScreenName;
            }
            else if ((actionTargetIncludeItem = status.IncludeItems.FirstOrDefault(this.IsUri<TweetWrapper.IncludeItem.Uri.Service.Image>)) != null)
            {
                this.Type = TypeEnum.Pict;
                this.TypeText = "Twitpic イメージ";
                this.extension = ".tpic";
                this.Owner = "";
            }
            else if ((actionTargetIncludeItem = status.IncludeItems.FirstOrDefault(this.IsUri<TweetWrapper.IncludeItem.Uri.Service.Reblog>)) != null)
            {
                this.Type = TypeEnum.Reblog;
                this.TypeText = "Reblog ファイル";
                this.extension = ".rbg";
                this.Owner = "";
            }
            else if ((actionTargetIncludeItem = status.IncludeItems.FirstOrDefault(item => item is TweetWrapper.IncludeItem.Uri)) != null)    // 上でTwitpicかReblogでないかは調べているので実質Uri?
            {
                this.Type = TypeEnum.Link;
                this.TypeText = "インターネット ショートカット";
                this.extension = ".url";
                this.Owner = "";
            }
            else
            {
                this.Type = TypeEnum.Tweet;
                this.TypeText = "Tweet ファイル";
                this.extension = ".twt";
                this.Owner = "";
            }

            // A retweet keeps its type but is relabelled as a shortcut, its extension gains the
            // shortcut suffix, and the retweeting user is shown as owner.
            if (this.Status.IsRetweet)
            {
                this.TypeText = "ショートカット";
                this.extension += " へのショートカット";
                this.Owner = status.UpdateUser.ScreenName;
            }
        }

        /// <summary>
        /// True only for a Uri include item whose ServiceType is T.
        /// </summary>
        private Boolean IsUri<T>(TweetWrapper.IncludeItem item) where T : TweetWrapper.IncludeItem.Uri.Service
        {
            return (item is TweetWrapper.IncludeItem.Uri) && (((TweetWrapper.IncludeItem.Uri)item).ServiceType is T);
        }

        public void SetFavorite(Account account, Boolean value)
        {
            this.Status.SetFavorite(account, value);
        }

        public void Retweet(Account account, Boolean value)
        {
            this.Status.Retweet(account, value);
        }

        private static readonly Regex removeRT = new Regex(@"[RQM]T\s+\.?@[a-zA-Z0-9_]{1,15}.*$", RegexOptions.Compiled);
        private static readonly Regex removeReply = new Regex(@"^(?:\.\s?)??(@[a-zA-Z0-9_]{1,15}\s*)+", RegexOptions.Compiled);
        private static readonly Regex removeHashTag = new Regex(@"#\w+", RegexOptions.Compiled);
    }
}
