/*
 * Walks a reply and retweet chain backwards from one tweet. Each step finds the current tweet,
 * either from the account cache, from the author's user timeline (up to 200 tweets, cached per
 * screen name) or by a single lookup. The step yields that tweet and any parents already linked to
 * it, then moves to the replied-to tweet. For an informal retweet, it instead searches the quoted
 * user's timeline for similar text. The cursor fields screenName, statusId, findRTText, lastStatus
 * and isFinished persist across reloads, so a reload after an error resumes where the walk
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Twitterizer;
using twitter = Twitterizer;


namespace Twixplorer
{
    /// <summary>
    /// 指定したツイートからリプライツリーを表示するタイムライン
    /// </summary>
    public class TreeTimeline : OldTimeline
    {
        public TreeTimeline(Account account, string screenName, decimal statusId)
            : base(account)
        {
            // An empty name is resolved from the cached or fetched status. If that fails, it stays
            // empty.
            if (string.IsNullOrEmpty(screenName))
            {
                var status = account.Caches.ContainsKey(statusId)
                    ? account.Caches[statusId]
                    : TwitterStatus.Show(account.OAuthTokens, statusId).ResponseObject is TwitterStatus shown ? account.GetTwitterStatusWrapper(shown, true) : null;
                // A status that can't be shown leaves the name empty; the first reload reports the error.
                screenName = status == null ? screenName : status.User.ScreenName;
            }
            propertyScreenName = screenName;
            this.screenName = screenName;
            this.statusId = statusId;
            // The cache lives as long as this timeline, so each user's timeline is fetched at most
            // once after a successful response.
            this.userTimelineCache = new Dictionary<string, ContinuableTwitterStatusCollection>();
            Title = screenName + "'s Replies";
            BrowseUri = string.Format("http://twitter.com/{0}/status/{1}", screenName, statusId);
        }

        #region プロパティ

        private string screenName;

        private decimal statusId;

        /// <summary>
        /// Null means the walk looks for statusId itself. Non-null means it looks for an earlier
        /// tweet whose text matches this string.
        /// </summary>
        private string findRTText;

        /// <summary>
        /// This is the end of the previous step's chain. It gets linked to the next found tweet, so
        /// InReplyToStatus walks across informal retweets too.
        /// </summary>
        private TwitterStatusWrapper lastStatus;

        /// <summary>
        /// Once this is set, later reloads yield nothing.
        /// </summary>
        private bool isFinished;

        #endregion

        private IDictionary<string, ContinuableTwitterStatusCollection> userTimelineCache;

        private static readonly Regex removeHeaderScreenName = new Regex(@"^[@＠][a-zA-Z0-9_]{1,15}\s*", RegexOptions.Compiled);

        /// <summary>
        /// Wraps one user-timeline response so that repeated enumerations resume where the last one
        /// stopped. The enumerator is kept in a field, so a FirstOrDefault that stops at a match
        /// lets the next search continue from the following tweet.
        /// </summary>
        class ContinuableTwitterStatusCollection : IEnumerable<TwitterStatus>, IDisposable
        {
            private Account account;
            TwitterStatusCollection collection;
            IEnumerator<TwitterStatus> enumerator;

            int page = 1;
            public int MaxPage { get; set; }
            public bool IsError { get; set; }
            public bool IsEmpty { get; set; }
            public string LastErrorMessage { get; set; }

            public ContinuableTwitterStatusCollection(Account account, TwitterResponse<TwitterStatusCollection> collection)
            {
                this.account = account;
                MaxPage = 5;
                SetCollection(collection);
            }


            public IEnumerator<TwitterStatus> GetEnumerator()
            {
                if (collection != null)
                {
                    if (enumerator == null) enumerator = collection.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        yield return enumerator.Current;
                    }
                    // After a full pass, the enumerator is dropped, so the next enumeration starts
                    // again from the first tweet.
                    enumerator.Dispose();
                    enumerator = null;
                }
            }

            /// <summary>
            /// On an error, IsError and the message are recorded. On an empty result, IsEmpty is
            /// set. In both cases the collection stays null and enumerating yields nothing.
            /// </summary>
            bool SetCollection(TwitterResponse<TwitterStatusCollection> response)
            {
                account.UpdateRateLimiting(response.RateLimiting);
                if (response.Result != RequestResult.OK)
                {
                    IsError = true;
                    LastErrorMessage = response.ErrorMessage;
                    return false;
                }
                IsEmpty = response.ResponseObject.Count == 0;
                if (IsEmpty) return false;
                collection = response.ResponseObject;
                return true;
            }

            #region IEnumerable implementation

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
            #endregion

            #region IDisposable implementation

            /// <summary>
            /// This drops a partly consumed enumerator, so the next enumeration restarts from the
            /// beginning.
            /// </summary>
            public void Dispose()
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                    enumerator = null;
                }
            }
            #endregion
        }
        /// <summary>
        /// This is a lazy iterator, driven by OnStatusReceivedCollection on the reload thread. Each
        /// break leaves the cursor fields unchanged, so the next reload retries the same step.
        /// </summary>
        protected override IEnumerable<TweetWrapper> GetNewestTweets()
        {
            while (!isFinished)
            {
                TwitterStatusWrapper status;
                // The cache is consulted only when looking up by id, not when matching retweet
                // text.
                if (findRTText == null && account.Caches.ContainsKey(statusId))
                {
                    status = account.Caches[statusId];
                }
                else
                {
                    var collection = GetContinuableTwitterStatusCollection(screenName, statusId);
                    // A failed response is never stored in the user cache, so the next reload
                    // fetches it again.
                    if (collection.IsError)
                    {
                        MessageBalloon.ShowErrorBalloon(this.account,
                            "リプライ/RTツリーの取得中にエラーが発生しました。\r\n再読込で続きを読み込める可能性があります。",
                            collection.LastErrorMessage);
                        break;
                    }
                    TwitterStatus item;
                    if (findRTText == null)
                    {
                        // An empty user timeline falls back to a single lookup by id.
                        if (collection.IsEmpty)
                        {
                            var res = TwitterStatus.Show(account.OAuthTokens, statusId);
                            account.UpdateRateLimiting(res.RateLimiting);
                            if (res.Result != RequestResult.OK)
                            {
                                MessageBalloon.ShowErrorBalloon(this.account,
                                    "リプライ/RTツリーの取得中にエラーが発生しました。",
                                    res.ErrorMessage);
                                break;
                            }
                            item = res.ResponseObject;
                        }
                        else
                        {
                            collection.MaxPage = 1;
                            item = collection.FirstOrDefault(s => s.Id == statusId);
                        }
                    }
                    else
                    {
                        // GetRTSimilarity returns only 100, 99, 90, 85, 80 or 0, so a threshold of
                        // 50 accepts the first tweet at or before the retweet's id that scores 80
                        // or more.
                        item = collection.FirstOrDefault(s => s.Id <= statusId && GetRTSimilarity(s.Text, findRTText) >= 50);
                    }
                    if (item == null)
                    {
                        MessageBalloon.ShowErrorBalloon(this.account,
                            "リプライ/RTツリーの取得中にエラーが発生しました。",
                            "ツイートが見つかりませんでした");
                        break;
                    }
                    status = this.account.GetTwitterStatusWrapper(item, true);
                }

                // The tweet is yielded before it is linked to lastStatus.
                yield return status;

                if (lastStatus != null)
                    lastStatus.InReplyToStatus = status;
                lastStatus = status;

                // Parents linked by earlier steps are yielded from memory, with no requests.
                while (status.InReplyToStatus != null)
                {
                    status = status.InReplyToStatus;
                    yield return status;
                }

                if (status.IsReply)
                {
                    // The next step looks up the replied-to tweet by its id in its author's
                    // timeline.
                    screenName = status.InReplyToScreenName;
                    statusId = status.InReplyToStatusId.Value;
                    findRTText = null;
                    continue;
                }
                else if (status.IsInformalityRetweet)
                {
                    var rtItem = status.InformalityRetweetTo;
                    screenName = rtItem.ScreenName;
                    // The retweet's own id becomes the upper bound. The text to match is its
                    // comment, or its Suffix when the comment is empty.
                    statusId = status.Id;
                    findRTText = rtItem.Comment == string.Empty ? rtItem.Suffix : rtItem.Comment;
                    continue;
                }
                else
                {
                    isFinished = true;
                    break;
                }
            }
        }

        /// <summary>
        /// A cached collection is returned whatever statusId is passed. For example, a second
        /// search in the same user's timeline continues from the position where the first search
        /// stopped.
        /// </summary>
        private ContinuableTwitterStatusCollection GetContinuableTwitterStatusCollection(string screenName, decimal statusId)
        {
            if (userTimelineCache.ContainsKey(screenName))
            {
                return userTimelineCache[screenName];
            }
            var options = new UserTimelineOptions
            {
                ScreenName = screenName,
                MaxStatusId = statusId,
                Count = 200,
                IncludeRetweets = true
            };
            var res = TwitterTimeline.UserTimeline(account.OAuthTokens, options);
            var retval = new ContinuableTwitterStatusCollection(account, res);
            if (res.Result == RequestResult.OK)
            {
                userTimelineCache[options.ScreenName] = retval;
            }
            return retval;
        }

        /// <summary>
        /// Scores how closely source begins with value, trying looser comparisons in turn: 100 for
        /// an exact prefix, 99 after replacing URLs with a marker, 90 after cutting source before a
        /// non-leading RTPattern match that has a comment group, 85 after stripping a leading
        /// mention, 80 when the first 16 characters of value match, and 0 otherwise.
        /// </summary>
        int GetRTSimilarity(string source, string value)
        {
            if (source.StartsWith(value))
            {
                return 100;
            }
            source = Constants.UriPattern.Replace(source, "<\tURI\t>");
            value = Constants.UriPattern.Replace(value, "<\tURI\t>");
            if (source.StartsWith(value))
            {
                return 99;
            }
            var rtMatch = Constants.RTPattern.Match(source);
            if (rtMatch.Groups["comment"].Success)
            {
                var index = rtMatch.Index;
                if (index != 0)
                {
                    // Source is cut just before the RT part, and value is shortened to the same
                    // length so the two can still be compared by prefix.
                    source = source.Substring(0, index).TrimEnd();
                    if (value.Length > source.Length)
                    {
                        value = value.Substring(0, source.Length);
                    }
                }
            }
            if (source.StartsWith(value))
            {
                return 90;
            }

            source = removeHeaderScreenName.Replace(source, "");
            value = removeHeaderScreenName.Replace(value, "");
            // Returning 0 here keeps an empty value from matching every source by StartsWith.
            if (value.Length == 0) return 0;
            if (source.StartsWith(value))
            {
                return 85;
            }
            // For example, a 20-character value whose first 16 characters begin source scores 80,
            // even if its last 4 characters differ.
            if (value.Length >= 16)
            {
                if (source.StartsWith(value.Substring(0, 16)))
                {
                    return 80;
                }
            }
            return 0;
        }
    }
}
