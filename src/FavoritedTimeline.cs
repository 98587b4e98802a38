/*
 * A user's tweets that others favourited, read from the user's favotter page: each entry gives a
 * status id and its favourite count. The status comes from the cache or from Twitter; the count
 * goes to TweetWrapper.Favorited (the Page column).
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Twitterizer;

namespace Twixplorer
{
    public class FavoritedTimeline : Timeline
    {
        private String screenName;

        private static readonly Regex EntryPattern = new Regex(@"<div class=""entry"" id=""status_(?<id>\d+)"">.*?<span class=""fav_count"">(?<count>\d+)</span>", RegexOptions.Compiled | RegexOptions.Singleline);

        public FavoritedTimeline(Account account, String screenName)
            : base(account)
        {
            this.screenName = screenName;
            this.propertyScreenName = screenName;
            this.Title = screenName + "'s Favorited";
            this.BrowseUri = String.Format("http://favotter.net/user/{0}", screenName);
        }

        protected override void StartLogic()
        {
            WebClient client = new WebClient { Encoding = Encoding.UTF8 };
            String content = client.DownloadString(this.BrowseUri);

            base.OnStatusReceivedCollection(EntryPattern.Matches(content).Cast<Match>(), match =>
            {
                Decimal id = Convert.ToDecimal(match.Groups["id"].Value);
                TweetWrapper tweet;
                if (this.account.Caches.ContainsKey(id))
                {
                    tweet = this.account.Caches[id];
                }
                else
                {
                    TwitterResponse<TwitterStatus> status = TwitterStatus.Show(this.account.OAuthTokens, id);
                    if (status.Result != RequestResult.Success)
                        return null;
                    tweet = this.account.GetTwitterStatusWrapper(status.ResponseObject, true);
                }
                tweet.Favorited = Convert.ToInt32(match.Groups["count"].Value);
                return tweet;
            });
        }
    }
}
