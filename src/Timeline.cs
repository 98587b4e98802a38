/*
 * The abstract base for every timeline. It raises StatusReceived with lists of TweetWrapper,
 * raises PropertyChanged when Title changes, and runs a Start/Stop lifecycle in which StartLogic
 * runs on a background thread. It also posts tweets and replies, building reply text from selected
 * tweets. Subclasses customise it by overriding StartLogic, StopLogic, Reload, MaxPostLength, Post
 * and the other virtual members. Dispose simply calls Stop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows.Forms;
using Twitterizer;
using twitter = Twitterizer;
using System.Linq;
using System.Collections;
using System.ComponentModel;

namespace Twixplorer
{
    /// <summary>
    /// タイムラインクラスのベース
    /// </summary>
    public abstract partial class Timeline : INotifyPropertyChanged, IDisposable
    {
        #region PropertyChangedイベント

        /// <summary>
        /// The empty default handler means raising the event never needs a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, e) => { };
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Titleプロパティ

        private string title;
        public virtual string Title
        {
            get { return this.title; }
            protected set
            {
                this.title = value;
                OnPropertyChanged("Title");
            }
        }

        #endregion

        #region BrowseUriプロパティ

        public virtual string BrowseUri { get; protected set; }

        #endregion

        #region StatusReceivedイベント

        /// <summary>
        /// ツイートを受け取ったとき発生するイベント
        /// </summary>
        public event EventHandler<TweetWrapperEventArgs> StatusReceived = (sender, e) => { };

        /// <summary>
        /// <see cref="StatusReceived"/>イベントを発生させます
        /// </summary>
        /// <param name="tweet">配信するツイートオブジェクト</param>
        protected void OnStatusReceived(TweetWrapperEventArgs args)
        {
            // Handlers run on the calling thread, which for Start and Reload work is a background
            // thread, not the UI thread.
            this.StatusReceived(this, args);
        }

        /// <summary>
        /// <see cref="StatusReceived"/>イベントを発生させます
        /// </summary>
        /// <param name="tweet">配信するツイートオブジェクト</param>
        protected void OnStatusReceived(TweetWrapper tweet)
        {
            OnStatusReceived(new TweetWrapperEventArgs(tweet));
        }

        /// <summary>
        /// <see cref="StatusReceived"/>イベントを発生させます
        /// </summary>
        /// <param name="tweets">配信するツイートオブジェクトの配列</param>
        protected void OnStatusReceived(IList<TweetWrapper> tweets)
        {
            OnStatusReceived(new TweetWrapperEventArgs(tweets));
        }

        /// <summary>
        /// <see cref="StatusReceived"/>イベントを発生させます
        /// </summary>
        /// <param name="collection">配信するツイートオブジェクトのコレクション</param>
        protected void OnStatusReceivedCollection(IEnumerable<TweetWrapper> collection)
        {
            OnStatusReceivedCollection(collection, status => status);
        }

        protected void OnStatusReceivedCollection(IEnumerable<TwitterStatus> collection)
        {
            // Each status is wrapped through the account. Any wrapper that comes back null is
            // skipped by the generic overload.
            OnStatusReceivedCollection(collection, status => this.account.GetTwitterStatusWrapper(status, true));
        }

        /// <summary>
        /// Items are gathered into one args object, which is raised at most every three seconds
        /// while enumeration continues, and raised once more at the end. For example, a lazy
        /// sequence that takes 7 seconds to enumerate raises events at about 3 s, about 6 s and at
        /// the end. An empty sequence still raises one event with no tweets. The same args object
        /// is reused, and its Tweets list is cleared after each mid-way raise, so a handler that
        /// keeps the list sees later contents.
        /// </summary>
        protected void OnStatusReceivedCollection<T>(IEnumerable<T> collection, Func<T, TweetWrapper> action)
        {
            var args = new TweetWrapperEventArgs();
            // The clock starts before the first item, so time spent fetching inside a lazy
            // sequence also counts towards a flush.
            var nextTime = DateTime.Now + TimeSpan.FromSeconds(3);
            foreach (var status in collection)
            {
                var wrapper = action(status);
                if (wrapper == null) continue;
                args.Tweets.Add(wrapper);
                if (DateTime.Now >= nextTime)
                {
                    nextTime = DateTime.Now + TimeSpan.FromSeconds(3);
                    OnStatusReceived(args);
                    args.Tweets.Clear();
                }
            }
            OnStatusReceived(args);
        }

        #endregion

        #region コンストラクタ

        protected Account account;
        public Timeline(Account account)
        {
            this.account = account;
        }

        #endregion

        #region Startメソッド

        /// <summary>
        /// ManualReloadableTimeline.Start also assigns this field, so Stop can abort whichever
        /// start thread is running.
        /// </summary>
        protected Thread startThread;

        /// <summary>
        /// タイムラインの配信を開始します
        /// </summary>
        public virtual void Start()
        {
            this.startThread = new Thread(() =>
            {
                try
                {
                    this.StartLogic();
                }
                catch (Exception ex)
                {
                    MessageBalloon.ShowErrorBalloon(account, "タイムライン取得でエラーが発生しました", ex);
                }
            });
            this.startThread.Start();
        }

        protected virtual void StartLogic() { }

        #endregion

        #region Reloadメソッド

        /// <summary>
        /// タイムラインを再配信します
        /// </summary>
        public virtual void Reload() { }

        #endregion

        #region Stopメソッド

        /// <summary>
        /// タイムラインの配信を終了します
        /// </summary>
        public virtual void Stop()
        {
            // The start thread is aborted before StopLogic runs.
            if (this.startThread != null && this.startThread.IsAlive)
                this.startThread.Abort();

            StopLogic();
        }

        protected virtual void StopLogic() { }

        #endregion

        #region IDisposableインターフェイス実装

        public void Dispose()
        {
            Stop();
        }
        #endregion

        /// <summary>
        /// Subclasses set this. While it is null, ShowProperty does nothing.
        /// </summary>
        protected string propertyScreenName = null;
        public void ShowProperty()
        {
            if (propertyScreenName == null) return;
            PropertyForm.ShowWithUserName(account, propertyScreenName);
        }
    }

    public abstract partial class Timeline
    {
        #region MaxPostLengthプロパティ

        public virtual int MaxPostLength
        {
            get { return 140; }
        }

        #endregion

        #region Post

        public virtual bool Post(string text)
        {
            TwitterResponse<TwitterStatus> status;
            try
            {
                // ツイートをポスト
                status = TwitterStatus.Update(account.OAuthTokens, text);

                // A non-OK result picks a balloon by whether an error message exists, and returns
                // false.
                if (status.Result != RequestResult.OK)
                {
                    if (status.ErrorMessage == null)
                    {
                        MessageBalloon.ShowErrorBalloon(account, "ツイートがポストできませんでした。");
                    }
                    else
                    {
                        MessageBalloon.ShowErrorBalloon(account, "ツイートのポストでエラーが発生しました。", status.ErrorMessage);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBalloon.ShowErrorBalloon(account, "ツイートのポストでエラーが発生しました。", ex);
                return false;
            }
            // CheckVersion runs only after a successful post and receives the response.
            Program.CheckVersion(status);
            return true;
        }

        public virtual string GetReplyToText(TwitterItem masterTweet, IEnumerable<TwitterItem> slaveTweets, bool isQuoted, bool replyToAllUser, out int cursor)
        {
            string body;
            if (!isQuoted)
            {
                var sb = new StringBuilder();
                foreach (var screenName in DistinctScreenName(slaveTweets, replyToAllUser))
                {
                    var reply = string.Format("@{0}", screenName);
                    sb.Append(reply).Append(" ");
                }
                if (sb.Length > 140)
                {
                    sb.Length = 140;
                }
                body = sb.ToString();
                cursor = body.Length;
            }
            else
            {
                var status = masterTweet.Status;
                // Mentions in the quoted text lose their "@". For example, a tweet by a1 reading
                // "hi @b2" becomes " RT @a1: hi b2".
                body = string.Format(" RT @{0}: {1}",
                    status.User.ScreenName, Regex.Replace(status.Text, @"@([a-zA-Z0-9_]{1,15})", "$1"));
                if (body.Length > 140)
                {
                    body = body.Substring(0, 140);
                }
                cursor = 0;
            }
            return body;
        }

        protected IEnumerable<string> DistinctScreenName(IEnumerable<TwitterItem> slaveTweets, bool replyToAllUser)
        {
            // This mode collects each tweet's author and every mention, whether written with "@"
            // or "＠", except the account's own name.
            if (replyToAllUser)
            {
                var screenNames = new List<string>();
                foreach (var status in slaveTweets)
                {
                    screenNames.Add(status.Status.User.ScreenName);
                    var result = Regex.Matches(status.Status.Text, @"[@＠](?<user>[a-zA-Z0-9_]{1,15})");

                    foreach (Match match in result)
                    {
                        if (match.Groups["user"].Value == this.account.ScreenName) continue;
                        screenNames.Add(match.Groups["user"].Value);
                    }
                }

                // Distinct keeps the order of first occurrence and compares names
                // case-sensitively, so "Abc" and "abc" are both kept.
                return screenNames.Distinct();
            }
            else
            {
                // This mode keeps one entry per distinct author, in the order of first occurrence.
                return slaveTweets.Distinct(new DistinctScreenNameEqualityComparer()).Select(twitterItem => twitterItem.Status.User.ScreenName);
            }
        }

        /// <summary>
        /// Tweets are treated as equal when their authors' screen names match exactly, and the hash
        /// is taken from the same string so the two stay consistent.
        /// </summary>
        protected class DistinctScreenNameEqualityComparer : IEqualityComparer<TwitterItem>
        {
            public bool Equals(TwitterItem x, TwitterItem y)
            {
                return x.Status.User.ScreenName == y.Status.User.ScreenName;
            }

            public int GetHashCode(TwitterItem obj)
            {
                return obj.Status.User.ScreenName.GetHashCode();
            }
        }

        public virtual bool Reply(string text, TwitterItem masterTweet, IEnumerable<TwitterItem> slaveTweets)
        {
            try
            {
                // The post is linked to masterTweet through InReplyToStatusId. Failures are shown
                // on masterTweet's balloon rather than the account's.
                var status = TwitterStatus.Update(account.OAuthTokens, text, new StatusUpdateOptions() { InReplyToStatusId = masterTweet.Status.Id });

                if (status.Result != RequestResult.OK)
                {
                    if (status.ErrorMessage == null)
                    {
                        MessageBalloon.ShowErrorBalloon(masterTweet, "リプライ", "ポストできませんでした。");
                    }
                    else
                    {
                        MessageBalloon.ShowErrorBalloon(masterTweet, "リプライ", "ポストでエラーが発生しました。", status.ErrorMessage);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBalloon.ShowErrorBalloon(masterTweet, "リプライ", "ポストでエラーが発生しました。", ex);
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Builds options of any TimelineOptions type with the given count. User data is not
        /// skipped, and retweets are included.
        /// </summary>
        protected static T GetTimelineOptions<T>(int count)
            where T : TimelineOptions, new()
        {
            T options = new T();
            options.Count = count;
            options.SkipUser = false;
            // RTは通常のリストとして流す.
            options.IncludeRetweets = true;
            return options;
        }
    }
}
